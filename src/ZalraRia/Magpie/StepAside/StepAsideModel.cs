/*
 * Works out which Magpie modules should yield because another installed module already covers
 * them. Each module maps to a list of source identifiers. Yielding checks those lists against the
 * installed set and ORs the matching modules into one flags value, while InstalledSource reports
 * which source matched. For merging, a config value read by ReadMergeNearbyDrops can remove the
 * overlap.
 */
using ZalraRia.Magpie.Text;

namespace ZalraRia.Magpie.StepAside;

public readonly struct ModuleSource(string guid, string name)
{
    public string Guid { get; } = guid;

    public string Name { get; } = name;
}

public static class ModuleStepAside
{
    /// <summary>
    /// The Guid constants are compile-time values, so these fields can use them even though they
    /// are declared below.
    /// </summary>
    private static readonly ModuleSource Swift = new(SwiftPickupGuid, "SwiftPickup");
    private static readonly ModuleSource Floating = new(FloatingItemsGuid, "FloatingItems");
    private static readonly ModuleSource FloatingLegacy = new(LegacyFloatingItemsGuid, "FloatingItems");

    public const string SwiftPickupGuid = "user.swiftpickup";
    public const string FloatingItemsGuid = "com.modmaker.valheim.floatingitems";
    public const string LegacyFloatingItemsGuid = "com.oldmaker.valheim.floatingitems";
    public const string SwiftPickupConfigFile = SwiftPickupGuid + ".cfg";

    public static readonly MagpieModule[] Modules =
    [
        MagpieModule.Pickup,
        MagpieModule.Merge,
        MagpieModule.Float,
        MagpieModule.Loot,
    ];

    /// <summary>
    /// Only a single module value maps to an id; None or a combination of flags throws.
    /// </summary>
    public static string ModuleId(MagpieModule module) => module switch
    {
        MagpieModule.Pickup => "pickup",
        MagpieModule.Merge => "merge",
        MagpieModule.Float => "float",
        MagpieModule.Loot => "loot",
        _ => throw new ArgumentException("Expected exactly one Magpie module.", nameof(module)),
    };

    public static string TextKey(MagpieModule module) => module switch
    {
        MagpieModule.Pickup => MagpieTextKeys.StepAsidePickup,
        MagpieModule.Merge => MagpieTextKeys.StepAsideMerge,
        MagpieModule.Float => MagpieTextKeys.StepAsideFloat,
        MagpieModule.Loot => MagpieTextKeys.StepAsideLoot,
        _ => throw new ArgumentException("Expected exactly one Magpie module.", nameof(module)),
    };

    public static ModuleSource? InstalledSource(
        MagpieModule module,
        IEnumerable<string> installed,
        bool? mergeNearbyDrops)
    {
        // A null list counts as empty, and matching is ordinal, so identifiers that differ by case
        // are not found. The first hit in Sources order wins, so the current floating source is
        // reported ahead of the legacy one.
        var installedSet = new HashSet<string>(installed ?? [], StringComparer.Ordinal);
        foreach (var source in Sources(module, mergeNearbyDrops))
        {
            if (installedSet.Contains(source.Guid))
            {
                return source;
            }
        }

        return null;
    }

    public static IReadOnlyList<ModuleSource> Sources(
        MagpieModule module,
        bool? mergeNearbyDrops)
    {
        // When the config turns merging off, the merge module has no competing source; null
        // (unknown) and true both keep Swift.
        return module switch
        {
            MagpieModule.Pickup => [Swift],
            MagpieModule.Merge when mergeNearbyDrops is false => [],
            MagpieModule.Merge => [Swift],
            MagpieModule.Float => [Floating, FloatingLegacy],
            MagpieModule.Loot => [Swift],
            _ => [],
        };
    }

    public static MagpieModule Yielding(
        IEnumerable<string> installed,
        bool? mergeNearbyDrops)
    {
        var installedSet = new HashSet<string>(installed ?? [], StringComparer.Ordinal);
        var yielded = MagpieModule.None;
        foreach (var module in Modules)
        {
            if (Sources(module, mergeNearbyDrops).Any(source => installedSet.Contains(source.Guid)))
            {
                yielded |= module;
            }
        }

        return yielded;
    }

    // Reads only the Merge.MergeNearbyDrops value from the config text.
    public static bool? ReadMergeNearbyDrops(string configText)
    {
        if (configText is null)
        {
            return null;
        }

        string? section = null;
        // Splitting on '\n' and trimming handles '\r\n' endings; blank lines and '#' comments are
        // skipped, and a bracketed line sets the section for the lines after it.
        foreach (var rawLine in configText.Split('\n'))
        {
            var line = rawLine.Trim();
            if (line.Length == 0 || line[0] == '#')
            {
                continue;
            }
            if (line[0] == '[' && line[^1] == ']')
            {
                section = line[1..^1].Trim();
                continue;
            }

            var equals = line.IndexOf('=');
            if (equals <= 0
                || !string.Equals(section, "Merge", StringComparison.OrdinalIgnoreCase)
                || !string.Equals(line[..equals].Trim(), "MergeNearbyDrops", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // The first MergeNearbyDrops key in a Merge section decides the result: e.g.
            // "MergeNearbyDrops = False" gives false, while a value bool.TryParse rejects gives
            // null without reading further lines.
            return bool.TryParse(line[(equals + 1)..].Trim(), out var value) ? value : null;
        }

        return null;
    }
}
