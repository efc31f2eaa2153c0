// Stand-in for the game's networked objects: ZDOs kept by the server and sent on, their views and the scene of instances.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public static class ZDOVars
{
    public static readonly int s_playerID = "playerID".GetStableHashCode();
    public static readonly int s_playerName = "playerName".GetStableHashCode();
    public static readonly int s_owner = "owner".GetStableHashCode();
    public static readonly int s_ownerName = "ownerName".GetStableHashCode();
    public static readonly int s_creator = "creator".GetStableHashCode();
    public static readonly int s_health = "health".GetStableHashCode();
    public static readonly int s_maxHealth = "max_health".GetStableHashCode();
    public static readonly int s_dead = "dead".GetStableHashCode();
    public static readonly int s_level = "level".GetStableHashCode();
    public static readonly int s_pvp = "pvp".GetStableHashCode();
    public static readonly int s_inUse = "InUse".GetStableHashCode();
    public static readonly int s_tamed = "tamed".GetStableHashCode();
}

/// <summary>The state of one networked object: prefab, position, owner and the values set on it.</summary>
public class ZDO
{
    public ZDOID m_uid;
    public string m_prefab = "";
    long _owner;
    Vector3 _position;
    internal int Revision;
    internal readonly Dictionary<int, int> Ints = new Dictionary<int, int>();
    internal readonly Dictionary<int, long> Longs = new Dictionary<int, long>();
    internal readonly Dictionary<int, float> Floats = new Dictionary<int, float>();
    internal readonly Dictionary<int, string> Strings = new Dictionary<int, string>();

    void Changed() { Revision++; ZDOMan.instance?.MarkDirty(this); }

    public long GetOwner() => _owner;
    public bool IsOwner() => _owner == ZNet.GetUID();
    public void SetOwner(long uid) { if (_owner == uid) return; _owner = uid; Changed(); }
    public Vector3 GetPosition() => _position;
    public void SetPosition(Vector3 p) { if (_position == p) return; _position = p; Changed(); }

    public int GetInt(int hash, int defaultValue = 0) => Ints.TryGetValue(hash, out var v) ? v : defaultValue;
    public int GetInt(string name, int defaultValue = 0) => GetInt(name.GetStableHashCode(), defaultValue);
    public long GetLong(int hash, long defaultValue = 0L) => Longs.TryGetValue(hash, out var v) ? v : defaultValue;
    public long GetLong(string name, long defaultValue = 0L) => GetLong(name.GetStableHashCode(), defaultValue);
    public float GetFloat(int hash, float defaultValue = 0f) => Floats.TryGetValue(hash, out var v) ? v : defaultValue;
    public string GetString(int hash, string defaultValue = "") => Strings.TryGetValue(hash, out var v) ? v : defaultValue;
    public string GetString(string name, string defaultValue = "") => GetString(name.GetStableHashCode(), defaultValue);
    public bool GetBool(int hash, bool defaultValue = false) => GetInt(hash, defaultValue ? 1 : 0) != 0;

    public void Set(int hash, int value) { if (GetInt(hash, ~value) == value) return; Ints[hash] = value; Changed(); }
    public void Set(string name, int value) => Set(name.GetStableHashCode(), value);
    public void Set(int hash, long value) { if (Longs.TryGetValue(hash, out var v) && v == value) return; Longs[hash] = value; Changed(); }
    public void Set(string name, long value) => Set(name.GetStableHashCode(), value);
    public void Set(int hash, float value) { if (Floats.TryGetValue(hash, out var v) && v == value) return; Floats[hash] = value; Changed(); }
    public void Set(int hash, string value) { if (GetString(hash, null) == value) return; Strings[hash] = value; Changed(); }
    public void Set(string name, string value) => Set(name.GetStableHashCode(), value);
    public void Set(int hash, bool value) => Set(hash, value ? 1 : 0);

    internal void Serialize(ZPackage pkg)
    {
        pkg.Write(m_uid); pkg.Write(m_prefab); pkg.Write(_owner); pkg.Write(_position); pkg.Write(Revision);
        pkg.Write(Ints.Count); foreach (var p in Ints) { pkg.Write(p.Key); pkg.Write(p.Value); }
        pkg.Write(Longs.Count); foreach (var p in Longs) { pkg.Write(p.Key); pkg.Write(p.Value); }
        pkg.Write(Floats.Count); foreach (var p in Floats) { pkg.Write(p.Key); pkg.Write(p.Value); }
        pkg.Write(Strings.Count); foreach (var p in Strings) { pkg.Write(p.Key); pkg.Write(p.Value); }
    }

