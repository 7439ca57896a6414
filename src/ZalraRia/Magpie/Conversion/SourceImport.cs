/*
 * Parses INI-style config text in one of the ImportSource formats into an ImportPlan, which holds
 * Magpie setting ids mapped to typed values plus readable notes, without applying anything. Plan
 * walks the text line by line and tracks the current [section]. For each key it asks Setting which
 * MagpieSettings entry section.key names, and that entry's Default type decides how the value is
 * parsed and whether it is clamped to Minimum and Maximum. Unknown keys and malformed lines only
 * add notes, while bad values, duplicate settings and oversized or null text throw, so no partly
 * parsed value ends up in a plan. FileName and SourceId map each source to its config file name
 * and id.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using ZalraRia.Magpie.Config;

namespace ZalraRia.Magpie.Conversion
{
    /// <summary>
    /// An immutable result of SourceImport.Plan: the source, the parsed values keyed by setting id,
    /// and the notes in the order their lines appeared.
    /// </summary>
    public sealed class ImportPlan
    {
        internal ImportPlan(
            ImportSource source,
            IDictionary<string, object> values,
            IList<string> notes)
        {
            Source = source;
            // Copies values into a new ordinal-keyed dictionary and notes into a new array, so
            // later changes to the caller's collections do not reach the plan.
            Values = new ReadOnlyDictionary<string, object>(
                new Dictionary<string, object>(values, StringComparer.Ordinal));
            Notes = Array.AsReadOnly(notes.ToArray());
        }

        public ImportSource Source { get; }
        public IReadOnlyDictionary<string, object> Values { get; }
        public IReadOnlyList<string> Notes { get; }

        public override string ToString()
        {
            // Renders one "Source:" line, one "Set id = value" line per value formatted with the
            // invariant culture, then every note, joined with '\n'.
            return string.Join("\n", new[] { "Source: " + Source }
                .Concat(Values.Select(pair => "Set " + pair.Key + " = " +
                    Convert.ToString(pair.Value, CultureInfo.InvariantCulture)))
                .Concat(Notes));
        }
    }

    public static class SourceImport
    {
        private const string MeadworksMenuKey = "F8";

        /// <summary>
        /// Throws ArgumentOutOfRangeException for any value outside the three known sources; Plan
        /// calls it only for that check.
        /// </summary>
        public static string FileName(ImportSource source)
        {
            switch (source)
            {
                case ImportSource.SwiftPickup: return StepAside.ModuleStepAside.SwiftPickupConfigFile;
                case ImportSource.FloatingItems: return StepAside.ModuleStepAside.FloatingItemsGuid + ".cfg";
                case ImportSource.LegacyFloatingItems: return StepAside.ModuleStepAside.LegacyFloatingItemsGuid + ".cfg";
                default: throw new ArgumentOutOfRangeException(nameof(source));
            }
        }

        public static string SourceId(ImportSource source)
        {
            switch (source)
            {
                case ImportSource.SwiftPickup: return StepAside.ModuleStepAside.SwiftPickupGuid;
                case ImportSource.FloatingItems: return StepAside.ModuleStepAside.FloatingItemsGuid;
                case ImportSource.LegacyFloatingItems: return StepAside.ModuleStepAside.LegacyFloatingItemsGuid;
                default: throw new ArgumentOutOfRangeException(nameof(source));
            }
        }

        /// <summary>
        /// Maps a "Section.Key" name to its setting, or returns null. SwiftPickup text supports the
        /// fourteen keys listed, while every other source supports only General.ExcludedItems, so
        /// the same key yields null under the wrong source and is reported as unknown.
        /// </summary>
        private static SettingSpec Setting(ImportSource source, string key)
        {
            if (source == ImportSource.SwiftPickup)
            {
                switch (key)
                {
                    case "General.Enabled": return MagpieSettings.AutoPickupAtStart;
                    case "General.PickupRange": return MagpieSettings.PickupRange;
                    case "General.ScanIntervalSeconds": return MagpieSettings.ScanInterval;
                    case "General.MaxPickupsPerScan": return MagpieSettings.MaxPickupsPerScan;
                    case "General.MagnetSpeed": return MagpieSettings.MagnetSpeed;
                    case "General.IgnoreItems": return MagpieSettings.IgnoreItems;
                    case "General.ToggleKey": return MagpieSettings.PickupToggleKey;
                    case "Loot.LootMultiplier": return MagpieSettings.LootMultiplier;
                    case "Merge.MergeNearbyDrops": return MagpieSettings.MergeEnabled;
                    case "Merge.MergeRadius": return MagpieSettings.MergeRadius;
                    case "Merge.MergeMinCount": return MagpieSettings.MergeMinCount;
                    case "Merge.MaxMergesPerScan": return MagpieSettings.MaxMergesPerScan;
                    case "Performance.SkipPickupEffects": return MagpieSettings.SkipPickupEffects;
                    case "Performance.ShowPickupMessages": return MagpieSettings.ShowPickupMessages;
                }
            }
            else if (key == "General.ExcludedItems")
            {
                return MagpieSettings.ExcludedItems;
            }

            return null;
        }

        public static ImportPlan Plan(ImportSource source, string text)
        {
            // Rejects an unknown source before any parsing; the returned name is discarded.
            FileName(source);
            // The limit counts string characters, so input of up to 1048576 chars passes.
            if (text == null || text.Length > 1048576)
                throw new ArgumentException("Import source exceeds 1 MiB or is missing.");

            var values = new Dictionary<string, object>(StringComparer.Ordinal);
            var notes = new List<string>();
            var section = "";
            foreach (var raw in text.Split('\n'))
            {
                // Split on '\n' leaves a '\r' on Windows line endings, and Trim removes it; the
                // BOM is stripped after trimming so a first line beginning with U+FEFF is still
                // read as a key.
                var line = raw.Trim().TrimStart('\uFEFF');
                // Blank lines and lines starting with '#' or ';' are comments.
                if (line.Length == 0 || line[0] == '#' || line[0] == ';') continue;
                // A [name] header sets the section for every following key until the next header;
                // keys before any header get an empty section, so "Enabled=true" becomes
                // ".Enabled" and is skipped as unknown.
                if (line[0] == '[' && line[line.Length - 1] == ']')
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                    continue;
                }

                var split = line.IndexOf('=');
                // A line with no '=' or with '=' first has no key and is only noted, not fatal.
                if (split <= 0) { notes.Add("Skipped unrecognized source line."); continue; }
                var key = section + "." + line.Substring(0, split).Trim();
                var rawValue = line.Substring(split + 1).Trim();
                var setting = Setting(source, key);
                if (setting == null) { notes.Add("Skipped unknown key: " + key); continue; }
                // Checked by setting id, so repeating a key anywhere in the text throws
                // FormatException and the whole import fails rather than keeping one of the
                // values.
                if (values.ContainsKey(setting.Id))
                    throw new FormatException("Duplicate source setting: " + key);

                object value;
                if (setting.Default is bool)
                {
                    // bool.TryParse accepts "true" or "false" in any letter case; "1", "yes" and
                    // the like throw.
                    if (!bool.TryParse(rawValue, out var parsed))
                        throw new FormatException("Invalid boolean: " + key);
                    value = parsed;
                }
                else if (setting.Default is int)
                {
                    // Parsed as long so out-of-int-range text is clamped rather than rejected;
                    // Minimum and Maximum must both have values for integer settings. For example,
                    // "99999999999" with a Maximum of 50 becomes 50 and adds "Clamped <key> to
                    // 50".
                    if (!long.TryParse(rawValue, NumberStyles.Integer,
                            CultureInfo.InvariantCulture, out var parsed))
                        throw new FormatException("Invalid integer: " + key);
                    var clamped = (int)Math.Max(
                        setting.Minimum.Value,
                        Math.Min(setting.Maximum.Value, parsed));
                    if (clamped != parsed)
                        notes.Add("Clamped " + key + " to " +
                            clamped.ToString(CultureInfo.InvariantCulture));
                    value = clamped;
                }
                else if (setting.Default is float)
                {
                    // NaN and infinities are refused even though double.TryParse accepts them,
                    // because clamping a NaN would not produce a usable number.
                    if (!double.TryParse(rawValue, NumberStyles.Float,
                            CultureInfo.InvariantCulture, out var parsed) ||
                        double.IsNaN(parsed) || double.IsInfinity(parsed))
                        throw new FormatException("Invalid finite number: " + key);
                    // Clamped in double and then narrowed to float; the note prints the float with
                    // "R" so it shows the exact stored value, for example 25 with a Maximum of 10
                    // gives 10.
                    var clamped = (float)Math.Max(
                        setting.Minimum.Value,
                        Math.Min(setting.Maximum.Value, parsed));
                    if (parsed < setting.Minimum.Value ||
                        parsed > setting.Maximum.Value)
                        notes.Add("Clamped " + key + " to " +
                            clamped.ToString("R", CultureInfo.InvariantCulture));
                    value = clamped;
                }
                else if (setting == MagpieSettings.PickupToggleKey &&
                    string.Equals(rawValue, MeadworksMenuKey, StringComparison.OrdinalIgnoreCase))
                {
                    // An empty string leaves the toggle key unbound instead of importing F8; the
                    // comparison ignores case, so "f8" is caught too.
                    value = "";
                    notes.Add("Pickup Toggle Key left unbound: F8 is the Meadworks menu key.");
                }
                else
                {
                    // Every other setting keeps the trimmed raw text, for example a whole item
                    // list, without validation.
                    value = rawValue;
                }

                values.Add(setting.Id, value);
            }

            return new ImportPlan(source, values, notes);
        }
    }
}
