/*
 * Turns the CreatureOverrides text into per-creature settings objects, stored in a
 * case-insensitive dictionary keyed by prefab name. Each nullable field stays null unless the text
 * set it, and a null field makes the matching property read the general setting from Plugin at the
 * moment it is read. Parse builds a new dictionary, swaps it in and bumps Version. Plugin calls
 * Parse once at startup and again whenever the synced text changes. Find returns the shared
 * Defaults for any name that has no entry.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace BetterEnemyAI
{
    /// <summary>The settings for one creature, or for all creatures when empty.</summary>
    class CreatureSettings
    {
        /// <summary>
        /// Every field of Defaults is null, so all of its properties fall through to the general
        /// settings; Parse only ever writes to new instances, never to this one.
        /// </summary>
        public static readonly CreatureSettings Defaults = new CreatureSettings();

        /// <summary>
        /// Null means "not set for this creature"; only Apply assigns these fields.
        /// </summary>
        public bool? enabled;
        public bool? noCircleAfterAttack;
        public float? groundFrontArc;
        public FlyingMode? flyingAfterAttack;
        public float? retreatDistance;
        public float? flyingWander;
        public float? flyingFrontArc;
        public bool? noPeriodicCircling;
        public float? giveUpWhenNotSensed;
        public float? giveUpWhenNoCombat;
        public float? maxChaseDistance;
        public float? giveUpWhenUnreachable;
        public float? ignoreAfterGiveUp;
        public bool? returnAfterGiveUp;

        /// <summary>
        /// Unlike the other properties, Enabled falls back to true rather than to a general
        /// setting; turning the whole mod off goes through Plugin.Enabled in Affects instead.
        /// </summary>
        public bool Enabled { get { return enabled ?? true; } }
        /// <summary>
        /// The fallback is read on every access, so a change to a general setting or a value
        /// arriving from the server takes effect without re-parsing; e.g. with "Troll:
        /// MaxChaseDistance=80", the Troll gets 80 here while its GroundFrontArc still follows
        /// Plugin.GroundFrontArc.
        /// </summary>
        public bool NoCircleAfterAttack { get { return noCircleAfterAttack ?? Plugin.NoCircleAfterAttack.Value; } }
        public float GroundFrontArc { get { return groundFrontArc ?? Plugin.GroundFrontArc.Value; } }
        public FlyingMode FlyingAfterAttack { get { return flyingAfterAttack ?? Plugin.FlyingAfterAttack.Value; } }
        public float RetreatDistance { get { return retreatDistance ?? Plugin.RetreatDistance.Value; } }
        public float FlyingWander { get { return flyingWander ?? Plugin.FlyingWander.Value; } }
        public float FlyingFrontArc { get { return flyingFrontArc ?? Plugin.FlyingFrontArc.Value; } }
        public bool NoPeriodicCircling { get { return noPeriodicCircling ?? Plugin.NoPeriodicCircling.Value; } }
        public float GiveUpWhenNotSensed { get { return giveUpWhenNotSensed ?? Plugin.GiveUpWhenNotSensed.Value; } }
        public float GiveUpWhenNoCombat { get { return giveUpWhenNoCombat ?? Plugin.GiveUpWhenNoCombat.Value; } }
        public float MaxChaseDistance { get { return maxChaseDistance ?? Plugin.MaxChaseDistance.Value; } }
        public float GiveUpWhenUnreachable { get { return giveUpWhenUnreachable ?? Plugin.GiveUpWhenUnreachable.Value; } }
        public float IgnoreAfterGiveUp { get { return ignoreAfterGiveUp ?? Plugin.IgnoreAfterGiveUp.Value; } }
        public bool ReturnAfterGiveUp { get { return returnAfterGiveUp ?? Plugin.ReturnAfterGiveUp.Value; } }
    }

    /// <summary>
    /// The per creature settings from the CreatureOverrides config entry.
    /// Each creature gets only what was set for it; the rest comes from the general
    /// settings.
    /// </summary>
    static class CreatureOverrides
    {
        /// <summary>Incremented when a new list was read; creatures use it to look up again.</summary>
        internal static int Version;

        /// <summary>
        /// The case-insensitive comparer lets "troll" in the text match a Troll prefab. The
        /// dictionary is replaced as a whole by Parse and never edited in place.
        /// </summary>
        static Dictionary<string, CreatureSettings> byName = new Dictionary<string, CreatureSettings>(StringComparer.OrdinalIgnoreCase);

        /// <summary>The settings for a creature, or the general settings when there are none.</summary>
        internal static CreatureSettings Find(string prefabName)
        {
            CreatureSettings settings;
            // prefabName must not be null, since Dictionary.TryGetValue throws
            // ArgumentNullException for a null key.
            return byName.TryGetValue(prefabName, out settings) ? settings : CreatureSettings.Defaults;
        }

        internal static void Parse(string text)
        {
            // Filling a fresh dictionary means lookups never see a half-built list, and creatures
            // dropped from the text disappear once it is swapped in.
            var result = new Dictionary<string, CreatureSettings>(StringComparer.OrdinalIgnoreCase);
            // "Troll: GiveUpWhenNoCombatSeconds=30, MaxChaseDistance=80; Greydwarf: Enabled=false"
            // splits into two entries, and a trailing ';' only adds an empty part that is skipped.
            foreach (var part in text.Split(';'))
            {
                var entry = part.Trim();
                if (entry.Length == 0)
                    continue;
                int colon = entry.IndexOf(':');
                // A result of -1 means there is no colon; 0 means the name is empty, as in ":
                // Enabled=false". Both skip the whole entry.
                if (colon <= 0)
                {
                    Warn(entry, "expected 'CreatureName: Setting=Value'");
                    continue;
                }
                var name = entry.Substring(0, colon).Trim();
                CreatureSettings settings;
                // A name given twice, in any casing, merges into the same settings object, and
                // later values win; e.g. "Troll: MaxChaseDistance=80; troll: MaxChaseDistance=50"
                // ends with 50.
                if (!result.TryGetValue(name, out settings))
                {
                    // The settings object is created before its pairs are parsed, so a name whose
                    // pairs all fail still gets its own all-null settings object.
                    settings = new CreatureSettings();
                    result[name] = settings;
                }
                foreach (var pair in entry.Substring(colon + 1).Split(','))
                {
                    var p = pair.Trim();
                    if (p.Length == 0)
                        continue;
                    int equals = p.IndexOf('=');
                    // The key is lowercased to match the cases in Apply, and the split happens at
                    // the first '='. A pair with no '=' or an empty key is reported without being
                    // applied.
                    var problem = equals <= 0 ? "expected Setting=Value" : Apply(settings, p.Substring(0, equals).Trim().ToLowerInvariant(), p.Substring(equals + 1).Trim());
                    // A bad pair only produces a warning; the remaining pairs and entries are
                    // still parsed.
                    if (problem != null)
                        Warn(name + ": " + p, problem);
                }
            }
            byName = result;
            Version++;
        }

        /// <summary>One setting on a creature; returns the problem or null when it worked.</summary>
        static string Apply(CreatureSettings s, string key, string value)
        {
            // The keys are the general setting names lowercased, including the "Seconds" suffix,
            // e.g. GiveUpWhenNotSensedSeconds becomes "giveupwhennotsensedseconds".
            switch (key)
            {
                case "enabled": return ParseBool(value, out s.enabled);
                case "nocircleafterattack": return ParseBool(value, out s.noCircleAfterAttack);
                case "noperiodiccircling": return ParseBool(value, out s.noPeriodicCircling);
                case "groundfrontarc": return ParseFloat(value, out s.groundFrontArc);
                case "flyingafterattack": return ParseFlying(value, out s.flyingAfterAttack);
                case "retreatdistance": return ParseFloat(value, out s.retreatDistance);
                case "flyingwander": return ParseFloat(value, out s.flyingWander);
                case "flyingfrontarc": return ParseFloat(value, out s.flyingFrontArc);
                case "giveupwhennotsensedseconds": return ParseFloat(value, out s.giveUpWhenNotSensed);
                case "giveupwhennocombatseconds": return ParseFloat(value, out s.giveUpWhenNoCombat);
                case "maxchasedistance": return ParseFloat(value, out s.maxChaseDistance);
                case "giveupwhenunreachableseconds": return ParseFloat(value, out s.giveUpWhenUnreachable);
                case "ignoreaftergiveupseconds": return ParseFloat(value, out s.ignoreAfterGiveUp);
                case "returnaftergiveup": return ParseBool(value, out s.returnAfterGiveUp);
                // Setting the four chase values to 0 selects vanilla or off for each of them.
                // IgnoreAfterGiveUp and ReturnAfterGiveUp are left alone, and pair order matters:
                // "Chase=Vanilla, MaxChaseDistance=80" keeps 80, while the reverse order leaves 0.
                case "chase":
                    if (!IsVanilla(value)) return "only Chase=Vanilla is supported";
                    s.giveUpWhenNotSensed = 0f; s.giveUpWhenNoCombat = 0f;
                    s.maxChaseDistance = 0f; s.giveUpWhenUnreachable = 0f;
                    return null;
                case "circling":
                    if (!IsVanilla(value)) return "only Circling=Vanilla is supported";
                    // Only the two circling switches and the flying mode are reset; the arcs,
                    // RetreatDistance and FlyingWander keep whatever they had.
                    s.noCircleAfterAttack = false; s.noPeriodicCircling = false;
                    s.flyingAfterAttack = FlyingMode.Vanilla;
                    return null;
                default:
                    return "unknown setting '" + key + "'";
            }
        }

        static bool IsVanilla(string value) { return string.Equals(value, "vanilla", StringComparison.OrdinalIgnoreCase); }

        /// <summary>
        /// On failure the out parameter is set to null, which also clears an earlier value from the
        /// same text: "Enabled=false, Enabled=maybe" leaves enabled null, and the creature is then
        /// treated as enabled.
        /// </summary>
        static string ParseBool(string value, out bool? result)
        {
            switch (value.ToLowerInvariant())
            {
                case "true": case "on": case "yes": case "1": result = true; return null;
                case "false": case "off": case "no": case "0": result = false; return null;
                default: result = null; return "'" + value + "' is not true/false";
            }
        }

        static string ParseFloat(string value, out float? result)
        {
            float number;
            // There is no range check here, unlike the general settings bound with
            // AcceptableValueRange, so e.g. GroundFrontArc=500 is stored as given. A decimal comma
            // could not reach this point anyway, because commas already split the pairs.
            if (!float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out number))
            {
                result = null;
                return "'" + value + "' is not a number (use a dot for decimals, e.g. 1.5)";
            }
            result = number;
            return null;
        }

        static string ParseFlying(string value, out FlyingMode? result)
        {
            // Only enum member names are compared, case-insensitively, so "hover" gives Hover but
            // a numeric string such as "1" is rejected.
            foreach (FlyingMode mode in Enum.GetValues(typeof(FlyingMode)))
            {
                if (string.Equals(mode.ToString(), value, StringComparison.OrdinalIgnoreCase))
                {
                    result = mode;
                    return null;
                }
            }
            result = null;
            return "'" + value + "' is not Vanilla, HitAndRetreat or Hover";
        }

        static void Warn(string entry, string problem)
        {
            // Problems only go to the log; nothing is shown in game.
            Plugin.Log.LogWarning("CreatureOverrides: skipped '" + entry + "': " + problem);
        }
    }
}