    /// <summary>Takes the state another machine sent.</summary>
    internal void Load(ZPackage pkg)
    {
        m_prefab = pkg.ReadString(); _owner = pkg.ReadLong(); _position = pkg.ReadVector3(); Revision = pkg.ReadInt();
        Ints.Clear(); Longs.Clear(); Floats.Clear(); Strings.Clear();
        for (int n = pkg.ReadInt(); n > 0; n--) Ints[pkg.ReadInt()] = pkg.ReadInt();
        for (int n = pkg.ReadInt(); n > 0; n--) Longs[pkg.ReadInt()] = pkg.ReadLong();
        for (int n = pkg.ReadInt(); n > 0; n--) Floats[pkg.ReadInt()] = pkg.ReadSingle();
        for (int n = pkg.ReadInt(); n > 0; n--) Strings[pkg.ReadInt()] = pkg.ReadString();
    }
}

/// <summary>
/// Every ZDO this machine knows. The owner sends its objects' state to the server, which keeps them all and
/// sends them on to every machine.
/// </summary>
public class ZDOMan
{
    public static ZDOMan instance;
    readonly Dictionary<ZDOID, ZDO> _objects = new Dictionary<ZDOID, ZDO>();
    readonly HashSet<ZDO> _dirty = new HashSet<ZDO>();
    uint _nextId;

    public ZDOMan() { instance = this; }

    public ZDO GetZDO(ZDOID id) => id.IsNone() ? null : _objects.TryGetValue(id, out var zdo) ? zdo : null;
    public IEnumerable<ZDO> All => _objects.Values;

    public ZDO CreateNewZDO(Vector3 position, string prefab)
    {
        var zdo = new ZDO { m_uid = new ZDOID(ZNet.GetUID(), ++_nextId), m_prefab = prefab };
        _objects[zdo.m_uid] = zdo;
        zdo.SetOwner(ZNet.GetUID());
        zdo.SetPosition(position);
        return zdo;
    }

    internal void MarkDirty(ZDO zdo) { if (_objects.ContainsKey(zdo.m_uid)) _dirty.Add(zdo); }

    /// <summary>Sends what this machine changed: a client to the server, the server to every machine.</summary>
    internal void Update()
    {
        // A client keeps its changes until the server has answered, so none is lost before that.
        if (_dirty.Count == 0 || ZNet.instance.GetServerPeer() == null && !ZNet.instance.IsServer()) return;
        var changed = _dirty.ToList();
        _dirty.Clear();
        foreach (ZDO zdo in changed)
        {
            if (!zdo.IsOwner() && !ZNet.instance.IsServer()) continue;
            var pkg = new ZPackage();
            zdo.Serialize(pkg);
            foreach (ZNetPeer peer in ZNet.instance.GetPeers()) peer.m_rpc.Invoke("ZDOData", pkg);
        }
    }

    internal void SendAll(ZNetPeer peer)
    {
        foreach (ZDO zdo in _objects.Values)
        {
            var pkg = new ZPackage();
            zdo.Serialize(pkg);
            peer.m_rpc.Invoke("ZDOData", pkg);
        }
    }

    internal void RPC_ZDOData(ZRpc rpc, ZPackage pkg)
    {
        ZDOID id = pkg.ReadZDOID();
        bool known = _objects.TryGetValue(id, out ZDO zdo);
        var incoming = new ZDO { m_uid = id };
        incoming.Load(pkg);
        // What this machine owns, it knows best, unless the other side has taken it over.
        if (known && zdo.IsOwner() && incoming.GetOwner() == ZNet.GetUID()) return;
        if (!known) { zdo = incoming; _objects[id] = zdo; }
        else { pkg.SetPos(0); pkg.ReadZDOID(); zdo.Load(pkg); }
        if (ZNet.instance.IsServer())
        {
            var forward = new ZPackage();
            zdo.Serialize(forward);
            foreach (ZNetPeer peer in ZNet.instance.GetPeers())
                if (peer.m_rpc != rpc) peer.m_rpc.Invoke("ZDOData", forward);
        }
        ZNetScene.instance?.Sync(zdo);
    }

    public void DestroyZDO(ZDO zdo)
    {
        if (!_objects.Remove(zdo.m_uid)) return;
        _dirty.Remove(zdo);
        var pkg = new ZPackage();
        pkg.Write(zdo.m_uid);
        foreach (ZNetPeer peer in ZNet.instance.GetPeers()) peer.m_rpc.Invoke("ZDODestroy", pkg);
    }

    internal void RPC_ZDODestroy(ZRpc rpc, ZPackage pkg)
    {
        ZDOID id = pkg.ReadZDOID();
        if (!_objects.TryGetValue(id, out ZDO zdo)) return;
        _objects.Remove(id);
        if (ZNet.instance.IsServer())
            foreach (ZNetPeer peer in ZNet.instance.GetPeers())
                if (peer.m_rpc != rpc) peer.m_rpc.Invoke("ZDODestroy", pkg);
        ZNetScene.instance?.Gone(id);
    }

