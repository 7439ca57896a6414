/*
 * Runs inside the local player's AutoPickup call. When the scheduler says a scan is due, Collect
 * rebuilds the tracked list from an overlap sphere and a new take budget starts; then every
 * tracked item is re-decided, moved toward the player, or taken. Take wraps the real pickup with
 * the taking flag, so AllowMessage can drop or queue its message, and FlushMessages replays the
 * queued lines with flushing set so they pass. PulledNow holds only the current frame's moved
 * items, which the merge engine reads through IsPulled. TryTakeExternal shares the scheduler
 * budget and the taking guard with the frame loop.
 */
using System;
using System.Collections.Generic;
using ZalraRia.Magpie.Config;
using ZalraRia.Magpie.Pickup;
using ZalraRia.Magpie.Runtime.Settings;
using UnityEngine;

namespace ZalraRia.Magpie.Runtime.Pickup
{
    // The pickup engine.
    //
    // Replaces the player's auto pickup: a periodic overlap scan fills one list
    // of tracked items, which are pulled toward the player every frame and
    // taken when they arrive.
    internal static class PickupEngine
    {
        /// <summary>
        /// Used when the player prefab can't be found or its own range isn't positive.
        /// </summary>
        private const float FallbackBaseRange = 2f;

        /// <summary>
        /// OverlapSphereNonAlloc writes at most 128 hits into this buffer, so colliders beyond that
        /// are not seen in that scan.
        /// </summary>
        private static readonly Collider[] Hits = new Collider[128];
        /// <summary>
        /// Replaced as a whole on each scan; an item no longer found is dropped, even in the middle
        /// of a pull.
        /// </summary>
        private static readonly List<Tracked> Items = new List<Tracked>();
        /// <summary>
        /// Several colliders, or an item and its floating dummy, can resolve to the same ItemDrop;
        /// this set keeps one entry per scan.
        /// </summary>
        private static readonly HashSet<ItemDrop> Seen = new HashSet<ItemDrop>();
        private static readonly HashSet<ItemDrop> PulledNow = new HashSet<ItemDrop>();
        private static readonly PickupScheduler Scheduler = new PickupScheduler();
        private static readonly PickupMessageGroup<ItemDrop.ItemData> Messages = new PickupMessageGroup<ItemDrop.ItemData>();
        /// <summary>
        /// An empty list swapped into the player's pickup effects while a quiet take runs.
        /// </summary>
        private static readonly EffectList NoEffects = new EffectList();

        /// <summary>
        /// True only while player.Pickup runs inside Take. It also makes TryTakeExternal refuse a
        /// take started from within a take.
        /// </summary>
        private static bool taking;
        private static bool flushing;
        /// <summary>
        /// Negative means not yet measured; only a positive prefab or fallback result is cached.
        /// </summary>
        private static float baseRange = -1f;

        // Whether AutoPickup is replaced for this player: only the local player,
        // and only while the pickup module is on.
        public static bool Replaces(Player player)
        {
            return player != null && player == Player.m_localPlayer && MagpieRuntime.ModuleOn(StepAside.MagpieModule.Pickup);
        }

        // Whether the item was pulled this frame.
        public static bool IsPulled(ItemDrop item) => PulledNow.Contains(item);

        public static void Step(Player player, float dt)
        {
            // Cleared before the early return too, so no item stays marked as pulled while pickup
            // is off.
            PulledNow.Clear();
            MagpieConfig settings = MagpieRuntime.Settings;
            // Disabled auto pickup, teleporting or death drop all tracking; the scheduler keeps
            // its timing.
            if (!Player.m_enableAutoPickup || player.IsTeleporting() || player.IsDead())
            {
                Items.Clear();
                return;
            }

            // One unit above the feet; both the scan sphere and the magnet pull use this point.
            Vector3 center = player.transform.position + Vector3.up;
            float radius = Radius(player);

            if (Scheduler.ScanDue(Time.time, settings.Get(MagpieSettings.ScanInterval)))
            {
                Collect(player, center, radius, settings.List(MagpieSettings.IgnoreItems));
                Scheduler.BeginScan(settings.Get(MagpieSettings.MaxPickupsPerScan));
            }

            float speed = settings.Get(MagpieSettings.MagnetSpeed);
            // Runs backwards so RemoveAt never shifts an entry that has not been visited yet.
            for (int i = Items.Count - 1; i >= 0; i--)
            {
                if (Items[i].Item == null || !Advance(player, Items[i], center, radius, speed, dt, settings))
                {
                    Items.RemoveAt(i);
                }
            }
        }

        // Shows the grouped pickup messages that are due.
        public static void FlushMessages()
        {
            Player player = Player.m_localPlayer;
            IReadOnlyList<PickupLine<ItemDrop.ItemData>> lines = Messages.Flush(Time.time);
            if (player == null || lines.Count == 0)
            {
                return;
            }

            // With flushing set, AllowMessage returns true for these replayed messages; finally
            // clears it even if a message throws.
            flushing = true;
            try
            {
                foreach (PickupLine<ItemDrop.ItemData> line in lines)
                {
                    player.ShowPickupMessage(line.Payload, line.Amount);
                }
            }
            finally
            {
                flushing = false;
            }
        }

