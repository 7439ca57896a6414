// Stand-in host's commands for the mod's start and pickup jobs: setup, config edits, drops, frames, input, the pickup capability, views.
using System;
using System.IO;
using System.Linq;
using System.Threading;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using ZalraRia.Cyribex.Crucible;
using Crucible = ZalraRia.Cyribex.Crucible.Plugin;
using MagpiePlugin = ZalraRia.Magpie.Runtime.Plugin;
using Object = UnityEngine.Object;

namespace ValheimHost;

public static partial class Host
{
    [Command("install", Setup = true)]
    private static void Install(string args) => Installed.Add(args);

    [Command("crucible off", Setup = true)]
    private static void CrucibleOff(string args) => CrucibleReady = false;

    [Command("mod", Setup = true)]
    private static void OtherMod(string args)
    {
        string[] words = Words(args);
        Crucible.Initialize();
        var version = new Version(1, 0);
        ProductRegistration registration = Crucible.Services.Register(new ProductMetadata(words[0], words[0], version, version, version, MultiplayerPolicy.Both, "Other"));
        Mods.Add(registration);
        float value = words.Length > 2 ? Number(words[2]) : 1f;
        if (words.Length > 1) registration.AddCapability<Func<float>>(words[1], version, () => value);
    }

    [Command("player", Setup = true)]
    private static void PlayerField(string args)
    {
        string[] words = Words(args);
        float value = Number(words[1]);
        if (words[0] == "carry") LocalPlayer.m_maxCarryWeight = value;
        else if (words[0] == "slots") LocalPlayer.m_inventory = new Inventory("Inventory", (int)value, 1);
        else if (words[0] == "range") LocalPlayer.m_autoPickupRange = value;
        else throw new ArgumentException("No player field " + words[0] + ".");
    }

    [Command("set", Setup = true)]
    private static void Set(string args)
    {
        var (section, key, value) = Entry(args);
        EditCfg(Path.Combine(Paths.ConfigPath, MagpiePlugin.Guid + ".cfg"), section, key, value);
        // A running mod sees the edited file only because this line calls Config.Reload on it.
        if (Mod != null) Mod.Config.Reload();
    }

    [Command("drop")]
    private static void Drop(string args)
    {
        string[] words = Words(args);
        GameObject prefab = Prefab(words[0]);
        ItemDrop.ItemData data = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
        data.m_dropPrefab = prefab;
        data.m_cheated = words.Contains("cheated");
        ItemDrop.DropItem(data, int.Parse(words[1]), new Vector3(Number(words[2]), Number(words[3]), Number(words[4])), Quaternion.identity);
    }

    [Command("frames")]
    private static void Frames(string args)
    {
        string[] words = Words(args);
        for (int i = int.Parse(words[0]); i > 0; i--) Frame(words.Length > 1 ? Number(words[1]) : Dt);
    }

    [Command("seconds")]
    private static void Seconds(string args)
    {
        // Time here passes only as whole frames of a fixed 0.02 s, unlike Unity's varying frame
        // time; "seconds 1" runs 50 frames.
        for (int i = (int)Math.Round(Number(args) / Dt); i > 0; i--) Frame(Dt);
    }

    [Command("key")]
    private static void Key(string args) => Press("key " + args);

    [Command("pad")]
    private static void Pad(string args) => Press("pad " + args);

    [Command("hold")]
    private static void Hold(string args) => Input(args, true);

    [Command("release")]
    private static void Release(string args) => Input(args, false);

    private static void Press(string args)
    {
        Input(args, true);
        // A key or pad press here lasts exactly one frame: held, one frame run, then released.
        Frame(Dt);
        Input(args, false);
    }

    private static void Input(string args, bool held)
    {
        string[] parts = args.Split(' ', 2);
        foreach (string name in parts[1].Split('+', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries))
            if (parts[0] == "pad") CyribexInput.SetPad(Enum.Parse<PadButton>(name, true), held);
            else CyribexInput.SetKey(Enum.Parse<KeyCode>(name, true), held);
    }

