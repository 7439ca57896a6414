/*
 * Holds the Magpie settings and log for runtime code and decides once per run which modules step
 * aside for installed source mods. It then answers whether the product and each module are on.
 * MagpieText loads the embedded localization JSON for each supported language and serves lookups
 * that fall back to the key itself.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using ZalraRia.Magpie.Config;
using ZalraRia.Magpie.StepAside;
using ZalraRia.Magpie.Text;
using ZalraRia.Cyribex.Crucible;
using ZalraRia.Magpie.Runtime.Settings;

namespace ZalraRia.Magpie.Runtime;

internal static class MagpieRuntime
{
    /// <summary>
    /// Makes DecideStepAside run once; Shutdown resets it so the next run decides again.
    /// </summary>
    private static bool stepAsideDecided;

    public static MagpieConfig Settings { get; private set; }
    public static CyribexLog Log { get; private set; }
    public static MagpieModule SteppedAside { get; private set; }

    public static void Initialize(MagpieConfig settings, CyribexLog log)
    {
        Settings = settings;
        Log = log;
    }

    public static void Shutdown()
    {
        Settings = null;
        stepAsideDecided = false;
        SteppedAside = 0;
    }

    public static void DecideStepAside()
    {
        if (stepAsideDecided) return;
        stepAsideDecided = true;
        // A null config text is passed on when the SwiftPickup file is missing or unreadable.
        var merge = ModuleStepAside.ReadMergeNearbyDrops(ReadSwiftPickupConfig());
        var current = BepInEx.Bootstrap.Chainloader.PluginInfos.Keys;
        // Flags are combined bitwise, one bit per module that yields.
        MagpieModule yielding = 0;
        foreach (MagpieModule module in ModuleStepAside.Modules)
        {
            ModuleSource? source = ModuleStepAside.InstalledSource(module, current, merge);
            // A module with no installed source keeps running and is not reported.
            if (source is not { } moduleSource) continue;
            yielding |= module;
            CyribexStepAside.ReportModule(Plugin.Guid, ModuleStepAside.ModuleId(module),
                new SourceMod(moduleSource.Guid, moduleSource.Name), MagpieTextKeys.Namespace, ModuleStepAside.TextKey(module));
        }

        SteppedAside = yielding;
        // Nothing is logged when no module steps aside.
        if (yielding != 0)
            Log?.Info("Stepping aside for installed source mods: " +
                string.Join(", ", ModuleStepAside.Modules.Where(m => (yielding & m) != 0).Select(m => MagpieText.Text(NameKey(m)))) + ".");
    }

    /// <summary>
    /// The plugin must be ready, settings initialized, the enabled flag set and the product active
    /// in authority, all at once.
    /// </summary>
    public static bool ProductOn => Plugin.Ready && Settings is not null &&
        Settings.Flag(MagpieSettings.Enabled) &&
        CyribexAuthority.ProductActive(Plugin.Guid, out _);

    public static bool ModuleOn(MagpieModule module)
    {
        // A stepped-aside module stays off even when its own flag is set. Loot has no flag of its
        // own, so it follows the product, and unknown values are off.
        if (!ProductOn || (SteppedAside & module) != 0) return false;
        return module switch
        {
            MagpieModule.Pickup => Settings.Flag(MagpieSettings.PickupEnabled),
            MagpieModule.Merge => Settings.Flag(MagpieSettings.MergeEnabled),
            MagpieModule.Float => Settings.Flag(MagpieSettings.FloatEnabled),
            MagpieModule.Loot => true,
            _ => false
        };
    }

    /// <summary>
    /// Any module not listed maps to the loot name key.
    /// </summary>
    private static string NameKey(MagpieModule module) => module switch
    {
        MagpieModule.Pickup => MagpieTextKeys.ModulePickup,
        MagpieModule.Merge => MagpieTextKeys.ModuleMerge,
        MagpieModule.Float => MagpieTextKeys.ModuleFloat,
        _ => MagpieTextKeys.ModuleLoot
    };

    private static string ReadSwiftPickupConfig()
    {
        try
        {
            // Any read error is logged at debug and treated like a missing file.
            string path = System.IO.Path.Combine(Paths.ConfigPath, ModuleStepAside.SwiftPickupConfigFile);
            return System.IO.File.Exists(path) ? System.IO.File.ReadAllText(path) : null;
        }
        catch (System.Exception ex) { Log?.Debug("SwiftPickup config not readable: " + ex.Message); return null; }
    }
}

internal static class MagpieText
{
    private static CyribexTranslations catalog;

    public static void Initialize(BepInPlugin metadata, BepInEx.Logging.ManualLogSource log)
    {
        // Language codes are matched case-insensitively; a language without an embedded resource
        // is skipped.
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var asm = typeof(MagpieText).Assembly;
        foreach (string code in CyribexLanguages.Supported)
        {
            using var stream = asm.GetManifestResourceStream("Magpie.localization." + code + ".json");
            if (stream is not null) using (var reader = new System.IO.StreamReader(stream)) values.Add(code, reader.ReadToEnd());
        }
        catalog = CyribexTranslations.Register(metadata, new ProductTranslations(MagpieTextKeys.Namespace, values), null, log);
    }

    /// <summary>
    /// With no catalog, or when the catalog returns null, the key itself is shown.
    /// </summary>
    public static string Text(string key) => catalog?.Text(key) ?? key;
    public static void Tick() => catalog?.Update();
    /// <summary>
    /// Once the catalog is cleared, Text returns keys and Tick does nothing.
    /// </summary>
    public static void Shutdown() { catalog?.Dispose(); catalog = null; }
}