        public static void Reset()
        {
            // baseRange is kept, so the measured prefab range survives a reset.
            Items.Clear();
            PulledNow.Clear();
            Messages.Clear();
            Scheduler.Reset();
        }

        // Messages raised while this engine takes an item are suppressed or
        // grouped here. flushing lets the combined line through.
        public static bool AllowMessage(ItemDrop.ItemData item, int amount)
        {
            // Messages outside an engine take, replayed lines and messages with no item are shown
            // as usual.
            if (!taking || flushing || item is null)
            {
                return true;
            }

            MagpieConfig settings = MagpieRuntime.Settings;
            if (settings is null)
            {
                return true;
            }

            if (!settings.Flag(MagpieSettings.ShowPickupMessages))
            {
                return false;
            }

            if (!settings.Flag(MagpieSettings.GroupPickupMessages))
            {
                return true;
            }

            // Queued under the item's shared name, with the item data as the payload that
            // FlushMessages later shows.
            string name = item.m_shared?.m_name ?? "";
            Messages.Add(name, amount, Time.time, item, true);
            return false;
        }

        private static void Collect(Player player, Vector3 center, float radius, NameList ignore)
        {
            Items.Clear();
            Seen.Clear();
            if (player == null)
            {
                return;
            }

            int count = Physics.OverlapSphereNonAlloc(center, radius, Hits, player.m_autoPickupMask);
            for (int i = 0; i < count; i++)
            {
                ItemDrop item = ItemOf(Hits[i], out FloatingTerrainDummy dummy);
                if (item == null || item.gameObject == null || !Seen.Add(item))
                {
                    continue;
                }

                // Facts is built with fits set to true, so a full inventory does not stop
                // tracking; Advance checks the real fit before each move.
                if (PickupRules.Decide(Facts(player, item, ignore, true)) != PickupAction.Skip)
                {
                    Items.Add(new Tracked { Item = item, Dummy = dummy });
                }
            }
        }

        // One item, one tick. Returns whether it stays tracked.
        private static bool Advance(Player player, Tracked tracked, Vector3 center, float radius, float speed, float dt, MagpieConfig settings)
        {
            ItemDrop item = tracked.Item;

            // Facts change between ticks (a newly ignored name, or carry weight),
            // so the decision is re-evaluated rather than frozen at scan time.
            switch (PickupRules.Decide(Facts(player, item, settings.List(MagpieSettings.IgnoreItems), true)))
            {
                case PickupAction.Skip:
                    return false;
                // Asks for ownership and keeps the item, so a later frame can pull it once this
                // peer owns it.
                case PickupAction.RequestOwnership:
                    item.RequestOwn();
                    return true;
                case PickupAction.Hold:
                    return true;
            }

            item.Load();
            // An item that doesn't fit stays tracked without moving until room frees up or a scan
            // drops it.
            if (!Fits(player, item))
            {
                return true;
            }

            // Magnet decides from the distance to the center, the radius, the speed and dt whether
            // the item is outside, ready to take, or moves by step.Move.
            MagnetStep step = Magpie.Pickup.Magnet.Step(Vector3.Distance(item.transform.position, center), radius, speed, dt);
            switch (step.Action)
            {
                case MagnetAction.Outside:
                    return false;
                case MagnetAction.Take:
                    // Once the scheduler refuses a take, the item stays
                    // tracked for a later pass.
                    if (!Scheduler.TryTake(Time.frameCount))
                    {
                        return true;
                    }

                    Take(player, item, settings);
                    return false;
                default:
                    // Both the entity and its floating dummy move, so the pair
                    // stays together as it travels.
                    Vector3 direction = (center - item.transform.position).normalized * step.Move;
                    item.transform.position += direction;
                    if (tracked.Dummy != null)
                    {
                        tracked.Dummy.transform.position += direction;
                    }

                    PulledNow.Add(item);
                    return true;
            }
        }

        internal static float Radius(Player player)
        {
            MagpieConfig settings = MagpieRuntime.Settings;
            // Combines the configured range, the configured maximum, the player's current range
            // and the measured base range.
            return PickupRadius.Effective(settings.Get(MagpieSettings.PickupRange), settings.Get(MagpieSettings.MaxPickupRange), player.m_autoPickupRange, BaseRange());
        }

        internal static bool Wanted(Player player, ItemDrop item)
        {
            // Any result other than Skip counts as wanted, including Hold and RequestOwnership;
            // fit is not checked here.
            return item != null && item.m_itemData is not null && PickupRules.Decide(Facts(player, item, MagpieRuntime.Settings.List(MagpieSettings.IgnoreItems), true)) != PickupAction.Skip;
        }

