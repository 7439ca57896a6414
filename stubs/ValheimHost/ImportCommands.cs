// Stand-in host's commands for config import, as Crucible's conversion menu offers, previews and applies them.
// Commands:
//   conversions                             the conversions the menu offers now
//   preview <id>                            previews the conversion, keeps its document and shows it
//   apply <id> [nobackup]                   applies the kept document (none without a preview), backed up unless nobackup
using System;
using System.Collections.Generic;
using System.Linq;
using ZalraRia.Cyribex.Crucible;

namespace ValheimHost;

public static partial class Host
{
    private static readonly Dictionary<string, object> Documents = new Dictionary<string, object>();

    [Command("conversions")]
    private static void Conversions(string args) =>
        Say("conversions: " + List(CyribexConversion.Registrations.Where(conversion => conversion.Available()).Select(conversion => conversion.Id)));

    [Command("preview")]
    private static void Preview(string args)
    {
        Documents.Remove(args);
        object document = Conversion(args).Preview();
        Documents[args] = document;
        foreach (string line in document.ToString().Split('\n')) Say(line);
    }

    [Command("apply")]
    private static void Apply(string args)
    {
        string[] words = Words(args);
        Say("applied: " + Conversion(words[0]).Apply(Documents.GetValueOrDefault(words[0]), new Dictionary<string, string>(), !words.Contains("nobackup")));
    }

    private static ConversionRegistration Conversion(string id) =>
        CyribexConversion.Registrations.FirstOrDefault(conversion => conversion.Id == id) ?? throw new ArgumentException("No conversion " + id + ".");

    [Cleanup]
    private static void ClearDocuments() => Documents.Clear();
}
