/*
 * Multiplies loot in two stages. A Harmony prefix and finalizer pair around each loot-producing
 * game method sets the current source. The drop's Awake postfix then stores a mark on the new
 * item's network object when that source is enabled and the policy agrees. When the local player
 * later picks up a marked drop, the pickup prefix records the item and the prior inventory count,
 * and the postfix adds the extra amount as new stacks, dropping whatever does not fit. A separate
 * entry point adjusts creature loot amounts passed in from outside when the mark path would not
 * apply.
 */
using ZalraRia.Cyribex.Crucible;
using ZalraRia.Magpie.Config;
using ZalraRia.Magpie.Loot;
using ZalraRia.Magpie.Runtime.Settings;
using ZalraRia.Magpie.StepAside;
using HarmonyLib;
using System;
using UnityEngine;

namespace ZalraRia.Magpie.Runtime.Loot
{
    // Wraps each loot source; the Awake postfix reads the scope.
    internal static class LootMarks
    {
        private const string LootKey = "magpie.loot";

        /// <summary>
        /// Holds one source at a time; nested scopes are unwound through the values returned by
        /// Open.
        /// </summary>
        public static LootSource Current { get; private set; }

        /// <summary>
        /// Returns the previous source so the caller can restore it; for example, a creature scope
        /// opened inside a gathering scope hands back Gathering, and closing it brings Gathering
        /// back.
        /// </summary>
        public static LootSource Open(LootSource source)
        {
            var previous = Current;
            Current = source;
            return previous;
        }

        public static void Close(LootSource previous) =>
            Current = previous;

        public static void MarkIfLoot(ItemDrop item)
        {
            var source = Current;
            if (source == LootSource.None || !MagpieRuntime.ModuleOn(MagpieModule.Loot))
                return;

            var config = MagpieRuntime.Settings;
            var multiplier = config.Get<int>(MagpieSettings.LootMultiplier);
            var sources = config.Get<LootSources>(MagpieSettings.LootSources);
            // The other plugin's creature multiplier is read only for creature drops so the policy
            // can weigh it; all other sources pass 1.
            var wildblood = source == LootSource.Creature ? WildbloodMultiplier.Read() : 1f;
            if (!LootPolicy.ShouldMark(source, sources, multiplier, wildblood))
                return;

            var view = item.m_nview;
            // Only the owner may write to the network object, so drops spawned without an owned
            // view stay unmarked and get no bonus at pickup.
            if (view == null || !view.IsValid() || !view.IsOwner())
            {
                MagpieRuntime.Log?.Debug("Loot mark skipped: no owned ZDO during Awake (" + source + ").");
                return;
            }
            view.GetZDO().Set(LootKey, 1);
        }

        public static bool IsMarked(ItemDrop item)
        {
            var view = item != null ? item.m_nview : null;
            // Needs both a valid view and the stored value 1; any other stored value counts as
            // unmarked.
            return view != null && view.IsValid() && view.GetZDO().GetInt(LootKey, 0) == 1;
        }
    }

    [HarmonyPatch(typeof(ItemDrop), nameof(ItemDrop.Awake))]
    internal static class LootMarkAwakePatch
    {
        [HarmonyPostfix]
        private static void Postfix(ItemDrop __instance)
        {
            try { LootMarks.MarkIfLoot(__instance); }
            catch (Exception ex) { MagpieRuntime.Log?.Error("Loot mark failed: " + ex); }
        }
    }


    [HarmonyPatch(typeof(CharacterDrop), nameof(CharacterDrop.DropItems))]
    internal static class CreatureLootScope
    {
        /// <summary>
        /// The finalizer runs even when the patched method throws, so the previous source is always
        /// restored and later drops are not attributed to this source.
        /// </summary>
        private static void Prefix(out LootSource __state) => __state = LootMarks.Open(LootSource.Creature);
        private static void Finalizer(LootSource __state) => LootMarks.Close(__state);
    }

    [HarmonyPatch(typeof(DropOnDestroyed), nameof(DropOnDestroyed.OnDestroyed))]
    internal static class DestructibleLootScope
    {
        private static void Prefix(out LootSource __state) => __state = LootMarks.Open(LootSource.Destructible);
        private static void Finalizer(LootSource __state) => LootMarks.Close(__state);
    }

    [HarmonyPatch(typeof(MineRock), nameof(MineRock.RPC_Hit))]
    internal static class MineRockLootScope
    {
        private static void Prefix(out LootSource __state) => __state = LootMarks.Open(LootSource.Gathering);
        private static void Finalizer(LootSource __state) => LootMarks.Close(__state);
    }

    [HarmonyPatch(typeof(MineRock5), nameof(MineRock5.DamageArea))]
    internal static class MineRock5LootScope
    {
        private static void Prefix(out LootSource __state) => __state = LootMarks.Open(LootSource.Gathering);
        private static void Finalizer(LootSource __state) => LootMarks.Close(__state);
    }

    [HarmonyPatch(typeof(TreeBase), nameof(TreeBase.RPC_Damage))]
    internal static class TreeLootScope
    {
        private static void Prefix(out LootSource __state) => __state = LootMarks.Open(LootSource.Gathering);
        private static void Finalizer(LootSource __state) => LootMarks.Close(__state);
    }

    [HarmonyPatch(typeof(TreeLog), nameof(TreeLog.Destroy))]
    internal static class TreeLogLootScope
    {
        private static void Prefix(out LootSource __state) => __state = LootMarks.Open(LootSource.Gathering);
        private static void Finalizer(LootSource __state) => LootMarks.Close(__state);
    }

