/*
 * Checks LootPolicy's arithmetic: whether a spawn is marked, how much extra a pickup gives, how
 * the extra splits into stacks, and the multiplier cap and overflow rules.
 */
using Xunit;
using ZalraRia.Magpie.Loot;

namespace ZalraRia.Magpie.Tests;

public class LootTests
{
    private const LootSources All = LootSources.Creatures | LootSources.Destructibles | LootSources.Pickables | LootSources.Spawners;

    // The runtime's round: mark at spawn, then give the extra at pickup in stack-sized parts.
    [Fact]
    public void MarkedLootGivesTheExtraInStacks()
    {
        // Picked(10, 60) gives the 50 the pickup added, and 50 × (3 − 1) = 100 extra, which splits
        // into two stacks of 50.
        Assert.True(LootPolicy.ShouldMark(LootSource.Creature, All, 3, 1f));
        var extra = LootPolicy.Extra(true, 50, LootPolicy.Picked(10, 60), 3, true);

        Assert.Equal(100, extra.Amount);
        Assert.Equal(new[] { 50, 50 }, LootPolicy.SplitIntoStacks(extra.Amount, 50));
    }

    /// <summary>
    /// Wildblood above 1 blocks only creature loot, gathering counts under the destructibles flag,
    /// and a multiplier of 1 or source None marks nothing.
    /// </summary>
    [Theory]
    [InlineData(LootSource.Creature, All, 3, 2f, false)]
    [InlineData(LootSource.Destructible, All, 3, 2f, true)]
    [InlineData(LootSource.Creature, All, 1, 1f, false)]
    [InlineData(LootSource.Gathering, LootSources.Destructibles, 99, 1f, true)]
    [InlineData(LootSource.Gathering, All & ~LootSources.Destructibles, 3, 1f, false)]
    [InlineData(LootSource.Pickable, LootSources.Pickables, 3, 1f, true)]
    [InlineData(LootSource.Spawner, LootSources.Creatures, 3, 1f, false)]
    [InlineData(LootSource.None, All, 3, 1f, false)]
    public void ShouldMarkFollowsSourcesMultiplierAndWildblood(LootSource source, LootSources enabled, int multiplier, float wildblood, bool expected)
        => Assert.Equal(expected, LootPolicy.ShouldMark(source, enabled, multiplier, wildblood));

    /// <summary>
    /// Worked: 4 picked at multiplier 99 give 76, which is 4 × 19, the cap of 20 less one.
    /// Stackable-only refuses a max stack of 1, which otherwise gives 1 × 2, and int.MaxValue
    /// saturates.
    /// </summary>
    [Theory]
    [InlineData(false, 50, 4, 3, true, 0)]
    [InlineData(true, 1, 1, 3, true, 0)]
    [InlineData(true, 1, 1, 3, false, 2)]
    [InlineData(true, 50, 0, 3, true, 0)]
    [InlineData(true, 50, 4, 99, true, 76)]
    [InlineData(true, 50, 4, -5, true, 0)]
    [InlineData(true, 50, int.MaxValue, 20, true, int.MaxValue)]
    public void ExtraIsPickedTimesMultiplierLessOne(bool marked, int maxStack, int picked, int multiplier, bool stackableOnly, int expected)
        => Assert.Equal(expected, LootPolicy.Extra(marked, maxStack, picked, multiplier, stackableOnly).Amount);

    /// <summary>
    /// A max stack of 0 counts as 1, and a negative amount gives no stacks.
    /// </summary>
    [Theory]
    [InlineData(120, 50, "50,50,20")]
    [InlineData(3, 0, "1,1,1")]
    [InlineData(-5, 10, "")]
    public void SplitIntoStacksRespectsTheStackSize(int amount, int maxStack, string expected)
        => Assert.Equal(expected, string.Join(",", LootPolicy.SplitIntoStacks(amount, maxStack)));

    [Fact]
    public void MultiplierNeedsPermissionAndOverflowDropsOnlyWhenNothingWasAdded()
    {
        // Picked stays at 0 when the count fell from 5 to 3, and the 4 overflowing items drop only
        // when nothing was added.
        Assert.Equal(1, LootPolicy.EffectiveMultiplier(5, false));
        Assert.Equal(20, LootPolicy.EffectiveMultiplier(25, true));
        Assert.Equal(0, LootPolicy.Picked(5, 3));
        Assert.Equal(4, LootPolicy.OverflowDrop(false, 4));
        Assert.Equal(0, LootPolicy.OverflowDrop(true, 4));
    }
}
