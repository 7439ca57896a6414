// Stand-in for the program that loads Magpie: BepInEx's chainloader and Valheim's game loop, driven by a text scenario.
//
// Usage: ValheimHost [scenario.txt | -] [configDir]
//   The scenario comes from the file, or from standard input; configDir (Paths.ConfigPath) defaults to ./BepInEx/config.
// One command a line, '#' starts a comment line; each line is echoed as "> line", then what it shows and the log lines
// it causes ("[Level:Source] text"). Setup commands run before the start; the first other command starts the mod
// (Crucible readied, session begun, plug-ins listed, Plugin created: Awake, then Start). A frame advances Time and the
// world clock, calls Update on the plug-in, AutoPickup(dt) on the local player and CustomFixedUpdate on the floats.
//   install <guid>                          (setup) a plug-in BepInEx lists as installed
//   crucible off                            (setup) Crucible is not ready when the mod starts
//   mod <guid> [capability [value]]         (setup) another mod registers its product (and a Func<float> capability)
//   player carry|slots|range <n>            (setup) the local player's max carry weight, inventory slots, pickup range
//   set <Section>.<Key> = <value>           (setup) edits Magpie's .cfg as a player would; a running mod reloads it
//   drop <prefab> <stack> <x> <y> <z> [cheated]   drops an item (prefabs: Wood, Stone, Resin, SwordIron)
//   frames <n> [dt]   |   seconds <s>       runs frames (dt 0.02 s unless given)
//   key <KeyCode>[ + <KeyCode>...]          holds the keys for one frame (BepInEx text, e.g. F + LeftControl)
//   pad <PadButton>[+<PadButton>...]        holds the pad buttons for one frame
//   hold|release key|pad <names>            keeps keys or buttons held, or lets them go
//   call radius|wanted|take [drop] [stale|thread]   calls cyribex.pickup as another mod would; drop: prefab or #zdo-id;
//                                           stale: with a player that is not the local one; thread: from another thread
//   rejoin                                  the player joins the world again (a new session)
//   stop                                    destroys the plug-in (OnDestroy)
//   show inventory|drops|hud|effects|player|products|patches   (hud and effects are cleared once shown)
// More commands are listed at the top of each *Commands.cs file beside this one.
// To add a command, write a new file with `public static partial class Host` and a method
// `[Command("name")] private static void Name(string args)` (args: the rest of the line); a name may be two words
// ("show merges"); [Command("name", Setup = true)] keeps it from starting the mod. A `[Cleanup] private static void X()`
// runs when a scenario ends (and before the next), to remove what its commands made and put their statics back.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using UnityEngine;
using ZalraRia.Cyribex.Crucible;
using Crucible = ZalraRia.Cyribex.Crucible.Plugin;
using MagpiePlugin = ZalraRia.Magpie.Runtime.Plugin;
using Object = UnityEngine.Object;

namespace ValheimHost;

[AttributeUsage(AttributeTargets.Method)]
public sealed class CommandAttribute(string name) : Attribute
{
    public string Name { get; } = name;

    public bool Setup { get; set; }
}

[AttributeUsage(AttributeTargets.Method)]
public sealed class CleanupAttribute : Attribute
{
}

