/*
 * Checks SourceImport, which turns another plug-in's config text into Magpie setting values plus
 * notes on clamped, skipped or changed entries, and throws on bad input. Its source ids and file
 * names match the step-aside ids.
 */
using Xunit;
using ZalraRia.Magpie.Conversion;
using ZalraRia.Magpie.StepAside;

namespace ZalraRia.Magpie.Tests;

public class ImportTests
{
    /// <summary>
    /// The text mixes a byte order mark, LF and CRLF line ends, a line without '=', an unknown key
    /// and out-of-range numbers.
    /// </summary>
    private const string Swift = "\uFEFF# SwiftPickup\n[General]\nEnabled = false\nPickupRange = 50\nScanIntervalSeconds = 0.5\n"
        + "MaxPickupsPerScan = -3\nToggleKey = f8\nIgnoreItems = Stone, Wood\nColor = red\nnot a pair\n"
        + "[Loot]\r\nLootMultiplier = 3\r\n[Merge]\nMergeNearbyDrops = True\nMergeRadius = 0.25\n";

    [Fact]
    public void SwiftPickupPlanCarriesValuesClampsNumbersAndLeavesF8Unbound()
    {
        // Worked: PickupRange 50 clamps to 20, MaxPickupsPerScan -3 clamps to 0, and MergeRadius
        // 0.25 rises to 0.5. Enabled maps to AutoPickupAtStart, and f8 becomes an empty binding.
        // Nine of the ten pairs carry over, Color yields only a note, and the notes keep the
        // source order.
        var plan = SourceImport.Plan(ImportSource.SwiftPickup, Swift);

        Assert.Equal(false, plan.Values["AutoPickupAtStart"]);
        Assert.Equal(20f, plan.Values["PickupRange"]);
        Assert.Equal(0.5f, plan.Values["ScanInterval"]);
        Assert.Equal(0, plan.Values["MaxPickupsPerScan"]);
        Assert.Equal("", plan.Values["PickupToggleKey"]);
        Assert.Equal("Stone, Wood", plan.Values["IgnoreItems"]);
        Assert.Equal(3, plan.Values["LootMultiplier"]);
        Assert.Equal(true, plan.Values["MergeEnabled"]);
        Assert.Equal(0.5f, plan.Values["MergeRadius"]);
        Assert.Equal(9, plan.Values.Count);
        Assert.Equal(new[]
        {
            "Clamped General.PickupRange to 20", "Clamped General.MaxPickupsPerScan to 0",
            "Pickup Toggle Key left unbound: F8 is the Meadworks menu key.", "Skipped unknown key: General.Color",
            "Skipped unrecognized source line.", "Clamped Merge.MergeRadius to 0.5",
        }, plan.Notes);
    }

    /// <summary>
    /// The refused inputs are yes as a boolean, a fraction for an integer, NaN, a repeated key,
    /// null text and an undefined source value.
    /// </summary>
    [Theory]
    [InlineData(ImportSource.SwiftPickup, "[General]\nEnabled = yes", typeof(FormatException))]
    [InlineData(ImportSource.SwiftPickup, "[General]\nMaxPickupsPerScan = 2.5", typeof(FormatException))]
    [InlineData(ImportSource.SwiftPickup, "[General]\nPickupRange = NaN", typeof(FormatException))]
    [InlineData(ImportSource.SwiftPickup, "[General]\nEnabled = true\nEnabled = false", typeof(FormatException))]
    [InlineData(ImportSource.SwiftPickup, null, typeof(ArgumentException))]
    [InlineData((ImportSource)7, "", typeof(ArgumentOutOfRangeException))]
    public void InvalidSourcesAreRefused(ImportSource source, string? text, Type error)
        => Assert.Throws(error, () => SourceImport.Plan(source, text));

    [Theory]
    [InlineData(ImportSource.FloatingItems)]
    [InlineData(ImportSource.LegacyFloatingItems)]
    public void FloatingItemsImportsOnlyTheExcludedItems(ImportSource source)
    {
        // Both floating sources keep only ExcludedItems, as written, and add a note for the other
        // key.
        var plan = SourceImport.Plan(source, "[General]\nExcludedItems = Wood,Resin\nEnabled = true\n");

        Assert.Equal("Wood,Resin", Assert.Single(plan.Values, pair => pair.Key == "ExcludedItems").Value);
        Assert.Equal(new[] { "Skipped unknown key: General.Enabled" }, plan.Notes);
    }

    // The importer reads the config file of the very plug-ins the step-aside looks for.
    [Theory]
    [InlineData(ImportSource.SwiftPickup, ModuleStepAside.SwiftPickupGuid)]
    [InlineData(ImportSource.FloatingItems, ModuleStepAside.FloatingItemsGuid)]
    [InlineData(ImportSource.LegacyFloatingItems, ModuleStepAside.LegacyFloatingItemsGuid)]
    public void SourcesAreTheStepAsidePlugins(ImportSource source, string guid)
    {
        // Each source id doubles as the base of its config file name.
        Assert.Equal(guid, SourceImport.SourceId(source));
        Assert.Equal(guid + ".cfg", SourceImport.FileName(source));
    }
}
