/*
 * Publishes three delegates under one versioned capability and remembers the thread that
 * registered them. Each delegate turns its untyped player into an Owner snapshot through Capture,
 * asks PickupEngine for the answer, and turns any exception into 0 or false. Reset zeroes the
 * stored thread id, so every later Capture returns null until Register runs again.
 */
using System;
using System.Threading;
using ZalraRia.Magpie.Runtime.Settings;
using ZalraRia.Cyribex.Crucible;

namespace ZalraRia.Magpie.Runtime.Pickup
{
    // Publishes the pickup policy as a capability for other mods. The opaque
    // player and item arrive untyped. Every use re-checks the registering
    // thread, the captured session and the mod's live gates (Current) before
    // acting, so a stale owner is never applied to game state.
    internal static class MagpiePickup
    {
        internal const string Capability = "cyribex.pickup";
        /// <summary>
        /// Managed thread id recorded by Register; zero means unregistered, and both Capture and
        /// Owner.Current reject it.
        /// </summary>
        private static int thread;

        internal static void Register(ProductRegistration registration)
        {
            thread = Thread.CurrentThread.ManagedThreadId;
            // Consumers get the delegates by tuple position: Item1 is the radius query, Item2 the
            // wanted check and Item3 the take attempt.
            registration.AddCapability(Capability, new Version(1, 0), Tuple.Create<Func<object, float>, Func<object, object, bool>, Func<object, object, bool>>(Radius, Wanted, TryTake));
        }

        internal static void Reset() => thread = 0;

        // Nothing is captured on a foreign thread: a null capture fails closed.
        private static Owner Capture(object opaque)
        {
            if (thread == 0 || thread != Thread.CurrentThread.ManagedThreadId)
            {
                return null;
            }

            Player player = opaque as Player;
            if (player is null || !Cyribex.Crucible.Plugin.IsReady)
            {
                return null;
            }

            SessionSnapshot session = Cyribex.Crucible.Plugin.Session;
            // The snapshot pins the network instance and the session's generation, world and
            // session ids, which Current passes to Plugin.ToggleOwner on every later check.
            Owner owner = new Owner { Player = player, Network = ZNet.instance, Generation = session.Generation, World = session.WorldId, Session = session.SessionId };
            return owner.Current() ? owner : null;
        }

        private static float Radius(object opaque)
        {
            try
            {
                Owner owner = Capture(opaque);
                if (owner is null)
                {
                    return 0f;
                }

                float radius = PickupEngine.Radius(owner.Player);
                // Current is checked again because the engine call ran in between. A NaN,
                // infinite, zero or negative radius comes back as 0, so a radius of -1 reads as no
                // pickup.
                return owner.Current() && !float.IsNaN(radius) && !float.IsInfinity(radius) && radius > 0f ? radius : 0f;
            }
            catch
            {
                return 0f;
            }
        }

        /// <summary>
        /// An item counts as a live target only while its view is valid and the ZDO manager still
        /// maps the ZDO's uid to this same ZDO object.
        /// </summary>
        private static bool Target(ItemDrop item)
        {
            if (item == null || item.m_nview == null || !item.m_nview.IsValid() || ZDOMan.instance is null)
            {
                return false;
            }

            ZDO zdo = item.m_nview.GetZDO();
            return zdo is not null && zdo.IsValid() && ZDOMan.instance.GetZDO(zdo.m_uid) == zdo;
        }

        private static bool Wanted(object opaque, object target)
        {
            try
            {
                Owner owner = Capture(opaque);
                // Target and Current run both before and after PickupEngine.Wanted, so a change
                // during the decision yields false.
                return owner is not null && target is ItemDrop item && Target(item) && PickupEngine.Wanted(owner.Player, item) && owner.Current() && Target(item);
            }
            catch
            {
                return false;
            }
        }

        private static bool TryTake(object opaque, object target)
        {
            try
            {
                Owner owner = Capture(opaque);
                // The lambda lets TryTakeExternal repeat the owner and target checks after its own
                // checks, just before it takes the item.
                return owner is not null && target is ItemDrop item && Target(item) && PickupEngine.TryTakeExternal(owner.Player, item, () => owner.Current() && Target(item));
            }
            catch
            {
                return false;
            }
        }

        private sealed class Owner
        {
            internal Player Player;
            internal ZNet Network;
            internal long Generation;
            internal long World;
            internal string Session = "";

            internal bool Current() => thread != 0 && thread == Thread.CurrentThread.ManagedThreadId && Plugin.AllowsUi && MagpieRuntime.ModuleOn(StepAside.MagpieModule.Pickup) && Player.m_enableAutoPickup && Plugin.ToggleOwner(Player, this.Network, this.Generation, this.World, this.Session);
        }
    }
}
