/*
 * Registers a console command each time the terminal initializes, through a Harmony postfix on
 * Terminal.InitTerminal. The command walks every loaded character and keeps the non-player ones
 * within range of the local player that have a MonsterAI. It groups them by the prefab name
 * AiState reports, and Describe turns the global switches, exclusions and the creature's resolved
 * settings into a one-line reason.
 */
using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;
using UnityEngine;

namespace BetterEnemyAI
{
    /// <summary>
    /// Adds a "bea_creatures" console command: lists the creatures near you together, in the
    /// same names that CreatureOverrides and Exclude use.
    /// </summary>
    [HarmonyPatch(typeof(Terminal), nameof(Terminal.InitTerminal))]
    internal static class Commands
    {
        private const float DefaultRange = 40f;

        private static void Postfix()
        {
            new Terminal.ConsoleCommand("bea_creatures",
                "[range] - BetterEnemyAI: list creatures near you by the names used in its settings",
                args => {
                    Player player = Player.m_localPlayer;
                    if (player == null)
                    {
                        args.Context.AddString("Join a world first.");
                        return;
                    }

                    float range;
                    // args[0] is the command word, so the range is the second token. It is parsed
                    // with the invariant culture, so "12.5" works in any locale; a missing or
                    // unparsable value falls back to 40 m.
                    if (args.Length < 2 || !float.TryParse(args[1],
                            NumberStyles.Float, CultureInfo.InvariantCulture, out range))
                    {
                        range = DefaultRange;
                    }

                    // The sorted map prints names alphabetically. The reason in why is overwritten
                    // on each match, so it belongs to the last creature of that name found; with
                    // two wolves of which one is tamed, the order decides which reason shows.
                    SortedDictionary<string, int> counts = new SortedDictionary<string, int>();
                    Dictionary<string, string> why = new Dictionary<string, string>();
                    foreach (Character c in Character.GetAllCharacters())
                    {
                        if (c == null || c.IsPlayer() ||
                            Vector3.Distance(c.transform.position, player.transform.position) > range)
                        {
                            continue;
                        }
                        MonsterAI monster = c.GetComponent<MonsterAI>();
                        if (monster == null)
                        {
                            continue;
                        }
                        AiState state = AiState.Get(monster);

                        int n;
                        counts.TryGetValue(state.PrefabName, out n);
                        counts[state.PrefabName] = n + 1;
                        why[state.PrefabName] = Describe(c, state);
                    }

                    if (counts.Count == 0)
                    {
                        args.Context.AddString("No creatures within " +
                            range.ToString("0", CultureInfo.InvariantCulture) + " m.");
                        return;
                    }

                    args.Context.AddString("Creatures within " +
                        range.ToString("0", CultureInfo.InvariantCulture) + " m:");
                    foreach (KeyValuePair<string, int> line in counts)
                    {
                        args.Context.AddString("  " + line.Key + " x" + line.Value + " - " +
                            why[line.Key]);
                    }
                });
        }

        /// <summary>
        /// Says, in plain terms, what the mod will do to this creature.
        /// </summary>
        private static string Describe(Character character, AiState state)
        {
            // The checks run in a fixed order and the first hit wins, so a tamed boss reads
            // "friendly" rather than "boss".
            if (!Plugin.Enabled.Value)
            {
                return "mod is off";
            }
            if (character.IsTamed() || character.GetFaction() == Character.Faction.Players)
            {
                return "friendly, not affected";
            }
            if (character.IsBoss() && !Plugin.AffectBosses.Value)
            {
                return "boss, not affected";
            }
            if (Plugin.IsScriptedDuelFighter(state.PrefabName))
            {
                return "driven by another mod, not affected";
            }
            if (Plugin.IsExcluded(state.PrefabName))
            {
                return "excluded";
            }
            if (!state.Settings.Enabled)
            {
                return "turned off in CreatureOverrides";
            }
            // CreatureOverrides.Find hands out the shared Defaults instance for any unlisted name,
            // so reference identity tells whether an entry exists. A named entry whose pairs all
            // failed to parse still counts as an override.
            if (!ReferenceEquals(state.Settings, CreatureSettings.Defaults))
            {
                return "affected, has CreatureOverrides";
            }
            return "affected";
        }
    }
}
