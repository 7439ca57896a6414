using System.Globalization;
using System.Text.RegularExpressions;
using Xunit;

namespace ZalraRia.Magpie.Tests.Host;

// Harmony patches and the game's statics are process-wide: the host's scenarios run one at a time.
[CollectionDefinition("ValheimHost", DisableParallelization = true)]
public sealed class HostCollection
{
}

internal static class Scenario
{
    // Runs the lines in the stand-in host with a fresh config folder and returns the printed lines.
    internal static string[] Run(params string[] lines)
    {
        string folder = Path.Combine(Path.GetTempPath(), "magpie-host-" + Guid.NewGuid().ToString("N"));
        try
        {
            return ValheimHost.Host.Run(string.Join("\n", lines), folder).Split('\n', StringSplitOptions.RemoveEmptyEntries);
        }
        finally
        {
            Directory.Delete(folder, true);
        }
    }

    // The lines a command showed (up to the next command), without log lines.
    internal static string[] After(this string[] output, string command, int occurrence = 1)
    {
        int start = -1;
        for (int i = 0; i < occurrence; i++) start = Array.IndexOf(output, "> " + command, start + 1);
        Assert.True(start >= 0, "no command " + command);
        return output.Skip(start + 1).TakeWhile(line => !line.StartsWith("> ")).Where(line => line[0] != '[').ToArray();
    }

    internal static int Items(this string[] output, string command, int occurrence = 1)
    {
        string line = output.After(command, occurrence).Single(line => line.StartsWith("inventory: ") || line.StartsWith("hud: "));
        return line.EndsWith(": none") ? 0 : line.Split(line.StartsWith("hud") ? " | " : ", ").Length;
    }

    // The z of the first drop a command listed.
    internal static float DropZ(this string[] output, string command, int occurrence = 1) => float.Parse(
        Regex.Match(output.After(command, occurrence).First(line => line.StartsWith("drop #")), @", ([-\d.]+)\)").Groups[1].Value,
        CultureInfo.InvariantCulture);
}
