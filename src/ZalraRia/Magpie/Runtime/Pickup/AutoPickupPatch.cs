using HarmonyLib;

namespace ZalraRia.Magpie.Runtime.Pickup
{
    // Replaces the local player's AutoPickup with the pickup engine.
    [HarmonyPatch(typeof(Player), nameof(Player.AutoPickup))]
    internal static class AutoPickupPatch
    {
        [HarmonyPrefix]
        private static bool Prefix(Player __instance, float dt)
        {
            if (!PickupEngine.Replaces(__instance))
            {
                return true;
            }

            PickupEngine.Step(__instance, dt);
            return false;
        }
    }

    // One combined message instead of one per item when grouping is on.
    [HarmonyPatch(typeof(Character), nameof(Character.ShowPickupMessage))]
    internal static class PickupMessagePatch
    {
        [HarmonyPrefix]
        private static bool Prefix(ItemDrop.ItemData item, int amount)
        {
            return PickupEngine.AllowMessage(item, amount);
        }
    }
}
