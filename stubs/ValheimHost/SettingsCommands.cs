// Stand-in host's commands for the settings, step-aside and text jobs: other mods' cfg files, file views, Crucible's admin lock, Magpie's texts, the loot multiplier capability.
// Commands:
//   file <name> <Section>.<Key> = <value>   (setup) sets a line of the file <name> in the config folder (e.g. another mod's cfg), making it if missing
//   show file <name> [<Section>.<Key>]      the file's lines, or the key's line in that section ("file: missing" without the file)
//   lock <Section>.<Key>                    (setup) the admin locks Magpie's setting in Crucible
//   show text <key>                         Magpie's text for the key
//   multiply <prefab> <amount>              another mod passes creature loot (the prefab's item) to cyribex.loot.multiplier
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using ZalraRia.Cyribex.Crucible;
using Crucible = ZalraRia.Cyribex.Crucible.Plugin;
using MagpiePlugin = ZalraRia.Magpie.Runtime.Plugin;

namespace ValheimHost;

public static partial class Host
{
    [Command("file", Setup = true)]
    private static void PlaceFile(string args)
    {
        string[] parts = args.Split(' ', 2);
        var (section, key, value) = Entry(parts[1]);
        EditCfg(Path.Combine(Paths.ConfigPath, parts[0]), section, key, value);
    }

    [Command("show file")]
    private static void ShowFile(string args)
    {
        string[] parts = args.Split(' ', 2);
        string path = Path.Combine(Paths.ConfigPath, parts[0]);
        if (!File.Exists(path)) { Say("file: missing"); return; }
        string[] lines = File.ReadAllLines(path);
        if (parts.Length == 1) { foreach (string line in lines) Say(line); return; }
        int dot = parts[1].IndexOf('.');
        string key = parts[1].Substring(dot + 1);
        Say(lines.SkipWhile(line => line.Trim() != "[" + parts[1].Substring(0, dot) + "]").Skip(1).TakeWhile(line => !line.StartsWith("["))
            .FirstOrDefault(line => line.Contains('=') && line.Substring(0, line.IndexOf('=')).Trim() == key) ?? "line: missing");
    }

    [Command("lock", Setup = true)]
    private static void Lock(string args)
    {
        int dot = args.IndexOf('.');
        CyribexConfig.Locked.Add((MagpiePlugin.Guid, new ConfigDefinition(args.Substring(0, dot), args.Substring(dot + 1))));
    }

    [Command("show text")]
    private static void ShowText(string args) => Say("text: " + typeof(MagpiePlugin).Assembly.GetType("ZalraRia.Magpie.Runtime.MagpieText")
        .GetMethod("Text", BindingFlags.Static | BindingFlags.Public).Invoke(null, new object[] { args }));

    [Command("multiply")]
    private static void Multiply(string args)
    {
        string[] words = Words(args);
        if (!Crucible.Services.Capabilities.TryResolve("cyribex.loot.multiplier", new Version(1, 0), out Func<object, int, int> multiply))
            throw new InvalidOperationException("cyribex.loot.multiplier is not registered.");
        Say("multiply: " + multiply(Prefab(words[0]).GetComponent<ItemDrop>().m_itemData.Clone(), int.Parse(words[1])));
    }
}
