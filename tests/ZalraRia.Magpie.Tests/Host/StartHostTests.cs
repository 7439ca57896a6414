/*
 * Checks Magpie's lifecycle and pickup capability as the host reports them: a start registers the
 * product and two capabilities and applies sixteen patches, a stop withdraws them, and a rejected
 * start leaves none behind. The tests also cover the toggle by key and by pad chord, Auto Pickup
 * At Start once per join, and another mod calling radius, wanted and take, including the cases
 * that report 0 and false.
 */
using Xunit;

namespace ZalraRia.Magpie.Tests.Host;

// Jobs 1, 4, 5 and 6: start and stop, the toggle, auto-pickup at start, the cyribex.pickup capability.
[Collection("ValheimHost")]
public class StartHostTests
{
    [Fact]
    public void StartRegistersAndPatchesAndStopUndoesIt()
    {
        string[] output = Scenario.Run("show products", "show patches", "stop", "show products", "show patches");

        Assert.Contains("[Info:Magpie] Magpie registered.", output);
        Assert.Equal(new[] { "products: com.cyribex.magpie", "capabilities: cyribex.pickup, cyribex.loot.multiplier" }, output.After("show products"));
        // The expected patches run in type-then-method order, and StartsWith accepts anything
        // after the last name.
        Assert.StartsWith("patches: 16 Character.ShowPickupMessage, CharacterDrop.DropItems, DropOnDestroyed.OnDestroyed, Floating.CustomFixedUpdate, " +
                          "Humanoid.Pickup, ItemDrop.Awake, ItemDrop.Load, ItemDrop.LoadFromExternalZDO, ItemDrop.Save, LootSpawner.UpdateSpawner, " +
                          "MineRock.RPC_Hit, MineRock5.DamageArea, Pickable.Drop, Player.AutoPickup, TreeBase.RPC_Damage, TreeLog.Destroy", output.After("show patches").Single());
        Assert.Equal(new[] { "products: none", "capabilities: none" }, output.After("show products", 2));
        Assert.Equal("patches: 0", output.After("show patches", 2).Single());
    }

    // A start that fails, before or after some registrations, withdraws all of them and patches nothing.
    [Theory]
    [InlineData("crucible off", "Required Crucible is not ready")]
    [InlineData("mod other.mod cyribex.loot.multiplier", "Capability already registered: cyribex.loot.multiplier 1.0")]
    public void RejectedStartLeavesNothingBehind(string setup, string reason)
    {
        // The first setup fails before any registration; the second fails on a capability another
        // mod already holds. The drop afterwards shows that pickup stays off, since no Took line
        // is logged.
        string[] output = Scenario.Run(setup, "show products", "show patches", "drop Wood 1 0 1 0.1", "seconds 1", "show inventory");

        Assert.Contains("[Error:Magpie] Magpie initialization rejected: InvalidOperationException: " + reason, output);
        Assert.DoesNotContain(output, line => line.Contains("Magpie registered"));
        // The first printed line holds the products and the second holds the capabilities.
        Assert.DoesNotContain("com.cyribex.magpie", output.After("show products")[0]);
        Assert.DoesNotContain("cyribex.pickup", output.After("show products")[1]);
        Assert.Equal("patches: 0", output.After("show patches").Single());
        Assert.DoesNotContain(output, line => line.Contains("Took"));
    }

    [Fact]
    public void ToggleKeyAndPadChordFlipAutoPickup()
    {
        // Autopickup starts on, so the key combination turns it off and the chord turns it back
        // on, each flip posting its state to the HUD.
        string[] output = Scenario.Run("set Pickup.Pickup Toggle Key = F + LeftControl", "set Pickup.Pickup Toggle Pad Chord = A+B",
            "key F + LeftControl", "show player", "show hud", "pad A+B", "show player", "show hud");

        Assert.Equal("player: autopickup off", output.After("show player").Single());
        Assert.Equal("hud: TopLeft: $hud_autopickup:$hud_off", output.After("show hud").Single());
        Assert.Equal("player: autopickup on", output.After("show player", 2).Single());
        Assert.Equal("hud: TopLeft: $hud_autopickup:$hud_on", output.After("show hud", 2).Single());
    }

