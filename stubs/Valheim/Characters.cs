// Stand-in for Valheim's characters (assembly_valheim): Character, Humanoid with its inventory and pickup, Player with the game's own auto-pickup, and the HUD messages.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Character : MonoBehaviour
{
    public ZNetView m_nview;
    public float m_health = 100f;

    private void Awake() => m_nview = GetComponent<ZNetView>();

    public bool IsDead() => m_health <= 0f;

    public void Message(MessageHud.MessageType type, string msg, int amount = 0)
    {
        if (this == Player.m_localPlayer && MessageHud.instance != null) MessageHud.instance.ShowMessage(type, msg, amount);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShowPickupMessage(ItemDrop.ItemData item, int amount) =>
        Message(MessageHud.MessageType.TopLeft, "$msg_added " + item.m_shared.m_name, amount);
}

public class Humanoid : Character
{
    public Inventory m_inventory = new Inventory("Inventory", 8, 4);
    public EffectList m_pickupEffects = new EffectList();

    public Inventory GetInventory() => m_inventory;

    // Moves the drop's item into the inventory and removes the drop from the world.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Pickup(GameObject go, bool autoequip = true, bool autoPickupDelay = true)
    {
        ItemDrop drop = go == null ? null : go.GetComponent<ItemDrop>();
        if (drop == null || !drop.CanPickup(autoPickupDelay)) return false;
        drop.Load();
        ItemDrop.ItemData item = drop.m_itemData;
        int amount = item.m_stack;
        if (!m_inventory.AddItem(item))
        {
            drop.Save();
            Message(MessageHud.MessageType.Center, "$msg_noroom");
            return false;
        }
        ZNetScene.instance.Destroy(go);
        m_pickupEffects.Create(transform.position, Quaternion.identity);
        ShowPickupMessage(item, amount);
        return true;
    }
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    public static bool m_enableAutoPickup = true;
    private static readonly Collider[] s_hits = new Collider[128];
    public int m_autoPickupMask = -1;
    public float m_autoPickupRange = 2f;
    public float m_maxCarryWeight = 300f;
    public bool m_teleporting;
    public EffectList m_autopickupEffects = new EffectList();
    public HashSet<string> m_uniques = new HashSet<string>();

    public bool IsTeleporting() => m_teleporting;

    public bool HaveUniqueKey(string name) => m_uniques.Contains(name);

    public float GetMaxCarryWeight() => m_maxCarryWeight;

    // The game's own auto-pickup: drops within range are pulled at 15 m/s and taken under 0.3 m.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AutoPickup(float dt)
    {
        if (!m_enableAutoPickup || IsTeleporting() || IsDead()) return;
        Vector3 center = transform.position + Vector3.up;
        int count = Physics.OverlapSphereNonAlloc(center, m_autoPickupRange, s_hits, m_autoPickupMask);
        for (int i = 0; i < count; i++)
        {
            Rigidbody body = s_hits[i].attachedRigidbody;
            ItemDrop item = body == null ? null : body.GetComponent<ItemDrop>();
            if (item == null || !item.m_autoPickup || item.m_nview == null || !item.m_nview.IsValid() ||
                HaveUniqueKey(item.m_itemData.m_shared.m_name)) continue;
            if (!item.CanPickup())
            {
                item.RequestOwn();
                continue;
            }
            item.Load();
            if (item.InTar() || !m_inventory.CanAddItem(item.m_itemData) ||
                item.m_itemData.GetWeight() + m_inventory.GetTotalWeight() > GetMaxCarryWeight()) continue;
            float distance = Vector3.Distance(item.transform.position, center);
            if (distance < 0.3f)
            {
                if (Pickup(item.gameObject)) m_autopickupEffects.Create(transform.position, Quaternion.identity);
            }
            else item.transform.position += (center - item.transform.position).normalized * Math.Min(distance, 15f * dt);
        }
    }
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType
    {
        TopLeft = 1,
        Center = 2,
    }

    public static MessageHud instance;
    public List<string> m_messages = new List<string>();

    private void Awake() => instance = this;

    /// <summary>
    /// Only appends "Type: text xN" to m_messages, with no localization of $ tokens and nothing
    /// shown; Valheim's MessageHud localizes the text and displays it on the HUD.
    /// </summary>
    public void ShowMessage(MessageType type, string text, int amount = 0) =>
        m_messages.Add(type + ": " + text + (amount > 0 ? " x" + amount : ""));
}
