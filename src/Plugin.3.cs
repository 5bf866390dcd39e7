/*
 * Entry point of the mod. Awake binds every setting as a Synced wrapper that registers itself for
 * server sync, with DebugLog as the one plain local entry. It then hooks the Changed events so
 * that exclusions and per-creature overrides are re-parsed from the effective value, parses both
 * once, and finally applies all Harmony patches in the assembly. The static helpers let other
 * classes check whether a creature is affected and write optional debug lines.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace BetterEnemyAI
{
    [BepInPlugin(Guid, ModName, Version)]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Guid also serves as the Harmony instance id in Awake.
        /// </summary>
        public const string Guid = "BetterEnemyAI";
        public const string ModName = "BetterEnemyAI";
        public const string Version = "1.5.4";

        /// <summary>
        /// Each Synced value returns the server's copy once one has arrived, and the player's own
        /// config value otherwise.
        /// </summary>
        internal static Synced<bool> Enabled;
        internal static Synced<string> ExcludedCreatures;
        internal static Synced<bool> AffectBosses;
        internal static Synced<bool> AffectRaidMonsters;
        internal static Synced<bool> TamingDoesntBlockSleep;

        internal static Synced<bool> NoCircleAfterAttack;
        internal static Synced<float> GroundFrontArc;
        internal static Synced<FlyingMode> FlyingAfterAttack;
        internal static Synced<float> RetreatDistance;
        internal static Synced<float> FlyingWander;
        internal static Synced<float> FlyingFrontArc;
        internal static Synced<bool> NoPeriodicCircling;
        internal static Synced<float> GiveUpWhenNotSensed;
        internal static Synced<float> GiveUpWhenNoCombat;
        internal static Synced<float> MaxChaseDistance;
        internal static Synced<float> GiveUpWhenUnreachable;
        internal static Synced<float> IgnoreAfterGiveUp;
        internal static Synced<bool> ReturnAfterGiveUp;
        internal static Synced<string> CreatureOverridesText;

        /// <summary>
        /// DebugLog is bound directly rather than through Bind, so it is not registered for sync
        /// and each player keeps their own value.
        /// </summary>
        internal static ConfigEntry<bool> DebugLog;

        /// <summary>
        /// ConfigSync uses Instance to run its coroutines, since static classes cannot start them.
        /// </summary>
        internal static Plugin Instance;
        internal static ManualLogSource Log;

        /// <summary>
        /// The set is case-insensitive and is only rebuilt by ParseExcluded.
        /// </summary>
        static HashSet<string> excluded = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Keeps any AcceptableValues range and appends the multiplayer note to the description.
        /// Constructing a Synced registers it with ConfigSync, so the order of the Bind calls is
        /// the order in which values are sent.
        /// </summary>
        Synced<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription description)
        {
            return new Synced<T>(Config.Bind(section, key, defaultValue, new ConfigDescription(
                description.Description + " In multiplayer, the server's value is used.", description.AcceptableValues)));
        }

        Synced<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            // This overload has no value range.
            return Bind(section, key, defaultValue, new ConfigDescription(description));
        }

        void Awake()
        {
            // Instance and Log are set first because the parsing calls below can already write
            // warnings through Log.
            Instance = this;
            Log = Logger;

            Enabled = Bind("1 - General", "Enabled", true, "Turns the mod on or off.");

            ExcludedCreatures = Bind(
                "1 - General",
                "ExcludedCreatures",
                "",
                "Prefab names of creatures the mod should not affect, separated by commas. Example: Wolf,Deathsquito,Troll");

            AffectBosses = Bind("1 - General", "AffectBosses", false, "Should bosses be affected too?");

            AffectRaidMonsters = Bind("1 - General", "AffectRaidMonsters", false,
                "Also shorten chases by creatures hunting the player during a raid? (Circling settings always apply.)");

            TamingDoesntBlockSleep = Bind("1 - General", "TamingDoesntBlockSleep", true,
                "An animal you're taming (fed, taming started) no longer counts as an enemy nearby when you try to sleep. Wild creatures still do.");

            NoCircleAfterAttack = Bind("2 - Circling", "NoCircleAfterAttack", true,
                "Ground enemies stop circling around you after attacking while their next attack recharges; they stand still and face you instead.");

            // The range limits only the general value; per-creature overrides are not checked
            // against it.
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

            CreatureOverridesText = Bind("4 - Per creature", "CreatureOverrides", "", new ConfigDescription(
                "Different settings for specific creatures. Format: 'Name: Setting=Value, Setting=Value; Name: ...'. Use the setting names above, e.g. 'Troll: GiveUpWhenNoCombatSeconds=30, MaxChaseDistance=80; Greydwarf: GiveUpWhenNoCombatSeconds=15'. Shortcuts: Enabled=false (mod off for that creature), Chase=Vanilla (normal chasing), Circling=Vanilla (normal circling), e.g. 'Deathsquito: Chase=Vanilla'. Use a dot for decimals. To see creature names, open the console (F5) near them and type: bea_creatures"));

            DebugLog = Config.Bind("1 - General", "DebugLog", false,
                "Writes what enemies decide (e.g. why one gave up a chase) to the BepInEx log. Useful when reporting a problem. Not synced in multiplayer.");

            // Changed fires on a local edit as well as when a server value is applied or cleared,
            // and the handlers read .Value, so they always re-parse the effective text. The direct
            // calls are needed because no event fires at startup.
            ExcludedCreatures.Changed += ParseExcluded;
            ParseExcluded();
            CreatureOverridesText.Changed += delegate { CreatureOverrides.Parse(CreatureOverridesText.Value); };
            CreatureOverrides.Parse(CreatureOverridesText.Value);

            // Patching comes last, so patched code such as the console command and the config sync
            // only runs once every setting is bound and parsed.
            new Harmony(Guid).PatchAll(typeof(Plugin).Assembly);
        }

        /// <summary>
        /// An empty setting splits into a single empty part, which is skipped, so nothing is
        /// excluded. "Wolf, Troll,,wolf" yields Wolf and Troll, because the set ignores case.
        /// </summary>
        static void ParseExcluded()
        {
            excluded.Clear();
            foreach (var part in ExcludedCreatures.Value.Split(','))
            {
                var name = part.Trim();
                if (name.Length > 0)
                    excluded.Add(name);
            }
        }

        internal static bool Affects(Character character, AiState state)
        {
            // The first failing check decides the result, and Commands.Describe mirrors this same
            // order to explain each case. state must be non-null once character passes.
            if (!Enabled.Value || character == null)
                return false;
            if (character.IsTamed() || character.GetFaction() == Character.Faction.Players)
                return false;
            if (character.IsBoss() && !AffectBosses.Value)
                return false;
            if (IsScriptedDuelFighter(state.PrefabName))
                return false;
            return !excluded.Contains(state.PrefabName) && state.Settings.Enabled;
        }

        /// <summary>
        /// Einherjar and the Hafdis duelist fight scripted duels that another mod drives,
        /// so none of the settings here apply to them.
        /// </summary>
        internal static bool IsScriptedDuelFighter(string prefabName)
        {
            // Any name beginning with the prefix matches, compared by exact characters, while the
            // duelist name must match in full. A null name is never a match.
            return prefabName != null
                && (prefabName.StartsWith("IoV_Einherjar", StringComparison.Ordinal) || prefabName == "IoV_HafdisDuelist");
        }

        internal static void Debug(string message)
        {
            // The null check makes calls made before Awake has bound DebugLog harmless.
            if (DebugLog != null && DebugLog.Value)
                Log.LogInfo(message);
        }

        internal static bool IsExcluded(string prefabName)
        {
            // This reads the same set that Affects uses, which lets Commands report exclusion
            // separately from an override with Enabled=false.
            return excluded.Contains(prefabName);
        }
    }
}
