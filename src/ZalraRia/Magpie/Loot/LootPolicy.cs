/*
 * Pure rules for the world loot multiplier. They decide which drop sources count as world loot,
 * which configurable flag each one maps to, and whether a drop should be marked. They also give
 * how many extra items a marked pickup yields and how an amount is cut into stacks. The multiplier
 * is clamped to 1..20 before use, so 1 or less means no extra loot.
 */
using System;
using System.Collections.Generic;

namespace ZalraRia.Magpie.Loot
{
    public readonly struct LootExtra
    {
        public LootExtra(int amount) { Amount = amount; }
        public int Amount { get; }
    }

    public static class LootPolicy
    {
        public const int MinMultiplier = 1;
        public const int MaxMultiplier = 20;

        /// <summary>
        /// None and any value not listed are not world loot.
        /// </summary>
        public static bool IsWorldLoot(LootSource source)
        {
            switch (source)
            {
                case LootSource.Creature:
                case LootSource.Destructible:
                case LootSource.Gathering:
                case LootSource.Pickable:
                case LootSource.Spawner:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Gathering shares the Destructibles flag, so it cannot be switched on or off separately.
        /// </summary>
        public static LootSources FlagFor(LootSource source)
        {
            switch (source)
            {
                case LootSource.Creature: return LootSources.Creatures;
                case LootSource.Destructible:
                case LootSource.Gathering: return LootSources.Destructibles;
                case LootSource.Pickable: return LootSources.Pickables;
                case LootSource.Spawner: return LootSources.Spawners;
                default: return LootSources.None;
            }
        }

        /// <summary>
        /// Marks only world loot whose flag is enabled, under a multiplier above 1. Creature drops
        /// are skipped when the wildblood creature multiplier exceeds 1, which a NaN never does.
        /// </summary>
        public static bool ShouldMark(
            LootSource source,
            LootSources enabled,
            int multiplier,
            float wildbloodCreatureMultiplier)
        {
            if (ClampMultiplier(multiplier) <= 1 || !IsWorldLoot(source)) return false;
            var flag = FlagFor(source);
            // Every bit of the flag must be set; a Pickable drop with only Creatures enabled is
            // refused.
            if ((enabled & flag) != flag) return false;

            return source != LootSource.Creature || !(wildbloodCreatureMultiplier > 1);
        }

        public static int EffectiveMultiplier(int configured, bool allowed)
        {
            return allowed ? ClampMultiplier(configured) : 1;
        }

        /// <summary>
        /// The number of items gained between two counts, never negative.
        /// </summary>
        public static int Picked(int before, int after)
        {
            return Math.Max(0, after - before);
        }

        public static bool ExtraCheated(bool takenCheated) { return takenCheated; }

        /// <summary>
        /// Zero and negatives become 1, and 25 becomes 20.
        /// </summary>
        public static int ClampMultiplier(int multiplier)
        {
            return Math.Min(MaxMultiplier, Math.Max(1, multiplier));
        }

        /// <summary>
        /// The extra is the picked amount times (multiplier − 1), so 3 picked at multiplier 4 gives
        /// 9. Working in long and capping at int.MaxValue keeps large products from wrapping. An
        /// unmarked pick, a non-positive amount, or an item that cannot stack when stackableOnly is
        /// set gives 0.
        /// </summary>
        public static LootExtra Extra(bool marked, int maxStack, int pickedAmount, int multiplier, bool stackableOnly)
        {
            var clamped = ClampMultiplier(multiplier);
            if (!marked || clamped <= 1 || pickedAmount <= 0 || (stackableOnly && maxStack <= 1)) return new LootExtra(0);

            var extra = (long)pickedAmount * (clamped - 1);
            return new LootExtra(extra > int.MaxValue ? int.MaxValue : (int)extra);
        }

        /// <summary>
        /// 250 with a stack size of 100 gives 100, 100, 50. A stack size below 1 counts as 1, and a
        /// non-positive amount gives an empty list.
        /// </summary>
        public static IReadOnlyList<int> SplitIntoStacks(int amount, int maxStack)
        {
            var cap = Math.Max(1, maxStack);
            var result = new List<int>();
            var remaining = Math.Max(0, amount);
            while (remaining > 0)
            {
                var next = Math.Min(cap, remaining);
                result.Add(next);
                remaining -= next;
            }

            return result;
        }

        // Overflow is droppable only when nothing was added to a compatible stack.
        public static int OverflowDrop(bool added, int stackLeft)
        {
            // When nothing was added, 5 left gives 5; once anything was added it gives 0.
            return !added && stackLeft > 0 ? stackLeft : 0;
        }
    }
}
