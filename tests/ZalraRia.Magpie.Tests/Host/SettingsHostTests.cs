using System.Globalization;
using Xunit;
using ZalraRia.Magpie.Config;

namespace ZalraRia.Magpie.Tests.Host;

// Issue 6, jobs 1 and 2: the settings file, and a client's server-synced and server-locked settings.
[Collection("ValheimHost")]
public class SettingsHostTests
{
    [Fact]
    public void FirstStartWritesEverySettingAndAReloadedEditTakesEffectClamped()
    {
        string[] output = Scenario.Run("show file com.cyribex.magpie.cfg", "set Pickup.Max Pickup Range = 50", "set Pickup.Pickup Range = 5",
            "call radius", "set Pickup.Pickup Range = 99", "call radius");

        List<string> file = output.SkipWhile(line => line != "> show file com.cyribex.magpie.cfg").Skip(1).TakeWhile(line => !line.StartsWith("> ")).ToList();
        foreach (SettingSpec spec in MagpieSettings.All)
        {
            string value = spec.Default is bool flag ? (flag ? "true" : "false") : spec.Shortcut ? "None" : Convert.ToString(spec.Default, CultureInfo.InvariantCulture);
            int at = file.IndexOf("## " + spec.Description), end = file.IndexOf(spec.Key + " = " + value, Math.Max(at, 0));
            Assert.True(at >= 0 && end > at && file.Take(at).Last(line => line.StartsWith('[')) == "[" + spec.Section + "]", spec.Id);
            Assert.Contains("# Default value: " + value, file.GetRange(at, end - at));
            if (spec.Minimum is { } low)
                Assert.Contains(FormattableString.Invariant($"# Acceptable value range: From {low} to {spec.Maximum}"), file.GetRange(at, end - at));
        }
        Assert.Equal("radius: 5.00", output.After("call radius").Single());
        Assert.Equal("radius: 20.00", output.After("call radius", 2).Single());
    }

    // The player's own Pickup Range (6) counts until the server locks it (4); the own Max Pickup Range (3) never does: the
    // server's (5) once it arrived, the default (10) before.
    [Fact]
    public void ClientTakesTheServersLockedAndSyncedValues()
    {
        string[] output = Scenario.Run("client", "set Pickup.Pickup Range = 6", "set Pickup.Max Pickup Range = 3",
            "server set Server.Locked Player Settings = PickupRange, Bogus, MergeRadius", "server set Server.Locked Player Values = PickupRange=4",
            "server set Pickup.Max Pickup Range = 5", "call radius", "sync", "call radius", "set Pickup.Pickup Range = 2", "call radius");

        Assert.Equal("radius: 6.00", output.After("call radius").Single());
        Assert.Contains("[Warning:Magpie] Locked Player Settings: unknown: Bogus; not lockable: MergeRadius.", output);
        Assert.Equal("radius: 4.00", output.After("call radius", 2).Single());
        Assert.Equal("radius: 4.00", output.After("call radius", 3).Single());
    }

    // The toggle key is read apart from the other settings; a locked value that does not read as its type leaves the own.
    [Fact]
    public void LockedToggleKeyIsTheServersAndAnUnreadableLockedValueLeavesTheOwn()
    {
        string[] output = Scenario.Run("client", "set Pickup.Pickup Toggle Key = F", "set Pickup.Pickup Range = 6",
            "server set Server.Locked Player Settings = PickupToggleKey, PickupRange",
            "server set Server.Locked Player Values = PickupToggleKey=G;PickupRange=abc", "sync", "call radius", "key F", "show player", "key G", "show player");

        Assert.Equal("radius: 6.00", output.After("call radius").Single());
        Assert.Equal("player: autopickup on", output.After("show player").Single());
        Assert.Equal("player: autopickup off", output.After("show player", 2).Single());
    }

    // The authority publishes the values of the settings it locks for the clients, and again after an edit.
    [Fact]
    public void AuthorityPublishesItsLockedValuesAfterEachEdit()
    {
        string[] output = Scenario.Run("set Server.Locked Player Settings = PickupRange, PickupToggleKey", "set Pickup.Pickup Range = 3",
            "show file com.cyribex.magpie.cfg Server.Locked Player Values", "set Pickup.Pickup Range = 4", "seconds 1",
            "show file com.cyribex.magpie.cfg Server.Locked Player Values");

        Assert.Equal("Locked Player Values = PickupRange=3;PickupToggleKey=None", output.After("show file com.cyribex.magpie.cfg Server.Locked Player Values").Single());
        Assert.Equal("Locked Player Values = PickupRange=4;PickupToggleKey=None",
            output.After("show file com.cyribex.magpie.cfg Server.Locked Player Values", 2).Single());
    }

    // A client whose own Loot Multiplier asks for one (3) gets the server's (5) once it arrived: 2 + 8 extra.
    [Fact]
    public void ServersLootMultiplierCountsOnAClientOnceItArrived()
    {
        string[] output = Scenario.Run("client", "set Loot.Loot Multiplier = 3", "server set Loot.Loot Multiplier = 5", "sync", "multiply Wood 2");

        Assert.Equal("multiply: 10", output.After("multiply Wood 2").Single());
        Assert.DoesNotContain(output, line => line.Contains("blocked"));
    }
}
