/*
 * Binds every setting when the plugin loads, turns the excluded-creature text into a lookup set,
 * and patches the game with every Harmony patch in the assembly. Affects is the gate the patches
 * consult on each AI update; a creature passes only if the mod is on and no rule rejects it.
 * AiState keeps per-AI memory between updates, created lazily for each MonsterAI and keyed weakly
 * on it. Its Settings property re-reads per-creature settings whenever CreatureOverrides reports a
 * new version. The excluded list and the override text are parsed once at startup and again each
 * time their Changed event fires.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace BetterEnemyAI;

[BepInPlugin(Guid, ModName, Version)]
public class Plugin : BaseUnityPlugin
{
    public const string Guid = "BetterEnemyAI";
    public const string ModName = "BetterEnemyAI";
    public const string Version = "1.5.5";

    internal static Synced<bool> Enabled = null!;
    internal static Synced<string> ExcludedCreatures = null!;
    internal static Synced<bool> AffectBosses = null!;
    internal static Synced<bool> AffectRaidMonsters = null!;
    internal static Synced<bool> TamingDoesntBlockSleep = null!;

    internal static Synced<bool> NoCircleAfterAttack = null!;
    internal static Synced<float> GroundFrontArc = null!;
    internal static Synced<FlyingMode> FlyingAfterAttack = null!;
    internal static Synced<float> RetreatDistance = null!;
    internal static Synced<float> FlyingWander = null!;
    internal static Synced<float> FlyingFrontArc = null!;
    internal static Synced<bool> NoPeriodicCircling = null!;

    internal static Synced<float> GiveUpWhenNotSensed = null!;
    internal static Synced<float> GiveUpWhenNoCombat = null!;
    internal static Synced<float> MaxChaseDistance = null!;
    internal static Synced<float> GiveUpWhenUnreachable = null!;
    internal static Synced<float> IgnoreAfterGiveUp = null!;
    internal static Synced<bool> ReturnAfterGiveUp = null!;

    internal static Synced<string> CreatureOverridesText = null!;
    internal static ConfigEntry<bool> DebugLog = null!;

    /// <summary>
    /// Case-insensitive, so "wolf" in the config matches a prefab named "Wolf". ParseExcluded
    /// rebuilds it in place.
    /// </summary>
    private static HashSet<string> excluded = new(StringComparer.OrdinalIgnoreCase);

    internal static Plugin? Instance;
    internal static ManualLogSource Log = null!;

    /// <summary>
    /// Every synced entry goes through here, so each description gets the multiplayer note appended
    /// while its acceptable value range is kept.
    /// </summary>
    private Synced<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription description)
    {
        return new Synced<T>(Config.Bind(section, key, defaultValue,
            new ConfigDescription(description.Description + " In multiplayer, the server's value is used.", description.AcceptableValues)));
    }

    /// <summary>
    /// Overload for plain-text descriptions; these carry no value range.
    /// </summary>
    private Synced<T> Bind<T>(string section, string key, T defaultValue, string description)
    {
        return Bind(section, key, defaultValue, new ConfigDescription(description));
    }

    private void Awake()
    {
        Instance = this;
        Log = Logger;

        Enabled = Bind("1 - General", "Enabled", true, "Turns the mod on or off.");
        ExcludedCreatures = Bind("1 - General", "ExcludedCreatures", "",
            "Prefab names of creatures the mod should not affect, separated by commas. Example: Wolf,Deathsquito,Troll");
        AffectBosses = Bind("1 - General", "AffectBosses", false, "Should bosses be affected too?");
        AffectRaidMonsters = Bind("1 - General", "AffectRaidMonsters", false,
            "Also shorten chases by creatures hunting the player during a raid? They drop a player they can't reach or who ran too far, but keep hunting instead of walking home. (Circling settings always apply.)");
        TamingDoesntBlockSleep = Bind("1 - General", "TamingDoesntBlockSleep", true,
            "An animal you're taming (fed, taming started) no longer counts as an enemy nearby when you try to sleep. Wild creatures still do.");

        NoCircleAfterAttack = Bind("2 - Circling", "NoCircleAfterAttack", true,
            "Ground enemies stop circling around you after attacking while their next attack recharges; they stand still and face you instead.");
        GroundFrontArc = Bind("2 - Circling", "GroundFrontArc", 90f, new ConfigDescription(
            "With NoCircleAfterAttack, a ground enemy that ends up beside or behind you after attacking (e.g. a boar charging past) walks back around to your front before waiting, if it is more than this many degrees from where you face. 90 = it waits only in front of you, 180 = it waits wherever it is.",
            new AcceptableValueRange<float>(30f, 180f)));
        FlyingAfterAttack = Bind("2 - Circling", "FlyingAfterAttack", FlyingMode.HitAndRetreat,
            "What flying enemies (deathsquitos, bats, drakes, etc.) do while their next attack recharges. Vanilla = circle around you as usual. HitAndRetreat = back off a short distance, hover facing you, then dive when ready. Hover = stay where they are and face you.");
        RetreatDistance = Bind("2 - Circling", "RetreatDistance", 6f,
            "How many meters flying enemies back off from you in HitAndRetreat mode.");
        FlyingWander = Bind("2 - Circling", "FlyingWander", 1f, new ConfigDescription(
            "How much flying enemies move around you while waiting in HitAndRetreat mode. 0 = hover in place, 1 = slow, loose circling (default), 2 = faster and wider.",
            new AcceptableValueRange<float>(0f, 2f)));
        FlyingFrontArc = Bind("2 - Circling", "FlyingFrontArc", 90f, new ConfigDescription(
            "In HitAndRetreat mode, how far (in degrees) flying enemies may circle to either side of where you are facing. 90 = they stay in front of you or at your sides, 180 = anywhere, including behind you (like vanilla).",
            new AcceptableValueRange<float>(30f, 180f)));
        NoPeriodicCircling = Bind("2 - Circling", "NoPeriodicCircling", true,
            "Stops some enemies from periodically breaking off their attack to circle around their target.");

        GiveUpWhenNotSensed = Bind("3 - Chase", "GiveUpWhenNotSensedSeconds", 10f,
            "An enemy gives up the chase if it can't see or hear you for this many seconds. Vanilla is 30. 0 = vanilla behavior.");
        GiveUpWhenNoCombat = Bind("3 - Chase", "GiveUpWhenNoCombatSeconds", 20f,
            "An enemy gives up the chase if for this many seconds it neither hits you nor takes damage from you (even if it can see you). Vanilla is 60. 0 = off.");
        MaxChaseDistance = Bind("3 - Chase", "MaxChaseDistance", 60f,
            "An enemy gives up the chase once it is this many meters away from where the chase started (unless you're fighting: it attacked or got hit in the last 5 seconds). 0 = off.");
        GiveUpWhenUnreachable = Bind("3 - Chase", "GiveUpWhenUnreachableSeconds", 6f,
            "A ground enemy gives up the chase if it can't find a path to you (e.g. you're on a rock) for this many seconds, unless you're fighting (it attacked or got hit in the last 5 seconds). Near your buildings, enemies that attack buildings keep vanilla behavior. 0 = off.");
        IgnoreAfterGiveUp = Bind("3 - Chase", "IgnoreAfterGiveUpSeconds", 8f,
            "An enemy that gave up won't look for a new target for this many seconds. If you hit it, it fights back right away.");
        ReturnAfterGiveUp = Bind("3 - Chase", "ReturnAfterGiveUp", true,
            "An enemy that gave up walks straight back to where the chase started, instead of slowly wandering around where it stopped.");

        CreatureOverridesText = Bind("4 - Per creature", "CreatureOverrides", "",
            "Different settings for specific creatures. Format: 'Name: Setting=Value, Setting=Value; Name: ...'. " +
            "Use the setting names above, e.g. 'Troll: GiveUpWhenNoCombatSeconds=30, MaxChaseDistance=80; " +
            "Greydwarf: GiveUpWhenNoCombatSeconds=15'. Shortcuts: Enabled=false (mod off for that creature), " +
            "Chase=Vanilla (normal chasing), Circling=Vanilla (normal circling), e.g. 'Deathsquito: Chase=Vanilla'. Use a dot for decimals. " +
            "To see creature names, open the console (F5) near them and type: bea_creatures");

        // Bound directly rather than through Bind, so it stays a plain local entry without the
        // server note.
        DebugLog = Config.Bind("1 - General", "DebugLog", false,
            "Writes what enemies decide (e.g. why one gave up a chase) to the BepInEx log. Useful when reporting a problem. Not synced in multiplayer.");

        // The handler is attached first and then run once, so the set reflects the value loaded
        // now as well as any later change.
        ExcludedCreatures.Changed += ParseExcluded;
        ParseExcluded();

        CreatureOverridesText.Changed += () => CreatureOverrides.Parse(CreatureOverridesText.Value);
        CreatureOverrides.Parse(CreatureOverridesText.Value);

        // Patching comes last, after every static setting the patches read has been assigned.
        new Harmony(Guid).PatchAll(typeof(Plugin).Assembly);
    }

    private static void ParseExcluded()
    {
        // Cleared before refilling, so names removed from the setting stop matching. For " Wolf,
        // ,Troll" the set becomes {Wolf, Troll}; an empty setting yields an empty set because its
        // single empty piece is skipped.
        excluded.Clear();
        foreach (string name in ExcludedCreatures.Value.Split(','))
        {
            string trimmed = name.Trim();
            if (trimmed.Length > 0) excluded.Add(trimmed);
        }
    }

    /// <summary>
    /// Checks run cheapest first. The per-creature Enabled read comes last, so settings are only
    /// looked up for creatures that pass the global rules.
    /// </summary>
    internal static bool Affects(Character character, AiState state)
    {
        if (!Enabled.Value || character == null) return false;
        // Tamed creatures and anything in the player faction are never handled, whatever the other
        // settings say.
        if (character.IsTamed() || character.GetFaction() == Character.Faction.Players) return false;
        if (character.IsBoss() && !AffectBosses.Value) return false;
        if (IsScriptedDuelFighter(state.PrefabName)) return false;
        // Both the global exclusion list and the creature's own Enabled override must allow it.
        return !excluded.Contains(state.PrefabName) && state.Settings.Enabled;
    }

    internal static bool IsScriptedDuelFighter(string prefabName)
    {
        // Null-tolerant. The prefix test ignores case, but the second name must match exactly,
        // case included.
        return prefabName != null
            && (prefabName.StartsWith("IoV_Einherjar", StringComparison.OrdinalIgnoreCase) || prefabName == "IoV_HafdisDuelist");
    }

    internal static void Debug(string message)
    {
        // The null check lets this be called before Awake has bound DebugLog.
        if (DebugLog != null && DebugLog.Value) Log.LogInfo(message);
    }

    internal static bool IsExcluded(string prefabName) => excluded.Contains(prefabName);
}

/// <summary>Keeps track of the AI's circling state between calls. Also caches the creature's settings.</summary>
internal class AiState
{
    public string PrefabName = "";
    /// <summary>
    /// Starts at -1, so the first read of Settings looks the creature up unless
    /// CreatureOverrides.Version happens to be -1.
    /// </summary>
    private CreatureSettings settings = CreatureSettings.Defaults;
    private int settingsVersion = -1;

    public CreatureSettings Settings
    {
        get
        {
            // Lookup happens once per override change rather than on every access.
            if (settingsVersion != CreatureOverrides.Version)
            {
                settings = CreatureOverrides.Find(PrefabName);
                settingsVersion = CreatureOverrides.Version;
            }
            return settings;
        }
    }
    /// <summary>
    /// True while the AI's circling fields hold values written by CirclingPatch. The three fields
    /// below then hold the creature's own values, which are restored when it stops being affected.
    /// </summary>
    public bool Modified;
    public bool Circulate;
    public bool CirculateFlying;
    public float CircleInterval;

    public Character? ChaseTarget;
    public Vector3 ChaseStart;
    public float ChaseStartTime;
    public float LastPlayerTargetTime;
    public float NextPathCheck;
    public float UnreachableSince = -1f;
    public bool NearBase;
    public Character? GaveUpOn;
    public float GaveUpTime;
    /// <summary>
    /// A random per-creature offset into Perlin noise, so flyers sharing a target don't drift in
    /// step.
    /// </summary>
    public float NoiseSeed = UnityEngine.Random.Range(0f, 1000f);
    /// <summary>
    /// Starting at -1 guarantees the first RetreatPatch call sees more than 0.5 s since the last
    /// retreat and sets up a fresh orbit.
    /// </summary>
    public float LastRetreatTime = -1f;

    /// <summary>
    /// Remembered between calls so RepositionPatch can apply hysteresis to the front-arc check.
    /// </summary>
    public bool Repositioning;
    /// <summary>
    /// Run-up bookkeeping for RunUpPatch: whether a back-off is in progress, where progress was
    /// last measured and when, the last call time, and how long back-offs are suspended after
    /// getting stuck.
    /// </summary>
    public bool RunUpPending;
    public Vector3 RunUpCheckPosition;
    public float RunUpProgressTime;
    public float RunUpLastCall;
    public float RunUpBlockedUntil;

    /// <summary>
    /// Null until the first IsCharger call, then fixed for the life of this state.
    /// </summary>
    private bool? isCharger;

    /// <summary>A creature whose ground attack works by closing in and touching. Holding it off would stop it dealing damage.</summary>
    public bool IsCharger(Character character)
    {
        // Computed once. It is true only for a Humanoid whose inventory holds at least one weapon,
        // each with a positive minimum attack range. Later inventory changes are not picked up.
        if (isCharger == null)
        {
            Humanoid? humanoid = character as Humanoid;
            isCharger = humanoid != null && RunUpPatch.ShortestMinRange(humanoid) > 0f;
        }

        return isCharger.Value;
    }

    public bool Returning;
    public Vector3 ReturnTarget;
    public float ReturnBestDistance;
    public float ReturnProgressTime;

    /// <summary>
    /// Orbit state for RetreatPatch: the lagging centre, bearing in degrees around it, base radius,
    /// smoothed move vector and the run flag.
    /// </summary>
    public Vector3 OrbitCenter;
    public float OrbitAngle;
    public float OrbitRadius;
    public Vector3 Move;
    public bool Running;

    /// <summary>
    /// Weakly keyed, so an entry does not keep its MonsterAI alive; the state disappears once the
    /// AI is collected.
    /// </summary>
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<MonsterAI, AiState> table = new();

    public static AiState Get(MonsterAI ai)
    {
        if (!table.TryGetValue(ai, out AiState state))
        {
            state = new AiState();
            string name = ai.gameObject.name;
            // "Wolf(Clone)" becomes "Wolf"; a name without "(Clone)" is used unchanged. The name
            // is read only when the state is created.
            int cloneIndex = name.IndexOf("(Clone)", StringComparison.Ordinal);
            state.PrefabName = cloneIndex >= 0 ? name.Substring(0, cloneIndex).Trim() : name;
            table.Add(ai, state);
        }
        return state;
    }
}
