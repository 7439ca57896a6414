// Stand-in for Valheim's items (assembly_valheim): item drops that keep their data in their ZDO, item data, inventory, effects, floating, prefab names.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ItemDrop : MonoBehaviour
{
    public static List<ItemDrop> s_instances = new List<ItemDrop>();
    public ItemData m_itemData = new ItemData();
    public bool m_autoPickup = true;
    public ZNetView m_nview;
    public Rigidbody m_body;
    public Floating m_floating;

    // A new drop stamps its spawn time and saves its data; one created for a stored ZDO loads it.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        s_instances.Add(this);
        m_nview = GetComponent<ZNetView>();
        m_body = GetComponent<Rigidbody>();
        m_floating = GetComponent<Floating>();
        m_itemData = m_itemData.Clone();
        if (ZNetScene.instance != null) m_itemData.m_dropPrefab = ZNetScene.instance.GetPrefab(Utils.GetPrefabName(gameObject));
        if (m_nview == null || !m_nview.IsValid()) return;
        ZDO zdo = m_nview.GetZDO();
        if (zdo.GetLong(ZDOVars.s_spawnTime) == 0 && m_nview.IsOwner() && ZNet.instance != null)
            zdo.Set(ZDOVars.s_spawnTime, ZNet.instance.GetTime().Ticks);
        if (zdo.m_values.ContainsKey("stack")) Load();
        else Save();
    }

    private void OnDestroy() => s_instances.Remove(this);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Save()
    {
        if (m_nview == null || !m_nview.IsOwner()) return;
        ZDO zdo = m_nview.GetZDO();
        zdo.Set("stack", m_itemData.m_stack);
        zdo.Set("quality", m_itemData.m_quality);
        zdo.Set("variant", m_itemData.m_variant);
        zdo.Set("durability", m_itemData.m_durability);
        zdo.Set("crafterID", m_itemData.m_crafterID);
        zdo.Set("crafterName", m_itemData.m_crafterName);
        zdo.Set("worldLevel", m_itemData.m_worldLevel);
        foreach (KeyValuePair<string, string> pair in m_itemData.m_customData) zdo.Set("data." + pair.Key, pair.Value);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Load()
    {
        if (m_nview != null && m_nview.IsValid()) Read(m_itemData, m_nview.GetZDO());
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LoadFromExternalZDO(ZDO zdo) => Read(m_itemData, zdo);

    private static void Read(ItemData item, ZDO zdo)
    {
        item.m_stack = zdo.GetInt("stack", item.m_stack);
        item.m_quality = zdo.GetInt("quality", item.m_quality);
        item.m_variant = zdo.GetInt("variant", item.m_variant);
        item.m_durability = zdo.GetFloat("durability", item.m_durability);
        item.m_crafterID = zdo.GetLong("crafterID", item.m_crafterID);
        item.m_crafterName = zdo.GetString("crafterName", item.m_crafterName);
        item.m_worldLevel = zdo.GetInt("worldLevel", item.m_worldLevel);
        foreach (KeyValuePair<string, object> pair in zdo.m_values.Where(pair => pair.Key.StartsWith("data.")))
            item.m_customData[pair.Key.Substring(5)] = (string)pair.Value;
    }

    public float GetTimeSinceSpawned() => ZNet.instance == null || m_nview == null || !m_nview.IsValid() ? 0f
        : (float)(ZNet.instance.GetTime() - new DateTime(m_nview.GetZDO().GetLong(ZDOVars.s_spawnTime))).TotalSeconds;

    // Ownership moves to the asking peer.
    public void RequestOwn()
    {
        // The stub hands ownership over at once; Valheim's RequestOwn sends an RPC to the current
        // owner, which then passes ownership on.
        if (m_nview != null && m_nview.IsValid() && !m_nview.IsOwner()) m_nview.ClaimOwnership();
    }

    public bool IsPiece() => m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetInt("piece") == 1;

    public bool CanPickup(bool autoPickupDelay = true) =>
        m_nview != null && m_nview.IsOwner() && (!autoPickupDelay || GetTimeSinceSpawned() >= 0.5f);

    /// <summary>
    /// Tar here is one static height that starts at negative infinity, so no drop is in tar unless
    /// s_tarLevel is set; Valheim's InTar asks the drop's Floating whether it sits in tar.
    /// </summary>
    public bool InTar() => transform.position.y < Floating.s_tarLevel;

    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        var drop = Instantiate(item.m_dropPrefab, position, rotation).GetComponent<ItemDrop>();
        drop.m_itemData = item.Clone();
        if (amount > 0) drop.m_itemData.m_stack = amount;
        drop.Save();
        return drop;
    }

    // Spawns an amount of a prefab as drops of at most its max stack.
    internal static void Spawn(GameObject prefab, int amount, Vector3 position)
    {
        ItemDrop item = prefab.GetComponent<ItemDrop>();
        int max = item == null ? 1 : Math.Max(1, item.m_itemData.m_shared.m_maxStackSize);
        for (int left = amount; left > 0; left -= max)
        {
            ItemDrop drop = Instantiate(prefab, position, Quaternion.identity).GetComponent<ItemDrop>();
            if (drop == null) continue;
            drop.m_itemData.m_stack = Math.Min(left, max);
            drop.Save();
        }
    }

    public class ItemData
    {
        public int m_stack = 1;
        public int m_quality = 1;
        public int m_variant;
        public int m_worldLevel;
        public float m_durability = 100f;
        public long m_crafterID;
        public string m_crafterName = "";
        public bool m_cheated;
        public bool m_equipped;
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();
        public SharedData m_shared = new SharedData();
        public GameObject m_dropPrefab;

        public ItemData Clone()
        {
            var copy = (ItemData)MemberwiseClone();
            copy.m_customData = new Dictionary<string, string>(m_customData);
            return copy;
        }

        public float GetWeight() => m_shared.m_weight * m_stack;

        public class SharedData
        {
            public string m_name = "";
            public int m_maxStackSize = 1;
            public float m_weight = 1f;
        }
    }
}

