// Stand-in host's commands for the merge and cheated-mark jobs: a server with peers, drops altered, the world saved and reloaded, a ZDO shown.
// Commands:
//   peers <n>                               (setup) this peer hosts a server with n connected peers
//   alter <drop> quality <n> | crafter <name> | velocity <x> <y> <z>   changes a drop (prefab or #zdo-id) and saves it
//   save [at merge phase1|phase2]           the world's ZDOs are saved now, or at the moment a merge has saved that phase
//   reload                                  the game restarts on the last save: mod stopped, objects unloaded, the saved
//                                           ZDOs put back, mod started (a new session), objects loaded from their ZDOs
//   show zdo <drop>                         the drop's ZDO values (key=value, by key)
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using ZalraRia.Magpie.Merging;
using Object = UnityEngine.Object;

namespace ValheimHost;

public static partial class Host
{
    private static List<ZDO> saved;
    private static string saveAt;
    private static bool saveHooked;

    [Command("peers", Setup = true)]
    private static void Peers(string args)
    {
        for (int i = int.Parse(args); i > 0; i--) ZNet.instance.m_peers.Add(new ZNetPeer());
    }

    [Command("alter")]
    private static void Alter(string args)
    {
        string[] words = Words(args);
        ItemDrop drop = FindDrop(words[0]) ?? throw new ArgumentException("No drop " + words[0] + ".");
        if (words[1] == "quality") drop.m_itemData.m_quality = int.Parse(words[2]);
        else if (words[1] == "crafter") drop.m_itemData.m_crafterName = words[2];
        else drop.m_body.linearVelocity = new Vector3(Number(words[2]), Number(words[3]), Number(words[4]));
        drop.Save();
    }

    [Command("save")]
    private static void Save(string args)
    {
        if (args.Length == 0)
        {
            saved = Snapshot();
            return;
        }
        saveAt = Words(args)[2];
        if (saveHooked) return;
        new Harmony("host.save").Patch(AccessTools.Method(typeof(ItemDrop), nameof(ItemDrop.Save)), postfix: new HarmonyMethod(typeof(Host), nameof(SavedDrop)));
        saveHooked = true;
    }

    // The world is saved right after a drop saved the phase of a merge named by "save at merge".
    private static void SavedDrop(ItemDrop __instance)
    {
        MergeIntent intent = saveAt == null || !__instance.m_nview.IsValid() ? null : MergeIntent.Parse(__instance.m_nview.GetZDO().GetString("magpie.merge_in"));
        if (intent == null || intent.Phase2Saved != (saveAt == "phase2")) return;
        saveAt = null;
        saved = Snapshot();
        Say("saved at merge " + (intent.Phase2Saved ? "phase2" : "phase1"));
    }

    [Command("reload")]
    private static void Reload(string args)
    {
        if (saved == null) throw new InvalidOperationException("Nothing saved.");
        Object.Destroy(PluginObject);
        ZNetScene.instance.RemoveObjects();
        Dictionary<ZDOID, ZDO> objects = ZDOMan.instance.m_objectsByID;
        foreach (ZDO zdo in objects.Values.Where(zdo => !ZNetScene.instance.m_instances.ContainsKey(zdo)).ToList()) objects.Remove(zdo.m_uid);
        foreach (ZDO zdo in saved) objects[zdo.m_uid] = Copy(zdo, zdo.m_position);
        FreshFloats();
        Start();
        ZNetScene.instance.CreateObjects();
    }

    [Command("show zdo")]
    private static void ShowZdo(string args)
    {
        ItemDrop drop = FindDrop(args) ?? throw new ArgumentException("No drop " + args + ".");
        ZDO zdo = drop.m_nview.GetZDO();
        Say("zdo #" + zdo.m_uid.ID + ": " + string.Join(", ", zdo.m_values.OrderBy(pair => pair.Key, StringComparer.Ordinal).Select(pair => pair.Key + "=" + pair.Value)));
    }

    // The persistent part of the world: every ZDO but those of objects that are not saved (the player), at its object's place.
    private static List<ZDO> Snapshot()
    {
        var views = ZNetScene.instance.m_instances;
        return ZDOMan.instance.m_objectsByID.Values.Where(zdo => !views.TryGetValue(zdo, out ZNetView view) || view.m_persistent)
            .Select(zdo => Copy(zdo, views.TryGetValue(zdo, out ZNetView view) ? view.transform.position : zdo.m_position)).ToList();
    }

    private static ZDO Copy(ZDO zdo, Vector3 position)
    {
        var copy = new ZDO { m_uid = zdo.m_uid, m_prefab = zdo.m_prefab, m_position = position };
        copy.SetOwner(zdo.GetOwner());
        foreach (KeyValuePair<string, object> pair in zdo.m_values) copy.m_values[pair.Key] = pair.Value;
        return copy;
    }

    [Cleanup]
    private static void ForgetSave()
    {
        saved = null;
        saveAt = null;
    }
}
