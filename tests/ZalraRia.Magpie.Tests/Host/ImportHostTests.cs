/*
 * Host scenarios import another mod's config file into Magpie's config: they list the offered
 * conversions, preview one, apply it, and then read Magpie's config file and its .bak backup. Each
 * refusal must print its exception and leave the file at Pickup Range 2, with no backup.
 */
using Xunit;

namespace ZalraRia.Magpie.Tests.Host;

// Issue 6, job 3: importing another mod's config file through Crucible's conversion menu.
[Collection("ValheimHost")]
public class ImportHostTests
{
    /// <summary>
    /// Cfg reads Pickup Range from Magpie's config file, and Backup reads it from the .bak copy.
    /// </summary>
    private const string Cfg = "show file com.cyribex.magpie.cfg Pickup.Pickup Range", Backup = "show file com.cyribex.magpie.cfg.bak Pickup.Pickup Range";

    [Fact]
    public void SwiftPickupImportIsPreviewedThenAppliedWithABackup()
    {
        // The source file sets five keys, one of them unknown to the conversion.
        string[] output = Scenario.Run("file user.swiftpickup.cfg General.Enabled = false", "file user.swiftpickup.cfg General.PickupRange = 5",
            "file user.swiftpickup.cfg General.MagnetSpeed = 80", "file user.swiftpickup.cfg General.ToggleKey = F8",
            "file user.swiftpickup.cfg General.Color = red", "conversions", "preview magpie.swiftpickup", "apply magpie.swiftpickup", Cfg, Backup,
            "call radius");

        Assert.Equal("conversions: magpie.swiftpickup", output.After("conversions").Single());
        // Enabled=false becomes AutoPickupAtStart False, MagnetSpeed 80 is clamped to 50, F8 is
        // refused for the toggle key, and Color is skipped. The four Set lines match the "4
        // settings" reported on apply.
        Assert.Equal(new[]
        {
            "Source: SwiftPickup", "Set AutoPickupAtStart = False", "Set PickupRange = 5", "Set MagnetSpeed = 50", "Set PickupToggleKey = ",
            "Clamped General.MagnetSpeed to 50", "Pickup Toggle Key left unbound: F8 is the Meadworks menu key.", "Skipped unknown key: General.Color",
        }, output.After("preview magpie.swiftpickup"));
        Assert.Equal("applied: Imported 4 settings into Magpie.", output.After("apply magpie.swiftpickup").Single());
        Assert.Equal("Pickup Range = 5", output.After(Cfg).Single());
        // The backup holds the value before the import, and "call radius" shows that the live
        // radius follows the new 5.
        Assert.Equal("Pickup Range = 2", output.After(Backup).Single());
        Assert.Equal("radius: 5.00", output.After("call radius").Single());
    }

    /// <summary>
    /// What is offered depends on the current authority and the source file present: the default
    /// setup offers magpie.floatingitems for that file, and a client is offered nothing.
    /// </summary>
    [Theory]
    [InlineData("", "com.modmaker.valheim.floatingitems.cfg", "magpie.floatingitems")]
    [InlineData("client", "user.swiftpickup.cfg", "none")]
    public void ConversionIsOfferedOnTheAuthorityForItsSourceFile(string setup, string file, string offered)
    {
        string[] output = Scenario.Run(setup, "file " + file + " General.ExcludedItems = Wood", "conversions");

        Assert.Equal("conversions: " + offered, output.After("conversions").Single());
    }

    // Each refusal names its reason and leaves Magpie's config as it was, with no backup.
    [Theory]
    [InlineData("apply magpie.swiftpickup", "ArgumentException: Wrong Magpie preview.")]
    [InlineData("preview magpie.swiftpickup;apply magpie.swiftpickup nobackup", "InvalidOperationException: Current preview and backup required.")]
    [InlineData("preview magpie.swiftpickup;file user.swiftpickup.cfg General.PickupRange = 3;apply magpie.swiftpickup",
        "InvalidOperationException: Import source changed; preview again.")]
    [InlineData("preview magpie.swiftpickup;set Pickup.Magnet Speed = 4;apply magpie.swiftpickup",
        "InvalidOperationException: Import target or session changed; preview again.")]
    [InlineData("lock Pickup.Pickup Range;preview magpie.swiftpickup;apply magpie.swiftpickup",
        "InvalidOperationException: Import setting is blocked: PickupRange")]
    [InlineData("file user.swiftpickup.cfg General.Enabled = yes;preview magpie.swiftpickup", "FormatException: Invalid boolean: General.Enabled")]
    [InlineData("client;preview magpie.swiftpickup", "InvalidOperationException: Preview and apply Magpie imports on the current authority.")]
    public void ImportIsRefusedWithItsReason(string lines, string error)
    {
        // Every case starts from a source PickupRange of 5, runs its own lines, and then reads
        // both files.
        string[] output = Scenario.Run(new[] { "file user.swiftpickup.cfg General.PickupRange = 5" }.Concat(lines.Split(';')).Append(Cfg).Append(Backup).ToArray());

        // The error appears under the case's last line, which is the step expected to fail.
        Assert.Equal("error: " + error, output.After(lines.Split(';').Last()).Single());
        Assert.Equal("Pickup Range = 2", output.After(Cfg).Single());
        // "file: missing" shows that no backup was written.
        Assert.Equal("file: missing", output.After(Backup).Single());
    }
}
