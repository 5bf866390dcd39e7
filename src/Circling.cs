using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace BetterEnemyAI
{
  /// <summary>
  /// MonsterAI circles while keeping its distance from the target. Changes that per the
  /// settings, restores the original values for creatures no longer affected, and picks
  /// the creatures whose circling is replaced.
  /// </summary>
  [HarmonyPatch(typeof(MonsterAI), "UpdateAI")]
  static class CirclingPatch
  {
    /// <summary>
    /// Creature currently updating whose circling is replaced by the retreat or the repositioning.
    /// </summary>
    internal static MonsterAI? Retreater;
    internal static MonsterAI? Repositioner;

    static void Prefix(MonsterAI __instance, Character ___m_character)
    {
      // Cleared here as well as in the postfix, because the postfix doesn't run when the update
      // throws, and a stale value would redirect another creature's circling.
      Retreater = null;
      Repositioner = null;

      var state = AiState.Get(__instance);
      if (!Plugin.Affects(___m_character, state))
      {
        // Only a creature whose values were changed gets them put back, and only once.
        if (state.Modified)
        {
          __instance.m_circulateWhileCharging = state.Circulate;
          __instance.m_circulateWhileChargingFlying = state.CirculateFlying;
          __instance.m_circleTargetInterval = state.CircleInterval;
          state.Modified = false;
        }
        return;
      }

      // The originals are saved once, before the first change, so later frames never take modified
      // values for originals.
      if (!state.Modified)
      {
        state.Circulate = __instance.m_circulateWhileCharging;
        state.CirculateFlying = __instance.m_circulateWhileChargingFlying;
        state.CircleInterval = __instance.m_circleTargetInterval;
        state.Modified = true;
      }

      var settings = state.Settings;
      var avoidLand = __instance.m_avoidLand;
      var swimming = ___m_character.IsSwimming();
      var frontalArc = settings.GroundFrontArc < 180f;
      var attackOnly = settings.NoCircleAfterAttack && frontalArc;
      // Left on for creatures limited to a frontal arc, because their circling is taken over by
      // RepositionPatch rather than turned off.
      __instance.m_circulateWhileCharging = state.Circulate && (avoidLand || !settings.NoCircleAfterAttack || attackOnly);
      var hover = settings.FlyingAfterAttack == FlyingMode.Hover;
      __instance.m_circulateWhileChargingFlying = state.CirculateFlying && !hover;
      // Creatures with m_avoidLand keep their own interval.
      __instance.m_circleTargetInterval = settings.NoPeriodicCircling && !avoidLand ? 0f : state.CircleInterval;

      if (___m_character.IsFlying())
      {
        // Only for creatures that circled while flying to begin with; hover is off here, so flying
        // circling stays on.
        if (settings.FlyingAfterAttack == FlyingMode.HitAndRetreat && state.CirculateFlying)
          Retreater = __instance;
      }
      else if (attackOnly && state.Circulate && !avoidLand && !swimming)
      {
        Repositioner = __instance;
      }
    }

    static void Postfix()
    {
      Retreater = null;
      Repositioner = null;
    }
  }

  /// <summary>
  /// Replaces the game's circling around the target for flying hit-and-retreat creatures
  /// with a smoothed orbit around a point trailing the target, at a wavering height above it.
  /// </summary>
  [HarmonyPatch(typeof(BaseAI), "RandomMovementArroundPoint")]
  static class RetreatPatch
  {
    /// <summary>
    /// How long without retreat calls before the next one starts a new orbit from where the creature is.
    /// </summary>
    const float NewRetreatAfter = 0.5f;

    /// <summary>
    /// How far the orbit angle drifts with the noise, in degrees per unit of noise and time.
    /// </summary>
    const float OrbitSpeed = 30f;

    /// <summary>
    /// Time constant for the orbit center following the target position.
    /// </summary>
    const float CenterLag = 1.5f;

    /// <summary>
    /// Time constant smoothing the movement direction between retreat calls,
    /// to keep the turn between them from being a snap.
    /// </summary>
    const float SteerSmoothing = 0.45f;

    /// <summary>
    /// Height of the orbit above its center.
    /// </summary>
    const float HoverHeight = 2.5f;

    /// <summary>
    /// The circling distance and height both drift around their base values with slow noise,
    /// so the orbit stays smooth but keeps changing shape.
    /// </summary>
    const float RadiusWobble = 1.5f;
    const float HeightWobble = 0.8f;

    static readonly System.Action<BaseAI, Vector3> lookTowards = AccessTools.MethodDelegate<System.Action<BaseAI, Vector3>>(AccessTools.Method(typeof(BaseAI), "LookTowards", [typeof(Vector3)]));
    static readonly System.Action<BaseAI> chargeStop = AccessTools.MethodDelegate<System.Action<BaseAI>>(AccessTools.Method(typeof(BaseAI), "ChargeStop"));

    static bool Prefix(BaseAI __instance, float __0, Vector3 __1, Character ___m_character)
    {
      // Only the creature whose update is running, and only when it circles its target's own
      // position (within 0.1 m), is taken over; every other call goes to the game.
      if (CirclingPatch.Retreater is not MonsterAI ai || ai != __instance)
        return true;
      if (ai.GetTargetCreature() is not Character target || (target.transform.position - __1).sqrMagnitude > 0.01f)
        return true;

      var state = AiState.Get(ai);
      var settings = state.Settings;
      // Used as the time step of the smoothing below: with 0.1 and CenterLag 1.5 the center moves
      // 1 - e^(-0.067), about 6.4%, of the way per call.
      var speed = __0;
      // A negative wander counts as 0, which stops the angle drift and both wobbles.
      var wander = Mathf.Max(settings.FlyingWander, 0f);
      var ownPosition = ai.transform.position;

      // A pause of over 0.5 s counts as a new retreat, so an old orbit isn't resumed from a stale
      // place.
      if (Time.time - state.LastRetreatTime > NewRetreatAfter)
      {
        // A new orbit starts from the creature's current bearing around the target.
        var awayOffset = ownPosition - __1;
        awayOffset.y = 0f;
        // Straight above or below the target there is no bearing, so the orbit starts behind the
        // creature.
        if (awayOffset.sqrMagnitude < 0.01f)
          awayOffset = -ai.transform.forward;
        state.OrbitCenter = __1;
        // Atan2(x, z) gives the bearing from +z, matching the Sin/Cos pair used to place the orbit
        // point.
        state.OrbitAngle = Mathf.Atan2(awayOffset.x, awayOffset.z) * Mathf.Rad2Deg;
        // At least 1 m, then scaled by 0.9 to 1.2: a RetreatDistance of 8 gives 7.2 to 9.6 m.
        state.OrbitRadius = Mathf.Max(settings.RetreatDistance, 1f) * Random.Range(0.9f, 1.2f);
        state.Move = Vector3.zero;
        state.Running = true;
      }
      state.LastRetreatTime = Time.time;

      // The point circled around trails the target, so the orbit follows it instead of circling a still point.
      state.OrbitCenter = Vector3.Lerp(state.OrbitCenter, __1, 1f - Mathf.Exp(-speed / CenterLag));
      var now = Time.time;
      var seed = state.NoiseSeed;

      // The orbit angle drifts back and forth with slow noise.
      var noise = (Mathf.PerlinNoise(seed, now * 0.25f) - 0.5f) * 2.5f;
      // Noise stays within ±1.25; at noise 1, wander 1 and a step of 0.1 the angle moves 3
      // degrees.
      state.OrbitAngle += noise * OrbitSpeed * wander * speed;

      // Circling within a frontal arc of the target instead of around all of it: the orbit
      // angle is kept within that arc of the target's facing.
      var frontArc = Mathf.Clamp(settings.FlyingFrontArc, 0f, 180f);
      if (frontArc < 180f)
      {
        var forward = target.transform.forward;
        var forwardAngle = Mathf.Atan2(forward.x, forward.z) * Mathf.Rad2Deg;
        var off = Mathf.DeltaAngle(forwardAngle, state.OrbitAngle);
        // The angle is pulled back to the arc edge on its own side, at most 60 degrees per unit of
        // step, so it doesn't jump across.
        if (Mathf.Abs(off) > frontArc)
          state.OrbitAngle = Mathf.MoveTowardsAngle(state.OrbitAngle, forwardAngle + Mathf.Sign(off) * frontArc, 60f * speed);
      }

      // Varies by up to ±1.5 m times wander around the orbit radius.
      var radius = state.OrbitRadius + (Mathf.PerlinNoise(seed + 13.1f, now * 0.3f) - 0.5f) * 2f * RadiusWobble * wander;
      var angle = state.OrbitAngle * Mathf.Deg2Rad;
      var orbitPos = state.OrbitCenter + new Vector3(Mathf.Sin(angle), 0f, Mathf.Cos(angle)) * radius;

      // Hovering above the orbit center with a wavering height, kept clear of the ground.
      orbitPos.y = state.OrbitCenter.y + HoverHeight + (Mathf.PerlinNoise(seed + 47.9f, now * 0.35f) - 0.5f) * 2f * HeightWobble * Mathf.Min(wander, 1f);
      // Ground clearance is applied after the wobble, so the wobble can't dip the point into
      // terrain.
      orbitPos = KeepAboveGround(ai, orbitPos);

      // Moving towards the orbit point, slowing down when close, with the movement
      // direction smoothed so the turns aren't a snap.
      var toOrbit = orbitPos - ownPosition;
      var distance = toOrbit.magnitude;
      // Full strength beyond 2 m and scaled down inside it, so 1 m away gives half; under 0.1 m
      // there is no usable direction.
      var orbitMove = distance > 0.1f ? toOrbit / distance * Mathf.Clamp01(distance / 2f) : Vector3.zero;
      state.Move = Vector3.Lerp(state.Move, orbitMove, 1f - Mathf.Exp(-speed / SteerSmoothing));

      // Running while far from the orbit point, with some hysteresis
      // so the speed doesn't flicker right at the threshold.
      if (state.Running && distance < 3f)
        state.Running = false;
      else if (!state.Running && distance > 6f)
        state.Running = true;

      // Facing between the target and the movement direction, more towards
      // the movement the faster the creature moves.
      var toTarget = target.GetTopPoint() - ownPosition;
      toTarget.y = 0f;
      var orbitDir = new Vector3(state.Move.x, 0f, state.Move.z);
      var look = toTarget;
      // The Slerp weight is the movement length times 1.5, so from about 0.67 on the creature
      // faces fully along its movement.
      if (orbitDir.sqrMagnitude > 0.0001f && toTarget.sqrMagnitude > 0.0001f)
        look = Vector3.Slerp(toTarget.normalized, orbitDir.normalized, Mathf.Clamp01(orbitDir.magnitude * 1.5f));

      // Stops any charge first, so the game's charge doesn't fight the orbit movement.
      chargeStop(ai);
      lookTowards(ai, look);
      ___m_character.SetRun(state.Running);
      ___m_character.SetMoveDir(state.Move);
      return false;
    }

    static Vector3 KeepAboveGround(MonsterAI ai, Vector3 point)
    {
      // Lowest allowed height: solid ground, plus the creature's minimum flying altitude, plus 0.5
      // m.
      var minimum = ZoneSystem.instance.GetSolidHeight(point) + ai.m_flyAltitudeMin + 0.5f;
      if (point.y < minimum)
        point.y = minimum;
      return point;
    }
  }

  /// <summary>
  /// Replaces the game's circling for ground creatures limited to a frontal arc of the
  /// target: stands off at a set distance and moves around to the target's front when
  /// it's outside that arc.
  /// </summary>
  [HarmonyPatch(typeof(BaseAI), "RandomMovementArroundPoint")]
  static class RepositionPatch
  {
    /// <summary>
    /// Gap between the creature and the target at standing off, on top of both radii.
    /// </summary>
    const float Gap = 1.5f;

    /// <summary>
    /// Repositioning stops once the creature is within this fraction of the front arc,
    /// so the back-and-forth doesn't flicker at the limit.
    /// </summary>
    const float BackInFront = 0.7f;

    /// <summary>
    /// Standing off keeps the creature past its minimum attack range, and
    /// it backs off when it's this much closer than its stand distance.
    /// </summary>
    const float MinRangeMargin = 1f;
    const float TooCloseMargin = 0.75f;

    static readonly System.Func<BaseAI, float, Vector3, float, bool, bool> moveTo = AccessTools.MethodDelegate<System.Func<BaseAI, float, Vector3, float, bool, bool>>(AccessTools.Method(typeof(BaseAI), "MoveTo", [typeof(float), typeof(Vector3), typeof(float), typeof(bool)]));
    static readonly System.Action<BaseAI, Vector3> lookAt = AccessTools.MethodDelegate<System.Action<BaseAI, Vector3>>(AccessTools.Method(typeof(BaseAI), "LookAt", [typeof(Vector3)]));
    static readonly System.Action<BaseAI> stopMoving = AccessTools.MethodDelegate<System.Action<BaseAI>>(AccessTools.Method(typeof(BaseAI), "StopMoving"));
    static readonly System.Action<BaseAI> chargeStop = AccessTools.MethodDelegate<System.Action<BaseAI>>(AccessTools.Method(typeof(BaseAI), "ChargeStop"));

    static bool Prefix(BaseAI __instance, float __0, Vector3 __1, Character ___m_character)
    {
      // Same filter as the retreat: only the updating creature, circling its own target.
      if (CirclingPatch.Repositioner is not MonsterAI ai || ai != __instance)
        return true;
      if (ai.GetTargetCreature() is not Character target || (target.transform.position - __1).sqrMagnitude > 0.01f)
        return true;

      var state = AiState.Get(ai);
      var frontArc = Mathf.Clamp(state.Settings.GroundFrontArc, 0f, 180f);
      var ownPosition = ai.transform.position;
      var toCreature = ownPosition - __1;
      toCreature.y = 0f;
      var forward = target.transform.forward;
      var targetAngle = Mathf.Atan2(forward.x, forward.z) * Mathf.Rad2Deg;
      var creatureAngle = Mathf.Atan2(toCreature.x, toCreature.z) * Mathf.Rad2Deg;
      var offset = Mathf.DeltaAngle(targetAngle, creatureAngle);
      var standDistance = StandDistance(___m_character, target);

      // Chargers never reposition, since they back off for a run-up instead. Repositioning starts
      // past the arc and ends inside 70% of it: for an arc of 60 degrees, past 60 and under 42.
      if (state.IsCharger(___m_character))
        state.Repositioning = false;
      else if (Mathf.Abs(offset) > frontArc)
        state.Repositioning = true;
      else if (Mathf.Abs(offset) < frontArc * BackInFront)
        state.Repositioning = false;

      chargeStop(ai);
      if (state.Repositioning)
      {
        var sign = offset < 0f ? -1f : 1f;
        // The goal lies at half the arc on the creature's own side, below the 70% stop threshold,
        // so getting there ends repositioning.
        var angle = (targetAngle + sign * frontArc * 0.5f) * Mathf.Deg2Rad;
        var point = __1 + new Vector3(Mathf.Sin(angle), 0f, Mathf.Cos(angle)) * (standDistance + 0.5f);
        moveTo(ai, __0, point, 0.5f, true);
        return false;
      }

      var distance = toCreature.magnitude;
      // Dead band from 0.75 m nearer to 0.5 m farther than the stand distance, where the creature
      // stops and faces the target instead of shuffling.
      if (distance > standDistance + 0.5f)
      {
        moveTo(ai, __0, __1, standDistance, true);
      }
      else if (distance < standDistance - TooCloseMargin)
      {
        // Right on the target there is no away direction, so it backs off behind itself.
        var away = distance > 0.01f ? toCreature / distance : -ai.transform.forward;
        moveTo(ai, __0, __1 + away * standDistance, 0.5f, true);
      }
      else
      {
        stopMoving(ai);
        lookAt(ai, target.GetTopPoint());
      }
      return false;
    }

    /// <summary>
    /// How far from the target the creature stands: past both radii, past its weapon's
    /// minimum range and, where possible, within its reach.
    /// </summary>
    static float StandDistance(Character character, Character target)
    {
      // Radii 0.5 and 0.5 give 2.5 m.
      var distance = character.GetRadius() + target.GetRadius() + Gap;
      if (character is not Humanoid humanoid || humanoid.GetCurrentWeapon() is not ItemDrop.ItemData weapon)
        return distance;
      var minReach = weapon.m_shared.m_aiAttackRangeMin;
      if (minReach <= 0f)
        return distance;
      // A minimum range of 3 raises 2.5 m to 4 m.
      distance = Mathf.Max(distance, minReach + MinRangeMargin);
      var maxReach = weapon.m_shared.m_aiAttackRange + target.GetRadius();
      // The reach cap only applies when it leaves room past the minimum range; otherwise staying
      // past the minimum wins.
      if (maxReach > minReach + MinRangeMargin)
        distance = Mathf.Min(distance, maxReach - 0.3f);
      return distance;
    }
  }

  /// <summary>
  /// Backs a creature without a current weapon off the target when it's inside the minimum
  /// range of all its weapons, so it can pick one and attack after a run-up.
  /// </summary>
  [HarmonyPatch(typeof(BaseAI), "IdleMovement")]
  static class RunUpPatch
  {
    static readonly FieldInfo updateWeaponTimer = AccessTools.Field(typeof(MonsterAI), "m_updateWeaponTimer");
    static readonly System.Func<BaseAI, float, Vector3, float, bool, bool> moveTo = AccessTools.MethodDelegate<System.Func<BaseAI, float, Vector3, float, bool, bool>>(AccessTools.Method(typeof(BaseAI), "MoveTo", [typeof(float), typeof(Vector3), typeof(float), typeof(bool)]));

    /// <summary>
    /// Gap between the attack position and the minimum range.
    /// </summary>
    const float Margin = 1f;

    /// <summary>
    /// Shortest attack minimum range among the weapons in the creature's inventory,
    /// 0 if it has none.
    /// </summary>
    internal static float ShortestMinRange(Humanoid humanoid)
    {
      var range = float.MaxValue;
      foreach (var item in humanoid.GetInventory().GetAllItems())
      {
        if (item.IsWeapon())
          range = Mathf.Min(range, item.m_shared.m_aiAttackRangeMin);
      }
      // float.MaxValue left over means no weapons, giving 0; negative minimum ranges count as 0.
      return range == float.MaxValue ? 0f : Mathf.Max(range, 0f);
    }

    static bool Prefix(BaseAI __instance, float __0, Character ___m_character)
    {
      if (__instance is not MonsterAI ai)
        return true;
      // Only ground humanoids with no current weapon; creatures with m_avoidLand are left to the
      // game.
      if (___m_character is not Humanoid humanoid || humanoid.GetCurrentWeapon() != null || ___m_character.IsFlying() || ___m_character.IsSwimming() || ai.m_avoidLand)
        return true;
      if (ai.GetTargetCreature() is not Character target)
        return true;

      var state = AiState.Get(ai);
      if (state.Returning || !Plugin.Affects(___m_character, state) || !state.Settings.NoCircleAfterAttack)
        return true;

      var minRange = ShortestMinRange(humanoid);
      if (minRange <= 0f)
        return true;

      // Measured flat, so height differences don't change the distance.
      var from = ai.transform.position - target.transform.position;
      from.y = 0f;
      var distance = from.magnitude;
      if (distance >= minRange)
      {
        // Far enough after backing off: the weapon timer is reset so the game picks a weapon right away.
        if (state.RunUpPending)
        {
          // Reset only once, when a back-off ends, not on every frame spent past the range.
          updateWeaponTimer.SetValue(ai, 0f);
          state.RunUpPending = false;
        }
        return true;
      }

      // Backing straight away from the target to past the minimum range.
      var away = distance > 0.01f ? from / distance : -ai.transform.forward;
      // Backs off to 1 m past the minimum range, so the weapon is usable once picked.
      moveTo(ai, __0, target.transform.position + away * (minRange + Margin), 0.5f, true);
      // Logged only when a back-off starts.
      if (!state.RunUpPending)
        Plugin.Debug($"{state.PrefabName} backs off {minRange} m for a run-up");
      state.RunUpPending = true;
      return false;
    }
  }

  /// <summary>
  /// Gives up the chase when the settings allow: when the target can't be sensed anymore,
  /// there has been no combat, the creature has gone too far from where the chase
  /// began or there's no path to the target. Forgets the target, goes back to where the
  /// chase began if asked and waits before looking for a new target.
  /// </summary>
  [HarmonyPatch(typeof(MonsterAI), "UpdateTarget")]
  static class ChasePatch
  {
    /// <summary>
    /// How recently the creature has to have attacked or been hurt for the chase to count as a fight.
    /// </summary>
    const float CombatGrace = 5f;

    /// <summary>
    /// How often the pathfinding towards the target is checked.
    /// </summary>
    const float PathCheckInterval = 1f;

    static readonly System.Reflection.MethodInfo setAlerted = AccessTools.Method(typeof(BaseAI), "SetAlerted");
    static readonly System.Func<BaseAI, Vector3, bool> havePath = AccessTools.MethodDelegate<System.Func<BaseAI, Vector3, bool>>(AccessTools.Method(typeof(BaseAI), "HavePath", [typeof(Vector3)]));

    /// <summary>
    /// Whether there has been no path to the target for longer than the given number
    /// of seconds, unless the creature attacks player buildings and there are some near the target.
    /// </summary>
    static bool IsUnreachable(MonsterAI ai, Character character, AiState state, Character target, float seconds)
    {
      // Zero or less turns the check off; flying creatures never count as unreachable.
      if (seconds <= 0f || character.IsFlying())
        return false;
      // Pathfinding runs at most once a second; between checks the last result stands.
      if (Time.time >= state.NextPathCheck)
      {
        state.NextPathCheck = Time.time + PathCheckInterval;
        // Any found path clears the timer; only the first failure sets it, so it times the whole
        // pathless stretch.
        if (havePath(ai, target.transform.position))
          state.UnreachableSince = -1f;
        else if (state.UnreachableSince < 0f)
          state.UnreachableSince = Time.time;
      }

      // With 10 s, the path has to have been missing for more than 10 s.
      if (state.UnreachableSince < 0f || Time.time - state.UnreachableSince <= seconds)
        return false;
      // A creature that attacks player buildings still has something to go for near the target.
      return !ai.m_attackPlayerObjects || !NearPlayerBuildings(target.transform.position);
    }

    /// <summary>
    /// Whether a player-placed piece stands within the radius of the position,
    /// reusing one list for the lookup.
    /// </summary>
    const float BaseRadius = 12f;
    static readonly List<Piece> nearbyPieces = new();
    static bool NearPlayerBuildings(Vector3 position)
    {
      // The list is shared between calls, so it is emptied before each lookup.
      nearbyPieces.Clear();
      Piece.GetAllPiecesInRadius(position, BaseRadius, nearbyPieces);
      foreach (var piece in nearbyPieces)
      if (piece != null && piece.IsPlacedByPlayer())
        return true;
      return false;
    }

    static void Postfix(MonsterAI __instance, Character ___m_character, ref Character ___m_targetCreature, ref StaticTarget ___m_targetStatic, float ___m_timeSinceSensedTargetCreature, ref float ___m_timeSinceAttacking, ref float ___m_updateTargetTimer, float ___m_timeSinceHurt)
    {
      var state = AiState.Get(__instance);
      // Only player targets are tracked; dropping the chase target makes the next player chase
      // start afresh.
      if (___m_targetCreature is not Character current || !current.IsPlayer())
      {
        state.ChaseTarget = null;
        return;
      }
      // A new target resets where the chase began, cancels a walk back and restarts the path
      // timer.
      if (state.ChaseTarget != current)
      {
        state.ChaseTarget = current;
        state.ChaseStart = __instance.transform.position;
        state.Returning = false;
        state.UnreachableSince = -1f;
      }

      // Tracking above runs even for unaffected creatures, so the chase start stays right if the
      // settings change mid-chase.
      if (!Plugin.Affects(___m_character, state))
        return;

      // Creatures hunting the player, as in raids, are left alone unless enabled in the settings.
      if (__instance.HuntPlayer() && !Plugin.AffectRaidMonsters.Value)
        return;

      var settings = state.Settings;
      var senseGiveUp = settings.GiveUpWhenNotSensed;
      var combatGiveUp = settings.GiveUpWhenNoCombat;
      var maxDistance = settings.MaxChaseDistance;

      // Recent combat keeps the distance and path limits from ending the chase.
      var fought = ___m_timeSinceHurt <= CombatGrace || ___m_timeSinceAttacking <= CombatGrace;

      string reason = null!;
      // Conditions are tried in order and the first one met gives the reason. Recent combat only
      // blocks the distance and path limits. The path check runs even during combat, so its timer
      // stays current.
      if (senseGiveUp > 0 && ___m_timeSinceSensedTargetCreature > senseGiveUp)
        reason = "couldn't see or hear the target";
      else if (combatGiveUp > 0 && ___m_timeSinceAttacking > combatGiveUp && ___m_timeSinceHurt > combatGiveUp)
        reason = $"no combat for {combatGiveUp} s";
      else if (!fought && maxDistance > 0 && Vector3.Distance(__instance.transform.position, state.ChaseStart) > maxDistance)
        reason = $"chased farther than {maxDistance} m";
      else if (IsUnreachable(__instance, ___m_character, state, current, settings.GiveUpWhenUnreachable) && !fought)
        reason = "no path to the target";
      else
        return;

      Plugin.Debug($"{state.PrefabName} gave up the chase: {reason}");
      // Passed false to clear the alerted state.
      setAlerted.Invoke(__instance, [false]);
      ___m_targetCreature = null;
      ___m_targetStatic = null;
      ___m_timeSinceAttacking = 0f;
      // Delays the next target search by IgnoreAfterGiveUp seconds; negative counts as 0.
      ___m_updateTargetTimer = Mathf.Max(settings.IgnoreAfterGiveUp, 0f);
      state.ChaseTarget = null;
      var drift = Utils.DistanceXZ(__instance.transform.position, state.ChaseStart);
      // Within 4 m of the start there is no walk back. The closest distance so far starts at the
      // current drift.
      if (settings.ReturnAfterGiveUp && drift > 4f)
      {
        state.Returning = true;
        state.ReturnTarget = state.ChaseStart;
        state.ReturnBestDistance = drift;
        state.ReturnProgressTime = Time.time;
      }
    }
  }

  /// <summary>
  /// Overrides the game's idle movement while a creature is sent back to where its chase
  /// began, walking it there until it arrives or stops making progress.
  /// </summary>
  [HarmonyPatch(typeof(BaseAI), "IdleMovement")]
  static class ReturnPatch
  {
    /// <summary>
    /// How close to the return point the creature has to get.
    /// </summary>
    internal const float ArriveDistance = 2f;

    /// <summary>
    /// How long the creature can fail to get closer to the return point before it stops
    /// trying, for terrain standing between the two points.
    /// </summary>
    const float StuckTime = 4f;

    /// <summary>
    /// How much closer the creature has to get to the return point for it to count as progress.
    /// </summary>
    const float Progress = 1f;

    static readonly System.Func<BaseAI, float, Vector3, float, bool, bool> moveTo = AccessTools.MethodDelegate<System.Func<BaseAI, float, Vector3, float, bool, bool>>(AccessTools.Method(typeof(BaseAI), "MoveTo", [typeof(float), typeof(Vector3), typeof(float), typeof(bool)]));

    static bool Prefix(BaseAI __instance, float __0)
    {
      if (__instance is not MonsterAI ai)
        return true;
      var state = AiState.Get(ai);
      if (!state.Returning)
        return true;
      // Progress counts only when the creature gets clearly closer than its best so far.
      var distance = Utils.DistanceXZ(ai.transform.position, state.ReturnTarget);
      // Has to beat the best distance by 1 m: with a best of 10 m, only under 9 m counts.
      if (distance < state.ReturnBestDistance - Progress)
      {
        state.ReturnBestDistance = distance;
        state.ReturnProgressTime = Time.time;
      }
      // Returning true hands this frame's idle movement back to the game.
      if (distance <= ArriveDistance || Time.time - state.ReturnProgressTime > StuckTime)
      {
        state.Returning = false;
        return true;
      }

      moveTo(ai, __0, state.ReturnTarget, ArriveDistance, false);
      return false;
    }
  }
}