    [HarmonyPatch(typeof(Pickable), nameof(Pickable.Drop))]
    internal static class PickableLootScope
    {
        private static void Prefix(out LootSource __state) => __state = LootMarks.Open(LootSource.Pickable);
        private static void Finalizer(LootSource __state) => LootMarks.Close(__state);
    }

    [HarmonyPatch(typeof(LootSpawner), nameof(LootSpawner.UpdateSpawner))]
    internal static class SpawnerLootScope
    {
        private static void Prefix(out LootSource __state) => __state = LootMarks.Open(LootSource.Spawner);
        private static void Finalizer(LootSource __state) => LootMarks.Close(__state);
    }

    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.Pickup))]
    internal static class LootPickup
    {
        internal sealed class Take
        {
            public ItemDrop.ItemData Data;
            public int Before;
        }


        /// <summary>
        /// Takes the item as an object and returns the amount unchanged for anything that is not
        /// stackable item data, when the module or the creature source is off, or when the current
        /// scope would mark the drop, since marked drops are multiplied at pickup instead.
        /// </summary>
        internal static int MultiplyExternalCreatureLoot(object opaque, int amount)
        {
            if (amount <= 0 || opaque is not ItemDrop.ItemData data || data.m_shared == null
                || !MagpieRuntime.ModuleOn(MagpieModule.Loot))
                return amount;

            var config = MagpieRuntime.Settings;
            if (config == null || (config.Get<LootSources>(MagpieSettings.LootSources)
                    & LootSources.Creatures) == 0)
                return amount;
            if (data.m_shared.m_maxStackSize <= 1)
                return amount;

            var multiplier = config.LootMultiplier();
            if (LootPolicy.ShouldMark(LootMarks.Current,
                    config.Get<LootSources>(MagpieSettings.LootSources), multiplier, 1f))
                return amount;

            // The sum is done in long and clamped, so an amount of int.MaxValue plus any extra
            // returns int.MaxValue rather than wrapping negative.
            long total = amount + (long)LootPolicy.Extra(true, data.m_shared.m_maxStackSize,
                amount, multiplier, true).Amount;
            return total <= int.MaxValue ? (int)total : int.MaxValue;
        }

        [HarmonyPrefix]
        private static void Prefix(Humanoid __instance, GameObject go, out Take __state)
        {
            __state = null;
            try
            {
                // Pickups by any humanoid other than the local player are ignored.
                if (__instance == null || __instance != Player.m_localPlayer || go == null || !MagpieRuntime.ModuleOn(MagpieModule.Loot))
                    return;

                var drop = go.GetComponent<ItemDrop>();
                if (drop == null || !LootMarks.IsMarked(drop))
                    return;

                // Loads the item data from the drop's network object first, so the stack, quality
                // and name are current before they are copied.
                drop.Load();
                var data = drop.m_itemData;
                if (data == null)
                    return;

                // The data is cloned so the postfix keeps a template even after the pickup changes
                // or removes the drop; Before is the inventory count for the same name and quality
                // ahead of the pickup.
                __state = new Take { Data = data.Clone(), Before = Count(__instance, data) };
            }
            catch (Exception ex)
            {
                MagpieRuntime.Log?.Error("Loot pickup prefix failed: " + ex);
            }
        }

        [HarmonyPostfix]
        private static void Postfix(Humanoid __instance, bool __result, Take __state)
        {
            // A failed pickup, or a prefix that skipped, leaves nothing to add.
            if (!__result || __state == null)
                return;
            try
            {
                var config = MagpieRuntime.Settings;
                var multiplier = config.LootMultiplier();
                var data = __state.Data;
                var max = data.m_shared.m_maxStackSize;
                // LootPolicy.Picked turns the counts taken before and after the pickup into the
                // amount to multiply.
                var picked = LootPolicy.Picked(__state.Before, Count(__instance, data));
                var extra = LootPolicy.Extra(true, max, picked, multiplier, config.Get<bool>(MagpieSettings.StackableOnly));
                if (extra.Amount <= 0)
                    return;

                Give(__instance, data, extra);
                MagpieRuntime.Log?.Debug($"Loot multiplier x{multiplier}: {data.m_shared.m_name} +{extra.Amount}.");
            }
            catch (Exception ex)
            {
                MagpieRuntime.Log?.Error("Loot pickup postfix failed: " + ex);
            }
        }

        /// <summary>
        /// Splits the extra into stacks no larger than the item's max stack. Each stack gets a
        /// fresh unequipped clone with the cheated flag from ExtraCheated and is added to the
        /// inventory; any amount OverflowDrop reports as not added is dropped in front of and above
        /// the player.
        /// </summary>
        private static void Give(Humanoid player, ItemDrop.ItemData template, LootExtra extra)
        {
            var inventory = player.GetInventory();
            var transform = player.transform;
            foreach (var stackSize in LootPolicy.SplitIntoStacks(extra.Amount, template.m_shared.m_maxStackSize))
            {
                var item = template.Clone();
                item.m_stack = stackSize;
                item.m_cheated = LootPolicy.ExtraCheated(template.m_cheated);
                item.m_equipped = false;

                var overflow = LootPolicy.OverflowDrop(
                    inventory.CanAddItem(item, stackSize) && inventory.AddItem(item),
                    item.m_stack);
                if (overflow > 0)
                    ItemDrop.DropItem(item, overflow, transform.position + transform.forward + Vector3.up, transform.rotation);
            }
        }

        /// <summary>
        /// Counts by the item's name and quality, so matching stacks already held are part of both
        /// the before and after counts.
        /// </summary>
        private static int Count(Humanoid player, ItemDrop.ItemData data) =>
            player.GetInventory().CountItems(data.m_shared.m_name, data.m_quality, true);
    }
}
