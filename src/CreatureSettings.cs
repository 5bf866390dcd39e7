/*
 * Holds per-creature overrides of the mod's global behavior settings and parses them from one text
 * value. Each CreatureSettings keeps nullable fields in which null means "not set", and its
 * properties fall back to the matching Plugin setting on every read. CreatureOverrides.Parse
 * builds a fresh case-insensitive name map from "Name: Key=Value, Key=Value; Name: ..." text, logs
 * each bad piece as a warning and skips it, then swaps the map in and bumps Version. Find returns
 * a creature's entry, or the shared Defaults.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace BetterEnemyAI
{
    /// <summary>
    /// Per-creature settings. Each one is optional: a creature only overrides the settings
    /// it names, and everything else comes from the mod's own settings.
    /// </summary>
    internal class CreatureSettings
    {
        /// <summary>
        /// Every field of this instance is null, so it resolves to the global settings everywhere.
        /// Find hands out this single instance for each unlisted creature, which lets callers
        /// detect "no override" by reference.
        /// </summary>
        internal static readonly CreatureSettings Defaults = new CreatureSettings();

        /// <summary>
        /// A non-null value pins this creature to it, even when it equals the current global
        /// setting.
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
        /// Enabled has no global fallback here: a creature stays on unless its entry sets Enabled
        /// to false.
        /// </summary>
        public bool Enabled => enabled ?? true;
        /// <summary>
        /// Each fallback reads the global value at access time, so a changed global setting reaches
        /// every creature without reparsing the overrides.
        /// </summary>
        public bool NoCircleAfterAttack => noCircleAfterAttack ?? Plugin.NoCircleAfterAttack.Value;
        public float GroundFrontArc => groundFrontArc ?? Plugin.GroundFrontArc.Value;
        public FlyingMode FlyingAfterAttack => flyingAfterAttack ?? Plugin.FlyingAfterAttack.Value;
        public float RetreatDistance => retreatDistance ?? Plugin.RetreatDistance.Value;
        public float FlyingWander => flyingWander ?? Plugin.FlyingWander.Value;
        public float FlyingFrontArc => flyingFrontArc ?? Plugin.FlyingFrontArc.Value;
        public bool NoPeriodicCircling => noPeriodicCircling ?? Plugin.NoPeriodicCircling.Value;
        public float GiveUpWhenNotSensed => giveUpWhenNotSensed ?? Plugin.GiveUpWhenNotSensed.Value;
        public float GiveUpWhenNoCombat => giveUpWhenNoCombat ?? Plugin.GiveUpWhenNoCombat.Value;
        public float MaxChaseDistance => maxChaseDistance ?? Plugin.MaxChaseDistance.Value;
        public float GiveUpWhenUnreachable => giveUpWhenUnreachable ?? Plugin.GiveUpWhenUnreachable.Value;
        public float IgnoreAfterGiveUp => ignoreAfterGiveUp ?? Plugin.IgnoreAfterGiveUp.Value;
        public bool ReturnAfterGiveUp => returnAfterGiveUp ?? Plugin.ReturnAfterGiveUp.Value;

        /// <summary>
        /// True when any of the give-up settings is on.
        /// </summary>
        public bool ShortensChases =>
            GiveUpWhenNotSensed > 0f || GiveUpWhenNoCombat > 0f || MaxChaseDistance > 0f ||
            GiveUpWhenUnreachable > 0f;
    }

    internal static class CreatureOverrides
    {
        /// <summary>
        /// Parse replaces this map as a whole and never edits it in place, so Find sees either the
        /// old map or the complete new one.
        /// </summary>
        private static Dictionary<string, CreatureSettings> byName =
            new Dictionary<string, CreatureSettings>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Increases by one on every Parse, including a parse that yields no valid entries.
        /// </summary>
        internal static int Version;

        internal static CreatureSettings Find(string prefabName)
        {
            CreatureSettings settings;
            return byName.TryGetValue(prefabName, out settings) ? settings : CreatureSettings.Defaults;
        }

        internal static void Parse(string text)
        {
            Dictionary<string, CreatureSettings> parsed =
                new Dictionary<string, CreatureSettings>(StringComparer.OrdinalIgnoreCase);
            // For example, "Wolf: RetreatDistance=80, Chase=Vanilla; Boar: Enabled=off" yields two
            // entries. The 80 is clamped to 50 with a warning, and Wolf's four give-up values
            // become 0.
            foreach (string entry in text.Split(';'))
            {
                string line = entry.Trim();
                if (line.Length == 0)
                {
                    continue;
                }

                int colon = line.IndexOf(':');
                // A missing colon, or a colon in first place (an empty name), skips the whole
                // entry.
                if (colon <= 0)
                {
                    Warn(line, "expected 'CreatureName: Setting=Value'");
                    continue;
                }

                string name = line.Substring(0, colon).Trim();
                CreatureSettings settings;
                // Repeated names merge into one CreatureSettings, so a later pair overwrites an
                // earlier value for the same key.
                if (!parsed.TryGetValue(name, out settings))
                {
                    settings = new CreatureSettings();
                    parsed[name] = settings;
                }

                foreach (string pair in line.Substring(colon + 1).Split(','))
                {
                    string setting = pair.Trim();
                    if (setting.Length == 0)
                    {
                        continue;
                    }
                    int equals = setting.IndexOf('=');
                    // Keys are lowercased before the lookup, which makes setting names
                    // case-insensitive. Values arrive trimmed but keep their case.
                    string problem = equals <= 0
                        ? "expected Setting=Value"
                        : Apply(settings, setting.Substring(0, equals).Trim().ToLowerInvariant(),
                            setting.Substring(equals + 1).Trim());
                    if (problem != null)
                    {
                        Warn(name + ": " + setting, problem);
                    }
                }
            }

            // An empty or all-invalid text still replaces the map, clearing every override.
            byName = parsed;
            Version++;
        }

        /// <summary>
        /// Returns null on success or a reason to log. Pairs apply in order, so "Chase=Vanilla,
        /// MaxChaseDistance=30" ends with a distance of 30, while the other three give-ups stay at
        /// 0.
        /// </summary>
        private static string Apply(CreatureSettings s, string key, string value)
        {
            switch (key)
            {
                case "enabled": return ParseBool(value, ref s.enabled);
                case "nocircleafterattack": return ParseBool(value, ref s.noCircleAfterAttack);
                case "noperiodiccircling": return ParseBool(value, ref s.noPeriodicCircling);
                case "groundfrontarc": return ParseFloat(value, 30, 180, ref s.groundFrontArc);
                case "flyingafterattack": return ParseFlying(value, ref s.flyingAfterAttack);
                case "retreatdistance": return ParseFloat(value, 1, 50, ref s.retreatDistance);
                case "flyingwander": return ParseFloat(value, 0, 2, ref s.flyingWander);
                case "flyingfrontarc": return ParseFloat(value, 30, 180, ref s.flyingFrontArc);
                case "giveupwhennotsensedseconds": return ParseFloat(value, 0, float.MaxValue, ref s.giveUpWhenNotSensed);
                case "giveupwhennocombatseconds": return ParseFloat(value, 0, float.MaxValue, ref s.giveUpWhenNoCombat);
                case "maxchasedistance": return ParseFloat(value, 0, float.MaxValue, ref s.maxChaseDistance);
                case "giveupwhenunreachableseconds": return ParseFloat(value, 0, float.MaxValue, ref s.giveUpWhenUnreachable);
                case "ignoreaftergiveupseconds": return ParseFloat(value, 0, float.MaxValue, ref s.ignoreAfterGiveUp);
                case "returnaftergiveup": return ParseBool(value, ref s.returnAfterGiveUp);
                // Chase and Circling are shorthands that set several fields at once and accept
                // only Vanilla. IgnoreAfterGiveUp and ReturnAfterGiveUp are left untouched.
                case "chase":
                    if (!IsVanilla(value))
                    {
                        return "only Chase=Vanilla is supported";
                    }
                    // turns off every give-up for this creature
                    s.giveUpWhenNotSensed = 0f;
                    s.giveUpWhenNoCombat = 0f;
                    s.maxChaseDistance = 0f;
                    s.giveUpWhenUnreachable = 0f;
                    return null;
                case "circling":
                    if (!IsVanilla(value))
                    {
                        return "only Circling=Vanilla is supported";
                    }
                    s.noCircleAfterAttack = false;
                    s.noPeriodicCircling = false;
                    s.flyingAfterAttack = FlyingMode.Vanilla;
                    return null;
                default:
                    return "unknown setting '" + key + "'";
            }
        }

        private static bool IsVanilla(string value) =>
            string.Equals(value, "vanilla", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// The listed words are accepted in any case. For any other text, result keeps its earlier
        /// value and an error is returned.
        /// </summary>
        private static string ParseBool(string value, ref bool? result)
        {
            switch (value.ToLowerInvariant())
            {
                case "true": case "on": case "yes": case "1":
                    result = true;
                    return null;
                case "false": case "off": case "no": case "0":
                    result = false;
                    return null;
                default:
                    return "'" + value + "' is not true/false";
            }
        }

        private static string ParseFloat(string value, float min, float max, ref float? result)
        {
            float number;
            // With the invariant culture the decimal separator is always a dot. NaN is rejected
            // here because the range checks below would let it through.
            if (!float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out number) ||
                float.IsNaN(number))
            {
                return "'" + value + "' is not a number (use a dot for decimals, e.g. 1.5)";
            }
            // Out-of-range numbers are clamped, not rejected: GroundFrontArc=200 becomes 180 and
            // RetreatDistance=0.5 becomes 1, each with a warning.
            if (number < min || number > max)
            {
                float clamped = Math.Min(Math.Max(number, min), max);
                Plugin.Log.LogWarning("CreatureOverrides: " + value + " is out of range, using " +
                    clamped.ToString(CultureInfo.InvariantCulture));
                number = clamped;
            }
            result = number;
            return null;
        }

        private static string ParseFlying(string value, ref FlyingMode? result)
        {
            // Matches enum member names ignoring case. A numeric string such as "1" matches no
            // name and is reported as invalid.
            foreach (FlyingMode mode in Enum.GetValues(typeof(FlyingMode)))
            {
                if (string.Equals(mode.ToString(), value, StringComparison.OrdinalIgnoreCase))
                {
                    result = mode;
                    return null;
                }
            }
            return "'" + value + "' is not Vanilla, HitAndRetreat or Hover";
        }

        private static void Warn(string entry, string problem)
        {
            Plugin.Log.LogWarning("CreatureOverrides: skipped '" + entry + "': " + problem);
        }
    }
}
