/*
 * Registers a console command once the game's terminal has initialized. The command collects every
 * non-player character that has a MonsterAI and is within a range of the local player, counts them
 * per prefab name taken from AiState, and prints one sorted line per name with a status from
 * Describe. Describe walks the same checks as Plugin.Affects, in the same order, and reports the
 * first one that applies, so each line shows why that creature is or isn't affected.
 */
using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;
using UnityEngine;

namespace BetterEnemyAI
{
    /// <summary>
    /// Adds a console command that lists the creatures near you using the exact prefab
    /// names the mod's settings use (sorted and grouped), together with what the mod does
    /// with them.
    /// </summary>
    [HarmonyPatch(typeof(Terminal), "InitTerminal")]
    static class Commands
    {
        const float DefaultRange = 40f;

        static void Postfix()
        {
            // The command object is not stored anywhere; only its construction is needed here.
            new Terminal.ConsoleCommand(
                "bea_creatures",
                "[range] - BetterEnemyAI: list creatures near you by the names used in its settings",
                args =>
                {
                    var player = Player.m_localPlayer;
                    if (player == null)
                    {
                        args.Context.AddString("Join a world first.");
                        return;
                    }

                    float range;
                    // args[0] is the command word itself, so the range is args[1]: "bea_creatures
                    // 25" gives 25, while "bea_creatures abc" or no argument gives 40; the
                    // invariant culture makes "12.5" parse the same on every system locale.
                    if (args.Length < 2 ||
                        !float.TryParse(args[1], NumberStyles.Float, CultureInfo.InvariantCulture, out range))
                    {
                        range = DefaultRange;
                    }

                    var amount = new SortedDictionary<string, int>(); // prefab name -> how many
                    var status = new Dictionary<string, string>();    // prefab name -> what the mod does

                    foreach (var character in Character.GetAllCharacters())
                    {
                        if (character == null || character.IsPlayer())
                            continue;
                        // A negative range lets nothing through, so the command prints the "No
                        // creatures" line.
                        if (Vector3.Distance(character.transform.position, player.transform.position) > range)
                            continue;
                        var ai = character.GetComponent<MonsterAI>();
                        if (ai == null)
                            continue;

                        var state = AiState.Get(ai);
                        int count;
                        // For a name not yet seen, TryGetValue leaves count at 0, so the first
                        // sighting stores 1.
                        amount.TryGetValue(state.PrefabName, out count);
                        amount[state.PrefabName] = count + 1;
                        // Only one status is kept per prefab name, and each creature overwrites
                        // it, so the printed text is that of the last creature with that name in
                        // the iteration order, e.g. when one Boar is tamed and another is wild.
                        status[state.PrefabName] = Describe(character, state);
                    }

                    if (amount.Count == 0)
                    {
                        // The "0" format prints whole meters, e.g. a range of 12.4 shows as "12".
                        args.Context.AddString("No creatures within " + range.ToString("0", CultureInfo.InvariantCulture) + " m.");
                        return;
                    }

                    args.Context.AddString("Creatures within " + range.ToString("0", CultureInfo.InvariantCulture) + " m:");
                    foreach (var entry in amount)
                        args.Context.AddString("  " + entry.Key + " x" + entry.Value + " - " + status[entry.Key]);
                },
                false);
        }

        /// <summary>What the mod does with a creature (its current settings, not a simulation).</summary>
        static string Describe(Character character, AiState state)
        {
            if (!Plugin.Enabled.Value)
                return "mod is off";
            if (character.IsTamed() || character.GetFaction() == Character.Faction.Players)
                return "friendly, not affected";
            if (character.IsBoss() && !Plugin.AffectBosses.Value)
                return "boss, not affected";
            if (Plugin.IsScriptedDuelFighter(state.PrefabName))
                return "driven by another mod, not affected";
            if (Plugin.IsExcluded(state.PrefabName))
                return "excluded";
            if (!state.Settings.Enabled)
                return "turned off in CreatureOverrides";
            // CreatureOverrides.Find hands out the shared Defaults instance for names without an
            // entry, so a reference comparison is enough to tell the two cases apart.
            return ReferenceEquals(state.Settings, CreatureSettings.Defaults)
                ? "affected" // uses the general settings
                : "affected, has CreatureOverrides";
        }
    }
}
