using Xunit;

namespace ZalraRia.Magpie.Tests.Host;

// Issue 5, job 3: the loot multiplier.
[Collection("ValheimHost")]
public class LootHostTests
{
    private const string All = "Creatures, Destructibles, Pickables, Spawners";

    [Fact]
    public void PickedCreatureLootArrivesMultiplied()
    {
        string[] output = Scenario.Run("set Loot.Loot Multiplier = 3", "kill Wood 5 0 0 1", "seconds 1", "show inventory");

        Assert.Equal("inventory: Wood x15", output.After("show inventory").Single());
    }

    // Each source marks its loot while its kind is in LootSources; not a plain drop, nor a creature's loot while another
    // mod multiplies creature loot itself.
    [Theory]
    [InlineData("", "kill", "Creatures", true)]
    [InlineData("", "break", "Destructibles", true)]
    [InlineData("", "mine", "Destructibles", true)]
    [InlineData("", "mine area", "Destructibles", true)]
    [InlineData("", "chop", "Destructibles", true)]
    [InlineData("", "chop log", "Destructibles", true)]
    [InlineData("", "pick", "Pickables", true)]
    [InlineData("", "spawner", "Spawners", true)]
    [InlineData("", "kill", "Destructibles, Pickables, Spawners", false)]
    [InlineData("", "drop", All, false)]
    [InlineData("mod wildblood meadworks.loot.creature_multiplier 2", "kill", All, false)]
    public void LootIsMarkedByItsSource(string setup, string source, string sources, bool marked)
    {
        string[] output = Scenario.Run(setup, "set Loot.Loot Multiplier = 2", "set Loot.Loot Sources = " + sources, source + " Wood 5 10 0 0", "show drops");

        Assert.Equal(marked, output.After("show drops").Single().EndsWith(" zdo[magpie.loot=1]"));
    }

    // 40 picked at x3: 80 more, in stacks of at most 50; the one slot is full, so they drop in front of the player.
    [Fact]
    public void ExtraThatDoesNotFitIsDroppedInFrontOfThePlayer()
    {
        string[] output = Scenario.Run("player slots 1", "set Loot.Loot Multiplier = 3", "kill Wood 40 0 0 1", "seconds 1", "show inventory", "show drops");

        Assert.Equal("inventory: Wood x40", output.After("show inventory").Single());
        Assert.Equal(new[] { "drop #3 Wood x50 (0.00, 1.00, 1.00) floating", "drop #4 Wood x30 (0.00, 1.00, 1.00) floating" }, output.After("show drops"));
    }

    [Theory]
    [InlineData(true, "inventory: SwordIron x1")]
    [InlineData(false, "inventory: SwordIron x1, SwordIron x1, SwordIron x1")]
    public void StackableOnlyLeavesUnstackableLootAlone(bool stackableOnly, string inventory)
    {
        string[] output = Scenario.Run("set Loot.Loot Multiplier = 3", "set Loot.Stackable Only = " + stackableOnly.ToString().ToLowerInvariant(),
            "kill SwordIron 1 0 0 1", "seconds 1", "show inventory");

        Assert.Equal(inventory, output.After("show inventory").Single());
    }

    // Creature loot another mod passes in: stackable items only, while creatures are a source.
    [Theory]
    [InlineData("", "Wood", 15)]
    [InlineData("", "SwordIron", 5)]
    [InlineData("set Loot.Loot Sources = Destructibles", "Wood", 5)]
    public void CapabilityMultipliesCreatureLootPassedIn(string setup, string prefab, int amount)
    {
        string[] output = Scenario.Run(setup, "set Loot.Loot Multiplier = 3", "multiply " + prefab + " 5");

        Assert.Equal("multiply: " + amount, output.After("multiply " + prefab + " 5").Single());
    }
}
