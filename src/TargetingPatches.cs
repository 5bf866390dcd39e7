/*
 * Three patches share AiState with the chase logic. FindEnemyPatch hides a player the creature
 * gave up on for lack of a path from BaseAI.FindEnemy by setting that player's m_aiSkipTarget for
 * one call and restoring it afterwards. ReturnPatch takes over IdleMovement to walk a returning
 * creature to its chase start until it arrives or stops making progress. SleepPatch records which
 * creature is in UpdateTarget so Player.OnTargeted can be skipped while that creature is being
 * tamed.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace BetterEnemyAI
{
    [HarmonyPatch(typeof(BaseAI), "FindEnemy")]
    internal static class FindEnemyPatch
    {
        /// <summary>
        /// Seconds after which a no-path give-up is forgotten.
        /// </summary>
        private const float GaveUpMemory = 120f;

        private static readonly Func<BaseAI, Vector3, bool> havePath =
            AccessTools.MethodDelegate<Func<BaseAI, Vector3, bool>>(AccessTools.Method(typeof(BaseAI), "HavePath", new[] { typeof(Vector3) }));

        // Creatures give up chases they can't reach — this makes them not even start one.
        private static Character skipped;

        /// <summary>
        /// The record is dropped when older than GaveUpMemory, the player is dead, the creature is
        /// no longer affected or a path now exists. Example: gave up at 100 s, so at 230 s 130 &gt;
        /// 120 and the player is targetable again.
        /// </summary>
        private static void Prefix(BaseAI __instance, Character ___m_character)
        {
            skipped = null;
            MonsterAI ai = __instance as MonsterAI;
            if (ai == null)
            {
                return;
            }

            AiState state = AiState.Get(ai);
            Character gaveUp = state.GaveUpOn;
            if (gaveUp == null)
            {
                return;
            }

            if (Time.time - state.GaveUpTime > GaveUpMemory || gaveUp.IsDead()
                || !Plugin.Affects(___m_character, state) || havePath(ai, gaveUp.transform.position))
            {
                state.GaveUpOn = null;
                return;
            }

            // A flag already set elsewhere is left alone and not recorded, so the Finalizer won't
            // clear a flag it didn't set.
            if (gaveUp.m_aiSkipTarget)
            {
                return;
            }

            gaveUp.m_aiSkipTarget = true;
            skipped = gaveUp;
        }

        /// <summary>
        /// Drops the result if FindEnemy still returned the skipped player.
        /// </summary>
        private static void Postfix(ref Character __result)
        {
            if (skipped != null && __result == skipped)
            {
                __result = null;
            }
        }

        /// <summary>
        /// Finalizers run even when FindEnemy throws, so the flag is always restored.
        /// </summary>
        private static void Finalizer()
        {
            if (skipped != null)
            {
                skipped.m_aiSkipTarget = false;
            }

            skipped = null;
        }
    }

    [HarmonyPatch(typeof(BaseAI), "IdleMovement")]
    internal static class ReturnPatch
    {
        /// <summary>
        /// Also sets the 4 m threshold StartReturn uses.
        /// </summary>
        internal const float ArriveDistance = 2f;
        /// <summary>
        /// The walk stops if the best distance hasn't improved by Progress metres within this many
        /// seconds.
        /// </summary>
        private const float StuckTime = 4f;
        private const float Progress = 1f;

        private static readonly Func<BaseAI, float, Vector3, float, bool, bool> moveTo =
            AccessTools.MethodDelegate<Func<BaseAI, float, Vector3, float, bool, bool>>(
                AccessTools.Method(typeof(BaseAI), "MoveTo", new[] { typeof(float), typeof(Vector3), typeof(float), typeof(bool) }));

        /// <summary>
        /// Returning false skips vanilla idle movement while walking back; __0 is IdleMovement's
        /// float argument, passed on to MoveTo. Example: best 30 m, so 29.5 m is no progress and
        /// 28.9 m resets the stuck timer.
        /// </summary>
        private static bool Prefix(BaseAI __instance, float __0, Character ___m_character)
        {
            MonsterAI ai = __instance as MonsterAI;
            if (ai == null)
            {
                return true;
            }

            AiState state = AiState.Get(ai);
            if (!state.Returning)
            {
                return true;
            }

            // A creature that is no longer affected stops returning.
            if (!Plugin.Affects(___m_character, state))
            {
                state.Returning = false;
                return true;
            }

            float distance = Utils.DistanceXZ(ai.transform.position, state.ReturnTarget);
            if (distance < state.ReturnBestDistance - Progress)
            {
                state.ReturnBestDistance = distance;
                state.ReturnProgressTime = Time.time;
            }

            // Returning true lets vanilla idle movement run in the same call.
            if (distance <= ArriveDistance || Time.time - state.ReturnProgressTime > StuckTime)
            {
                state.Returning = false;
                return true;
            }

            moveTo(ai, __0, state.ReturnTarget, ArriveDistance, false);
            return false;
        }
    }

    // While a creature is being tamed, its targeting doesn't count as targeting the player,
    // so it doesn't keep the player from sleeping when the setting is on.
    internal static class SleepPatch
    {
        /// <summary>
        /// Delegate to Tameable.GetTameness.
        /// </summary>
        private static readonly Func<Tameable, int> getTameness =
            AccessTools.MethodDelegate<Func<Tameable, int>>(AccessTools.Method(typeof(Tameable), "GetTameness"));

        /// <summary>
        /// The creature currently inside UpdateTarget, null otherwise.
        /// </summary>
        private static MonsterAI updating;

        /// <summary>
        /// Tamed or hungry creatures, and those with no tameness yet, don't count.
        /// </summary>
        private static bool IsBeingTamed(MonsterAI ai)
        {
            Tameable tameable = ai.GetComponent<Tameable>();
            return tameable != null && !tameable.IsTamed() && !tameable.IsHungry() && getTameness(tameable) > 0;
        }

        [HarmonyPatch(typeof(MonsterAI), "UpdateTarget")]
        private static class TrackUpdatingCreature
        {
            private static void Prefix(MonsterAI __instance)
            {
                updating = __instance;
            }

            private static void Finalizer()
            {
                // Runs even if UpdateTarget throws, so no creature stays recorded.
                updating = null;
            }
        }

        [HarmonyPatch(typeof(Player), "OnTargeted")]
        private static class IgnoreTamingCreatures
        {
            /// <summary>
            /// Skips OnTargeted only when the mod and the setting are on and the call comes from a
            /// creature being tamed during its UpdateTarget.
            /// </summary>
            private static bool Prefix()
            {
                return updating == null
                    || !Plugin.Enabled.Value || !Plugin.TamingDoesntBlockSleep.Value
                    || !IsBeingTamed(updating);
            }
        }
    }
}
