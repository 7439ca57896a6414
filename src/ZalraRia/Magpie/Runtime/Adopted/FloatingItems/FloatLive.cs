/*
 * Applies the floating module's on/off switch and excluded list to drops already in the world.
 * Tick watches both settings and, when they change while the module is on, adds buoyancy to live
 * drops without it and updates their cached float field. The Gate prefix stops the floats
 * registered through Track from updating while the module is off or the item is excluded, and
 * leaves other floats alone.
 */
using ZalraRia.Cyribex.Crucible;
using ZalraRia.Magpie.StepAside;
using HarmonyLib;
using System.Collections.Generic;
using UnityEngine;

namespace ZalraRia.Magpie.Runtime.Adopted.FloatingItems
{
    internal static class FloatLive
    {
        /// <summary>
        /// Destroyed floats compare equal to null under Unity and are pruned on each settings
        /// change.
        /// </summary>
        private static readonly HashSet<Floating> Added = new HashSet<Floating>();
        private static readonly AccessTools.FieldRef<ItemDrop, Floating> CachedFloat =
            AccessTools.FieldRefAccess<ItemDrop, Floating>("m_floating");
        private static readonly List<ItemDrop> Instances =
            (List<ItemDrop>)AccessTools.Field(typeof(ItemDrop), "s_instances").GetValue(null);

        internal static void Track(Floating floating)
        {
            if (floating != null)
                Added.Add(floating);
        }

        internal static bool Allows(GameObject item) =>
            MagpieRuntime.ModuleOn(MagpieModule.Float)
            && !MagpieRuntime.Settings.List(Config.MagpieSettings.ExcludedItems).Contains(Utils.GetPrefabName(item));

        private static bool seen;
        private static bool lastOn;
        private static string lastExcluded;

        internal static void Tick()
        {
            if (MagpieRuntime.Settings == null)
                return;

            var on = MagpieRuntime.ModuleOn(MagpieModule.Float);
            var excluded = MagpieRuntime.Settings.Get<string>(Config.MagpieSettings.ExcludedItems);
            if (seen && on == lastOn && excluded == lastExcluded)
                return;
            var first = !seen;
            seen = true;
            lastOn = on;
            lastExcluded = excluded;

            Added.RemoveWhere(f => f == null);
            // The first call only records the settings, since drops woken under them already got
            // floats from the Awake prefix.
            if (first || !on || Instances == null)
                return;

            foreach (var item in Instances)
                if (item != null && CachedFloat(item) == null
                    && Allows(item.gameObject)
                    && Buoyancy.TryAdd(item.gameObject, Plugin.AllowsUi))
                    CachedFloat(item) = item.GetComponent<Floating>();
        }

        // Steps aside with the module for the floats it added.
        [HarmonyPatch(typeof(Floating), nameof(Floating.CustomFixedUpdate))]
        private static class Gate
        {
            [HarmonyPrefix]
            private static bool Prefix(Floating __instance) =>
                Added.Contains(__instance) ? Allows(__instance.gameObject) : true;
        }
    }
}
