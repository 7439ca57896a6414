/*
 * Holds the short text keys for Magpie messages and builds the prefixed token for a key.
 */
namespace ZalraRia.Magpie.Text;

public static class MagpieTextKeys
{
    public const string Namespace = "magpie";

    public const string LootMultiplier = "loot_multiplier";
    public const string ModulePickup = "module_pickup";
    public const string ModuleMerge   = "module_merge";
    public const string ModuleFloat   = "module_float";
    public const string ModuleLoot    = "module_loot";
    public const string StepAsidePickup = "step_aside_pickup";
    public const string StepAsideMerge  = "step_aside_merge";
    public const string StepAsideFloat  = "step_aside_float";
    public const string StepAsideLoot   = "step_aside_loot";
    public const string ImportDone = "import_done";
    public const string ImportSyncIncomplete = "import_sync_incomplete";

    /// <summary>
    /// Example: Token(LootMultiplier) returns "$cyribex_magpie_loot_multiplier".
    /// </summary>
    public static string Token(string key) => $"$cyribex_{Namespace}_{key}";

    /// <summary>
    /// Lists all eleven key constants, leaving out Namespace; a key added above appears here only
    /// if it is also listed.
    /// </summary>
    public static IReadOnlyList<string> All { get; } = new[]
    {
        LootMultiplier, ModulePickup, ModuleMerge, ModuleFloat, ModuleLoot,
        StepAsidePickup, StepAsideMerge, StepAsideFloat, StepAsideLoot,
        ImportDone, ImportSyncIncomplete,
    };
}
