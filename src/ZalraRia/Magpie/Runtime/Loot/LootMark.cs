/*
 * Keeps an item's cheated flag in step with a value stored on its network object. After an item
 * drop saves, the owner writes the flag under a mod key, and after either load path the flag is
 * recomputed from the in-memory value and the stored one. Every decision goes through CheatedMark,
 * together with the set of loot modules currently switched on, so turning those modules off
 * changes what save and load produce.
 */
using ZalraRia.Cyribex.Crucible;
using ZalraRia.Magpie.Config;
using ZalraRia.Magpie.Loot;
using ZalraRia.Magpie.Runtime.Settings;
using ZalraRia.Magpie.StepAside;
using HarmonyLib;
using System;

namespace ZalraRia.Magpie.Runtime.Loot
{
    internal static class CheatedMarks
    {
        private const string CheatedKey = "magpie.cheated";
        private const MagpieModule LootModules =
            Magpie.Items.CheatedMark.Modules;

        /// <summary>
        /// Builds the mask from the step-aside module list, keeping only the auto-pickup,
        /// merge and loot-multiplier modules that are on; with none on it passes None.
        /// </summary>
        public static bool Active()
        {
            var modules = MagpieModule.None;
            foreach (var module in ModuleStepAside.Modules)
                if ((module & LootModules) != 0 && MagpieRuntime.ModuleOn(module))
                    modules |= module;
            return Magpie.Items.CheatedMark.Active(modules);
        }

        /// <summary>
        /// A missing network object reads as 0.
        /// </summary>
        public static int Stored(ZDO zdo) =>
            zdo == null ? 0 : zdo.GetInt(CheatedKey);

        /// <summary>
        /// Read-only check that uses the stored value only when the view is valid, so a drop
        /// without a usable view is judged with 0.
        /// </summary>
        public static bool IsCheated(ItemDrop item, ItemDrop.ItemData data)
        {
            var view = item != null ? item.m_nview : null;
            return Magpie.Items.CheatedMark.OnLoad(Active(), data.m_cheated, Stored(view != null && view.IsValid() ? view.GetZDO() : null));
        }

        public static void AfterSave(ItemDrop item)
        {
            var view = item.m_nview;
            var data = item.m_itemData;
            // Only the owner of a valid object writes, and a null result from OnSave leaves the
            // stored value as it is.
            if (view == null || !view.IsValid() || !view.IsOwner() || data == null)
                return;

            var zdo = view.GetZDO();
            var stored = Magpie.Items.CheatedMark.OnSave(Active(), data.m_cheated, Stored(zdo));
            if (stored is not null)
                zdo.Set(CheatedKey, stored.Value);
        }

        public static void AfterLoad(ItemDrop item, ZDO zdo)
        {
            var data = item.m_itemData;
            if (data == null || zdo == null)
                return;
            data.m_cheated = Magpie.Items.CheatedMark.OnLoad(Active(), data.m_cheated, Stored(zdo));
        }
    }

    [HarmonyPatch(typeof(ItemDrop), nameof(ItemDrop.Save))]
    internal static class CheatedMarkSavePatch
    {
        [HarmonyPostfix]
        private static void Postfix(ItemDrop __instance)
        {
            try { CheatedMarks.AfterSave(__instance); }
            catch (Exception ex) { MagpieRuntime.Log?.Error("Cheated mark save failed: " + ex); }
        }
    }

    [HarmonyPatch(typeof(ItemDrop), nameof(ItemDrop.Load))]
    internal static class CheatedMarkLoadPatch
    {
        [HarmonyPostfix]
        private static void Postfix(ItemDrop __instance)
        {
            try
            {
                var view = __instance.m_nview;
                // Without a valid view there is no stored value to read, so the flag is left
                // untouched.
                if (view != null && view.IsValid())
                    CheatedMarks.AfterLoad(__instance, view.GetZDO());
            }
            catch (Exception ex) { MagpieRuntime.Log?.Error("Cheated mark load failed: " + ex); }
        }
    }

    [HarmonyPatch(typeof(ItemDrop), nameof(ItemDrop.LoadFromExternalZDO))]
    internal static class CheatedMarkExternalLoadPatch
    {
        [HarmonyPostfix]
        private static void Postfix(ItemDrop __instance, ZDO zdo)
        {
            try { CheatedMarks.AfterLoad(__instance, zdo); }
            catch (Exception ex) { MagpieRuntime.Log?.Error("Cheated mark external load failed: " + ex); }
        }
    }

}