public static partial class Host
{
    public const float Dt = 0.02f;
    private static readonly Dictionary<string, (MethodInfo Method, bool Setup)> Commands = typeof(Host)
        .GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)
        .Select(method => (Method: method, Command: method.GetCustomAttribute<CommandAttribute>())).Where(pair => pair.Command != null)
        .ToDictionary(pair => pair.Command.Name, pair => (pair.Method, pair.Command.Setup));
    private static readonly MethodInfo[] Cleanups = typeof(Host).GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)
        .Where(method => method.IsDefined(typeof(CleanupAttribute))).ToArray();
    private static readonly StringBuilder Output = new StringBuilder();
    internal static readonly List<string> Installed = new List<string>();
    internal static readonly List<IDisposable> Mods = new List<IDisposable>();
    internal static bool Started, CrucibleReady;
    internal static GameObject World, PluginObject;
    internal static MagpiePlugin Mod;
    internal static Player LocalPlayer;
    private static int sessions;

    public static int Main(string[] args)
    {
        CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        string scenario = args.Length == 0 || args[0] == "-" ? Console.In.ReadToEnd() : File.ReadAllText(args[0]);
        Console.Write(Run(scenario, args.Length > 1 ? args[1] : Path.Combine("BepInEx", "config")));
        return 0;
    }

    // Runs a scenario in a new world and returns what it printed; the mod is stopped and the world removed afterwards.
    public static string Run(string scenario, string configDir)
    {
        Output.Clear();
        Paths.ConfigPath = Path.GetFullPath(configDir);
        Directory.CreateDirectory(Paths.ConfigPath);
        Cleanup();
        MakeWorld();
        try
        {
            foreach (string line in scenario.Split('\n').Select(line => line.Trim()).Where(line => line.Length > 0 && line[0] != '#'))
            {
                Say("> " + line);
                string name = Commands.Keys.Where(key => line == key || line.StartsWith(key + " ")).OrderByDescending(key => key.Length).FirstOrDefault();
                if (name == null) { Say("unknown command: " + line); continue; }
                try
                {
                    if (!Commands[name].Setup && !Started) Start();
                    Commands[name].Method.Invoke(null, new object[] { line.Substring(name.Length).Trim() });
                }
                catch (Exception e)
                {
                    Exception inner = (e as TargetInvocationException)?.InnerException ?? e;
                    Say("error: " + inner.GetType().Name + ": " + inner.Message);
                }
            }
            if (!Started) Start();
        }
        finally { Cleanup(); }
        return Output.ToString();
    }

    internal static void Say(string line) => Output.Append(line).Append('\n');

    internal static string[] Words(string text) => text.Split(' ', StringSplitOptions.RemoveEmptyEntries);

    internal static float Number(string text) => float.Parse(text, CultureInfo.InvariantCulture);

    internal static string List(IEnumerable<string> items, string separator = ", ") =>
        items.Any() ? string.Join(separator, items) : "none";

    // The chainloader's part: Crucible first, the session, the plug-in list, then Magpie's Awake and Start.
    private static void Start()
    {
        Started = true;
        if (CrucibleReady) Crucible.Initialize();
        Join();
        foreach (string guid in Installed) Chainloader.PluginInfos[guid] = new PluginInfo { Metadata = new BepInPlugin(guid, guid, "1.0.0") };
        Chainloader.PluginInfos[MagpiePlugin.Guid] = new PluginInfo { Metadata = new BepInPlugin(MagpiePlugin.Guid, MagpiePlugin.Name, MagpiePlugin.Version) };
        PluginObject = new GameObject("BepInEx_Manager");
        Mod = PluginObject.AddComponent<MagpiePlugin>();
        PluginObject.SendMessage("Start");
    }

    // A new session on the current world; the role follows ZNet.
    internal static void Join()
    {
        ZNet network = ZNet.instance;
        SessionRole role = !network.IsServer() ? SessionRole.Client
            : network.IsDedicated() || network.GetPeers().Count > 0 ? SessionRole.Server : SessionRole.Solo;
        Crucible.BeginSession(role, network.GetWorldUID(), "session" + ++sessions);
    }

    internal static void Frame(float dt)
    {
        Time.frameCount++;
        Time.time += dt;
        Time.unscaledTime += dt;
        ZNet.instance.m_netTime += dt;
        if (PluginObject != null) PluginObject.SendMessage("Update");
        if (Player.m_localPlayer != null) Player.m_localPlayer.AutoPickup(dt);
        foreach (Floating floating in Floating.s_instances.ToArray())
            if (floating != null) floating.CustomFixedUpdate(dt);
        CyribexInput.EndFrame();
    }

    // A solo world: ZNet, the scene with the item prefabs, the HUD, and the local player with pickup effects.
    private static void MakeWorld()
    {
        Started = false;
        CrucibleReady = true;
        Installed.AddRange(new[] { "com.cyribex.crucible", "com.cyribex.crucible.ui", "com.jotunn.jotunn" });
        if (!BepInEx.Logging.Logger.Listeners.Contains(Listener.Instance)) BepInEx.Logging.Logger.Listeners.Add(Listener.Instance);
        World = new GameObject("_NetworkManager");
        World.AddComponent<ZNet>();
        World.AddComponent<ZNetScene>();
        World.AddComponent<MessageHud>();
        new ZDOMan(11);
        ZNet.m_world = new global::World { m_uid = 4242 };
        ZNet.instance.m_netTime = 1000;
        foreach (var (name, max, weight) in new[] { ("Wood", 50, 2f), ("Stone", 50, 2f), ("Resin", 50, 0.3f), ("SwordIron", 1, 2.75f) })
        {
            GameObject prefab = Inactive(name);
            prefab.AddComponent<ZNetView>();
            prefab.AddComponent<Rigidbody>();
            prefab.AddComponent<Collider>();
            prefab.AddComponent<ItemDrop>().m_itemData.m_shared = new ItemDrop.ItemData.SharedData
                { m_name = "$item_" + name.ToLowerInvariant(), m_maxStackSize = max, m_weight = weight };
            ZNetScene.instance.m_prefabs.Add(prefab);
        }
        Player.m_localPlayer = LocalPlayer = NewPlayer();
        LocalPlayer.m_pickupEffects = new EffectList { m_effectPrefabs = new[] { EffectPrefab("sfx_pickup") } };
        LocalPlayer.m_autopickupEffects = new EffectList { m_effectPrefabs = new[] { EffectPrefab("vfx_autopickup") } };
    }

    internal static Player NewPlayer()
    {
        var go = new GameObject("Player");
        go.AddComponent<ZNetView>().m_persistent = false;
        return go.AddComponent<Player>();
    }

    private static GameObject Inactive(string name)
    {
        var go = new GameObject(name);
        go.SetActive(false);
        return go;
    }

    private static GameObject EffectPrefab(string name)
    {
        GameObject prefab = Inactive(name);
        prefab.AddComponent<Effect>();
        return prefab;
    }

    // Stops the mod, removes the world and puts every static the game, BepInEx and Crucible keep back.
    private static void Cleanup()
    {
        if (PluginObject != null) Object.Destroy(PluginObject);
        foreach (MethodInfo cleanup in Cleanups) cleanup.Invoke(null, null);
        Mods.ForEach(mod => mod.Dispose());
        Mods.Clear();
        foreach (ItemDrop drop in ItemDrop.s_instances.ToArray()) if (drop != null) Object.Destroy(drop.gameObject);
        foreach (Floating floating in Floating.s_instances.ToArray()) if (floating != null) Object.Destroy(floating.gameObject);
        if (LocalPlayer != null) Object.Destroy(LocalPlayer.gameObject);
        if (World != null) Object.Destroy(World);
        ItemDrop.s_instances.Clear();
        Floating.s_instances.Clear();
        PluginObject = World = null;
        Mod = null;
        Player.m_localPlayer = LocalPlayer = null;
        Player.m_enableAutoPickup = true;
        ZNet.instance = null;
        ZNet.m_world = null;
        ZNetScene.instance = null;
        MessageHud.instance = null;
        ZDOMan.instance = null;
        ZNetView.m_initZDO = null;
        Crucible.Shutdown();
        Crucible.EndSession();
        CyribexConfig.Locked.Clear();
        CyribexHeadless.IsHeadless = false;
        foreach (KeyCode key in Enum.GetValues<KeyCode>()) CyribexInput.SetKey(key, false);
        foreach (PadButton button in Enum.GetValues<PadButton>()) CyribexInput.SetPad(button, false);
        CyribexInput.GamepadActive = false;
        CyribexInput.EndFrame();
        Chainloader.PluginInfos.Clear();
        Installed.Clear();
        Effect.Counts.Clear();
        Time.time = Time.unscaledTime = 0f;
        Time.frameCount = 0;
    }

    // Sets Key = value in the section of a .cfg file as a player's editor would, adding what is missing.
    internal static void EditCfg(string path, string section, string key, string value)
    {
        List<string> lines = File.Exists(path) ? File.ReadAllLines(path).ToList() : new List<string>();
        int start = lines.FindIndex(line => line.Trim() == "[" + section + "]");
        if (start < 0) lines.Add("[" + section + "]");
        if (start < 0) start = lines.Count - 1;
        int end = lines.FindIndex(start + 1, line => line.TrimStart().StartsWith("["));
        if (end < 0) end = lines.Count;
        int at = lines.FindIndex(start + 1, end - start - 1, line => !line.TrimStart().StartsWith("#") && line.Contains('=') &&
                                                                   line.Substring(0, line.IndexOf('=')).Trim() == key);
        if (at >= 0) lines[at] = key + " = " + value;
        else lines.Insert(end, key + " = " + value);
        File.WriteAllLines(path, lines);
    }

    internal static ItemDrop FindDrop(string name) => ItemDrop.s_instances.FirstOrDefault(drop => drop != null &&
        (name.StartsWith("#") ? "#" + drop.m_nview.GetZDO().m_uid.ID == name : Utils.GetPrefabName(drop.gameObject) == name));

    // An effect instance: counted by its prefab's name.
    private sealed class Effect : MonoBehaviour
    {
        internal static readonly SortedDictionary<string, int> Counts = new SortedDictionary<string, int>(StringComparer.Ordinal);

        private void Awake() => Counts[Utils.GetPrefabName(gameObject)] = Counts.GetValueOrDefault(Utils.GetPrefabName(gameObject)) + 1;
    }

    private sealed class Listener : ILogListener
    {
        internal static readonly Listener Instance = new Listener();

        public void LogEvent(object sender, LogEventArgs eventArgs) => Say("[" + eventArgs.Level + ":" + eventArgs.Source.SourceName + "] " + eventArgs.Data);
    }
}
