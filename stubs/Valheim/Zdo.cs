// Stand-in for Valheim's networked object data (not the real game): ZDOID, ZDO, ZDOVars, ZDOExtraData,
// ZDOMan (creation, lookup, replication to peers, destruction), ZNetView and ZNetScene (prefabs and
// the instances made for ZDOs).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// Stands in for the game's networked object store: ZDOMan keeps each ZDO by its ZDOID, setters
/// mark a ZDO dirty (most only when the value changes), and ZDOMan.Update sends dirty ZDOs to each
/// ready peer except the one they came from. ZNetScene turns ZDOs into GameObjects, and Spawn
/// passes the ZDO to the new ZNetView through the static m_initZDO just before adding that
/// component. Each frame ZNetScene.Update makes instances for new ZDOs and drops those whose ZDO is
/// gone, and removing a ZDO runs m_onZDODestroyed on the server and tells the other peers.
/// </summary>
public struct ZDOID : IEquatable<ZDOID>
{
    public static readonly ZDOID None = new ZDOID(0, 0);
    public long UserID { get; }
    public uint ID { get; }
    public ZDOID(long userID, uint id) { UserID = userID; ID = id; }
    public bool IsNone() { return UserID == 0 && ID == 0; }
    public bool Equals(ZDOID o) { return UserID == o.UserID && ID == o.ID; }
    public override bool Equals(object o) { return o is ZDOID z && Equals(z); }
    public override int GetHashCode() { return UserID.GetHashCode() ^ (int)ID; }
    public static bool operator ==(ZDOID a, ZDOID b) { return a.Equals(b); }
    public static bool operator !=(ZDOID a, ZDOID b) { return !a.Equals(b); }
    public override string ToString() { return UserID + ":" + ID; }
}

public static class ZDOVars
{
    public static readonly int s_owner = "owner".GetStableHashCode(), s_ownerName = "ownerName".GetStableHashCode(),
        s_playerID = "playerID".GetStableHashCode(), s_playerName = "playerName".GetStableHashCode(),
        s_inBed = "inBed".GetStableHashCode(), s_dead = "dead".GetStableHashCode(),
        s_scaleHash = "scale".GetStableHashCode(), s_scaleScalarHash = "scaleScalar".GetStableHashCode();
}

public static class ZDOExtraData
{
    public enum Type { Long }

    public static List<ZDOID> GetAllZDOIDsWithHash(Type type, int hash)
    {
        return ZDOMan.instance.m_objects.Values.Where(z => z.m_longs.ContainsKey(hash)).Select(z => z.m_uid).ToList();
    }
}

public sealed class ZDO
{
    public ZDOID m_uid;
    long _owner;
    int _prefab;
    Vector3 _position;
    Quaternion _rotation = Quaternion.identity;
    internal readonly Dictionary<int, float> m_floats = new Dictionary<int, float>();
    internal readonly Dictionary<int, long> m_longs = new Dictionary<int, long>();
    internal readonly Dictionary<int, string> m_strings = new Dictionary<int, string>();
    internal readonly Dictionary<int, Vector3> m_vecs = new Dictionary<int, Vector3>();
    internal bool m_dirty;
    internal ZNetPeer m_source; // the peer this version came from: not sent back to it

    void Changed() { m_dirty = true; m_source = null; }
    static T Get<T>(Dictionary<int, T> d, int hash, T fallback) { return d.TryGetValue(hash, out var v) ? v : fallback; }
    void Put<T>(Dictionary<int, T> d, int hash, T value)
    {
        if (d.TryGetValue(hash, out var old) && EqualityComparer<T>.Default.Equals(old, value)) return;
        d[hash] = value; Changed();
    }

    public long GetOwner() { return _owner; }
    public void SetOwner(long uid) { if (_owner != uid) { _owner = uid; Changed(); } }
    public int GetPrefab() { return _prefab; }
    public void SetPrefab(int prefab) { _prefab = prefab; Changed(); }
    public Vector3 GetPosition() { return _position; }
    public void SetPosition(Vector3 p) { if (p != _position) { _position = p; Changed(); } }
    public Quaternion GetRotation() { return _rotation; }
    public void SetRotation(Quaternion r) { _rotation = r; Changed(); }
    public string GetString(int hash, string fallback = "") { return Get(m_strings, hash, fallback); }
    public string GetString(string name, string fallback = "") { return GetString(name.GetStableHashCode(), fallback); }
    public long GetLong(int hash, long fallback = 0) { return Get(m_longs, hash, fallback); }
    public float GetFloat(int hash, float fallback = 0) { return Get(m_floats, hash, fallback); }
    public Vector3 GetVec3(int hash, Vector3 fallback) { return Get(m_vecs, hash, fallback); }
    public bool GetBool(int hash, bool fallback = false) { return Get(m_longs, hash, fallback ? 1 : 0) != 0; }
    public void Set(int hash, string value) { Put(m_strings, hash, value); }
    public void Set(string name, string value) { Set(name.GetStableHashCode(), value); }
    public void Set(int hash, long value) { Put(m_longs, hash, value); }
    public void Set(int hash, float value) { Put(m_floats, hash, value); }
    public void Set(int hash, Vector3 value) { Put(m_vecs, hash, value); }
    public void Set(int hash, bool value) { Put(m_longs, hash, value ? 1L : 0L); }

