using ZalraRia.Magpie.StepAside;

namespace ZalraRia.Magpie.Items
{
    // Pure policy for the cheated item mark.
    //
    // Active() is derived, not a setting: the mark exists exactly when a module
    // could use it.
    //
    // The key is written exactly when the value differs from the default:
    // absent == not cheated.
    public static class CheatedMark
    {
        public const MagpieModule Modules = MagpieModule.Pickup | MagpieModule.Merge | MagpieModule.Loot;

        public static bool Active(MagpieModule on)
        {
            return (on & Modules) != 0;
        }

        // An inactive mark is simply not consulted.
        public static bool OnLoad(bool active, bool cheated, int stored)
        {
            return cheated || (active && stored == 1);
        }

        // Returns the value to write, or null to leave the stored value as it is.
        // Non-cheated items are intentionally never stamped with 0: the key's
        // absence is the truthful value.
        public static int? OnSave(bool active, bool cheated, int stored)
        {
            return !active || !cheated || stored == 1 ? null : (int?)1;
        }
    }
}
