/*
 * Checks drop merging as pure functions. MergePlanner picks target and source pairs with the steps
 * to carry them out, and MergeIntent stores a merge in progress as text. MergeReconcile decides
 * after an interruption whether to finish, wait, clear or roll back, and MergeBarrier allows
 * merging only on solo worlds and servers. The first test follows one merge along that path.
 */
using Xunit;
using ZalraRia.Magpie.Items;
using ZalraRia.Magpie.Merging;

namespace ZalraRia.Magpie.Tests;

public class MergeTests
{
    /// <summary>
    /// Only id, x position, stack, prefab, max stack, age and token vary; age 10 is what the settle
    /// times are compared against.
    /// </summary>
    private static GroundItem Drop(long id, float x, int stack, string prefab = "Wood", int max = 50, double age = 10,
        string token = "t")
        => new(id, new ItemIdentity(prefab, 1, 0, 0, "", 0f, 0, null, false, false), stack, max, new Point3(x, 0, 0),
            id, id, true, true, false, age, false, false, token);

    /// <summary>
    /// The counter is shared by all tests, so each Plan call draws fresh nonces and no assertion
    /// depends on their exact text.
    /// </summary>
    private static int nonces;

    private static IReadOnlyList<MergePlan> Plan(IReadOnlyList<GroundItem> items, MergeSettings settings)
        => MergePlanner.Plan(items, settings, 100, () => "n" + ++nonces);

    // The engine's round: plan, write the intent, read it back, reconcile after the source went away.
    [Fact]
    public void PlannedMergeWritesAnIntentTheReconcilerUnderstands()
    {
        // Target 1 holds 10 and takes all 4 of source 2 for 14. The source lacks a token, so one
        // is ensured first, and because the source is emptied it is destroyed.
        var plan = Assert.Single(Plan([Drop(1, 0, 10), Drop(2, 1, 4, token: "")], new MergeSettings()));

        Assert.Equal((1L, 2L, 4, 14), (plan.Target.Id, plan.Source.Id, plan.Moved, plan.TargetStackAfter));
        Assert.Equal(new[] { MergeStep.EnsureSourceToken, MergeStep.WriteTarget, MergeStep.AwaitBarrier,
            MergeStep.DestroySource, MergeStep.ClearIntent }, plan.Steps);
        var intent = MergeIntent.Parse(plan.Intent("src").WithPhase2Saved().Format())!;
        Assert.Equal((plan.Nonce, "src", 4, 10, true), (intent.Nonce, intent.SourceToken, intent.Moved, intent.PreMergeStack, intent.DestroysSource));
        // At 101, a source still present without the nonce gets its destroy finished. At 111, a
        // source that is gone clears the intent.
        Assert.Equal(ReconcileAction.FinishDestroy, MergeReconcile.Decide(intent, 101, true, SourceObservation.FoundWithoutNonce));
        Assert.Equal(ReconcileAction.Clear, MergeReconcile.Decide(intent, 111, true, SourceObservation.Absent));
    }

    [Fact]
    public void PartialMoveFillsTheTargetAndDecreasesTheSource()
    {
        // 45 + 10 against a max of 50 moves only 5, so the source keeps 5 and is decreased, and
        // its token t needs no ensure step.
        var plan = Assert.Single(Plan([Drop(1, 0, 45), Drop(2, 1, 10)], new MergeSettings()));

        Assert.Equal((5, 5, false), (plan.Moved, plan.SourceStackAfter, plan.DestroysSource));
        Assert.Equal(new[] { MergeStep.WriteTarget, MergeStep.AwaitBarrier, MergeStep.DecreaseSource, MergeStep.ClearIntent }, plan.Steps);
    }

    // Wood 10/5/3 within 2 m, Stone 4/4 within 0.5 m, one Wood far away.
    private static readonly GroundItem[] Field =
    [
        Drop(1, 0, 10), Drop(2, 1, 5), Drop(3, 2, 3), Drop(4, 0.5f, 4, "Stone"), Drop(5, 1, 4, "Stone"), Drop(6, 40, 2),
    ];

