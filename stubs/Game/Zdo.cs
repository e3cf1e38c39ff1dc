// Stand-in for the host game's networked-object layer (ZNetScene, ZNetView, ZDO, ZDOMan, ZDOVars,
// ZDOID) and its small helpers (Utils, string hashes): objects carry a ZDO with an owner and typed
// values; Destroy through ZNetScene removes the object and its ZDO. Objects are not synced between
// peers, but for the players' characters (ZNet).
using System;
using System.Collections.Generic;
using UnityEngine;

public static class StringExtensionMethods
{
    // FNV-1a: stable across runs, unlike string.GetHashCode.
    public static int GetStableHashCode(this string s)
    {
        // The values this gives differ from the game's own GetStableHashCode, so a hash taken here
        // matches only other hashes taken in this stub, not the game's hash of the same string.
        uint h = 2166136261;
        foreach (char c in s) { h ^= c; h *= 16777619; }
        return (int)h;
    }
}

public static class Utils
{
    public static string GetPrefabName(GameObject gameObject) => GetPrefabName(gameObject.name);
    public static string GetPrefabName(string name)
    {
        int i = name.IndexOf("(Clone)", StringComparison.Ordinal);
        return (i >= 0 ? name.Substring(0, i) : name).Trim();
    }
}

public struct ZDOID : IEquatable<ZDOID>
{
    public static readonly ZDOID None = default(ZDOID);
    public long UserID { get; }
    public uint ID { get; }
    public ZDOID(long userID, uint id) { UserID = userID; ID = id; }
    public bool Equals(ZDOID o) => o.UserID == UserID && o.ID == ID;
    public override bool Equals(object o) => o is ZDOID z && Equals(z);
    public override int GetHashCode() => UserID.GetHashCode() ^ (int)ID;
    public override string ToString() => UserID + ":" + ID;
}

public static class ZDOVars
{
    public static readonly int s_follow = "follow".GetStableHashCode();
}

public class ZDO
{
    public ZDOID m_uid;
    public bool m_persistent;
    long m_owner;
    int m_prefab;
    Vector3 m_position;
    Quaternion m_rotation = Quaternion.identity;
    readonly Dictionary<int, object> m_data = new Dictionary<int, object>();
    public uint DataRevision { get; private set; }

    public ZDO(ZDOID id, Vector3 position, int prefab) { m_uid = id; m_position = position; m_prefab = prefab; }
    public int GetPrefab() => m_prefab;
    public void SetPosition(Vector3 p) => m_position = p;
    public void SetRotation(Quaternion r) => m_rotation = r;
    public long GetOwner() => m_owner;
    public void SetOwner(long uid) => m_owner = uid;
    public bool HasOwner() => m_owner != 0;
    public bool IsOwner() => m_owner != 0 && m_owner == ZDOMan.GetSessionID();

    void Put(int key, object v) { m_data[key] = v; DataRevision++; }
    /// <summary>
    /// All value types share one dictionary keyed by hash, so setting a key with another type
    /// replaces the old value, and a getter of the wrong type returns its default. The game keeps
    /// each type in its own table, where an int and a float under the same key exist side by side.
    /// </summary>
    T Read<T>(int key, T def) => m_data.TryGetValue(key, out var v) && v is T t ? t : def;
    public void Set(int hash, string v) => Put(hash, v);
    public void Set(int hash, int v) => Put(hash, v);
    public void Set(int hash, long v) => Put(hash, v);
    public void Set(int hash, float v) => Put(hash, v);
    public void Set(int hash, bool v) => Put(hash, v);
    public void Set(int hash, Vector3 v) => Put(hash, v);
    public void Set(int hash, byte[] v) => Put(hash, v);
    public void Set(string name, string v) => Put(name.GetStableHashCode(), v);
    public void Set(string name, int v) => Put(name.GetStableHashCode(), v);
    public void Set(string name, long v) => Put(name.GetStableHashCode(), v);
    public void Set(string name, float v) => Put(name.GetStableHashCode(), v);
    public void Set(string name, bool v) => Put(name.GetStableHashCode(), v);
    public void Set(string name, Vector3 v) => Put(name.GetStableHashCode(), v);
    public string GetString(int hash, string def = "") => Read(hash, def);
    public string GetString(string name, string def = "") => Read(name.GetStableHashCode(), def);
    public int GetInt(int hash, int def = 0) => Read(hash, def);
    public int GetInt(string name, int def = 0) => Read(name.GetStableHashCode(), def);
    public long GetLong(int hash, long def = 0) => Read(hash, def);
    public long GetLong(string name, long def = 0) => Read(name.GetStableHashCode(), def);
    public float GetFloat(int hash, float def = 0f) => Read(hash, def);
    public float GetFloat(string name, float def = 0f) => Read(name.GetStableHashCode(), def);
    public bool GetBool(int hash, bool def = false) => Read(hash, def);
    public bool GetBool(string name, bool def = false) => Read(name.GetStableHashCode(), def);
    public Vector3 GetVec3(int hash, Vector3 def) => Read(hash, def);
    public Vector3 GetVec3(string name, Vector3 def) => Read(name.GetStableHashCode(), def);
    public byte[] GetByteArray(int hash, byte[] def = null) => Read(hash, def);
}

