using HarmonyLib;

namespace BetterEnemyAI
{
  /// <summary>
  /// Keeps creatures being tamed from counting as targeting the player,
  /// so they don't keep the player from sleeping, when enabled in the settings.
  /// </summary>
  internal static class SleepPatch
  {
    /// <summary>
    /// MonsterAI currently updating its target.
    /// </summary>
    static MonsterAI updating = null!;
    static readonly System.Func<Tameable, int> getTameness = AccessTools.MethodDelegate<System.Func<Tameable, int>>(AccessTools.Method(typeof(Tameable), "GetTameness"));

    /// <summary>
    /// Whether the creature isn't tamed yet, is fed and has gained some tameness.
    /// </summary>
    static bool IsBeingTamed(MonsterAI ai)
    {
      if (ai.GetComponent<Tameable>() is not Tameable tameable)
        return false;
      // The tameness has to be above 0, so fed but untouched creatures still count as hostile.
      return !tameable.IsTamed() && !tameable.IsHungry() && getTameness(tameable) > 0;
    }

    [HarmonyPatch(typeof(MonsterAI), "UpdateTarget")]
    static class TrackUpdatingCreature
    {
      /// <summary>
      /// Set only while UpdateTarget runs, so targeting reported from anywhere else is never
      /// filtered.
      /// </summary>
      static void Prefix(MonsterAI __instance) => updating = __instance;
      static void Postfix() => updating = null!;
    }

    [HarmonyPatch(typeof(Player), "OnTargeted")]
    static class IgnoreTamingCreatures
    {
      /// <summary>
      /// Returning false skips Player.OnTargeted, so the targeting isn't recorded on the player.
      /// </summary>
      static bool Prefix() => updating == null || !Plugin.TamingDoesntBlockSleep.Value || !IsBeingTamed(updating);
    }
  }
}
