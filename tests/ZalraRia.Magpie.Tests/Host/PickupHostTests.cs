/*
 * Drives scripted sessions through Scenario.Run and checks auto-pickup from the lines printed
 * after a command, with a count picking a later run of that command. The tests cover the magnet
 * pull and its speed, the per-frame and per-scan take limits, drops that are ignored or do not
 * fit, and the HUD messages and effects of a pickup.
 */
using Xunit;

namespace ZalraRia.Magpie.Tests.Host;

// Jobs 2 and 3: auto-pickup with the magnet, and the pickup messages and effects.
[Collection("ValheimHost")]
public class PickupHostTests
{
    [Fact]
    public void MagnetPullsADropInAndTakesIt()
    {
        // Five Wood 1.5 m away are pulled in and taken within a second, leaving no drop on the
        // ground.
        string[] output = Scenario.Run("drop Wood 5 0 1 1.5", "seconds 1", "show inventory", "show drops");

        Assert.Equal("inventory: Wood x5", output.After("show inventory").Single());
        Assert.Equal("drops: none", output.After("show drops").Single());
    }

    // Magpie pulls at MagnetSpeed (5 m/s); with PickupEnabled off the game's own pickup pulls at 15 m/s.
    [Theory]
    [InlineData(true, 0.3f)]
    [InlineData(false, 0.9f)]
    public void DropIsPulledAtTheMagnetSpeed(bool enabled, float metres)
    {
        // The two drop reports are three frames apart, so their difference is the distance pulled:
        // 0.3 m at 5 m/s means those frames span 0.06 s, and the game's own 15 m/s then gives 0.9
        // m. Range 6 keeps the drop at 5.5 in reach.
        string[] output = Scenario.Run("set Pickup.Magnet Speed = 5", "set Pickup.Pickup Enabled = " + enabled.ToString().ToLowerInvariant(),
            "player range 6", "drop Wood 1 0 1 5.5", "seconds 0.6", "show drops", "frames 3", "show drops");

        Assert.True(output.DropZ("show drops") < 5.5f);
        Assert.Equal(metres, output.DropZ("show drops") - output.DropZ("show drops", 2), 3);
    }

    // Drops held back (too heavy) until the carry limit rises are taken one a frame, and no more than the scan's budget
    // until the next scan, ScanInterval later.
    [Theory]
    [InlineData(0, 3, 3)]
    [InlineData(1, 1, 2)]
    public void TakesAreLimitedToOneAFrameAndTheScanBudget(int budget, int taken, int afterNextScan)
    {
        // Carry 0 holds all three drops back until carry 300 frees them. With budget 0 nothing is
        // capped, so three frames take three. With budget 1, one is taken and the next only at the
        // scan about five seconds in.
        string[] output = Scenario.Run("set Pickup.Max Pickups Per Scan = " + budget, "set Pickup.Scan Interval = 5", "player carry 0",
            "drop Wood 1 0 1 0.1", "drop Stone 1 0.1 1 0", "drop Resin 1 0 1.1 0", "seconds 1", "show inventory",
            "player carry 300", "frames 1", "show inventory", "frames 2", "show inventory", "seconds 4", "show inventory");

        Assert.Equal(0, output.Items("show inventory"));
        Assert.Equal(1, output.Items("show inventory", 2));
        Assert.Equal(taken, output.Items("show inventory", 3));
        Assert.Equal(afterNextScan, output.Items("show inventory", 4));
    }

    [Theory]
    [InlineData("set Pickup.Ignore Items = stone, Wood")]
    [InlineData("player slots 0")]
    public void DropThatIsIgnoredOrDoesNotFitStays(string setup)
    {
        // Wood is matched despite the space after the comma, and zero slots leave no room; either
        // way the drop stays.
        string[] output = Scenario.Run(setup, "drop Wood 1 0 1 0.1", "seconds 1", "show inventory", "show drops");

        Assert.Equal("inventory: none", output.After("show inventory").Single());
        Assert.StartsWith("drop #2 Wood x1", output.After("show drops").Single());
    }

    [Fact]
    public void RepeatedPickupsOfOneItemMakeOneSummedLine()
    {
        // At 0.7 s no line shows yet; the grouped line comes later with the summed count of 5.
        string[] output = Scenario.Run("drop Wood 2 0 1 0.1", "drop Wood 3 0 1 0.2", "seconds 0.7", "show hud", "seconds 1", "show hud");

        Assert.Equal("hud: none", output.After("show hud").Single());
        Assert.Equal("hud: TopLeft: $msg_added $item_wood x5", output.After("show hud", 2).Single());
    }

    [Theory]
    [InlineData(false, true, 0)]
    [InlineData(true, false, 2)]
    public void PickupMessagesFollowTheirSettings(bool show, bool group, int lines)
    {
        // With messages off nothing shows, even when grouped. Ungrouped, each of the two pickups
        // gets its own line, and the inventory is the same both ways.
        string[] output = Scenario.Run("set Pickup.Show Pickup Messages = " + show.ToString().ToLowerInvariant(),
            "set Pickup.Group Pickup Messages = " + group.ToString().ToLowerInvariant(), "drop Wood 2 0 1 0.1", "drop Wood 3 0 1 0.2",
            "seconds 2", "show inventory", "show hud");

        Assert.Equal("inventory: Wood x5", output.After("show inventory").Single());
        Assert.Equal(lines, output.Items("show hud"));
    }

    [Theory]
    [InlineData(false, "effects: sfx_pickup x1, vfx_autopickup x1")]
    [InlineData(true, "effects: none")]
    public void SkipPickupEffectsSuppressesThem(bool skip, string effects)
    {
        string[] output = Scenario.Run("set Pickup.Skip Pickup Effects = " + skip.ToString().ToLowerInvariant(), "drop Wood 1 0 1 0.1",
            "seconds 1", "show inventory", "show effects");

        Assert.Equal("inventory: Wood x1", output.After("show inventory").Single());
        Assert.Equal(effects, output.After("show effects").Single());
    }
}
