/*
 * Installs another plug-in by its id and checks that Magpie logs each module it hands over and
 * that those modules then do nothing.
 */
using Xunit;

namespace ZalraRia.Magpie.Tests.Host;

// Issue 6, job 4: Magpie's modules step aside for the mods that do their work.
[Collection("ValheimHost")]
public class StepAsideHostTests
{
    [Fact]
    public void SwiftPickupTakesOverPickupMergeAndLoot()
    {
        // The drops 0.5 m apart are still two after four seconds, the radius reports 0, and a
        // multiplier of 3 leaves 2 Wood at 2.
        string[] output = Scenario.Run("install user.swiftpickup", "set Loot.Loot Multiplier = 3", "drop Wood 2 5 1 5", "drop Wood 3 5.5 1 5",
            "seconds 4", "show drops", "call radius", "multiply Wood 2");

        foreach (string module in new[] { "pickup", "merge", "loot" })
            Assert.Contains(output, line => line.StartsWith("[Info:Crucible] com.cyribex.magpie " + module + " steps aside for SwiftPickup (user.swiftpickup)"));
        Assert.Contains("[Info:Magpie] Stepping aside for installed source mods: Auto-pickup, Drop merging, Loot multiplier.", output);
        Assert.Equal(2, output.After("show drops").Length);
        Assert.Equal("radius: 0.00", output.After("call radius").Single());
        Assert.Equal("multiply: 2", output.After("multiply Wood 2").Single());
    }

    // Two drops side by side merge unless Merge steps aside; a drop floats unless Float does.
    [Theory]
    [InlineData("user.swiftpickup", "file user.swiftpickup.cfg Merge.MergeNearbyDrops = false", "Auto-pickup, Loot multiplier", true)]
    [InlineData("com.modmaker.valheim.floatingitems", "", "Floating drops", false)]
    public void OtherModsTakeOnlyTheModulesTheyCover(string guid, string setup, string modules, bool floating)
    {
        // In the first case the plug-in's own config turns its merging off, so Magpie still merges
        // the two drops into one floating drop. In the second case only floating is handed over,
        // so the merged drop does not float.
        string[] output = Scenario.Run("install " + guid, setup, "drop Wood 2 5 1 5", "drop Wood 3 5.5 1 5", "seconds 4", "show drops");

        Assert.Contains("[Info:Magpie] Stepping aside for installed source mods: " + modules + ".", output);
        Assert.Equal(floating, output.After("show drops").Single().Contains(" floating"));
    }
}
