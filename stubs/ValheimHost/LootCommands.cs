// Stand-in host's commands for the loot jobs: each loot source of the game drops its table once.
// Commands (the source stands at x y z, its table drops <amount> of <prefab>; it is removed afterwards):
//   kill <prefab> <amount> <x> <y> <z>        a creature dies (CharacterDrop)
//   break <prefab> <amount> <x> <y> <z>       a destructible is destroyed (DropOnDestroyed)
//   mine [area] <prefab> <amount> <x> <y> <z> a rock is mined out (MineRock; area: one area of a MineRock5)
//   chop [log] <prefab> <amount> <x> <y> <z>  a tree is felled (TreeBase; log: a TreeLog is broken)
//   pick <prefab> <amount> <x> <y> <z>        the local player picks a pickable
//   spawner <prefab> <amount> <x> <y> <z>     a loot spawner whose time has come updates
using System;
using UnityEngine;
using Object = UnityEngine.Object;

namespace ValheimHost;

public static partial class Host
{
    private static readonly HitData Blow = new HitData { m_damage = 1000f };

    [Command("kill")]
    private static void Kill(string args) => Source<CharacterDrop>(args, source => source.m_drops, source => source.OnDeath());

    [Command("break")]
    private static void Break(string args) => Source<DropOnDestroyed>(args, source => source.m_dropWhenDestroyed, source => source.OnDestroyed());

    [Command("mine")]
    private static void Mine(string args) => Source<MineRock>(args, source => source.m_dropItems, source => source.RPC_Hit(0, Blow));

    [Command("mine area")]
    private static void MineArea(string args) => Source<MineRock5>(args, source => source.m_dropItems,
        source => source.DamageArea(0, new HitData { m_damage = Blow.m_damage, m_point = source.transform.position }));

    [Command("chop")]
    private static void Chop(string args) => Source<TreeBase>(args, source => source.m_dropWhenDestroyed, source => source.RPC_Damage(0, Blow));

    [Command("chop log")]
    private static void ChopLog(string args) => Source<TreeLog>(args, source => source.m_dropWhenDestroyed, source => source.Destroy(Blow));

    [Command("spawner")]
    private static void Spawner(string args) => Source<LootSpawner>(args, source => source.m_items, source => source.UpdateSpawner());

    [Command("pick")]
    private static void Pick(string args) => Source<Pickable>(args, null, source =>
    {
        string[] words = Words(args);
        source.m_itemPrefab = Prefab(words[0]);
        source.m_amount = int.Parse(words[1]);
        source.Interact(LocalPlayer, false, false);
    });

    private static GameObject Prefab(string name) => ZNetScene.instance.GetPrefab(name) ?? throw new ArgumentException("No prefab " + name + ".");

    private static void Source<T>(string args, Func<T, DropTable> table, Action<T> act) where T : Component, new()
    {
        string[] words = Words(args);
        var go = new GameObject(typeof(T).Name);
        go.transform.position = new Vector3(Number(words[2]), Number(words[3]), Number(words[4]));
        T source = go.AddComponent<T>();
        table?.Invoke(source).m_drops.Add(new(Prefab(words[0]), int.Parse(words[1])));
        act(source);
        Object.Destroy(go);
    }
}
