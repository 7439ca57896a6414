using Xunit;

namespace ZalraRia.Magpie.Tests.Host;

// Issue 5, job 4: the cheated mark kept in the drop's ZDO across save and reload.
[Collection("ValheimHost")]
public class CheatedHostTests
{
    [Fact]
    public void CheatedDropStaysCheatedAcrossSaveAndReload()
    {
        string[] output = Scenario.Run("drop Wood 5 10 0 0 cheated", "drop Stone 5 20 0 0", "save", "reload", "show drops");

        Assert.Contains("drop #2 Wood x5 cheated (10.00, 0.00, 0.00) floating zdo[magpie.cheated=1]", output.After("show drops"));
        Assert.Contains("drop #3 Stone x5 (20.00, 0.00, 0.00) floating", output.After("show drops"));
    }

    // With SwiftPickup installed the pickup and loot modules step aside, and merge too unless SwiftPickup does not merge:
    // with none on, the mark is neither written nor read.
    [Theory]
    [InlineData("install user.swiftpickup", "", "drop #2 Wood x5 (10.00, 0.00, 0.00) floating")]
    [InlineData("", "install user.swiftpickup", "drop #2 Wood x5 (10.00, 0.00, 0.00) floating zdo[magpie.cheated=1]")]
    [InlineData("install user.swiftpickup;file user.swiftpickup.cfg Merge.MergeNearbyDrops = false", "",
        "drop #2 Wood x5 cheated (10.00, 0.00, 0.00) floating zdo[magpie.cheated=1]")]
    public void MarkIsKeptOnlyWhileAModuleUsesIt(string atStart, string atReload, string line)
    {
        string[] output = Scenario.Run(atStart.Split(';').Concat(new[] { "drop Wood 5 10 0 0 cheated", "save", atReload, "reload", "show drops" }).ToArray());

        Assert.Equal(line, output.After("show drops").Single());
    }
}