// Slots of width x height; stackable items fill stacks of the same name and quality first.
public class Inventory
{
    public readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    public int m_width;
    public int m_height;

    public Inventory(string name, int width, int height)
    {
        m_width = width;
        m_height = height;
    }

    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;

    public bool CanAddItem(ItemDrop.ItemData item, int stack = -1)
    {
        int free = (m_width * m_height - m_inventory.Count) * item.m_shared.m_maxStackSize +
                   m_inventory.Where(slot => Stacks(slot, item)).Sum(slot => slot.m_shared.m_maxStackSize - slot.m_stack);
        return free >= (stack > 0 ? stack : item.m_stack);
    }

    // Returns false when not all of the stack found room; what did is kept.
    public bool AddItem(ItemDrop.ItemData item)
    {
        foreach (ItemDrop.ItemData slot in m_inventory.Where(slot => Stacks(slot, item)))
        {
            int moved = Math.Min(item.m_stack, slot.m_shared.m_maxStackSize - slot.m_stack);
            slot.m_stack += moved;
            item.m_stack -= moved;
            if (item.m_stack == 0) return true;
        }
        if (m_inventory.Count >= m_width * m_height) return false;
        m_inventory.Add(item);
        return true;
    }

    public int CountItems(string name, int quality = -1, bool matchWorldLevel = true) =>
        m_inventory.Where(item => item.m_shared.m_name == name && (quality < 0 || item.m_quality == quality)).Sum(item => item.m_stack);

    public float GetTotalWeight() => m_inventory.Sum(item => item.GetWeight());

    private static bool Stacks(ItemDrop.ItemData slot, ItemDrop.ItemData item) =>
        slot != item && slot.m_shared.m_name == item.m_shared.m_name && slot.m_quality == item.m_quality &&
        slot.m_worldLevel == item.m_worldLevel && slot.m_stack < slot.m_shared.m_maxStackSize;
}

public class EffectList
{
    public GameObject[] m_effectPrefabs = new GameObject[0];

    public GameObject[] Create(Vector3 position, Quaternion rotation) =>
        m_effectPrefabs.Where(prefab => prefab != null).Select(prefab => UnityEngine.Object.Instantiate(prefab, position, rotation)).ToArray();
}

// Lifts its object toward the water surface (less the offset); a splash when it enters the water.
public class Floating : MonoBehaviour
{
    public static float s_waterLevel;
    public static float s_tarLevel = float.NegativeInfinity;
    public static readonly List<Floating> s_instances = new List<Floating>();
    public float m_waterLevelOffset;
    public float m_force = 1f;
    public EffectList m_impactEffects = new EffectList();
    private bool m_inWater;

    private void Awake() => s_instances.Add(this);

    private void OnDestroy() => s_instances.Remove(this);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CustomFixedUpdate(float fixedDeltaTime)
    {
        Vector3 position = transform.position;
        float surface = s_waterLevel - m_waterLevelOffset;
        bool inWater = position.y < surface;
        if (inWater && !m_inWater) m_impactEffects.Create(position, Quaternion.identity);
        m_inWater = inWater;
        // The stub moves the transform straight up by m_force per second and clamps at the
        // surface, e.g. y 9 with surface 10, force 1 and dt 0.5 becomes 9.5; Valheim's Floating
        // pushes the rigidbody with forces instead.
        if (inWater) transform.position = new Vector3(position.x, Math.Min(surface, position.y + m_force * fixedDeltaTime), position.z);
    }
}

public class FloatingTerrainDummy : MonoBehaviour
{
    public Component m_parent;
}

public static class Utils
{
    public static string GetPrefabName(GameObject gameObject)
    {
        int clone = gameObject.name.IndexOf("(Clone)", StringComparison.Ordinal);
        return clone < 0 ? gameObject.name : gameObject.name.Substring(0, clone);
    }
}