    /// <summary>A machine left: its character goes, and the server takes over the rest of what it owned.</summary>
    internal void PeerGone(long uid)
    {
        foreach (ZDO zdo in _objects.Values.Where(z => z.GetOwner() == uid).ToList())
        {
            if (zdo.m_prefab == "Player") { DestroyZDO(zdo); ZNetScene.instance?.Gone(zdo.m_uid); }
            else zdo.SetOwner(ZNet.GetUID());
        }
    }
}

/// <summary>Joins a GameObject to its ZDO, and carries the calls made on the object to its owner.</summary>
public class ZNetView : MonoBehaviour
{
    internal ZDO m_zdo;
    readonly Dictionary<int, (Delegate handler, Type[] types)> _methods = new Dictionary<int, (Delegate, Type[])>();

    public bool IsValid() => m_zdo != null && ZDOMan.instance != null && ZDOMan.instance.GetZDO(m_zdo.m_uid) == m_zdo;
    public ZDO GetZDO() => m_zdo;
    public bool IsOwner() => m_zdo != null && m_zdo.IsOwner();
    public void ClaimOwnership() { if (IsValid()) m_zdo.SetOwner(ZNet.GetUID()); }

    public void Register<T>(string name, Action<long, T> f) => _methods[name.GetStableHashCode()] = (f, new[] { typeof(T) });
    public void Register<T, U>(string name, Action<long, T, U> f) => _methods[name.GetStableHashCode()] = (f, new[] { typeof(T), typeof(U) });

    /// <summary>Runs the call on the machine that owns the object.</summary>
    public void InvokeRPC(string method, params object[] parameters)
    {
        if (!IsValid()) return;
        ZRoutedRpc.instance.InvokeRoutedRPC(m_zdo.GetOwner(), m_zdo.m_uid, method, parameters);
    }

    internal void HandleRoutedRPC(ZRoutedRpc.RoutedRPCData data)
    {
        if (_methods.TryGetValue(data.m_methodHash, out var method)) ZRoutedRpc.Call(method.handler, method.types, data);
    }

    void LateUpdate()
    {
        // The owner's moves go into the object's state; the others follow it.
        if (!IsValid()) return;
        if (m_zdo.IsOwner()) m_zdo.SetPosition(transform.position);
        else transform.position = m_zdo.GetPosition();
    }
}

/// <summary>The prefabs, and one instance for each ZDO this machine knows.</summary>
public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();
    readonly Dictionary<ZDOID, GameObject> _instances = new Dictionary<ZDOID, GameObject>();

    void Awake()
    {
        instance = this;
        m_prefabs.AddRange(Prefabs.Templates());
    }

    public GameObject GetPrefab(string name) =>
        m_prefabs.FirstOrDefault(p => string.Equals(p.name, name, StringComparison.OrdinalIgnoreCase));

    public GameObject FindInstance(ZDOID id) => _instances.TryGetValue(id, out var go) && go != null ? go : null;
    public IEnumerable<GameObject> Instances => _instances.Values.Where(go => go != null);

    /// <summary>Makes a new networked object, owned by this machine.</summary>
    public GameObject Spawn(string prefab, Vector3 position, Action<ZDO> setup = null)
    {
        ZDO zdo = ZDOMan.instance.CreateNewZDO(position, GetPrefab(prefab).name);
        setup?.Invoke(zdo);
        return Instantiate(zdo);
    }

    GameObject Instantiate(ZDO zdo)
    {
        GameObject template = GetPrefab(zdo.m_prefab);
        if (template == null) return null;
        GameObject go = Prefabs.Build(template.name, zdo);
        _instances[zdo.m_uid] = go;
        return go;
    }

    internal void Sync(ZDO zdo)
    {
        GameObject go = FindInstance(zdo.m_uid);
        if (go == null) go = Instantiate(zdo);
        else go.transform.position = zdo.GetPosition();
        go?.GetComponent<Character>()?.OnZdoChanged();
    }

    internal void Gone(ZDOID id)
    {
        if (_instances.TryGetValue(id, out GameObject go)) { _instances.Remove(id); if (go != null) UnityEngine.Object.Destroy(go); }
    }

    public void Destroy(GameObject go)
    {
        ZNetView view = go.GetComponent<ZNetView>();
        if (view != null && view.IsValid())
        {
            ZDOMan.instance.DestroyZDO(view.GetZDO());
            _instances.Remove(view.GetZDO().m_uid);
        }
        UnityEngine.Object.Destroy(go);
    }
}

/// <summary>The game's string hash: the same on every machine, unlike string.GetHashCode.</summary>
public static class StringExtensionMethods
{
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            uint hash = 2166136261;
            foreach (char c in str) hash = (hash ^ c) * 16777619;
            return (int)hash;
        }
    }
}
