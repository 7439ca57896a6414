/*
 * Checks the embedded texts through the log and the show text command: a known key gives its
 * English text, an unknown key shows the key itself, and after a stop a known key shows its key as
 * well.
 */
using Xunit;

namespace ZalraRia.Magpie.Tests.Host;

// Issue 6, job 5: Magpie's embedded English texts; a key without a text shows the key.
[Collection("ValheimHost")]
public class TextHostTests
{
    [Fact]
    public void LogAndMessagesShowTheEmbeddedEnglishTexts()
    {
        // The client's multiplier is blocked, so 2 Wood stay 2 while the warning is logged.
        string[] output = Scenario.Run("client", "set Loot.Loot Multiplier = 3", "multiply Wood 2", "show text import_done", "show text no_such_key",
            "stop", "show text module_loot");

        Assert.Contains("[Warning:Crucible] Loot multiplier is blocked until the server's value arrives.", output);
        Assert.Equal("multiply: 2", output.After("multiply Wood 2").Single());
        Assert.Equal("text: Imported {0} settings into Magpie.", output.After("show text import_done").Single());
        Assert.Equal("text: no_such_key", output.After("show text no_such_key").Single());
        Assert.Equal("text: module_loot", output.After("show text module_loot").Single());
    }
}
