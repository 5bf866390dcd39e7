/*
 * Before each MonsterAI.UpdateAI, CirclingPatch saves the creature's own circling values once and
 * overwrites them from its settings. It may also mark that AI as Retreater (flying, HitAndRetreat)
 * or Repositioner (ground, front arc under 180). The marks are static, cleared at the start and
 * end of every update, so RetreatPatch and RepositionPatch only take over
 * RandomMovementArroundPoint calls made during the marked AI's own update. They also step aside
 * unless the call circles the AI's current target and is not a periodic circle. Those two patches
 * replace the movement: flyers orbit and hover at retreat distance, and ground attackers walk back
 * to a front spot or hold at a stand distance facing the target. RunUpPatch works separately on
 * IdleMovement, making an unarmed humanoid whose inventory weapons all have a minimum range back
 * out past it before rushing in.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace BetterEnemyAI;

/// <summary>Adjusts the circling flags of affected enemies before each AI update and marks the enemy whose movement the patches below take over.</summary>
[HarmonyPatch(typeof(MonsterAI), nameof(MonsterAI.UpdateAI))]
internal static class CirclingPatch
{
    internal static MonsterAI? Retreater;
    internal static MonsterAI? Repositioner;

    /// <summary>
    /// Reflection handle for the private pause timer read by IsPeriodicCircle.
    /// </summary>
    private static readonly FieldInfo pauseTimer = AccessTools.Field(typeof(MonsterAI), "m_pauseTimer");

    private static void Prefix(MonsterAI __instance, Character ___m_character)
    {
        // Cleared here as well as in Postfix, so no mark from an earlier update can carry into
        // this one.
        Retreater = null;
        Repositioner = null;
        AiState state = AiState.Get(__instance);
        if (!Plugin.Affects(___m_character, state))
        {
            // The creature is no longer handled, for example after being tamed or with the mod
            // switched off. Its own circling values are written back once, and the AI is left
            // untouched from then on.
            if (state.Modified)
            {
                __instance.m_circulateWhileCharging = state.Circulate;
                __instance.m_circulateWhileChargingFlying = state.CirculateFlying;
                __instance.m_circleTargetInterval = state.CircleInterval;
                state.Modified = false;
            }
            return;
        }

        // The snapshot is taken only while the fields still hold the creature's own values; taking
        // it later would save the mod's overrides as if they were the creature's own.
        if (!state.Modified)
        {
            state.Circulate = __instance.m_circulateWhileCharging;
            state.CirculateFlying = __instance.m_circulateWhileChargingFlying;
            state.CircleInterval = __instance.m_circleTargetInterval;
            state.Modified = true;
        }

        CreatureSettings settings = state.Settings;
        bool avoidsLand = __instance.m_avoidLand;
        bool swims = ___m_character.IsSwimming();
        // True only when the arc test can matter. At 180 every position counts as in front, so
        // repositioning has nothing to do.
        bool noCircle = settings.NoCircleAfterAttack && settings.GroundFrontArc < 180f;

        // Worked cases for a creature that circles by itself. With NoCircleAfterAttack off,
        // circling stays on. With it on and arc under 180, circling stays on so RepositionPatch
        // can take those calls over. With it on and arc 180, circling is switched off. Creatures
        // that avoid land always keep their own setting.
        __instance.m_circulateWhileCharging = state.Circulate && (avoidsLand || !settings.NoCircleAfterAttack || noCircle);
        FlyingMode mode = settings.FlyingAfterAttack;
        // Hover switches flying circling off; Vanilla and HitAndRetreat keep it, the latter so
        // RetreatPatch has calls to take over.
        __instance.m_circulateWhileChargingFlying = state.CirculateFlying && mode != FlyingMode.Hover;
        // A zero interval also makes IsPeriodicCircle return false straight away.
        __instance.m_circleTargetInterval = settings.NoPeriodicCircling && !avoidsLand ? 0f : state.CircleInterval;

        if (___m_character.IsFlying())
        {
            // Requires the creature's own flying-circling flag, so flyers that never circle are
            // not taken over.
            if (mode == FlyingMode.HitAndRetreat && state.CirculateFlying)
            {
                Retreater = __instance;
            }
        }
        else if (noCircle && state.Circulate && !avoidsLand && !swims)
        {
            Repositioner = __instance;
        }
    }

    private static void Postfix()
    {
        Retreater = null;
        Repositioner = null;
    }

    /// <summary>
    /// Returns true when a circling call looks periodic rather than part of waiting after an
    /// attack, so the take-over patches let vanilla handle it. It is false whenever the interval is
    /// 0 or less. Otherwise it is true when the pause timer has passed the interval, or when the
    /// radius equals m_circleTargetDistance but not m_randomMoveRange.
    /// </summary>
    internal static bool IsPeriodicCircle(MonsterAI ai, float distance)
    {
        if (ai.m_circleTargetInterval <= 0f) return false;
        if ((float)pauseTimer.GetValue(ai) > ai.m_circleTargetInterval) return true;
        return Mathf.Approximately(distance, ai.m_circleTargetDistance) && !Mathf.Approximately(distance, ai.m_randomMoveRange);
    }
}

/// <summary>Makes flying enemies that back off from you hang back at a distance and drift around you, still facing you.</summary>
[HarmonyPatch(typeof(BaseAI), nameof(BaseAI.RandomMovementArroundPoint))]
internal static class RetreatPatch
{
    /// <summary>
    /// A gap longer than NewRetreatAfter between calls starts a new orbit. OrbitSpeed is in degrees
    /// per second, the lag times are exponential time constants in seconds, and the remaining
    /// values are metres.
    /// </summary>
    private const float NewRetreatAfter = 0.5f;
    private const float OrbitSpeed = 30f;
    private const float CenterLag = 1.5f;
    private const float SteerSmoothing = 0.45f;
    private const float HoverHeight = 2.5f;
    private const float RadiusWobble = 1.5f;
    private const float HeightWobble = 0.8f;

    private static int solidMask;

    private static readonly Action<BaseAI, Vector3> lookTowards = AccessTools.MethodDelegate<Action<BaseAI, Vector3>>(
        AccessTools.Method(typeof(BaseAI), "LookTowards", new[] { typeof(Vector3) }));

    private static readonly Action<BaseAI> chargeStop = AccessTools.MethodDelegate<Action<BaseAI>>(
        AccessTools.Method(typeof(BaseAI), "ChargeStop"));

    /// <summary>
    /// __0 is the frame delta, __1 the centre point and __2 the radius. Returning false skips the
    /// original movement entirely.
    /// </summary>
    private static bool Prefix(BaseAI __instance, float __0, Vector3 __1, float __2, Character ___m_character)
    {
        MonsterAI? flyer = CirclingPatch.Retreater;
        if (flyer == null || flyer != __instance) return true;

        Character target = flyer.GetTargetCreature();
        // Only circling centred on the current target, within 0.1 m, is taken over.
        if (target == null || (target.transform.position - __1).sqrMagnitude > 0.01f) return true;
        if (CirclingPatch.IsPeriodicCircle(flyer, __2)) return true;

        AiState state = AiState.Get(flyer);
        CreatureSettings settings = state.Settings;
        float delta = __0;
        float wander = Mathf.Max(settings.FlyingWander, 0f);

        Vector3 pos = flyer.transform.position;
        // A fresh orbit starts at the flyer's current bearing from the target. The radius is
        // RetreatDistance (at least 1 m) scaled by 0.9 to 1.2, so the default of 6 gives 5.4 to
        // 7.2 m.
        if (Time.time - state.LastRetreatTime > NewRetreatAfter)
        {
            Vector3 away = pos - __1;
            away.y = 0f;
            // Directly above the target there is no horizontal bearing, so the direction behind
            // the flyer is used instead.
            if (away.sqrMagnitude < 0.01f) away = -flyer.transform.forward;
            state.OrbitCenter = __1;
            state.OrbitAngle = Mathf.Atan2(away.x, away.z) * Mathf.Rad2Deg;
            state.OrbitRadius = Mathf.Max(settings.RetreatDistance, 1f) * UnityEngine.Random.Range(0.9f, 1.2f);
            state.Move = Vector3.zero;
            state.Running = true;
        }
        state.LastRetreatTime = Time.time;

        // The centre follows the target exponentially with a 1.5 s time constant. A 0.1 s frame
        // closes about 6.5% of the gap, which keeps the orbit from jerking with every target step.
        state.OrbitCenter = Vector3.Lerp(state.OrbitCenter, __1, 1f - Mathf.Exp(-delta / CenterLag));

        float t = Time.time;
        float seed = state.NoiseSeed;
        // Centred noise, roughly -1.25 to 1.25 because HoverHeight is reused as the scale. It
        // turns the orbit about ±37.5 degrees per second at wander 1 and can reverse direction,
        // giving loose drifting rather than steady circling.
        float drift = (Mathf.PerlinNoise(seed, t * 0.25f) - 0.5f) * HoverHeight;
        state.OrbitAngle += drift * OrbitSpeed * wander * delta;

        float arc = Mathf.Clamp(settings.FlyingFrontArc, 0f, 180f);
        if (arc < 180f)
        {
            Vector3 facing = target.transform.forward;
            float targetAngle = Mathf.Atan2(facing.x, facing.z) * Mathf.Rad2Deg;
            float deviation = Mathf.DeltaAngle(targetAngle, state.OrbitAngle);
            // With arc 90 and the target facing 0 degrees, an orbit at 150 degrees gives deviation
            // 150. It is pulled toward 90 at 60 degrees per second, on the same side it was on.
            if (Mathf.Abs(deviation) > arc)
            {
                state.OrbitAngle = Mathf.MoveTowardsAngle(state.OrbitAngle, targetAngle + Mathf.Sign(deviation) * arc, OrbitSpeed * 2f * delta);
            }
        }

        // The radius wobbles by up to ±1.5 m times wander, so at wander 0 it holds exactly at
        // OrbitRadius.
        float radius = state.OrbitRadius + (Mathf.PerlinNoise(seed + 13.1f, t * 0.3f) - 0.5f) * 2f * RadiusWobble * wander;
        float bearing = state.OrbitAngle * Mathf.Deg2Rad;
        Vector3 goal = state.OrbitCenter + new Vector3(Mathf.Sin(bearing), 0f, Mathf.Cos(bearing)) * radius;
        // The goal sits 2.5 m above the centre, bobbing up to ±0.8 m. The wander factor for height
        // is capped at 1, so wander 2 does not raise the bob.
        goal.y = state.OrbitCenter.y + HoverHeight + (Mathf.PerlinNoise(seed + 47.9f, t * 0.35f) - 0.5f) * 2f * HeightWobble * Mathf.Min(wander, 1f);
        goal = KeepAboveGround(flyer, goal);

        Vector3 toGoal = goal - pos;
        float dist = toGoal.magnitude;
        // Full speed beyond 2 m and proportional inside it; at 1 m the magnitude is 0.5. Within
        // 0.1 m it is zero, so the flyer settles instead of jittering.
        Vector3 rawMove = dist > 0.1f ? (toGoal / dist) * Mathf.Clamp01(dist / 2f) : Vector3.zero;
        // Steering is smoothed with a 0.45 s time constant, so direction changes ease in.
        state.Move = Vector3.Lerp(state.Move, rawMove, 1f - Mathf.Exp(-delta / SteerSmoothing));

        // Hysteresis between 3 and 6 m: the flyer runs until within 3 m and only runs again once
        // beyond 6 m. In between it keeps its previous mode.
        if (state.Running && dist < 3f) state.Running = false;
        else if (!state.Running && dist > 6f) state.Running = true;

        Vector3 toTarget = target.GetTopPoint() - pos;
        toTarget.y = 0f;
        Vector3 currentMoveXZ = new Vector3(state.Move.x, 0f, state.Move.z);
        Vector3 lookDir = toTarget;
        if (currentMoveXZ.sqrMagnitude > 0.0001f && toTarget.sqrMagnitude > 0.0001f)
        {
            // The flyer faces the target while nearly still and turns toward its travel direction
            // as it speeds up. It fully faces travel once the horizontal move reaches about 0.67.
            lookDir = Vector3.Slerp(toTarget.normalized, currentMoveXZ.normalized, Mathf.Clamp01(currentMoveXZ.magnitude * 1.5f));
        }

        // Any charge in progress is cancelled before the flyer is steered, so the retreat is not
        // mixed with a dive.
        chargeStop(flyer);
        lookTowards(flyer, lookDir);
        ___m_character.SetRun(state.Running);
        ___m_character.SetMoveDir(state.Move);
        return false;
    }

    private static Vector3 KeepAboveGround(MonsterAI ai, Vector3 point)
    {
        // The mask is built on first use and then reused.
        if (solidMask == 0) solidMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
        float ground = ZoneSystem.instance.GetGroundHeight(point);
        // Takes the higher of the terrain height and the first solid surface below, so rooftops
        // and rocks count. The ray starts 0.3 m above the point so a goal slightly inside a
        // surface still hits it.
        if (Physics.Raycast(point + Vector3.up * 0.3f, Vector3.down, out RaycastHit hit, 60f, solidMask, QueryTriggerInteraction.Ignore))
        {
            ground = Mathf.Max(ground, hit.point.y);
        }
        // The goal is raised to at least the creature's minimum flying altitude plus 0.5 m over
        // that surface; it is never lowered.
        float minimum = ground + ai.m_flyAltitudeMin + 0.5f;
        if (point.y < minimum) point.y = minimum;
        return point;
    }
}

/// <summary>Holds still and faces the target before recharging its next attack. Moves back to a front spot first if it is beside or behind the target.</summary>
[HarmonyPatch(typeof(BaseAI), nameof(BaseAI.RandomMovementArroundPoint))]
internal static class RepositionPatch
{
    /// <summary>
    /// Gap is the space added beyond both radii. BackInFront sets the hysteresis: with arc 90,
    /// repositioning starts beyond 90 degrees and ends under 63.
    /// </summary>
    private const float Gap = 1.5f;
    private const float BackInFront = 0.7f;
    private const float MinRangeMargin = 1f;
    private const float TooCloseMargin = 0.75f;

    private static readonly Func<BaseAI, float, Vector3, float, bool, bool> moveTo = AccessTools.MethodDelegate<Func<BaseAI, float, Vector3, float, bool, bool>>(
        AccessTools.Method(typeof(BaseAI), "MoveTo", new[] { typeof(float), typeof(Vector3), typeof(float), typeof(bool) }));
    private static readonly Action<BaseAI, Vector3> lookAt = AccessTools.MethodDelegate<Action<BaseAI, Vector3>>(
        AccessTools.Method(typeof(BaseAI), "LookAt", new[] { typeof(Vector3) }));
    private static readonly Action<BaseAI> stopMoving = AccessTools.MethodDelegate<Action<BaseAI>>(
        AccessTools.Method(typeof(BaseAI), "StopMoving"));
    private static readonly Action<BaseAI> chargeStop = AccessTools.MethodDelegate<Action<BaseAI>>(
        AccessTools.Method(typeof(BaseAI), "ChargeStop"));

    private static bool Prefix(BaseAI __instance, float __0, Vector3 __1, float __2, Character ___m_character)
    {
        MonsterAI? attacker = CirclingPatch.Repositioner;
        if (attacker == null || attacker != __instance) return true;

        Character target = attacker.GetTargetCreature();
        // Same filter as RetreatPatch: only circling around the current target, and not periodic
        // circling.
        if (target == null || (target.transform.position - __1).sqrMagnitude > 0.01f) return true;
        if (CirclingPatch.IsPeriodicCircle(attacker, __2)) return true;

        AiState state = AiState.Get(attacker);
        float arc = Mathf.Clamp(state.Settings.GroundFrontArc, 0f, 180f);
        Vector3 pos = attacker.transform.position;
        Vector3 fromTarget = pos - __1;
        fromTarget.y = 0f;

        Vector3 facing = target.transform.forward;
        float targetAngle = Mathf.Atan2(facing.x, facing.z) * Mathf.Rad2Deg;
        float heading = Mathf.Atan2(fromTarget.x, fromTarget.z) * Mathf.Rad2Deg;
        // Signed angle of the attacker's position around the target, measured from where the
        // target faces; 0 means straight in front.
        float deviation = Mathf.DeltaAngle(targetAngle, heading);

        float stand = StandDistance(___m_character, target);

        // Chargers never reposition, so they are not held off from the contact their attacks
        // depend on. Between 0.7 and 1 times the arc the previous decision stands.
        if (state.IsCharger(___m_character))
        {
            state.Repositioning = false;
        }
        else if (Mathf.Abs(deviation) > arc)
        {
            state.Repositioning = true;
        }
        else if (Mathf.Abs(deviation) < arc * BackInFront)
        {
            state.Repositioning = false;
        }

        chargeStop(attacker);

        if (state.Repositioning)
        {
            // The goal is on the attacker's current side, halfway to the arc edge, just beyond
            // stand distance. With arc 90, target facing 0 degrees and the attacker at -130, it
            // walks to the -45 degree spot.
            float sign = deviation < 0f ? -1f : 1f;
            float bearing = (targetAngle + sign * arc * 0.5f) * Mathf.Deg2Rad;
            Vector3 goal = __1 + new Vector3(Mathf.Sin(bearing), 0f, Mathf.Cos(bearing)) * (stand + 0.5f);
            moveTo(attacker, __0, goal, 0.5f, true);
            return false;
        }

        float distance = fromTarget.magnitude;
        // The holding band runs from stand-0.75 to stand+0.5, so 2.25 to 3.5 m for a stand of 3.
        // Farther than that it closes in; nearer, it steps back to stand distance.
        if (distance > stand + 0.5f)
        {
            moveTo(attacker, __0, __1, stand, true);
        }
        else if (distance < stand - TooCloseMargin)
        {
            // If the attacker is on top of the target, it backs away along its own facing.
            Vector3 away = distance > 0.01f ? fromTarget / distance : -attacker.transform.forward;
            moveTo(attacker, __0, __1 + away * stand, 0.5f, true);
        }
        else
        {
            stopMoving(attacker);
            lookAt(attacker, target.GetTopPoint());
        }
        return false;
    }

    /// <summary>
    /// Without a weapon that has a minimum range, the distance is the two radii plus Gap. With one,
    /// it is pushed out to the minimum plus 1 m, then capped at 0.3 m inside the maximum reach
    /// where that cap is above the raised value. Radii 0.5 and 0.5, minimum 3 and range 6 give
    /// max(2.5, 4) = 4; the cap of 6.2 doesn't bind, so the result is 4.
    /// </summary>
    private static float StandDistance(Character character, Character target)
    {
        float contact = character.GetRadius() + target.GetRadius() + Gap;
        Humanoid? humanoid = character as Humanoid;
        ItemDrop.ItemData? weapon = humanoid != null ? humanoid.GetCurrentWeapon() : null;
        if (weapon == null) return contact;

        float minimum = weapon.m_shared.m_aiAttackRangeMin;
        if (minimum <= 0f) return contact;

        contact = Mathf.Max(contact, minimum + MinRangeMargin);
        float maximum = weapon.m_shared.m_aiAttackRange + target.GetRadius();
        if (maximum > minimum + MinRangeMargin) contact = Mathf.Min(contact, maximum - 0.3f);
        return contact;
    }
}

/// <summary>Lets a ground enemy whose attacks have a minimum range back off beyond it before its next attack rush.</summary>
[HarmonyPatch(typeof(BaseAI), nameof(BaseAI.IdleMovement))]
internal static class RunUpPatch
{
    /// <summary>
    /// RunUpProgress serves three roles: the gap in seconds that restarts progress tracking, the
    /// distance in metres that counts as progress, and the arrival radius passed to MoveTo.
    /// </summary>
    private const float Margin = 1f;
    private const float RunUpProgress = 0.5f;
    private const float RunUpStuckTime = 2f;
    private const float RunUpPause = 3f;

    private static readonly Func<BaseAI, float, Vector3, float, bool, bool> moveTo = AccessTools.MethodDelegate<Func<BaseAI, float, Vector3, float, bool, bool>>(
        AccessTools.Method(typeof(BaseAI), "MoveTo", new[] { typeof(float), typeof(Vector3), typeof(float), typeof(bool) }));

    private static readonly FieldInfo updateWeaponTimer = AccessTools.Field(typeof(MonsterAI), "m_updateWeaponTimer");

    private static bool Prefix(BaseAI __instance, float __0, Character ___m_character)
    {
        MonsterAI? ai = __instance as MonsterAI;
        if (ai == null) return true;

        Humanoid? humanoid = ___m_character as Humanoid;
        // Only unarmed, ground-bound humanoids that don't avoid land are handled; any equipped
        // weapon leaves vanilla in charge.
        if (humanoid == null || humanoid.GetCurrentWeapon() != null || ___m_character.IsFlying() || ___m_character.IsSwimming() || ai.m_avoidLand) return true;

        Character? target = ai.GetTargetCreature();
        if (target == null) return true;

        AiState state = AiState.Get(ai);
        if (state.Returning || !Plugin.Affects(___m_character, state) || !state.Settings.NoCircleAfterAttack) return true;

        float minRange = ShortestMinRange(humanoid);
        if (minRange <= 0f) return true;

        Vector3 offset = ai.transform.position - target.transform.position;
        offset.y = 0f;
        float distance = offset.magnitude;
        // Measured horizontally from the target's centre, so its radius is added. A minimum range
        // of 4 against a 0.5 m target gives 4.5 m.
        float minDistance = minRange + target.GetRadius();
        if (distance >= minDistance)
        {
            // The back-off has just ended, so the private weapon timer is reset to 0, once.
            if (state.RunUpPending)
            {
                updateWeaponTimer.SetValue(ai, 0f);
                state.RunUpPending = false;
            }
            return true;
        }

        // After getting stuck, vanilla keeps control until the pause ends.
        if (Time.time < state.RunUpBlockedUntil) return true;

        Vector3 pos = ai.transform.position;
        // A new back-off, or a gap of more than 0.5 s since the last call, restarts progress
        // tracking. Moving more than 0.5 m also restarts it. Staying within 0.5 m for over 2 s
        // counts as stuck and suspends back-offs for 3 s.
        if (!state.RunUpPending || Time.time - state.RunUpLastCall > RunUpProgress)
        {
            state.RunUpCheckPosition = pos;
            state.RunUpProgressTime = Time.time;
        }
        else if (Utils.DistanceXZ(pos, state.RunUpCheckPosition) > RunUpProgress)
        {
            state.RunUpCheckPosition = pos;
            state.RunUpProgressTime = Time.time;
        }
        else if (Time.time - state.RunUpProgressTime > RunUpStuckTime)
        {
            Plugin.Debug($"{state.PrefabName} can't back off for a run-up, left to vanilla for a moment");
            state.RunUpPending = false;
            state.RunUpBlockedUntil = Time.time + RunUpPause;
            return true;
        }
        state.RunUpLastCall = Time.time;

        Vector3 back = distance > 0.01f ? offset / distance : -ai.transform.forward;
        // The goal lies along the current line from the target, 1 m beyond the minimum distance:
        // 5.5 m for the example above.
        moveTo(ai, __0, target.transform.position + back * (minDistance + Margin), RunUpProgress, true);
        if (!state.RunUpPending) Plugin.Debug($"{state.PrefabName} backs off {minRange} m for a run-up");
        state.RunUpPending = true;
        return false;
    }

    /// <summary>
    /// Returns the smallest minimum range among inventory weapons, with negatives raised to 0. With
    /// no weapons it returns 0. A single weapon with zero minimum range makes the result 0, which
    /// disables run-ups and the charger check.
    /// </summary>
    internal static float ShortestMinRange(Humanoid humanoid)
    {
        float minimum = float.MaxValue;
        foreach (ItemDrop.ItemData item in humanoid.GetInventory().GetAllItems())
        {
            if (!item.IsWeapon()) continue;
            minimum = Mathf.Min(minimum, item.m_shared.m_aiAttackRangeMin);
        }
        return minimum == float.MaxValue ? 0f : Mathf.Max(minimum, 0f);
    }
}