    [Theory]
    [InlineData(2, 2, 2, "", "1<3 4<5")]
    [InlineData(2, 1, 2, "", "1<3")]
    [InlineData(3, 2, 2, "", "1<3")]
    [InlineData(4, 2, 2, "", "")]
    [InlineData(2, 2, 20, "", "")]
    [InlineData(2, 2, 2, "WOOD", "4<5")]
    [InlineData(2, 2, 2, "wood, stone", "")]
    public void PlansFollowMinCountBudgetSettleTimeAndIgnoreList(int minCount, int maxPerScan, double settle, string ignore, string expected)
    {
        // Worked for the first row: Wood 10, 5, 3 pair as 1<3, with the fullest stack taking from
        // the smallest, and Stone 4, 4 pair as 4<5. Budget 1 keeps only the first pair, minimum 3
        // drops the two Stones, settle 20 exceeds age 10, and the ignore list matches
        // case-insensitively after trimming.
        var plans = Plan(Field, new MergeSettings(3, minCount, maxPerScan, settle, ignore.Split(',')));

        Assert.Equal(expected, string.Join(" ", plans.Select(plan => plan.Target.Id + "<" + plan.Source.Id)));
    }

    [Fact]
    public void IneligibleDropsAndOtherIdentitiesAreNotMerged()
    {
        // The refused drops are one flagged as moving, one of another quality, one too far away,
        // one whose max stack is 1 and a full stack of 50.
        var moving = new GroundItem(2, Field[0].Identity, 3, 50, new Point3(1, 0, 0), 2, 2, true, true, true, 10, false, false, "t");
        var other = new ItemIdentity("Wood", 2, 0, 0, "", 0f, 0, null, false, false);
        var quality = new GroundItem(3, other, 3, 50, new Point3(1, 0, 0), 3, 3, true, true, false, 10, false, false, "t");

        Assert.Empty(Plan([Field[0], moving, quality, Drop(4, 3.5f, 3), Drop(5, 1, 1, max: 1), Drop(6, -1, 50)], new MergeSettings()));
    }

    // More than 64 candidates switch the planner to its grid, which must find the same pairs, negative positions included.
    [Fact]
    public void ManyDropsUseTheGridAndStillFindPairs()
    {
        // Seventy Wood stacks 10 m apart never pair. Of the Stones, 1 and 2 lie 2.5 m apart and
        // pair, while 1 and 3, at 3.1 m, do not.
        var items = Enumerable.Range(0, 70).Select(i => Drop(100 + i, i * 10 - 300, 20)).ToList();
        items.Add(Drop(1, -1000.5f, 5, "Stone"));
        items.Add(Drop(2, -998f, 4, "Stone"));
        items.Add(Drop(3, -1003.6f, 3, "Stone"));

        Assert.Equal("1<2", string.Join(" ", Plan(items, new MergeSettings()).Select(plan => plan.Target.Id + "<" + plan.Source.Id)));
    }

    [Fact]
    public void IntentsRoundTripInEveryForm()
    {
        var legacy = MergeIntent.Parse("v1;n;s;3;12.5")!;
        Assert.Equal((false, false, null, 12.5), (legacy.TracksPhase2, legacy.Phase2Saved, legacy.PreMergeStack, legacy.WorldTime));
        Assert.Equal("v1;n;s;3;12.5", legacy.Format());
        foreach (var intent in new[] { new MergeIntent("n", "s", 3, 0.1), new MergeIntent("n", "s", 3, 1e10).WithPhase2Saved(),
            new MergeIntent("n", "s", 3, -2).WithBaseline(7, false) })
        {
            var back = MergeIntent.Parse(intent.Format())!;
            Assert.Equal((intent.TracksPhase2, intent.Phase2Saved, intent.PreMergeStack, intent.DestroysSource, intent.WorldTime),
                (back.TracksPhase2, back.Phase2Saved, back.PreMergeStack, back.DestroysSource, back.WorldTime));
            Assert.Equal(intent.Format(), back.Format());
        }
    }

    /// <summary>
    /// As the tests read the format, v2 adds a saved flag of 0 or 1, a pre-merge stack above 0, and
    /// d or s. Short records, a move of 0, a plus sign, NaN, an empty nonce, a bad marker and an
    /// unknown version all fail to parse.
    /// </summary>
    [Theory]
    [InlineData(null)]
    [InlineData("")]
    [InlineData("v1;n;s;3")]
    [InlineData("v1;n;s;0;1")]
    [InlineData("v1;n;s;+3;1")]
    [InlineData("v1;n;s;3;NaN")]
    [InlineData("v1;;s;3;1")]
    [InlineData("v2;n;s;3;1;2")]
    [InlineData("v2;n;s;3;1;1;5")]
    [InlineData("v2;n;s;3;1;1;0;d")]
    [InlineData("v2;n;s;3;1;1;5;x")]
    [InlineData("v3;n;s;3;1")]
    public void MalformedIntentsParseToNull(string? text) => Assert.Null(MergeIntent.Parse(text));

