using System;
using System.Collections.Generic;
using System.Globalization;
using ZalraRia.Magpie.Config;
using ZalraRia.Magpie.Items;
using ZalraRia.Magpie.Merging;
using ZalraRia.Magpie.Runtime.Pickup;
using ZalraRia.Magpie.Runtime.Settings;
using ZalraRia.Cyribex.Crucible;
using UnityEngine;

namespace ZalraRia.Magpie.Runtime.Merge
{
    // The merge engine: folds identical drops this peer owns into fewer stacks.
    //
    // NOT a transaction. Two phases:
    //
    //   Phase 1 writes the target's combined stack and sets "magpie.merge_in".
    //   Phase 2 marks the intent saved, then destroys the source or drains it
    //   and tags its nonce in "magpie.merge_out".
    //
    // Leftover intents are re-examined by the reconciler, which rolls the target
    // back, retires a still-present source, or clears the spent intent.
    internal static class MergeEngine
    {
        // Group buffers, reused across ticks rather than allocated per tick.
        private static readonly List<ItemDrop> Owned = new List<ItemDrop>();
        private static readonly List<GroundItem> Ground = new List<GroundItem>();

        private static double nextScan;
        private static long nonceCounter;

        public static int Merged { get; private set; }

        public static int RolledBack { get; private set; }

        public static void Tick()
        {
            if (ZNet.instance == null || ZNetScene.instance == null || !MagpieRuntime.ModuleOn(StepAside.MagpieModule.Merge))
            {
                return;
            }

            if (!MergeBarrier.MayMerge(Role()))
            {
                return;
            }

            MagpieConfig settings = MagpieRuntime.Settings;
            double now = Time.time;
            if (now < nextScan)
            {
                return;
            }

            nextScan = now + settings.Get(MagpieSettings.MergeScanInterval);
            MergeSettings mergeSettings = new MergeSettings(
                settings.Get(MagpieSettings.MergeRadius),
                settings.Get(MagpieSettings.MergeMinCount),
                settings.Get(MagpieSettings.MaxMergesPerScan),
                settings.Get(MagpieSettings.MergeSettleTime),
                settings.List(MagpieSettings.MergeIgnoreItems).Names);

            double world = ZNet.instance.GetTimeSeconds();
            Collect();
            Reconcile(world, mergeSettings);
            foreach (MergePlan merge in MergePlanner.Plan(Ground, mergeSettings, world, NewNonce))
            {
                Execute(merge);
            }
        }

        public static void Reset()
        {
            Owned.Clear();
            Ground.Clear();
            nextScan = 0;
        }

        // Which kind of peer this is, for MergeBarrier to decide whether this
        // peer may merge.
        private static MergeRole Role()
        {
            ZNet network = ZNet.instance;
            if (network == null)
            {
                return MergeRole.None;
            }

            if (!network.IsServer())
            {
                return MergeRole.Client;
            }

            if (network.GetPeers().Count != 0 || network.IsDedicated())
            {
                return MergeRole.ServerPeer;
            }

            return MergeRole.SoloWorld;
        }

        // A per-peer counter plus a random suffix.
        private static string NewNonce()
        {
            return (++nonceCounter).ToString(CultureInfo.InvariantCulture) + "-" + Guid.NewGuid().ToString("N").Substring(0, 12);
        }

        // What this peer may act on: the ground items it currently owns.
        private static void Collect()
        {
            Owned.Clear();
            Ground.Clear();

            foreach (ItemDrop item in ItemDrop.s_instances)
            {
                if (item == null || item.m_itemData is null)
                {
                    continue;
                }

                ZNetView view = item.m_nview;
                if (view == null || !view.IsValid() || !view.IsOwner())
                {
                    continue;
                }

                Ground.Add(ToGround(Owned.Count, item, view.GetZDO()));
                Owned.Add(item);
            }
        }

        private static GroundItem ToGround(int id, ItemDrop item, ZDO zdo)
        {
            ItemDrop.ItemData data = item.m_itemData;
            Vector3 position = item.transform.position;
            Rigidbody body = item.m_body;
            bool moving = body != null && !body.isKinematic && body.linearVelocity.sqrMagnitude > 0.01f;
            string raw = zdo.GetString("magpie.id", "");
            return new GroundItem(
                id,
                Identity(item, data),
                data.m_stack,
                data.m_shared.m_maxStackSize,
                new Point3(position.x, position.y, position.z),
                (long)zdo.m_uid.ID,
                SpawnTicks(zdo),
                true,
                true,
                moving,
                item.GetTimeSinceSpawned(),
                PickupEngine.IsPulled(item),
                zdo.GetString("magpie.merge_in", "").Length > 0,
                raw.Length > 0 ? raw : null);
        }

        private static ItemIdentity Identity(ItemDrop item, ItemDrop.ItemData data)
        {
            return new ItemIdentity(
                Utils.GetPrefabName(item.gameObject),
                data.m_quality,
                data.m_variant,
                data.m_crafterID,
                data.m_crafterName ?? "",
                data.m_durability,
                data.m_worldLevel,
                data.m_customData,
                Loot.CheatedMarks.IsCheated(item, data),
                Loot.LootMarks.IsMarked(item));
        }

        private static long SpawnTicks(ZDO zdo)
        {
            return zdo.GetLong(ZDOVars.s_spawnTime, 0L);
        }

