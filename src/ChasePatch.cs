/*
 * Runs after each MonsterAI.UpdateTarget and keeps a per-creature chase record in AiState: when a
 * player first becomes the target it stores the start position and time, then checks in order
 * whether the player went unsensed, combat stopped, the creature strayed too far or no path
 * exists. On a give-up it clears the target, delays retargeting, remembers a pathless target for
 * FindEnemyPatch and marks the creature to walk back, which ReturnPatch carries out. It also spots
 * the moment vanilla drops the target by itself and applies the same delay and return.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace BetterEnemyAI
{
    [HarmonyPatch(typeof(MonsterAI), "UpdateTarget")]
    internal static class ChasePatch
    {
        /// <summary>
        /// Seconds after being hurt or attacking during which the distance and path checks are
        /// skipped and the unreachable clock is reset.
        /// </summary>
        private const float CombatGrace = 5.0f;
        private const float PathCheckInterval = 1f;
        /// <summary>
        /// Radius around the target searched for player-placed pieces.
        /// </summary>
        private const float BaseRadius = 12f;
        /// <summary>
        /// Seconds a chase record survives without a player target, so a brief loss resumes the
        /// same chase with its original start point.
        /// </summary>
        private const float ChaseMemory = 5.0f;

        /// <summary>
        /// Called with false so a creature that gives up is no longer alerted.
        /// </summary>
        private static readonly MethodInfo setAlerted = AccessTools.Method(typeof(BaseAI), "SetAlerted");
        /// <summary>
        /// Open-instance delegate whose first argument is the AI whose path is checked.
        /// </summary>
        private static readonly Func<BaseAI, Vector3, bool> havePath =
            AccessTools.MethodDelegate<Func<BaseAI, Vector3, bool>>(AccessTools.Method(typeof(BaseAI), "HavePath", new[] { typeof(Vector3) }));

        /// <summary>
        /// True only when no path has existed continuously for longer than seconds and the target
        /// was not near player buildings at the last check; zero or negative seconds disables this,
        /// and flying creatures never count. Example: seconds 10, first failed check at 100 s, so
        /// at 111 s 111 - 100 = 11 &gt; 10 gives the result !NearBase.
        /// </summary>
        private static bool IsUnreachable(MonsterAI ai, Character character, AiState state, Character target, float seconds)
        {
            if (seconds <= 0f || character.IsFlying())
            {
                return false;
            }

            // Pathfinding is the expensive part, so it's checked about once a second.
            if (Time.time >= state.NextPathCheck)
            {
                state.NextPathCheck = Time.time + PathCheckInterval;
                if (havePath(ai, target.transform.position))
                {
                    // A found path restarts the clock, so the failures must run without a break.
                    state.UnreachableSince = -1f;
                    state.NearBase = false;
                }
                else
                {
                    if (state.UnreachableSince < 0f)
                    {
                        state.UnreachableSince = Time.time;
                    }

                    // Only creatures that attack player objects can be kept on the chase by nearby
                    // structures.
                    state.NearBase = ai.m_attackPlayerObjects && NearPlayerBuildings(target.transform.position);
                }
            }

            // Between checks the cached UnreachableSince and NearBase from the last check decide.
            if (state.UnreachableSince < 0f || Time.time - state.UnreachableSince <= seconds)
            {
                return false;
            }

            return !state.NearBase;
        }

        /// <summary>
        /// Reused buffer, cleared on each call.
        /// </summary>
        private static readonly List<Piece> nearbyPieces = new List<Piece>();

        /// <summary>
        /// Returns on the first player-placed piece within BaseRadius; null entries are skipped.
        /// </summary>
        private static bool NearPlayerBuildings(Vector3 position)
        {
            nearbyPieces.Clear();
            Piece.GetAllPiecesInRadius(position, BaseRadius, nearbyPieces);
            foreach (Piece piece in nearbyPieces)
            {
                if (piece != null && piece.IsPlacedByPlayer())
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// The Postfix tests these in declaration order, and the first match wins.
        /// </summary>
        private enum GiveUpReason { None, NotSensed, NoCombat, TooFar, NoPath }

        /// <summary>
        /// Private AI fields come in through Harmony's triple-underscore injection; writes to the
        /// ref ones go back to the creature.
        /// </summary>
        private static void Postfix(
            MonsterAI __instance,
            Character ___m_character,
            ref Character ___m_targetCreature,
            ref StaticTarget ___m_targetStatic,
            float ___m_timeSinceSensedTargetCreature,
            ref float ___m_timeSinceAttacking,
            ref float ___m_updateTargetTimer,
            float ___m_timeSinceHurt)
        {
            AiState state = AiState.Get(__instance);
            Character target = ___m_targetCreature;
            bool hunting = __instance.HuntPlayer();
            // Raid hunters are only handled when AffectRaidMonsters is set.
            bool affected = Plugin.Affects(___m_character, state) && (!hunting || Plugin.AffectRaidMonsters.Value);

            if (target == null || !target.IsPlayer())
            {
                if (state.ChaseTarget == null)
                {
                    return;
                }

                // Any unreachable clock from the player chase is dropped while there is no player
                // target.
                state.UnreachableSince = -1f;

                // Taken as the sign that vanilla itself just dropped the target: no target, not
                // alerted, the timer at exactly 5 and the attack timer at zero.
                bool vanillaGaveUp = target == null && !__instance.IsAlerted()
                    && ___m_updateTargetTimer == 5f && ___m_timeSinceAttacking == 0f;

                if (vanillaGaveUp)
                {
                    if (affected && state.Settings.ShortensChases)
                    {
                        VanillaGaveUp(__instance, state, ref ___m_updateTargetTimer, hunting);
                    }

                    EndChase(state);
                }
                else if (Time.time - state.LastPlayerTargetTime > ChaseMemory)
                {
                    EndChase(state);
                }

                return;
            }

            // Targeting that player again clears the no-path memory FindEnemyPatch reads.
            if (target == state.GaveUpOn)
            {
                state.GaveUpOn = null;
            }

            if (state.ChaseTarget == null)
            {
                state.ChaseStart = __instance.transform.position;
                state.ChaseStartTime = Time.time;
                state.Returning = false;                // stale state from a chase abandoned mid-walk
                state.UnreachableSince = -1f;           // a new chase starts with a clean clock
            }
            else if (state.ChaseTarget != target)
            {
                state.UnreachableSince = -1f;           // target changed
            }

            state.ChaseTarget = target;
            state.LastPlayerTargetTime = Time.time;

            if (!affected)
            {
                return;
            }

            CreatureSettings settings = state.Settings;
            float giveUpWhenNotSensed = settings.GiveUpWhenNotSensed;
            float giveUpWhenNoCombat = settings.GiveUpWhenNoCombat;
            float maxChaseDistance = settings.MaxChaseDistance;

            // Grace blocks only the distance and path checks; the sensed and combat checks still
            // apply.
            bool grace = ___m_timeSinceHurt <= CombatGrace || ___m_timeSinceAttacking <= CombatGrace;
            if (grace)
            {
                state.UnreachableSince = -1f;
            }

            float chaseAge = Time.time - state.ChaseStartTime;

            GiveUpReason giveUp = GiveUpReason.None;
            // A setting of zero or less disables its check. Example for NoCombat: limit 30, chase
            // age 40, last attack 35 s ago, last hurt 31 s ago, so every test exceeds 30.
            if (giveUpWhenNotSensed > 0f && ___m_timeSinceSensedTargetCreature > giveUpWhenNotSensed)
            {
                giveUp = GiveUpReason.NotSensed;
            }
            else if (giveUpWhenNoCombat > 0f && chaseAge > giveUpWhenNoCombat
                && ___m_timeSinceAttacking > giveUpWhenNoCombat && ___m_timeSinceHurt > giveUpWhenNoCombat)
            {
                giveUp = GiveUpReason.NoCombat;
            }
            else if (!grace && maxChaseDistance > 0f && Vector3.Distance(__instance.transform.position, state.ChaseStart) > maxChaseDistance)
            {
                giveUp = GiveUpReason.TooFar;
            }
            else if (!grace && IsUnreachable(__instance, ___m_character, state, target, settings.GiveUpWhenUnreachable))
            {
                giveUp = GiveUpReason.NoPath;
            }

            if (giveUp == GiveUpReason.None)
            {
                return;
            }

            Plugin.Debug(state.PrefabName + " gave up the chase: " + Describe(giveUp, settings));

            // Raid hunters stay alerted and don't walk back; they only lose the target.
            if (!hunting)
            {
                setAlerted.Invoke(__instance, new object[] { false });
            }

            ___m_targetCreature = null;
            ___m_targetStatic = null;
            ___m_timeSinceAttacking = 0f;
            // Delays the next target search; a negative setting clamps to zero.
            ___m_updateTargetTimer = Mathf.Max(settings.IgnoreAfterGiveUp, 0f);

            // Only a missing path marks the player to be skipped by later enemy searches.
            if (giveUp == GiveUpReason.NoPath)
            {
                state.GaveUpOn = target;
                state.GaveUpTime = Time.time;
            }

            EndChase(state);

            // The chase start becomes the spot the creature walks back to.
            if (!hunting)
            {
                StartReturn(__instance, state, settings, state.ChaseStart);
            }
        }

        /// <summary>
        /// Text for the debug log; the default branch covers NoPath.
        /// </summary>
        private static string Describe(GiveUpReason reason, CreatureSettings settings)
        {
            switch (reason)
            {
                case GiveUpReason.NotSensed:
                    return "couldn't see or hear the target";
                case GiveUpReason.NoCombat:
                    return "no combat for " + settings.GiveUpWhenNoCombat + " s";
                case GiveUpReason.TooFar:
                    return "chased farther than " + settings.MaxChaseDistance + " m";
                default:
                    return "no path to the target";
            }
        }

        /// <summary>
        /// ChaseStart and the times are left as they are; the next chase overwrites them because
        /// ChaseTarget is null.
        /// </summary>
        private static void EndChase(AiState state)
        {
            state.ChaseTarget = null;
            state.UnreachableSince = -1f;
            state.NearBase = false;
        }

        // Vanilla already dropped the target; this decides how long to stay ignorant and whether to go home.
        private static void VanillaGaveUp(MonsterAI ai, AiState state, ref float updateTargetTimer, bool hunting)
        {
            CreatureSettings settings = state.Settings;
            Plugin.Debug(state.PrefabName + " gave up the chase (vanilla's own rules)");
            // Keeps the longer wait: vanilla 5 and setting 20 give 20, setting 2 leaves 5.
            updateTargetTimer = Mathf.Max(updateTargetTimer, settings.IgnoreAfterGiveUp);

            // Walks back only for non-hunters with no vanilla chase limit of their own.
            if (!hunting && ai.m_maxChaseDistance <= 0f)
            {
                StartReturn(ai, state, settings, state.ChaseStart);
            }
        }

        /// <summary>
        /// Nothing happens when returning is off or the creature is within ArriveDistance + 2 = 4 m
        /// horizontally; otherwise it seeds the progress tracking that ReturnPatch reads.
        /// </summary>
        private static void StartReturn(MonsterAI ai, AiState state, CreatureSettings settings, Vector3 home)
        {
            float distance = Utils.DistanceXZ(ai.transform.position, home);
            if (!settings.ReturnAfterGiveUp || distance <= ReturnPatch.ArriveDistance + 2f)
            {
                return;
            }

            state.Returning = true;
            state.ReturnTarget = home;
            state.ReturnBestDistance = distance;
            state.ReturnProgressTime = Time.time;
        }
    }
}
