/*
 * Declares every Magpie configuration entry as a typed SettingSpec. Each entry carries its
 * section, key, default, optional numeric range, scope, and lock and shortcut flags. All lists the
 * entries in the order they are bound. Find resolves an id against that list without regard to
 * case, which is how LockList.Parse turns admin-typed names into specs and sorts them into
 * lockable, not lockable or unknown. Clamp keeps numeric values inside each entry's range and
 * falls back to the default for a float that is NaN or infinite.
 */
namespace ZalraRia.Magpie.Config;

// Client = each player's own value (the server may lock it); Synced = the server's value wins; Server = admin/cheat value.
public enum SettingScope
{
    Client,
    Synced,
    Server,
}

// One configuration entry. Default is boxed in the entry's exact type; a shortcut's default is its serialized text.
public class SettingSpec(string id, string section, string key, object defaultValue, double? minimum, double? maximum,
    SettingScope scope, bool lockable, bool shortcut, string description)
{
    public string Id { get; } = id;
    public string Section { get; } = section;
    public string Key { get; } = key;
    public object Default { get; } = defaultValue;
    public double? Minimum { get; } = minimum;
    public double? Maximum { get; } = maximum;
    public SettingScope Scope { get; } = scope;
    public bool Lockable { get; } = lockable;
    public bool Shortcut { get; } = shortcut;
    public string Description { get; } = description;
    /// <summary>
    /// None of the declared defaults is null, since text settings default to an empty string. This
    /// therefore gives the boxed type of each default: bool, int, float, string or the LootSources
    /// enum.
    /// </summary>
    public Type ValueType => Default.GetType();

    // Numbers are kept inside [Minimum, Maximum]; a float that is not finite falls back to Default.
    public T Clamp<T>(T value) => value switch
    {
        int number when Minimum is { } low && Maximum is { } high => (T)(object)(int)Math.Max(low, Math.Min(high, number)),
        float number when float.IsNaN(number) || float.IsInfinity(number) => (T)Default,
        float number when Minimum is { } low && Maximum is { } high => (T)(object)(float)Math.Max(low, Math.Min(high, number)),
        _ => value,
    };
}

/// <summary>
/// The typed form lets callers read a setting as T, while the base keeps the default boxed as T so
/// that ValueType and Clamp see the exact type. The null-forgiving default relies on every entry
/// having a non-null default.
/// </summary>
public sealed class SettingSpec<T>(string id, string section, string key, T defaultValue, double? minimum, double? maximum,
    SettingScope scope, bool lockable, bool shortcut, string description)
    : SettingSpec(id, section, key, defaultValue!, minimum, maximum, scope, lockable, shortcut, description);

public static class MagpieSettings
{
    private const string General = "General", Pickup = "Pickup", Merge = "Merge", Float = "Float", Loot = "Loot", Server = "Server";
    /// <summary>
    /// Aliases for the two common scopes; Server is spelled out at its single use.
    /// </summary>
    private const SettingScope Client = SettingScope.Client, Synced = SettingScope.Synced;