    internal void Write(BinaryWriter w)
    {
        w.Write(m_uid.UserID); w.Write(m_uid.ID); w.Write(_owner); w.Write(_prefab);
        WriteVec(w, _position); w.Write(_rotation.x); w.Write(_rotation.y); w.Write(_rotation.z); w.Write(_rotation.w);
        w.Write(m_floats.Count); foreach (var p in m_floats) { w.Write(p.Key); w.Write(p.Value); }
        w.Write(m_longs.Count); foreach (var p in m_longs) { w.Write(p.Key); w.Write(p.Value); }
        w.Write(m_strings.Count); foreach (var p in m_strings) { w.Write(p.Key); w.Write(p.Value); }
        w.Write(m_vecs.Count); foreach (var p in m_vecs) { w.Write(p.Key); WriteVec(w, p.Value); }
    }

    // Reads a ZDO's data from r; the caller gives the ZDO to fill, found by the id that is read first.
    internal static ZDO Read(BinaryReader r, Func<ZDOID, ZDO> find)
    {
        var z = find(new ZDOID(r.ReadInt64(), r.ReadUInt32()));
        z._owner = r.ReadInt64(); z._prefab = r.ReadInt32(); z._position = ReadVec(r);
        z._rotation = new Quaternion(r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
        z.m_floats.Clear(); z.m_longs.Clear(); z.m_strings.Clear(); z.m_vecs.Clear();
        for (int i = r.ReadInt32(); i > 0; i--) z.m_floats[r.ReadInt32()] = r.ReadSingle();
        for (int i = r.ReadInt32(); i > 0; i--) z.m_longs[r.ReadInt32()] = r.ReadInt64();
        for (int i = r.ReadInt32(); i > 0; i--) z.m_strings[r.ReadInt32()] = r.ReadString();
        for (int i = r.ReadInt32(); i > 0; i--) z.m_vecs[r.ReadInt32()] = ReadVec(r);
        return z;
    }

    internal static void WriteVec(BinaryWriter w, Vector3 v) { w.Write(v.x); w.Write(v.y); w.Write(v.z); }
    internal static Vector3 ReadVec(BinaryReader r) { return new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle()); }
}

public sealed class ZDOMan
{
    public static ZDOMan instance;
    internal readonly Dictionary<ZDOID, ZDO> m_objects = new Dictionary<ZDOID, ZDO>();
    readonly long _session;
    uint _next;
    public Action<ZDO> m_onZDODestroyed;

    public ZDOMan(long session) { _session = session; instance = this; }

    public ZDO CreateNewZDO(Vector3 position, int prefab)
    {
        var z = new ZDO { m_uid = new ZDOID(_session, ++_next) };
        z.SetOwner(_session); z.SetPrefab(prefab); z.SetPosition(position);
        m_objects[z.m_uid] = z;
        return z;
    }

    public ZDO GetZDO(ZDOID id) { return id.IsNone() ? null : m_objects.TryGetValue(id, out var z) ? z : null; }
    public IEnumerable<ZDO> GetAll() { return m_objects.Values.ToArray(); }

    public void DestroyZDO(ZDO zdo) { Remove(zdo, null); }

    void Remove(ZDO zdo, ZNetPeer from)
    {
        if (GetZDO(zdo.m_uid) != zdo) return;
        var net = ZNet.instance;
        if (net && net.IsServer()) m_onZDODestroyed?.Invoke(zdo);
        m_objects.Remove(zdo.m_uid);
        if (net) foreach (var peer in net.GetPeers()) if (peer != from) peer.SendDestroy(zdo.m_uid);
    }

    // A ZDO's data arrived from a peer: keep it, and relay it to the other peers on the server.
    internal void Receive(ZNetPeer from, BinaryReader r)
    {
        var z = ZDO.Read(r, id => GetZDO(id) ?? (m_objects[id] = new ZDO { m_uid = id }));
        z.m_dirty = ZNet.instance.IsServer();
        z.m_source = from;
    }

    internal void ReceiveDestroy(ZNetPeer from, ZDOID id)
    {
        var z = GetZDO(id);
        if (z != null) Remove(z, from);
    }