        // Phase 1 writes the intent and the target's new stack; phase 2 marks
        // the intent saved and then removes or drains the source.
        private static void Execute(MergePlan plan)
        {
            ItemDrop target = Owned[(int)plan.Target.Id];
            ItemDrop source = Owned[(int)plan.Source.Id];
            if (!StillOwned(target) || !StillOwned(source))
            {
                return;
            }

            ZDO targetZdo = target.m_nview.GetZDO();
            ZDO sourceZdo = source.m_nview.GetZDO();
            InstanceIdentityResult sourceIdentity = CyribexInstanceIdentity.Ensure(sourceZdo, "magpie.id");
            if (!sourceIdentity.HasToken)
            {
                return;
            }

            MergeIntent intent = plan.Intent(sourceIdentity.Token.Value.Value);
            target.m_itemData.m_stack = plan.TargetStackAfter;
            targetZdo.Set("magpie.merge_in", intent.Format());

            // A combined stack keeps the later of the two spawn times.
            long spawn = Math.Max(SpawnTicks(targetZdo), SpawnTicks(sourceZdo));
            if (spawn > 0)
            {
                targetZdo.Set(ZDOVars.s_spawnTime, spawn);
            }

            target.Save();

            bool stillCurrent = StillOwned(source) && StillOwned(target);
            if (!stillCurrent)
            {
                MagpieRuntime.Log?.Verbose("Merge phase 2 deferred: ownership changed; reconcile decides.");
                return;
            }
            string savedIntent = intent.WithPhase2Saved().Format();

            if (plan.DestroysSource)
            {
                targetZdo.Set("magpie.merge_in", savedIntent);
                target.Save();
                ZNetScene.instance.Destroy(source.gameObject);
            }
            else
            {
                source.m_itemData.m_stack = plan.SourceStackAfter;
                sourceZdo.Set("magpie.merge_out", MergeIntent.AppendNonce(sourceZdo.GetString("magpie.merge_out", ""), plan.Nonce));
                targetZdo.Set("magpie.merge_in", savedIntent);
                source.Save();
                target.Save();
            }

            ++Merged;
            MagpieRuntime.Log?.Debug($"Merged {plan.Moved} {plan.Target.Identity.Prefab} into one stack ({plan.TargetStackAfter}).");
        }

        // Re-examines our own items' intents and the only world facts safe to
        // trust: whether the area is ready and whether the same named source is
        // missing from a localized scan.
        private static void Reconcile(double world, MergeSettings settings)
        {
            float radius = MergeReconcile.SearchRadius(settings);
            foreach (ItemDrop item in Owned)
            {
                if (!StillOwned(item))
                {
                    continue;
                }

                ZDO zdo = item.m_nview.GetZDO();
                string raw = zdo.GetString("magpie.merge_in", "");
                if (raw.Length == 0)
                {
                    continue;
                }

                MergeIntent intent = MergeIntent.Parse(raw);
                if (intent is null)
                {
                    // An unreadable claim is dropped.
                    zdo.Set("magpie.merge_in", "");
                    continue;
                }

                Vector3 position = item.transform.position;
                bool areaReady = ZNetScene.instance.IsAreaReady(position);
                switch (MergeReconcile.Decide(intent, world, areaReady, Observe(intent, position, radius)))
                {
                    case ReconcileAction.RollBackTarget:
                        item.m_itemData.m_stack = MergeReconcile.StackAfterRollback(item.m_itemData.m_stack, intent.Moved, intent.PreMergeStack);
                        zdo.Set("magpie.merge_in", "");

                        // Save the repaired stack and the cleared claim.
                        item.Save();
                        ++RolledBack;
                        MagpieRuntime.Log?.Verbose($"Merge rolled back: {intent.Moved} removed from the target (nonce {intent.Nonce}).");
                        break;
                    case ReconcileAction.FinishDestroy:
                        // The named source is destroyed only where a scan finds
                        // it and this peer owns it.
                        ItemDrop source = FindSource(intent, position, radius);
                        if (source != null && StillOwned(source))
                        {
                            ZNetScene.instance.Destroy(source.gameObject);
                            MagpieRuntime.Log?.Verbose($"Merge removal finished for nonce {intent.Nonce}.");
                        }

                        break;
                    case ReconcileAction.Clear:

                        // The intent is spent; only merge_in is cleared.
                        zdo.Set("magpie.merge_in", "");
                        break;
                    default:

                        // Defer: the outcome cannot be proven yet.
                        break;
                }
            }
        }

        // Whether the intent's source is still nearby, and whether it carries
        // the intent's nonce.
        private static SourceObservation Observe(MergeIntent intent, Vector3 near, float radius)
        {
            ItemDrop source = FindSource(intent, near, radius);
            if (source == null)
            {
                return SourceObservation.Absent;
            }

            string outgoing = source.m_nview.GetZDO().GetString("magpie.merge_out", "");
            return MergeIntent.HasNonce(outgoing, intent.Nonce) ? SourceObservation.FoundWithNonce : SourceObservation.FoundWithoutNonce;
        }

        private static ItemDrop FindSource(MergeIntent intent, Vector3 near, float radius)
        {
            float limit = radius * radius;
            foreach (ItemDrop drop in ItemDrop.s_instances)
            {
                ZNetView view = drop != null ? drop.m_nview : null;
                if (view == null || !view.IsValid() || (drop.transform.position - near).sqrMagnitude > limit)
                {
                    continue;
                }

                ZDO zdo = view.GetZDO();
                if (zdo.GetString("magpie.id", "") != intent.SourceToken)
                {
                    continue;
                }

                return drop;
            }

            return null;
        }

        private static bool StillOwned(ItemDrop item)
        {
            return item != null && item.m_nview != null && item.m_nview.IsValid() && item.m_nview.IsOwner();
        }
    }
}
