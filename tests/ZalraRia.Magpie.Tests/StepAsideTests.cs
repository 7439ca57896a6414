/*
 * Checks how ModuleStepAside turns installed plug-in ids and SwiftPickup's MergeNearbyDrops
 * setting into the set of Magpie modules that yield. It also checks how CheatedMark loads and
 * saves its flag, depending on whether a module that uses it is on.
 */
using Xunit;
using ZalraRia.Magpie.Items;
using ZalraRia.Magpie.StepAside;

namespace ZalraRia.Magpie.Tests;

public class StepAsideTests
{
    // The runtime's round: read SwiftPickup's merge switch, then yield the modules the installed plug-ins cover.
    [Fact]
    public void SwiftPickupWithMergeOffTakesPickupAndLootOnly()
    {
        // The text mixes line endings and holds a # comment line, yet the false under [Merge] is
        // still read.
        var merge = ModuleStepAside.ReadMergeNearbyDrops("[General]\nEnabled = true\n\n[Merge]\r\n# note\r\nMergeNearbyDrops = false\r\n");

        // With merge off, SwiftPickup leaves Merge running, so Merge has no installed source.
        Assert.Equal(MagpieModule.Pickup | MagpieModule.Loot, ModuleStepAside.Yielding([ModuleStepAside.SwiftPickupGuid, "other"], merge));
        Assert.Equal("SwiftPickup", ModuleStepAside.InstalledSource(MagpieModule.Pickup, [ModuleStepAside.SwiftPickupGuid], merge)?.Name);
        Assert.Null(ModuleStepAside.InstalledSource(MagpieModule.Merge, [ModuleStepAside.SwiftPickupGuid], merge));
    }

    [Theory]
    [InlineData(ModuleStepAside.SwiftPickupGuid, null, MagpieModule.Pickup | MagpieModule.Merge | MagpieModule.Loot)]
    [InlineData(ModuleStepAside.SwiftPickupGuid, true, MagpieModule.Pickup | MagpieModule.Merge | MagpieModule.Loot)]
    [InlineData(ModuleStepAside.FloatingItemsGuid, false, MagpieModule.Float)]
    [InlineData(ModuleStepAside.LegacyFloatingItemsGuid, null, MagpieModule.Float)]
    [InlineData("USER.SWIFTPICKUP", null, MagpieModule.None)]
    [InlineData(null, null, MagpieModule.None)]
    public void InstalledGuidsDecideWhichModulesYield(string? guid, bool? merge, MagpieModule expected)
        => Assert.Equal(expected, ModuleStepAside.Yielding(guid == null ? null : [guid], merge));

    [Theory]
    [InlineData("[Merge]\nMergeNearbyDrops = True", true)]
    [InlineData("[ Merge ]\nmergenearbydrops=false\nMergeNearbyDrops = true", false)]
    [InlineData("[General]\nMergeNearbyDrops = false", null)]
    [InlineData("[Merge]\nMergeNearbyDrops = maybe\nMergeNearbyDrops = false", null)]
    [InlineData("[Merge]\n# MergeNearbyDrops = false", null)]
    [InlineData(null, null)]
    public void MergeNearbyDropsIsReadFromTheMergeSection(string? text, bool? expected)
        => Assert.Equal(expected, ModuleStepAside.ReadMergeNearbyDrops(text));

    [Theory]
    [InlineData(MagpieModule.None)]
    [InlineData(MagpieModule.Pickup | MagpieModule.Merge)]
    public void OnlySingleModulesHaveIdsAndTexts(MagpieModule module)
    {
        // Ids and text keys exist only for single flags; None and combinations throw.
        Assert.Throws<ArgumentException>(() => ModuleStepAside.ModuleId(module));
        Assert.Throws<ArgumentException>(() => ModuleStepAside.TextKey(module));
    }

    [Theory]
    [InlineData(MagpieModule.Float, false)]
    [InlineData(MagpieModule.Float | MagpieModule.Loot, true)]
    [InlineData(MagpieModule.Merge, true)]
    public void CheatedMarkIsActiveWhileAModuleUsesIt(MagpieModule on, bool expected) => Assert.Equal(expected, CheatedMark.Active(on));

    [Theory]
    [InlineData(true, false, 1, true, null)]
    [InlineData(false, false, 1, false, null)]
    [InlineData(false, true, 0, true, null)]
    [InlineData(true, true, 0, true, 1)]
    [InlineData(true, true, 1, true, null)]
    public void CheatedMarkLoadsAndSavesOnlyWhileActive(bool active, bool cheated, int stored, bool loaded, int? saved)
    {
        Assert.Equal(loaded, CheatedMark.OnLoad(active, cheated, stored));
        Assert.Equal(saved, CheatedMark.OnSave(active, cheated, stored));
    }
}
