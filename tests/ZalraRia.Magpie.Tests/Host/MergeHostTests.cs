using System.Text.RegularExpressions;
using Xunit;

namespace ZalraRia.Magpie.Tests.Host;

// Issue 5, job 1: merging drops on a solo world or a server, and the reconciling of an interrupted merge.
[Collection("ValheimHost")]
public class MergeHostTests
{
    [Fact]
    public void NearbyDropsOfOneItemMergeIntoOneStack()
    {
        string[] output = Scenario.Run("drop Wood 10 10 0 0", "drop Wood 5 10 0 1", "seconds 3", "show drops");

        Assert.StartsWith("drop #2 Wood x15 ", output.After("show drops").Single());
    }

    // Two drops 2 m apart, 4 m from the player; the second may carry other marks, or be moving, or pulled by the magnet.
    [Theory]
    [InlineData("peers 1", "drop Wood 5 4 1 2", 1)]
    [InlineData("client", "drop Wood 5 4 1 2", 2)]
    [InlineData("set Merge.Merge Enabled = false", "drop Wood 5 4 1 2", 2)]
    [InlineData("set Merge.Merge Radius = 1", "drop Wood 5 4 1 2", 2)]
    [InlineData("set Merge.Merge Min Count = 3", "drop Wood 5 4 1 2", 2)]
    [InlineData("set Merge.Merge Settle Time = 5", "drop Wood 5 4 1 2", 2)]
    [InlineData("set Merge.Merge Scan Interval = 5", "drop Wood 5 4 1 2", 2)]
    [InlineData("set Merge.Merge Ignore Items = stone, wood", "drop Wood 5 4 1 2", 2)]
    [InlineData("", "drop Wood 5 4 1 2 cheated", 2)]
    [InlineData("", "drop Wood 5 4 1 2;alter #3 quality 2", 2)]
    [InlineData("", "drop Wood 5 4 1 2;alter #3 crafter Ann", 2)]
    [InlineData("set Loot.Loot Multiplier = 2", "kill Wood 5 4 0.25 2", 2)]
    [InlineData("", "drop Wood 5 4 1 2;alter #3 velocity 0 -1 0", 2)]
    [InlineData("player range 8", "drop Wood 5 4 1 2", 2)]
    public void MergeNeedsAServerItsSettingsAndLikeRestingDrops(string setup, string second, int drops)
    {
        string[] output = Scenario.Run(new[] { setup, "set Pickup.Magnet Speed = 0.5", "drop Wood 10 4 1 0" }
            .Concat(second.Split(';')).Concat(new[] { "seconds 3", "show drops" }).ToArray());

        Assert.Equal(drops, output.After("show drops").Length);
    }

    // Two resting pairs, one merge a scan, a scan each 1.5 s.
    [Fact]
    public void EachScanMergesAtMostMaxMergesPerScan()
    {
        string[] output = Scenario.Run("set Merge.Max Merges Per Scan = 1", "set Merge.Merge Scan Interval = 1.5", "set Merge.Merge Settle Time = 0",
            "drop Wood 2 10 0 0", "drop Wood 1 10 0 1", "drop Wood 2 20 0 0", "drop Wood 1 20 0 1",
            "frames 1", "show drops", "seconds 1.4", "show drops", "seconds 0.2", "show drops");

        Assert.Equal(3, output.After("show drops").Length);
        Assert.Equal(3, output.After("show drops", 2).Length);
        Assert.Equal(2, output.After("show drops", 3).Length);
    }

    [Fact]
    public void MergedStackKeepsTheLaterSpawnTime()
    {
        string[] output = Scenario.Run("set Merge.Merge Settle Time = 0", "drop Wood 10 10 0 0", "seconds 1", "drop Wood 5 10 0 1",
            "show zdo #3", "frames 2", "show drops", "show zdo #2");

        Assert.StartsWith("drop #2 Wood x15 ", output.After("show drops").Single());
        Assert.Equal(SpawnTime(output.After("show zdo #3").Single()), SpawnTime(output.After("show zdo #2").Single()));
    }

    // The world is saved in the middle of a merge and the game restarts on that save. Saved before phase 2, the target is
    // rolled back (and merged anew); after it, the source's removal is finished, or, the source drained, the intent cleared.
    [Theory]
    [InlineData(10, 5, "phase1", "Merge rolled back: 5 removed", "Wood x15")]
    [InlineData(10, 5, "phase2", "Merge removal finished", "Wood x15")]
    [InlineData(45, 10, "phase2", null, "Wood x5, Wood x50")]
    public void InterruptedMergeIsReconciledAfterReload(int target, int source, string phase, string? reconciled, string stacks)
    {
        string[] output = Scenario.Run("drop Wood " + target + " 10 0 0", "drop Wood " + source + " 10 0 1", "save at merge " + phase,
            "seconds 3", "reload", "seconds 13", "show drops", "show zdo #2");

        string log = output.SkipWhile(line => line != "> reload").SingleOrDefault(line => line.StartsWith("[Debug:Magpie] Merge r"));
        if (reconciled == null) Assert.Null(log);
        else Assert.StartsWith("[Debug:Magpie] " + reconciled, log);
        Assert.Equal(stacks, string.Join(", ", output.After("show drops").Select(line => Regex.Match(line, @"Wood x\d+").Value).Order(StringComparer.Ordinal)));
        // A spent intent is emptied; the anew merge of the first row has written a new one.
        Assert.Equal(phase == "phase2", output.After("show zdo #2").Single().Contains("magpie.merge_in=,"));
    }

    private static string SpawnTime(string zdo) => Regex.Match(zdo, @"spawn_time=(\d+)").Groups[1].Value;
}