public class ZDOMan
{
    public static ZDOMan s_instance;
    public static ZDOMan instance => s_instance;
    readonly long m_sessionID;
    uint m_nextUid = 1;
    readonly Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();
    // ZDOs asked to go out at once; with no object sync in the stand-in they only wait here.
    public readonly HashSet<ZDOID> m_forceSend = new HashSet<ZDOID>();

    public ZDOMan(long sessionID) { m_sessionID = sessionID; s_instance = this; }
    public static long GetSessionID() => s_instance == null ? 0 : s_instance.m_sessionID;

    public ZDO CreateNewZDO(Vector3 position, int prefab)
    {
        var zdo = new ZDO(new ZDOID(m_sessionID, m_nextUid++), position, prefab);
        zdo.SetOwner(m_sessionID);
        m_objectsByID[zdo.m_uid] = zdo;
        return zdo;
    }
    public ZDO GetZDO(ZDOID id) => m_objectsByID.TryGetValue(id, out var z) ? z : null;
    public void DestroyZDO(ZDO zdo) { m_objectsByID.Remove(zdo.m_uid); m_forceSend.Remove(zdo.m_uid); }
    public void ForceSendZDO(ZDOID id) { if (m_objectsByID.ContainsKey(id)) m_forceSend.Add(id); }
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene s_instance;
    public static ZNetScene instance => s_instance;
    public List<GameObject> m_prefabs = new List<GameObject>();
    public Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();
    public Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();

    void Awake() { s_instance = this; foreach (var p in m_prefabs) m_namedPrefabs[p.name.GetStableHashCode()] = p; }
    void OnDestroy() { if (s_instance == this) s_instance = null; }

    public void StandInAddPrefab(GameObject prefab) { m_prefabs.Add(prefab); m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab; }
    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());
    public GameObject GetPrefab(int hash) => m_namedPrefabs.TryGetValue(hash, out var p) ? p : null;

    // The owner removes the ZDO with the object; anyone else only drops the local object.
    public void Destroy(GameObject go)
    {
        var nview = go.GetComponent<ZNetView>();
        ZDO zdo = nview != null ? nview.GetZDO() : null;
        if (zdo != null)
        {
            nview.ResetZDO();
            m_instances.Remove(zdo);
            if (zdo.IsOwner()) ZDOMan.instance?.DestroyZDO(zdo);
        }
        UnityEngine.Object.Destroy(go);
    }
}

public class ZNetView : MonoBehaviour
{
    public const long Everybody = 0L;
    // True while prefabs are built: their views get no ZDO.
    public static bool m_forceDisableInit;
    public bool m_persistent = true;
    ZDO m_zdo;
    readonly Dictionary<string, Action<long, object[]>> m_functions = new Dictionary<string, Action<long, object[]>>();

    void Awake()
    {
        if (m_forceDisableInit || ZDOMan.instance == null) return;
        // Every view gets a fresh ZDO owned by the local session. The game's ZNetView instead
        // takes the ZDO that ZNetScene hands it when it spawns an object for an existing ZDO, and
        // creates a new one only otherwise.
        m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, Utils.GetPrefabName(gameObject).GetStableHashCode());
        m_zdo.SetRotation(transform.rotation);
        m_zdo.m_persistent = m_persistent;
        if (ZNetScene.instance != null) ZNetScene.instance.m_instances[m_zdo] = this;
    }

    void OnDestroy() { if (m_zdo != null && ZNetScene.instance != null) ZNetScene.instance.m_instances.Remove(m_zdo); }

    public ZDO GetZDO() => m_zdo;
    public void ResetZDO() => m_zdo = null;
    public bool IsValid() => m_zdo != null;
    public bool IsOwner() => m_zdo != null && m_zdo.IsOwner();
    public bool HasOwner() => m_zdo != null && m_zdo.HasOwner();
    public void ClaimOwnership() { if (m_zdo != null && !IsOwner()) m_zdo.SetOwner(ZDOMan.GetSessionID()); }
    public void Destroy() { if (ZNetScene.instance != null) ZNetScene.instance.Destroy(gameObject); else UnityEngine.Object.Destroy(gameObject); }

    public void Register(string name, Action<long> f) => m_functions[name] = (s, a) => f(s);
    public void Register<T>(string name, Action<long, T> f) => m_functions[name] = (s, a) => { if (a.Length > 0 && a[0] is T t) f(s, t); };

    // Calls run here only: the stand-in has no object sync, so every peer's copy is local.
    public void InvokeRPC(long targetID, string method, params object[] parameters)
    {
        if (m_zdo != null && m_functions.TryGetValue(method, out var f)) f(ZDOMan.GetSessionID(), parameters ?? new object[0]);
    }
    public void InvokeRPC(string method, params object[] parameters) => InvokeRPC(m_zdo == null ? 0 : m_zdo.GetOwner(), method, parameters);
}
