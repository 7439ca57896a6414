// Stand-in for Valheim's network world (assembly_valheim): ZNet, ZDOs with their ids, keys and manager, net views, the scene with its prefabs and instances.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class World
{
    public long m_uid;
}

public class ZRpc
{
    public bool m_connected = true;

    public bool IsConnected() => m_connected;
}

public class ZNetPeer
{
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    public static World m_world;
    public bool m_isServer = true;
    public bool m_isDedicated;
    public double m_netTime;
    public ZRpc m_serverRpc;
    public List<ZNetPeer> m_peers = new List<ZNetPeer>();

    private void Awake() => instance = this;

    public bool IsServer() => m_isServer;

    public bool IsDedicated() => m_isDedicated;

    public List<ZNetPeer> GetPeers() => m_peers;

    public double GetTimeSeconds() => m_netTime;

    public DateTime GetTime() => new DateTime((long)(m_netTime * TimeSpan.TicksPerSecond));

    public long GetWorldUID() => m_world?.m_uid ?? 0;

    public ZRpc GetServerRPC() => m_isServer ? null : m_serverRpc;
}

public struct ZDOID
{
    public static readonly ZDOID None = default;

    public ZDOID(long userID, uint id) { UserID = userID; ID = id; }

    public long UserID { get; }

    public uint ID { get; }

    public bool IsNone() => UserID == 0 && ID == 0;
}

public static class ZDOVars
{
    private static readonly Dictionary<int, string> s_names = new Dictionary<int, string>();
    public static readonly int s_spawnTime = Hash("spawn_time");

    /// <summary>
    /// This hash is not Valheim's stable string hash, so the numbers differ from the game's keys;
    /// s_names maps each back to its name because values here are stored under names.
    /// </summary>
    private static int Hash(string name)
    {
        int hash = 17;
        foreach (char c in name) hash = unchecked(hash * 31 + c);
        s_names[hash] = name;
        return hash;
    }

    internal static string Name(int hash) => s_names.TryGetValue(hash, out string name) ? name : "#" + hash;
}

// A networked object's data: its values by key, its owner (a peer's session id), its prefab and last known position.
public class ZDO
{
    public ZDOID m_uid;
    public string m_prefab = "";
    public Vector3 m_position;
    public readonly Dictionary<string, object> m_values = new Dictionary<string, object>();
    private long m_owner;

    public bool IsValid() => !m_uid.IsNone();

    public long GetOwner() => m_owner;

    public void SetOwner(long uid) => m_owner = uid;

    public bool IsOwner() => m_owner != 0 && m_owner == ZDOMan.GetSessionID();

    public void Set(string name, string value) => m_values[name] = value;
    public void Set(string name, int value) => m_values[name] = value;
    public void Set(string name, long value) => m_values[name] = value;
    public void Set(string name, float value) => m_values[name] = value;
    public void Set(int hash, long value) => m_values[ZDOVars.Name(hash)] = value;

    public string GetString(string name, string defaultValue = "") => Get(name, defaultValue);
    public int GetInt(string name, int defaultValue = 0) => Get(name, defaultValue);
    public long GetLong(string name, long defaultValue = 0) => Get(name, defaultValue);
    public long GetLong(int hash, long defaultValue = 0) => Get(ZDOVars.Name(hash), defaultValue);
    public float GetFloat(string name, float defaultValue = 0f) => Get(name, defaultValue);

    private T Get<T>(string name, T defaultValue) => m_values.TryGetValue(name, out object value) && value is T typed ? typed : defaultValue;
}

public class ZDOMan
{
    public static ZDOMan instance;
    public readonly long m_sessionID;
    public readonly Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();
    private uint m_nextUid = 1;

    public ZDOMan(long sessionID)
    {
        m_sessionID = sessionID;
        instance = this;
    }

    public static long GetSessionID() => instance?.m_sessionID ?? 0;

    public ZDO CreateNewZDO(Vector3 position, string prefab)
    {
        var zdo = new ZDO { m_uid = new ZDOID(m_sessionID, m_nextUid++), m_position = position, m_prefab = prefab };
        zdo.SetOwner(m_sessionID);
        m_objectsByID[zdo.m_uid] = zdo;
        return zdo;
    }

    public ZDO GetZDO(ZDOID id) => m_objectsByID.TryGetValue(id, out ZDO zdo) ? zdo : null;

    public void DestroyZDO(ZDO zdo)
    {
        m_objectsByID.Remove(zdo.m_uid);
        zdo.m_uid = ZDOID.None;
    }
}

// Joins a game object to its ZDO: the one ZNetScene hands over while it creates the object, else a new one this peer owns.
public class ZNetView : MonoBehaviour
{
    public static ZDO m_initZDO;
    public bool m_persistent = true;
    private ZDO m_zdo;

    private void Awake()
    {
        m_zdo = m_initZDO ?? ZDOMan.instance?.CreateNewZDO(transform.position, Utils.GetPrefabName(gameObject));
        m_initZDO = null;
        if (m_zdo != null && ZNetScene.instance != null) ZNetScene.instance.m_instances[m_zdo] = this;
    }

    private void OnDestroy()
    {
        if (m_zdo != null && ZNetScene.instance != null) ZNetScene.instance.m_instances.Remove(m_zdo);
    }

    public bool IsValid() => m_zdo != null && m_zdo.IsValid();

    public bool IsOwner() => IsValid() && m_zdo.IsOwner();

    public ZDO GetZDO() => m_zdo;

    public void ClaimOwnership()
    {
        if (IsValid()) m_zdo.SetOwner(ZDOMan.GetSessionID());
    }
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();
    public readonly Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();

    private void Awake() => instance = this;

    public GameObject GetPrefab(string name) => m_prefabs.FirstOrDefault(prefab => prefab.name == name);

    // Removes the object and its ZDO from the world.
    public void Destroy(GameObject go)
    {
        ZNetView view = go.GetComponent<ZNetView>();
        // The ZDO goes whoever owns it; Valheim's ZNetScene.Destroy destroys the ZDO only when
        // this peer owns it.
        if (view != null && view.IsValid()) ZDOMan.instance?.DestroyZDO(view.GetZDO());
        UnityEngine.Object.Destroy(go);
    }

    // An area is ready when every ZDO in its zone (64 m squares) has its object.
    public bool IsAreaReady(Vector3 point) =>
        ZDOMan.instance == null || ZDOMan.instance.m_objectsByID.Values.All(zdo => m_instances.ContainsKey(zdo) || Zone(zdo.m_position) != Zone(point));

    // Unloads the persistent objects: their positions go to their ZDOs, the ZDOs stay, the objects go.
    public void RemoveObjects()
    {
        foreach (KeyValuePair<ZDO, ZNetView> pair in m_instances.Where(pair => pair.Value.m_persistent).ToList())
        {
            pair.Key.m_position = pair.Value.transform.position;
            UnityEngine.Object.Destroy(pair.Value.gameObject);
        }
    }

    // Creates the object of each ZDO that has none, from its prefab.
    public void CreateObjects()
    {
        foreach (ZDO zdo in ZDOMan.instance.m_objectsByID.Values.ToList())
        {
            GameObject prefab = GetPrefab(zdo.m_prefab);
            if (prefab == null || m_instances.ContainsKey(zdo)) continue;
            ZNetView.m_initZDO = zdo;
            UnityEngine.Object.Instantiate(prefab, zdo.m_position, Quaternion.identity);
        }
    }

    private static (int, int) Zone(Vector3 p) => ((int)Math.Floor((p.x + 32f) / 64f), (int)Math.Floor((p.z + 32f) / 64f));
}