    [Fact]
    public void BadIntentFieldsAndNoncesThrow()
    {
        Assert.Throws<ArgumentException>(() => new MergeIntent("a;b", "s", 1, 0));
        Assert.Throws<ArgumentException>(() => new MergeIntent("n", "s", 0, 0));
        Assert.Throws<ArgumentException>(() => new MergeIntent("n", "s", 1, double.PositiveInfinity));
        Assert.Throws<ArgumentException>(() => new MergeIntent("n", "s", 1, 0).WithBaseline(0, true));
        Assert.Throws<ArgumentException>(() => MergeIntent.AppendNonce("", "a,b"));
    }

    [Fact]
    public void NonceLedgerKeepsTheNewestEight()
    {
        // After ten appends the ledger holds n3 to n10, and appending n5, which it already holds,
        // leaves it as it is.
        var record = "";
        for (var i = 1; i <= 10; i++)
        {
            record = MergeIntent.AppendNonce(record, "n" + i);
        }

        Assert.Equal("n3,n4,n5,n6,n7,n8,n9,n10", MergeIntent.AppendNonce(record, "n5"));
        Assert.True(MergeIntent.HasNonce(record, "n10"));
        Assert.False(MergeIntent.HasNonce(record, "n2"));
        Assert.False(MergeIntent.HasNonce(record, "n1"));
    }

    /// <summary>
    /// With the area not ready, a source found without the nonce after a saved phase 2 still has
    /// its destroy finished; otherwise the intent waits. With the area ready, an absent source is
    /// waited for at 101. At 111 an absent source clears the intent after a saved phase 2 or under
    /// v1, and otherwise the target is rolled back.
    /// </summary>
    [Theory]
    [InlineData("v2;n;s;3;100;1;5;d", 101, false, SourceObservation.FoundWithoutNonce, ReconcileAction.FinishDestroy)]
    [InlineData("v2;n;s;3;100;1;5;d", 101, true, SourceObservation.Absent, ReconcileAction.Wait)]
    [InlineData("v2;n;s;3;100;0;5;d", 111, false, SourceObservation.Absent, ReconcileAction.Wait)]
    [InlineData("v2;n;s;3;100;0;5;d", 111, true, SourceObservation.FoundWithNonce, ReconcileAction.Clear)]
    [InlineData("v2;n;s;3;100;1;5;s", 111, true, SourceObservation.FoundWithoutNonce, ReconcileAction.Clear)]
    [InlineData("v2;n;s;3;100;1;5;d", 111, true, SourceObservation.Absent, ReconcileAction.Clear)]
    [InlineData("v2;n;s;3;100;0;5;d", 111, true, SourceObservation.Absent, ReconcileAction.RollBackTarget)]
    [InlineData("v1;n;s;3;100", 111, true, SourceObservation.Absent, ReconcileAction.Clear)]
    [InlineData("v1;n;s;3;100", 111, true, SourceObservation.FoundWithoutNonce, ReconcileAction.RollBackTarget)]
    public void ReconcileDecides(string intent, double now, bool areaReady, SourceObservation source, ReconcileAction expected)
        => Assert.Equal(expected, MergeReconcile.Decide(MergeIntent.Parse(intent)!, now, areaReady, source));

    /// <summary>
    /// Worked: the result is saved minus moved, raised to the pre-merge stack, capped at saved,
    /// then at least 1. So 6 − 3 = 3 rises to 5, 4 stays 4, 10 − 3 = 7 stays 7, and 2 − 3 floors at
    /// 1.
    /// </summary>
    [Theory]
    [InlineData(8, 3, 5, 5)]
    [InlineData(10, 3, 5, 7)]
    [InlineData(6, 3, 5, 5)]
    [InlineData(4, 3, 5, 4)]
    [InlineData(8, 3, null, 5)]
    [InlineData(2, 3, null, 1)]
    [InlineData(0, 0, 5, 1)]
    public void RollbackRemovesOnlyWhatTheMergeAdded(int saved, int moved, int? before, int expected)
        => Assert.Equal(expected, MergeReconcile.StackAfterRollback(saved, moved, before));

    [Theory]
    [InlineData(MergeRole.SoloWorld, true)]
    [InlineData(MergeRole.ServerPeer, true)]
    [InlineData(MergeRole.Client, false)]
    [InlineData(MergeRole.None, false)]
    public void OnlySoloWorldsAndServersMerge(MergeRole role, bool expected) => Assert.Equal(expected, MergeBarrier.MayMerge(role));
}
