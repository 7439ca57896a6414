/*
 * Holds merge tuning and clamps every value into range, so MergePlanner can use it without further
 * checks.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZalraRia.Magpie.Merging
{
    public sealed class MergeSettings
    {
        public const float DefaultRadius = 3;
        public const int DefaultMinCount = 2;
        public const int DefaultMaxMergesPerScan = 2;
        public const double DefaultSettleSeconds = 2;

        private readonly HashSet<string> ignore;

        public MergeSettings(
            float radius = DefaultRadius,
            int minCount = DefaultMinCount,
            int maxMergesPerScan = DefaultMaxMergesPerScan,
            double settleSeconds = DefaultSettleSeconds,
            IEnumerable<string> ignore = null)
        {
            // A NaN or infinite radius falls back to 3, and other values clamp to 0.5–10, so 25
            // becomes 10. MinCount clamps to 2–20, merges to 1–20 and settle time to 0–30 s.
            Radius = float.IsNaN(radius) || float.IsInfinity(radius) ? DefaultRadius : Math.Min(10f, Math.Max(0.5f, radius));
            MinCount = Math.Min(20, Math.Max(2, minCount));
            MaxMergesPerScan = Math.Min(20, Math.Max(1, maxMergesPerScan));
            SettleSeconds = double.IsNaN(settleSeconds) || double.IsInfinity(settleSeconds)
                ? DefaultSettleSeconds
                : Math.Min(30, Math.Max(0, settleSeconds));
            // Names are trimmed, blanks are dropped and matching ignores case, so " wood " ignores
            // Wood; Ignores treats null as empty.
            this.ignore = new HashSet<string>(
                (ignore ?? Enumerable.Empty<string>()).Select(name => (name ?? "").Trim())
                    .Where(name => name.Length > 0),
                StringComparer.OrdinalIgnoreCase);
        }

        public float Radius { get; }
        public int MinCount { get; }
        public int MaxMergesPerScan { get; }
        public double SettleSeconds { get; }
        public bool Ignores(string prefab) { return ignore.Contains(prefab ?? ""); }
    }
}
