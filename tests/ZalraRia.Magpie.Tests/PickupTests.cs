/*
 * Drives the pickup pieces by hand: PickupScheduler gates scans by time and spends a per-scan take
 * budget by frame, PickupRules.Decide maps eight facts to an action, Magnet.Step turns distance
 * into a move or a take, and PickupMessageGroup sums messages per key over a time window.
 */
using Xunit;
using ZalraRia.Magpie.Pickup;

namespace ZalraRia.Magpie.Tests;

public class PickupTests
{
    // The engine's round: a due scan opens a budget; a wanted item is pulled, then taken once close.
    [Fact]
    public void DueScanPullsThenTakesAWantedItem()
    {
        var scheduler = new PickupScheduler();
        Assert.True(scheduler.ScanDue(10, 0.25f));
        scheduler.BeginScan(1);

        Assert.Equal(PickupAction.Pull, PickupRules.Decide(new PickupFacts(true, false, true, false, false, true, false, true)));
        // Move is speed times dt, 10 x 0.1 = 1, which is under the 2 left, so the item is pulled;
        // at 0.2 away it is taken instead.
        var step = Magnet.Step(2f, 4f, 10f, 0.1f);
        Assert.Equal((MagnetAction.Pull, 1f), (step.Action, step.Move));
        Assert.Equal(MagnetAction.Take, Magnet.Step(0.2f, 4f, 10f, 0.1f).Action);
        Assert.True(scheduler.TryTake(7));
    }

    /// <summary>
    /// Facts run auto, piece, valid, unique, ignored, owned, tar, fits. The ownership row also sets
    /// tar and clears fits, so ownership is asked before either of them can cause Hold.
    /// </summary>
    [Theory]
    [InlineData(false, false, true, false, false, true, false, true, PickupAction.Skip)]
    [InlineData(true, true, true, false, false, true, false, true, PickupAction.Skip)]
    [InlineData(true, false, false, false, false, true, false, true, PickupAction.Skip)]
    [InlineData(true, false, true, true, false, true, false, true, PickupAction.Skip)]
    [InlineData(true, false, true, false, true, true, false, true, PickupAction.Skip)]
    [InlineData(true, false, true, false, false, false, true, false, PickupAction.RequestOwnership)]
    [InlineData(true, false, true, false, false, true, true, true, PickupAction.Hold)]
    [InlineData(true, false, true, false, false, true, false, false, PickupAction.Hold)]
    public void RulesSkipUnwantedAskForOwnershipAndHoldWhatCannotGo(bool auto, bool piece, bool valid, bool unique, bool ignored,
        bool owned, bool tar, bool fits, PickupAction expected)
        => Assert.Equal(expected, PickupRules.Decide(new PickupFacts(auto, piece, valid, unique, ignored, owned, tar, fits)));

    [Fact]
    public void SchedulerGatesScansAndSpendsOneTakePerFrame()
    {
        var scheduler = new PickupScheduler();
        Assert.True(scheduler.ScanDue(0, 1));
        // Half an interval after the last due scan is too soon.
        Assert.False(scheduler.ScanDue(0.5, 1));
        Assert.True(scheduler.ScanDue(1, 1));

        scheduler.BeginScan(2);
        Assert.True(scheduler.TryTake(1));
        // A second take in the same frame is refused, and frame 3 fails because both takes are
        // spent.
        Assert.False(scheduler.TryTake(1));
        Assert.True(scheduler.TryTake(2));
        Assert.False(scheduler.TryTake(3));

        scheduler.BeginScan(0);
        // A budget of 0 sets no limit.
        Assert.True(Enumerable.Range(4, 50).All(scheduler.TryTake));

        // Reset forgets that frame 53 already took, so it may take again.
        scheduler.Reset();
        scheduler.BeginScan(1);
        Assert.True(scheduler.TryTake(53));
    }

    [Fact]
    public void MessagesAreSummedPerKeyForOneWindow()
    {
        var group = new PickupMessageGroup<string>();
        // Grouped Wood added at 0 and 0.5 sums to 5 and keeps the first payload; the zero-amount
        // Stone never appears.
        group.Add("Wood", 2, 0, "first", true);
        group.Add("Wood", 3, 0.5, "second", true);
        group.Add("Stone", 0, 0.5, "none", true);
        group.Add("Resin", 1, 0.6, "loose", false);
        group.Add("Resin", 1, 0.6, "grouped", true);

        // Loose lines leave on the next flush, while grouped ones wait a window of 1 from their
        // first add, so Wood leaves at 1.0 and grouped Resin at 1.6.
        Assert.Equal(new[] { "Resin 1 loose" }, Lines(group.Flush(0.9)));
        Assert.Equal(new[] { "Wood 5 first" }, Lines(group.Flush(1.0)));
        Assert.Equal(new[] { "Resin 1 grouped" }, Lines(group.Flush(1.6)));
        Assert.Equal(0, group.Pending);
    }

    private static IEnumerable<string> Lines(IEnumerable<PickupLine<string>> lines)
        => lines.Select(line => line.Key + " " + line.Amount + " " + line.Payload);

    [Theory]
    [InlineData(5f, 4f, 10f, 0.1f, MagnetAction.Outside, 0f)]
    [InlineData(float.NaN, 4f, 10f, 0.1f, MagnetAction.Outside, 0f)]
    [InlineData(4f, 4f, 10f, 0.1f, MagnetAction.Pull, 1f)]
    [InlineData(0.5f, 4f, 10f, 1f, MagnetAction.Pull, 0.5f)]
    [InlineData(2f, 4f, -5f, 0.1f, MagnetAction.Pull, 0f)]
    public void MagnetPullsInsideTheRadiusNeverPastTheItem(float distance, float radius, float speed, float dt, MagnetAction action, float move)
    {
        var step = Magnet.Step(distance, radius, speed, dt);

        Assert.Equal((action, move), (step.Action, step.Move));
    }
}