    [Command("call")]
    private static void Call(string args)
    {
        string[] words = Words(args);
        if (!Crucible.Services.Capabilities.TryResolve("cyribex.pickup", new Version(1, 0),
                out Tuple<Func<object, float>, Func<object, object, bool>, Func<object, object, bool>> pickup))
        {
            Say("call: cyribex.pickup is not registered");
            return;
        }
        object player = words.Contains("stale") ? NewPlayer() : Player.m_localPlayer;
        ItemDrop drop = words[0] == "radius" ? null : FindDrop(words[1]);
        Func<string> call = () => words[0] == "radius" ? pickup.Item1(player).ToString("F2", System.Globalization.CultureInfo.InvariantCulture)
            : (words[0] == "wanted" ? pickup.Item2(player, drop) : pickup.Item3(player, drop)).ToString();
        string result = null;
        if (words.Contains("thread"))
        {
            var thread = new Thread(() => result = call());
            thread.Start();
            thread.Join();
        }
        else result = call();
        Say(words[0] + ": " + result);
    }

    [Command("rejoin")]
    private static void Rejoin(string args) => Join();

    [Command("stop")]
    private static void Stop(string args) => Object.Destroy(PluginObject);

    [Command("show inventory")]
    private static void ShowInventory(string args) => Say("inventory: " + List(LocalPlayer.GetInventory().GetAllItems().Select(item =>
        (item.m_dropPrefab != null ? item.m_dropPrefab.name : item.m_shared.m_name) + " x" + item.m_stack + (item.m_cheated ? " cheated" : ""))));

    // One line a drop: ZDO id, prefab, stack, position, whether it floats, and its magpie.* ZDO keys.
    [Command("show drops")]
    private static void ShowDrops(string args)
    {
        if (!ItemDrop.s_instances.Any(drop => drop != null)) Say("drops: none");
        foreach (ItemDrop drop in ItemDrop.s_instances.Where(drop => drop != null))
        {
            ZDO zdo = drop.m_nview.GetZDO();
            string keys = string.Join(", ", zdo.m_values.Where(pair => pair.Key.StartsWith("magpie.")).OrderBy(pair => pair.Key, StringComparer.Ordinal)
                .Select(pair => pair.Value is string ? pair.Key : pair.Key + "=" + pair.Value));
            Say("drop #" + zdo.m_uid.ID + " " + Utils.GetPrefabName(drop.gameObject) + " x" + drop.m_itemData.m_stack +
                (drop.m_itemData.m_cheated ? " cheated " : " ") + drop.transform.position +
                (drop.GetComponent<Floating>() != null ? " floating" : "") + (keys.Length > 0 ? " zdo[" + keys + "]" : ""));
        }
    }

    [Command("show hud")]
    private static void ShowHud(string args)
    {
        Say("hud: " + List(MessageHud.instance.m_messages, " | "));
        MessageHud.instance.m_messages.Clear();
    }

    [Command("show effects")]
    private static void ShowEffects(string args)
    {
        Say("effects: " + List(Effect.Counts.Select(pair => pair.Key + " x" + pair.Value)));
        Effect.Counts.Clear();
    }

    [Command("show player")]
    private static void ShowPlayer(string args) => Say("player: autopickup " + (Player.m_enableAutoPickup ? "on" : "off"));

    [Command("show products")]
    private static void ShowProducts(string args)
    {
        Say("products: " + List(Crucible.Services.Products.Select(product => product.Guid)));
        Say("capabilities: " + List(new[] { "cyribex.pickup", "cyribex.loot.multiplier" }
            .Where(name => Crucible.Services.Capabilities.TryResolve(name, new Version(1, 0), out object _))));
    }

    [Command("show patches")]
    private static void ShowPatches(string args)
    {
        var methods = Harmony.GetAllPatchedMethods().Where(method => Harmony.GetPatchInfo(method)?.Owners.Contains(MagpiePlugin.Guid) == true)
            .Select(method => method.DeclaringType.Name + "." + method.Name).OrderBy(name => name, StringComparer.Ordinal).ToList();
        Say("patches: " + methods.Count + (methods.Count > 0 ? " " + string.Join(", ", methods) : ""));
    }
}