    public static readonly SettingSpec<bool> Enabled = New(nameof(Enabled), General, "Enabled", true, Synced, "Master switch for every Magpie module.");
    /// <summary>
    /// LockList.Parse accepts an entry as lockable only if it passes lockable: true, or a true
    /// third value after its range. That holds for PickupEnabled, AutoPickupAtStart, PickupRange,
    /// ScanInterval, MaxPickupsPerScan, MagnetSpeed, PickupToggleKey and PickupTogglePadChord, all
    /// of Client scope.
    /// </summary>
    public static readonly SettingSpec<bool> PickupEnabled = New(nameof(PickupEnabled), Pickup, "Pickup Enabled", true, Client, "Use Magpie's auto-pickup with magnet.", lockable: true);
    public static readonly SettingSpec<bool> MergeEnabled = New(nameof(MergeEnabled), Merge, "Merge Enabled", true, Synced, "Merge identical nearby drops into one stack.");
    public static readonly SettingSpec<bool> FloatEnabled = New(nameof(FloatEnabled), Float, "Float Enabled", true, Synced, "Let dropped items float on water.");
    public static readonly SettingSpec<bool> AutoPickupAtStart = New(nameof(AutoPickupAtStart), Pickup, "Auto Pickup At Start", true, Client, "Auto-pickup state when joining a world.", lockable: true);
    /// <summary>
    /// The trailing 0.5, 20, true are minimum, maximum and lockable. Clamp therefore turns a
    /// configured 25 into 20 and 0.1 into 0.5.
    /// </summary>
    public static readonly SettingSpec<float> PickupRange = New(nameof(PickupRange), Pickup, "Pickup Range", 2f, Client, "Pickup and magnet radius in metres.", 0.5, 20, true);
    /// <summary>
    /// PickupRadius.Effective caps the range plus bonus at this value. With range 2, a player range
    /// of 3 over a base of 1 gives 4; range 8 with a bonus of 4 would give 12 and is cut to 10.
    /// </summary>
    public static readonly SettingSpec<float> MaxPickupRange = New(nameof(MaxPickupRange), Pickup, "Max Pickup Range", 10f, Synced, "Upper limit of the pickup radius, bonuses included.", 0.5, 50);
    public static readonly SettingSpec<float> ScanInterval = New(nameof(ScanInterval), Pickup, "Scan Interval", 0.25f, Client, "Seconds between pickup scans.", 0, 5, true);
    /// <summary>
    /// Zero is the default and lies inside the 0 to 100 range.
    /// </summary>
    public static readonly SettingSpec<int> MaxPickupsPerScan = New(nameof(MaxPickupsPerScan), Pickup, "Max Pickups Per Scan", 0, Client, "Items taken per scan; 0 = unlimited.", 0, 100, true);
    public static readonly SettingSpec<float> MagnetSpeed = New(nameof(MagnetSpeed), Pickup, "Magnet Speed", 10f, Client, "Metres per second items are pulled.", 0, 50, true);
    /// <summary>
    /// NameList.Parse reads text lists such as this one: split on commas, trimmed, blanks dropped,
    /// and matched without regard to case. For example, " Wood, ,stone" gives Wood and stone.
    /// </summary>
    public static readonly SettingSpec<string> IgnoreItems = New(nameof(IgnoreItems), Pickup, "Ignore Items", "", Client, "Comma-separated prefab names never picked up.");
    /// <summary>
    /// The only entry marked as a shortcut; its default is the empty serialized text.
    /// </summary>
    public static readonly SettingSpec<string> PickupToggleKey = New(nameof(PickupToggleKey), Pickup, "Pickup Toggle Key", "", Client, "Keyboard shortcut that toggles auto-pickup.", lockable: true, shortcut: true);
    public static readonly SettingSpec<string> PickupTogglePadChord = New(nameof(PickupTogglePadChord), Pickup, "Pickup Toggle Pad Chord", "", Client, "Gamepad buttons joined by '+' that toggle auto-pickup, e.g. A+B.", lockable: true);
    public static readonly SettingSpec<bool> ShowPickupMessages = New(nameof(ShowPickupMessages), Pickup, "Show Pickup Messages", true, Client, "Show a message for each pickup.");
    public static readonly SettingSpec<bool> GroupPickupMessages = New(nameof(GroupPickupMessages), Pickup, "Group Pickup Messages", true, Client, "Sum repeated pickup messages of one item.");
    public static readonly SettingSpec<bool> SkipPickupEffects = New(nameof(SkipPickupEffects), Pickup, "Skip Pickup Effects", false, Client, "Play no pickup sound or effect.");
    /// <summary>
    /// The merge defaults come from MergeSettings, while the ranges are set here.
    /// </summary>
    public static readonly SettingSpec<float> MergeRadius = New(nameof(MergeRadius), Merge, "Merge Radius", Merging.MergeSettings.DefaultRadius, Synced, "Metres within which drops merge.", 0.5, 10);
    public static readonly SettingSpec<int> MergeMinCount = New(nameof(MergeMinCount), Merge, "Merge Min Count", Merging.MergeSettings.DefaultMinCount, Synced, "Drops needed nearby before merging.", 2, 20);
    public static readonly SettingSpec<int> MaxMergesPerScan = New(nameof(MaxMergesPerScan), Merge, "Max Merges Per Scan", Merging.MergeSettings.DefaultMaxMergesPerScan, Synced, "Merges per scan.", 1, 20);
    public static readonly SettingSpec<float> MergeScanInterval = New(nameof(MergeScanInterval), Merge, "Merge Scan Interval", 1f, Synced, "Seconds between merge scans.", 0.1, 30);
    /// <summary>
    /// The cast makes T float, so this entry is a float setting whatever type the default constant
    /// has.
    /// </summary>
    public static readonly SettingSpec<float> MergeSettleTime = New(nameof(MergeSettleTime), Merge, "Merge Settle Time", (float)Merging.MergeSettings.DefaultSettleSeconds, Synced, "Seconds a drop rests before it may merge.", 0, 30);
    public static readonly SettingSpec<string> MergeIgnoreItems = New(nameof(MergeIgnoreItems), Merge, "Merge Ignore Items", "", Synced, "Comma-separated prefab names never merged.");
    public static readonly SettingSpec<string> ExcludedItems = New(nameof(ExcludedItems), Float, "Excluded Items", "", Synced, "Comma-separated prefab names that do not float.");
    /// <summary>
    /// The 1 to 20 range comes from LootPolicy and matches ClampMultiplier there; the default of 1
    /// leaves loot unchanged.
    /// </summary>
    public static readonly SettingSpec<int> LootMultiplier = New(nameof(LootMultiplier), Loot, "Loot Multiplier", Magpie.Loot.LootPolicy.MinMultiplier, SettingScope.Server, "World loot multiplier; 1 = off.", Magpie.Loot.LootPolicy.MinMultiplier, Magpie.Loot.LootPolicy.MaxMultiplier);
    /// <summary>
    /// Defaults to all four source flags. LootPolicy.FlagFor maps Gathering drops to the
    /// Destructibles flag.
    /// </summary>
    public static readonly SettingSpec<Magpie.Loot.LootSources> LootSources = New(nameof(LootSources), Loot, "Loot Sources", Magpie.Loot.LootSources.Creatures | Magpie.Loot.LootSources.Destructibles | Magpie.Loot.LootSources.Pickables | Magpie.Loot.LootSources.Spawners, Synced, "World loot the multiplier applies to.");
    public static readonly SettingSpec<bool> StackableOnly = New(nameof(StackableOnly), Loot, "Stackable Only", true, Synced, "Multiply only stackable items.");
    /// <summary>
    /// Static fields initialize in textual order, so every entry must be declared above All;
    /// otherwise All would hold null in its place.
    /// </summary>
    public static readonly SettingSpec<string> LockedPlayerSettings = New(nameof(LockedPlayerSettings), Server, "Locked Player Settings", "", Synced, "Comma-separated player setting ids the server's values replace.");

