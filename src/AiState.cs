using System.Runtime.CompilerServices;
using UnityEngine;
using Random = UnityEngine.Random;

namespace BetterEnemyAI
{
  /// <summary>
  /// AI state for a creature, kept alongside its MonsterAI.
  /// </summary>
  internal class AiState
  {
    public string PrefabName = "";
    private int settingsVersion = -1;
    private CreatureSettings? settings;

    /// <summary>
    /// Settings by which this creature is affected, found once per settings reload.
    /// </summary>
    public CreatureSettings Settings
    {
      get
      {
        // Compared with the overrides version on every read, so a settings reload is picked up
        // here without resetting each creature's state.
        if (settingsVersion != CreatureOverrides.Version)
        {
          settings = CreatureOverrides.Find(PrefabName);
          settingsVersion = CreatureOverrides.Version;
        }
        return settings!;
      }
    }

    /// <summary>
    /// The creature's original circling values, restored when the settings stop affecting it.
    /// </summary>
    public bool Modified;
    public bool Circulate;
    public bool CirculateFlying;
    public float CircleInterval;

    /// <summary>
    /// The player being chased, and where the chase started.
    /// </summary>
    public Character? ChaseTarget;
    public Vector3 ChaseStart;

    /// <summary>
    /// When the path towards the target is next checked.
    /// </summary>
    public float NextPathCheck;

    /// <summary>
    /// Whether the creature keeps stepping around the target to get or keep in front of it,
    /// instead of walking straight towards it.
    /// </summary>
    public bool Repositioning;

    /// <summary>
    /// Whether the creature is backing off to take a run-up before an attack.
    /// </summary>
    public bool RunUpPending;

    /// <summary>
    /// Whether the creature carries a weapon with a minimum attack range. Determined from
    /// the creature itself, so it applies whether or not settings affect this creature.
    /// </summary>
    private bool? isCharger;
    public bool IsCharger(Character character)
    {
      // Worked out on the first call and kept, so weapons gained or lost later don't change the
      // answer.
      isCharger ??= character is Humanoid humanoid && RunUpPatch.ShortestMinRange(humanoid) > 0f;
      return isCharger.Value;
    }

    /// <summary>
    /// The creature is walking back to where its chase began after giving up.
    /// </summary>
    public bool Returning;
    public Vector3 ReturnTarget;

    /// <summary>
    /// Closest the creature has got to the return target, and when that was last
    /// improved, to tell when it is stuck on its way.
    /// </summary>
    public float ReturnBestDistance;
    public float ReturnProgressTime;

    /// <summary>
    /// Retreating creature's smoothed movement direction and whether it runs.
    /// </summary>
    public Vector3 Move;
    public bool Running;
    /// <summary>
    /// Negative means no pathless stretch is being timed.
    /// </summary>
    public float UnreachableSince = -1f;

    /// <summary>
    /// Retreating creature's orbit around a point trailing the target.
    /// </summary>
    public Vector3 OrbitCenter;
    public float OrbitAngle;
    public float OrbitRadius;

    /// <summary>
    /// Each creature gets its own noise offset, so creatures circling the same target don't drift
    /// in step.
    /// </summary>
    public float NoiseSeed = Random.Range(0f, 1000f);
    /// <summary>
    /// Negative so the first retreat call always starts a new orbit, since Time.time is never
    /// negative.
    /// </summary>
    public float LastRetreatTime = -1f;

    /// <summary>
    /// Keyed weakly by the MonsterAI instance, so the state doesn't keep a creature alive and goes
    /// away with it.
    /// </summary>
    private static readonly ConditionalWeakTable<MonsterAI, AiState> table = new();
    public static AiState Get(MonsterAI ai)
    {
      if (!table.TryGetValue(ai, out var state))
      {
        state = new AiState();
        var name = ai.gameObject.name;
        // Instantiated objects carry a "(Clone)" suffix, which is cut off so settings match by
        // prefab name: "Skeleton(Clone)" gives "Skeleton".
        var clone = name.IndexOf("(Clone)", System.StringComparison.Ordinal);
        state.PrefabName = clone >= 0 ? name.Substring(0, clone).Trim() : name;
        table.Add(ai, state);
      }
      return state;
    }
  }
}
