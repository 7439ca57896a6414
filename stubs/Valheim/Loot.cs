// Stand-in for Valheim's loot sources (assembly_valheim): drop tables, creature drops, destructibles, rocks, trees, logs, pickables, loot spawners; each spawns its drops.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class HitData
{
    public float m_damage;
    public Vector3 m_point;
}

// Prefabs with the amount of each to drop.
public class DropTable
{
    public List<KeyValuePair<GameObject, int>> m_drops = new List<KeyValuePair<GameObject, int>>();

    internal void Drop(Vector3 position)
    {
        // Every entry drops its full amount each time; Valheim's DropTable rolls a drop chance and
        // picks counts between each entry's min and max.
        foreach (KeyValuePair<GameObject, int> drop in m_drops) ItemDrop.Spawn(drop.Key, drop.Value, position);
    }
}

public class CharacterDrop : MonoBehaviour
{
    public DropTable m_drops = new DropTable();

    public void OnDeath() => DropItems(m_drops.m_drops, transform.position + Vector3.up * 0.75f);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void DropItems(List<KeyValuePair<GameObject, int>> drops, Vector3 centerPos)
    {
        foreach (KeyValuePair<GameObject, int> drop in drops) ItemDrop.Spawn(drop.Key, drop.Value, centerPos);
    }
}

public class DropOnDestroyed : MonoBehaviour
{
    public DropTable m_dropWhenDestroyed = new DropTable();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDestroyed() => m_dropWhenDestroyed.Drop(transform.position + Vector3.up * 0.5f);
}

public class MineRock : MonoBehaviour
{
    public float m_health = 40f;
    public DropTable m_dropItems = new DropTable();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Hit(long sender, HitData hit)
    {
        // Raw damage comes straight off health here, with no tool tier check or damage modifiers
        // as in Valheim's MineRock.
        m_health -= hit.m_damage;
        if (m_health > 0f) return;
        m_dropItems.Drop(transform.position + Vector3.up);
        ZNetScene.instance.Destroy(gameObject);
    }
}

public class MineRock5 : MonoBehaviour
{
    public float[] m_areaHealth = { 40f };
    public DropTable m_dropItems = new DropTable();

    // Each area that breaks drops the table at the hit point; the rock goes with its last area.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool DamageArea(int hitAreaIndex, HitData hit)
    {
        if (hitAreaIndex < 0 || hitAreaIndex >= m_areaHealth.Length || m_areaHealth[hitAreaIndex] <= 0f) return false;
        m_areaHealth[hitAreaIndex] -= hit.m_damage;
        if (m_areaHealth[hitAreaIndex] > 0f) return true;
        m_dropItems.Drop(hit.m_point);
        if (m_areaHealth.All(health => health <= 0f)) ZNetScene.instance.Destroy(gameObject);
        return true;
    }
}

public class TreeBase : MonoBehaviour
{
    public float m_health = 40f;
    public DropTable m_dropWhenDestroyed = new DropTable();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Damage(long sender, HitData hit)
    {
        m_health -= hit.m_damage;
        if (m_health > 0f) return;
        m_dropWhenDestroyed.Drop(transform.position + Vector3.up);
        ZNetScene.instance.Destroy(gameObject);
    }
}

public class TreeLog : MonoBehaviour
{
    public DropTable m_dropWhenDestroyed = new DropTable();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Destroy(HitData hitData)
    {
        m_dropWhenDestroyed.Drop(transform.position + Vector3.up * 0.5f);
        ZNetScene.instance.Destroy(gameObject);
    }
}

public class Pickable : MonoBehaviour
{
    public GameObject m_itemPrefab;
    public int m_amount = 1;
    public bool m_picked;

    public bool Interact(Humanoid character, bool repeat, bool alt)
    {
        if (m_picked || repeat) return false;
        m_picked = true;
        Drop(m_itemPrefab, 0, m_amount);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Drop(GameObject prefab, int offset, int stack) =>
        ItemDrop.Spawn(prefab, stack, transform.position + Vector3.up * (0.2f + 0.1f * offset));
}

// Drops its table when its respawn time has passed on the world clock.
public class LootSpawner : MonoBehaviour
{
    public DropTable m_items = new DropTable();
    public float m_respawnTimeMinutes = 10f;
    public double m_nextSpawn;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateSpawner()
    {
        if (ZNet.instance == null || ZNet.instance.GetTimeSeconds() < m_nextSpawn) return;
        m_nextSpawn = ZNet.instance.GetTimeSeconds() + m_respawnTimeMinutes * 60f;
        m_items.Drop(transform.position + Vector3.up * 0.5f);
    }
}