    // Bind order.
    public static IReadOnlyList<SettingSpec> All { get; } = new SettingSpec[]
    {
        Enabled, PickupEnabled, MergeEnabled, FloatEnabled, AutoPickupAtStart, PickupRange, MaxPickupRange, ScanInterval,
        MaxPickupsPerScan, MagnetSpeed, IgnoreItems, PickupToggleKey, PickupTogglePadChord, ShowPickupMessages,
        GroupPickupMessages, SkipPickupEffects, MergeRadius, MergeMinCount, MaxMergesPerScan, MergeScanInterval,
        MergeSettleTime, MergeIgnoreItems, ExcludedItems, LootMultiplier, LootSources, StackableOnly, LockedPlayerSettings,
    };

    /// <summary>
    /// Returns null when no id matches. Ids come from nameof, so "pickuprange" finds PickupRange.
    /// </summary>
    public static SettingSpec Find(string id) => All.FirstOrDefault(spec => string.Equals(spec.Id, id, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Range and flags are optional and come after the description, unlike the constructor's order.
    /// Clamp leaves numbers without a range as they are, apart from the fallback for a non-finite
    /// float.
    /// </summary>
    private static SettingSpec<T> New<T>(string id, string section, string key, T value, SettingScope scope, string description,
        double? minimum = null, double? maximum = null, bool lockable = false, bool shortcut = false)
        => new(id, section, key, value, minimum, maximum, scope, lockable, shortcut, description);
}