    // Each frame: send every changed ZDO to the peers that don't have it yet.
    internal void Update(IList<ZNetPeer> peers)
    {
        foreach (var z in m_objects.Values)
        {
            if (!z.m_dirty) continue;
            foreach (var peer in peers) if (peer != z.m_source && peer.IsReady()) peer.SendZDO(z);
            z.m_dirty = false;
        }
    }
}

public sealed class ZNetView : MonoBehaviour
{
    internal static ZDO m_initZDO;
    ZDO m_zdo;
    public bool m_syncInitialScale;

    void Awake() { m_zdo = m_initZDO; m_initZDO = null; }
    public ZDO GetZDO() { return m_zdo; }
    public bool IsValid() { return m_zdo != null && ZDOMan.instance != null && ZDOMan.instance.GetZDO(m_zdo.m_uid) == m_zdo; }
}

public sealed class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    readonly Dictionary<int, GameObject> _prefabs = new Dictionary<int, GameObject>();
    readonly Dictionary<int, Action<GameObject>> _builders = new Dictionary<int, Action<GameObject>>();
    readonly Dictionary<ZDOID, GameObject> _instances = new Dictionary<ZDOID, GameObject>();

    void Awake()
    {
        instance = this;
        // The game registers all of its prefabs here, while this stub knows only these four, and
        // Spawn builds each instance by running the same builder again rather than by cloning the
        // prefab.
        Prefab("piece_bed02", go => { go.AddComponent<Piece>().m_icon = new Sprite("bed02"); AddBed(go, new Vector3(0, 0.5f, 0.3f)); });
        Prefab("bed", go => { go.AddComponent<Piece>().m_icon = new Sprite("bed"); AddBed(go, new Vector3(0, 0.4f, 0)); });
        Prefab("Player", go => go.AddComponent<Player>());
        Prefab("Boar", go => go.AddComponent<Tameable>().m_petEffect = new EffectList { m_effectPrefabs = new[] { "vfx_boar_love" } });
    }

    static void AddBed(GameObject go, Vector3 spawn)
    {
        var point = new GameObject("spawnpoint").transform;
        point.parent = go.transform;
        point.localPosition = spawn;
        go.AddComponent<Bed>().m_spawnPoint = point;
    }

    void Prefab(string name, Action<GameObject> build)
    {
        var go = new GameObject(name);
        go.SetActive(false);
        go.AddComponent<ZNetView>();
        build(go);
        _prefabs[name.GetStableHashCode()] = go;
        _builders[name.GetStableHashCode()] = build;
    }

    public GameObject GetPrefab(int hash) { return _prefabs.TryGetValue(hash, out var go) ? go : null; }
    public GameObject GetPrefab(string name) { return GetPrefab(name.GetStableHashCode()); }

    // Makes a live instance: for a new object (zdo null) a new ZDO is made at the given place.
    public GameObject Spawn(string prefab, Vector3 position, Quaternion rotation, ZDO zdo = null)
    {
        int hash = prefab.GetStableHashCode();
        if (!_builders.ContainsKey(hash)) return null;
        if (zdo == null) { zdo = ZDOMan.instance.CreateNewZDO(position, hash); zdo.SetRotation(rotation); }
        var go = new GameObject(prefab);
        go.transform.position = zdo.GetPosition();
        go.transform.rotation = zdo.GetRotation();
        ZNetView.m_initZDO = zdo;
        go.AddComponent<ZNetView>();
        _builders[hash](go);
        _instances[zdo.m_uid] = go;
        return go;
    }

    public GameObject FindInstance(ZDOID id) { return _instances.TryGetValue(id, out var go) && go ? go : null; }

    public void Destroy(GameObject go)
    {
        var zdo = go.GetComponent<ZNetView>()?.GetZDO();
        if (zdo != null) { _instances.Remove(zdo.m_uid); ZDOMan.instance.DestroyZDO(zdo); }
        UnityEngine.Object.Destroy(go);
    }

    // Each frame: instances for new ZDOs, none for removed ones.
    void Update()
    {
        var zdos = ZDOMan.instance;
        if (zdos == null) return;
        foreach (var id in _instances.Keys.ToArray())
            if (zdos.GetZDO(id) == null || !_instances[id]) { UnityEngine.Object.Destroy(_instances[id]); _instances.Remove(id); }
        // The game only makes instances for ZDOs in the area near the local player, while this
        // stub makes one for every ZDO whose prefab it knows, wherever it is.
        foreach (var z in zdos.GetAll())
        {
            if (_instances.ContainsKey(z.m_uid)) continue;
            var prefab = GetPrefab(z.GetPrefab());
            if (prefab) Spawn(prefab.name, z.GetPosition(), z.GetRotation(), z);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Shutdown()
    {
        foreach (var go in _instances.Values) UnityEngine.Object.Destroy(go);
        _instances.Clear();
    }
}