    // The chord needs all its buttons held and one newly down: holding one alone, or keeping all held, does nothing.
    [Fact]
    public void HeldChordTogglesOnlyOnTheFrameItCompletes()
    {
        // A is held alone for two frames, then B completes the chord, and three more held frames
        // must not flip it again, so it ends off after one toggle.
        string[] output = Scenario.Run("set Pickup.Pickup Toggle Pad Chord = A+B", "hold pad A", "frames 2", "hold pad B", "frames 3",
            "show player", "show hud");

        Assert.Equal("player: autopickup off", output.After("show player").Single());
        Assert.Equal("hud: TopLeft: $hud_autopickup:$hud_off", output.After("show hud").Single());
    }

    [Theory]
    [InlineData("A+A")]
    [InlineData("A+Jump")]
    public void MalformedChordDoesNothing(string chord)
    {
        // Naming a button twice or listing Jump spoils the chord: neither the lone A nor A+B flips
        // the state, and no HUD line appears.
        string[] output = Scenario.Run("set Pickup.Pickup Toggle Pad Chord = " + chord, "pad A", "pad A+B", "show player", "show hud");

        Assert.Equal("player: autopickup on", output.After("show player").Single());
        Assert.Equal("hud: none", output.After("show hud").Single());
    }

    // Once a join: the player's toggle then holds until the next session.
    [Fact]
    public void AutoPickupAtStartIsSetOnceAJoin()
    {
        // The start value applies in the first frame. The key then turns pickup on, which holds
        // over five frames, and a rejoin applies the start value again.
        string[] output = Scenario.Run("set Pickup.Auto Pickup At Start = false", "set Pickup.Pickup Toggle Key = F", "frames 1",
            "show player", "key F", "frames 5", "show player", "rejoin", "frames 1", "show player");

        Assert.Equal("player: autopickup off", output.After("show player").Single());
        Assert.Equal("player: autopickup on", output.After("show player", 2).Single());
        Assert.Equal("player: autopickup off", output.After("show player", 3).Single());
    }

    [Fact]
    public void AnotherModResolvesPickupAndTakesADrop()
    {
        // Both drops sit beyond the reported 2 m radius and are not taken on their own. A take
        // succeeds for Wood, is refused for Stone in the same frame, and succeeds one frame later,
        // which is the one-take-a-frame limit.
        string[] output = Scenario.Run("drop Wood 1 0 1 5", "drop Stone 1 0 1 6", "seconds 1", "call radius", "call wanted Wood",
            "call take Wood", "call take Stone", "frames 1", "call take Stone", "show inventory");

        Assert.Equal("radius: 2.00", output.After("call radius").Single());
        Assert.Equal("wanted: True", output.After("call wanted Wood").Single());
        Assert.Equal("take: True", output.After("call take Wood").Single());
        Assert.Equal("take: False", output.After("call take Stone").Single());
        Assert.Equal("take: True", output.After("call take Stone", 2).Single());
        Assert.Equal("inventory: Wood x1, Stone x1", output.After("show inventory").Single());
    }

    // For a player that is not the local one, off the registering thread, or with the module off: 0 and false.
    [Theory]
    [InlineData("", " stale")]
    [InlineData("", " thread")]
    [InlineData("set Pickup.Pickup Enabled = false", "")]
    public void PickupCapabilityFailsClosed(string setup, string how)
    {
        // The suffix selects a call for a stale player or one made from another thread, and the
        // third case turns the module off. The drop at 5 stays on the ground in each case.
        string[] output = Scenario.Run(setup, "drop Wood 1 0 1 5", "seconds 1", "call radius" + how, "call wanted Wood" + how,
            "call take Wood" + how, "show drops");

        Assert.Equal("radius: 0.00", output.After("call radius" + how).Single());
        Assert.Equal("wanted: False", output.After("call wanted Wood" + how).Single());
        Assert.Equal("take: False", output.After("call take Wood" + how).Single());
        Assert.StartsWith("drop #2 Wood x1", output.After("show drops").Single());
    }
}
