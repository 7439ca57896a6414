/*
 * Chooses pairs of nearby identical ground items whose stacks can be combined and returns at most
 * MaxMergesPerScan MergePlans per call. Plan filters items with Eligible, keys them by
 * ItemIdentityKey and visits targets largest stack first. For each target it picks a smaller
 * source with the same key within Radius and moves as much as fits. A shared used set keeps every
 * item in at most one plan per call. Nearby items are found by a linear scan at first and, once a
 * target fails with more than 64 candidates, through lazily built per-key SpatialGroup grids; both
 * ways pick the same source.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ZalraRia.Magpie.Items;

namespace ZalraRia.Magpie.Merging
{
    public static class MergePlanner
    {
        private static readonly ItemIdentityKey Keys = new ItemIdentityKey();

        public static IReadOnlyList<MergePlan> Plan(
            IReadOnlyList<GroundItem> items,
            MergeSettings settings,
            double worldTime,
            Func<string> nonce)
        {
            if (items == null) throw new ArgumentNullException(nameof(items));
            if (settings == null) throw new ArgumentNullException(nameof(settings));
            if (nonce == null) throw new ArgumentNullException(nameof(nonce));

            // Items with no key, which are invalid identities, are dropped. The order is larger
            // stack first, then earlier Created, then lower Id; for example, stacks 7, 3 (created
            // 10) and 3 (created 12) are visited in that order.
            var candidates = items
                .Where(item => item != null && Eligible(item, settings))
                .Select(item => (Item: item, Key: Keys.Key(item.Identity)))
                .Where(entry => entry.Key != null)
                .OrderByDescending(entry => entry.Item.Stack)
                .ThenBy(entry => entry.Item.Created)
                .ThenBy(entry => entry.Item.Id)
                .ToList();
            // groups stays null until a failed target sets materialized; after that the grid is
            // built once from the full candidate list and reused for the rest of the call.
            Dictionary<string, SpatialGroup> groups = null;
            var materialized = false;

            // Compared against DistanceSquared so no square roots are needed.
            var radiusSquared = settings.Radius * settings.Radius;
            var used = new HashSet<long>();
            var result = new List<MergePlan>();

            foreach (var target in candidates)
            {
                // An item already used as a source or target, or one that is full, cannot receive
                // more.
                if (result.Count >= settings.MaxMergesPerScan) break;
                if (used.Contains(target.Item.Id) || target.Item.Stack >= target.Item.MaxStack) continue;

                GroundItem source;
                int nearby;
                if (materialized && groups == null)
                {
                    groups = new Dictionary<string, SpatialGroup>(StringComparer.Ordinal);
                    for (var index = 0; index < candidates.Count; index++)
                    {
                        var entry = candidates[index];
                        if (!groups.TryGetValue(entry.Key, out var group))
                        {
                            groups.Add(entry.Key, group = new SpatialGroup(settings.Radius));
                        }

                        group.Add(entry.Item, index);
                    }
                }

                if (groups != null)
                {
                    // target.Key is always present because every candidate was added to the group
                    // for its key.
                    source = groups[target.Key].Source(
                        target.Item,
                        radiusSquared,
                        used,
                        settings.MinCount,
                        out nearby);
                }
                else
                {
                    // Counts every same-key item within range, used or not, so nearby measures
                    // cluster size against MinCount, while only unused, non-full items can become
                    // the source.
                    var nearbyCandidates = candidates
                        .Where(other => other.Item.Id != target.Item.Id &&
                            string.Equals(other.Key, target.Key, StringComparison.Ordinal) &&
                            other.Item.Position.DistanceSquared(target.Item.Position) <= radiusSquared)
                        .Select(other => other.Item)
                        .ToList();
                    nearby = nearbyCandidates.Count;
                    // Picks the smallest stack, then the newest, then the highest Id, so the
                    // emptiest stack is drained into the target.
                    source = nearby + 1 < settings.MinCount ? null :
                        nearbyCandidates
                            .Where(other => !used.Contains(other.Id) && other.Stack < other.MaxStack)
                            .OrderBy(other => other.Stack)
                            .ThenByDescending(other => other.Created)
                            .ThenByDescending(other => other.Id)
                            .FirstOrDefault();
                }

                // With MinCount 3, for example, a target needs at least two same-key neighbours in
                // range. After a failure the grid is switched on for later targets, but only when
                // there are more than 64 candidates.
                if (nearby + 1 < settings.MinCount || source == null)
                {
                    materialized = candidates.Count > 64;
                    continue;
                }

                // Moves the whole source or only what fits; for example, a target at 45 of 50 and
                // a source of 8 gives 5, leaving 3 in the source.
                var amount = Math.Min(source.Stack, target.Item.MaxStack - target.Item.Stack);
                if (amount <= 0) continue;

                // Both items are marked, so neither is a target or source again in this call.
                used.Add(target.Item.Id);
                used.Add(source.Id);
                // nonce is called once per plan, in plan order.
                result.Add(new MergePlan(target.Item, source, amount, nonce(), worldTime));
            }

            return result;
        }

        /// <summary>
        /// Only valid, locally owned, stackable, non-empty items qualify. They must not be moving,
        /// pulled or holding a pending intent, must have settled for SettleSeconds, must have an
        /// identity, and their prefab must not be ignored.
        /// </summary>
        public static bool Eligible(GroundItem item, MergeSettings settings)
        {
            return item.Valid && item.OwnedLocally && item.MaxStack > 1 && item.Stack > 0 &&
                !item.Moving && !item.Pulled && !item.PendingIntent &&
                item.AgeSeconds >= settings.SettleSeconds && item.Identity != null &&
                !settings.Ignores(item.Identity.Prefab);
        }

        /// <summary>
        /// Holds one key's candidates and, on first use, buckets them into cubic cells of side 2 ×
        /// Radius. Any point within Radius of a target then lies in the target's cell or one of its
        /// 26 neighbours.
        /// </summary>
        private sealed class SpatialGroup
        {
            private readonly double cellSize;
            private readonly List<(GroundItem Item, int Order)> all = new List<(GroundItem, int)>();
            /// <summary>
            /// unindexed holds entries whose coordinates map to no int cell, such as NaN or huge
            /// values; they are checked for every target.
            /// </summary>
            private List<(GroundItem Item, int Order)> unindexed;
            private Dictionary<(int, int, int), List<(GroundItem Item, int Order)>> cells;

            internal SpatialGroup(float radius)
            {
                cellSize = 2.0 * radius;
            }

            internal void Add(GroundItem item, int order)
            {
                all.Add((item, order));
            }

            internal GroundItem Source(
                GroundItem target,
                float radiusSquared,
                HashSet<long> used,
                int minimum,
                out int nearby)
            {
                nearby = 0;
                // all includes the target, so a group smaller than minimum can never meet
                // MinCount; nearby stays 0 and the caller rejects the target.
                if (all.Count < minimum) return null;

                GroundItem source = null;
                var sourceOrder = int.MaxValue;
                // A target with no cell cannot use the grid, so every entry is scanned.
                if (!Cell(target.Position, out var center))
                {
                    foreach (var entry in all)
                    {
                        Consider(entry, target, radiusSquared, used, ref nearby, ref source, ref sourceOrder);
                    }

                    return source;
                }

                // The buckets are built once per group and reused for later targets.
                if (cells == null)
                {
                    cells = new Dictionary<(int, int, int), List<(GroundItem, int)>>();
                    unindexed = new List<(GroundItem, int)>();
                    foreach (var entry in all)
                    {
                        if (!Cell(entry.Item.Position, out var cell))
                        {
                            unindexed.Add(entry);
                            continue;
                        }

                        if (!cells.TryGetValue(cell, out var bucket))
                        {
                            cells.Add(cell, bucket = new List<(GroundItem, int)>());
                        }

                        bucket.Add(entry);
                    }
                }

                // Visits the centre cell and its 26 neighbours.
                for (var dx = -1; dx <= 1; dx++)
                {
                    for (var dy = -1; dy <= 1; dy++)
                    {
                        for (var dz = -1; dz <= 1; dz++)
                        {
                            if (!cells.TryGetValue(
                                    (center.Item1 + dx, center.Item2 + dy, center.Item3 + dz),
                                    out var bucket))
                            {
                                continue;
                            }

                            foreach (var entry in bucket)
                            {
                                Consider(entry, target, radiusSquared, used, ref nearby, ref source, ref sourceOrder);
                            }
                        }
                    }
                }

                // Entries without a cell are always considered, and Consider's distance test drops
                // those out of range.
                foreach (var entry in unindexed)
                {
                    Consider(entry, target, radiusSquared, used, ref nearby, ref source, ref sourceOrder);
                }

                return source;
            }

            /// <summary>
            /// Mirrors the linear path. It counts every in-range item other than the target, then
            /// keeps the unused, non-full one with the smallest stack, newest Created and highest
            /// Id, and finally the lowest candidate order. That matches the stable LINQ ordering
            /// whatever order the buckets are visited in.
            /// </summary>
            private static void Consider(
                (GroundItem Item, int Order) entry,
                GroundItem target,
                float radiusSquared,
                HashSet<long> used,
                ref int nearby,
                ref GroundItem source,
                ref int sourceOrder)
            {
                var other = entry.Item;
                // Written as !(d <= r) so a NaN distance counts as out of range.
                if (other.Id == target.Id ||
                    !(other.Position.DistanceSquared(target.Position) <= radiusSquared))
                {
                    return;
                }

                nearby++;
                if (used.Contains(other.Id) || other.Stack >= other.MaxStack) return;

                if (source == null || other.Stack < source.Stack ||
                    (other.Stack == source.Stack &&
                        (other.Created > source.Created ||
                            (other.Created == source.Created &&
                                (other.Id > source.Id ||
                                    (other.Id == source.Id && entry.Order < sourceOrder))))))
                {
                    source = other;
                    sourceOrder = entry.Order;
                }
            }

            /// <summary>
            /// Floors each coordinate divided by cellSize; for example, with radius 3 (cellSize 6),
            /// x = -0.5 gives cell -1. Fails when any result is NaN or outside int range, since
            /// each comparison is false for NaN.
            /// </summary>
            private bool Cell(Point3 position, out (int, int, int) cell)
            {
                var x = Math.Floor(position.X / cellSize);
                var y = Math.Floor(position.Y / cellSize);
                var z = Math.Floor(position.Z / cellSize);
                cell = default((int, int, int));
                if (!(x > int.MinValue) || !(x < int.MaxValue) || !(y > int.MinValue) ||
                    !(y < int.MaxValue) || !(z > int.MinValue) || !(z < int.MaxValue))
                {
                    return false;
                }

                cell = ((int)x, (int)y, (int)z);
                return true;
            }
        }
    }
}
