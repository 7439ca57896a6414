/*
 * Adds buoyancy to each item drop as it wakes, unless the floating module is off or the drop's
 * prefab name is in the excluded list; a failure is logged and the item loads without floating.
 */
using ZalraRia.Cyribex.Crucible;
using ZalraRia.Magpie.Config;
using ZalraRia.Magpie.Runtime.Settings;
using ZalraRia.Magpie.StepAside;
using HarmonyLib;
using System.Collections.Generic;
using UnityEngine;

namespace ZalraRia.Magpie.Runtime.Adopted.FloatingItems
{
    [HarmonyPatch(typeof(ItemDrop), nameof(ItemDrop.Awake))]
    internal static class FloatPatch
    {
        /// <summary>
        /// Runs before Awake so the float exists when the drop sets itself up; drops already awake
        /// when the module is switched on are handled by FloatLive.Tick.
        /// </summary>
        [HarmonyPrefix]
        private static void Prefix(ItemDrop __instance)
        {
            try
            {
                if (!MagpieRuntime.ModuleOn(MagpieModule.Float))
                    return;

                var go = __instance.gameObject;
                if (!MagpieRuntime.Settings.List(MagpieSettings.ExcludedItems).Contains(Utils.GetPrefabName(go)))
                    Buoyancy.TryAdd(go, Plugin.AllowsUi);
            }
            catch (System.Exception ex)
            {
                MagpieRuntime.Log?.Error($"Could not add floating to '{__instance.name}': {ex}");
            }
        }
    }
}