        internal static bool TryTakeExternal(Player player, ItemDrop item, Func<bool> current)
        {
            if (taking || !current() || item == null || item.m_itemData is null)
            {
                return false;
            }

            MagpieConfig settings = MagpieRuntime.Settings;
            PickupFacts facts = Facts(player, item, settings.List(MagpieSettings.IgnoreItems), true);
            // Only Pull is accepted; Hold or RequestOwnership make an external take fail rather
            // than wait.
            if (PickupRules.Decide(facts) != PickupAction.Pull)
            {
                return false;
            }

            item.Load();
            // The scheduler is asked last, so a failed fit or owner check does not use up a take
            // from the scan's budget.
            if (!Fits(player, item) || !current() || !Scheduler.TryTake(Time.frameCount))
            {
                return false;
            }

            return Take(player, item, settings);
        }

        // The real Humanoid.Pickup, with taking set so AllowMessage can
        // suppress or group its message (see PickupMessagePatch).
        private static bool Take(Player player, ItemDrop item, MagpieConfig settings)
        {
            ZNetView view = item.m_nview;
            if (!PickupRules.CanTakeNow(view != null && view.IsValid(), item.CanPickup(true)))
            {
                return false;
            }

            // Quiet when effects are set to be skipped or the UI is not allowed; the auto pickup
            // effect is then skipped as well.
            bool quiet = settings.Flag(MagpieSettings.SkipPickupEffects) || !Plugin.AllowsUi;
            EffectList saved = player.m_pickupEffects;
            if (quiet)
            {
                player.m_pickupEffects = NoEffects;
            }

            taking = true;
            bool taken;
            try
            {
                taken = player.Pickup(item.gameObject, true, true);
                if (taken && !quiet)
                {
                    player.m_autopickupEffects.Create(player.transform.position, Quaternion.identity);
                }
            }
            finally
            {
                // Both are restored even if Pickup throws, so neither the flag nor the emptied
                // effect list outlives the take.
                taking = false;
                player.m_pickupEffects = saved;
            }

            // Logged whether or not the take succeeded.
            MagpieRuntime.Log?.Debug("Took " + item.m_itemData?.m_shared?.m_name + ".");
            return taken;
        }

        // The facts the pickup rules decide on.
        private static PickupFacts Facts(Player player, ItemDrop item, NameList ignore, bool fits)
        {
            ZNetView view = item.m_nview;
            // Only a valid view is checked here, not ownership; CanPickup and InTar are asked only
            // then.
            bool owned = view != null && view.IsValid();
            string prefab = Utils.GetPrefabName(item.gameObject);
            string name = item.m_itemData?.m_shared?.m_name;

            return new PickupFacts(
                item.m_autoPickup,
                item.IsPiece(),
                owned,
                name is not null && player != null && player.HaveUniqueKey(name),
                ignore.Contains(prefab),
                owned && item.CanPickup(),
                owned && item.InTar(),
                fits);
        }

        // Whether the item fits in the inventory and under the carry limit.
        private static bool Fits(Player player, ItemDrop item)
        {
            if (player == null || item == null || item.m_itemData is null)
            {
                return false;
            }

            Inventory inventory = player.GetInventory();
            if (inventory is null)
            {
                return false;
            }

            // Uses the item's total weight against the limit: a 10-weight item with 290 carried
            // and a limit of 300 fits, an 11-weight one does not.
            return inventory.CanAddItem(item.m_itemData) && item.m_itemData.GetWeight() + inventory.GetTotalWeight() <= player.GetMaxCarryWeight();
        }

        // The overlap arrives on the collider's rigidbody, which carries either
        // the item itself or a floating dummy whose parent holds the item.
        private static ItemDrop ItemOf(Collider collider, out FloatingTerrainDummy dummy)
        {
            dummy = null;
            Rigidbody body = collider == null ? null : collider.attachedRigidbody;
            if (body == null)
            {
                return null;
            }

            ItemDrop direct = body.GetComponent<ItemDrop>();
            if (direct != null)
            {
                return direct;
            }

            dummy = body.GetComponent<FloatingTerrainDummy>();
            // The dummy is reported even when its parent has no ItemDrop; the item is then null,
            // and Collect skips the hit.
            return dummy != null && dummy.m_parent != null ? dummy.m_parent.GetComponent<ItemDrop>() : null;
        }

        // The player prefab's range, measured once and then cached.
        private static float BaseRange()
        {
            if (baseRange > 0f)
            {
                return baseRange;
            }

            // The prefab is looked up by name; the fallback is not cached, so the lookup is
            // retried until the prefab exists.
            GameObject prefab = ZNetScene.instance == null ? null : ZNetScene.instance.GetPrefab("Player");
            Player player = prefab == null ? null : prefab.GetComponent<Player>();
            if (player == null)
            {
                return FallbackBaseRange;
            }

            baseRange = player.m_autoPickupRange > 0f ? player.m_autoPickupRange : FallbackBaseRange;
            return baseRange;
        }

        /// <summary>
        /// Stored by value in the list; Advance only reads its fields, so the copies are never
        /// written back.
        /// </summary>
        private struct Tracked
        {
            public ItemDrop Item;
            public FloatingTerrainDummy Dummy;
        }
    }
}
