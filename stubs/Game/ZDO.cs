// Stand-in for the game's ZDO (game): a networked object's record - typed values by hash, owner, position, revisions.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ZDO
{
    public enum ObjectType
    {
        Default,
        Prioritized,
        Solid,
        Terrain
    }

    public ZDOID m_uid = ZDOID.None;
    public float m_tempSortValue;
    public byte TempRemoveEarmark;
    public bool Created;
    public bool Persistent;
    public bool Distant;
    public ObjectType Type;
    public uint DataRevision;
    public ushort OwnerRevision;

    private long m_owner;
    private int m_prefab;
    private Vector3 m_position = Vector3.zero;
    private Quaternion m_rotation = Quaternion.identity;
    private Vector2s m_sector;

    private readonly Dictionary<int, float> m_floats = new Dictionary<int, float>();
    private readonly Dictionary<int, Vector3> m_vec3 = new Dictionary<int, Vector3>();
    private readonly Dictionary<int, Quaternion> m_quats = new Dictionary<int, Quaternion>();
    private readonly Dictionary<int, int> m_ints = new Dictionary<int, int>();
    private readonly Dictionary<int, long> m_longs = new Dictionary<int, long>();
    private readonly Dictionary<int, string> m_strings = new Dictionary<int, string>();

    public bool OutsideZones { get; private set; }

    // --- revisions and ownership -------------------------------------------------------------

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void IncreaseDataRevision()
    {
        // The stub only counts up here and tells no ZDOMan about the change. In the game, a
        // client's change is also reported so that the object gets sent.
        DataRevision++;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void IncreaseOwnerRevision()
    {
        OwnerRevision++;
    }

    public bool IsValid() => ZDOMan.instance != null && ZDOMan.instance.GetZDO(m_uid) == this;

    public long GetOwner() => m_owner;

    public bool IsOwner() => m_owner == ZDOMan.GetSessionID();

    public bool HasOwner() => m_owner != 0L;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetOwner(long uid)
    {
        if (m_owner == uid) return;
        SetOwnerInternal(uid);
        IncreaseOwnerRevision();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetOwnerInternal(long uid)
    {
        m_owner = uid;
    }

    // --- prefab, position, rotation ----------------------------------------------------------

    public int GetPrefab() => m_prefab;

    public void SetPrefab(int prefab)
    {
        if (m_prefab == prefab) return;
        m_prefab = prefab;
        IncreaseDataRevision();
    }

    public Vector3 GetPosition() => m_position;

    public Vector2s GetSector() => m_sector;

    public void SetPosition(Vector3 pos)
    {
        if (m_position == pos) return;
        InternalSetPosition(pos);
        IncreaseDataRevision();
    }

    internal void InternalSetPosition(Vector3 pos)
    {
        if (m_position == pos) return;
        m_position = pos;
        Vector2s sector = ZoneSystem.GetZone(pos);
        if (sector != m_sector)
        {
            Vector2s old = m_sector;
            m_sector = sector;
            ZDOMan.instance?.SectorChanged(this, old);
        }
    }

    public Quaternion GetRotation() => m_rotation;

    public void SetRotation(Quaternion rot)
    {
        if (m_rotation == rot) return;
        m_rotation = rot;
        IncreaseDataRevision();
    }

    // --- typed values ------------------------------------------------------------------------

    private static int Hash(string name) => name.GetStableHashCode();

    public static KeyValuePair<int, int> GetHashZDOID(string name)
        => new KeyValuePair<int, int>(Hash(name + "_u"), Hash(name + "_i"));

    public void Set(string name, float value) => Set(Hash(name), value);
    public void Set(string name, int value) => Set(Hash(name), value);
    public void Set(string name, long value) => Set(Hash(name), value);
    public void Set(string name, bool value) => Set(Hash(name), value);
    public void Set(string name, string value) => Set(Hash(name), value);
    public void Set(string name, Vector3 value) => Set(Hash(name), value);
    public void Set(string name, Quaternion value) => Set(Hash(name), value);
    public void Set(string name, byte[] value) => Set(Hash(name), value);
    public void Set(string name, ZDOID id) => Set(GetHashZDOID(name), id);

    public void Set(int hash, float value) { if (Put(m_floats, hash, value)) IncreaseDataRevision(); }
    public void Set(int hash, Vector3 value) { if (Put(m_vec3, hash, value)) IncreaseDataRevision(); }
    public void Set(int hash, Quaternion value) { if (Put(m_quats, hash, value)) IncreaseDataRevision(); }
    public void Set(int hash, int value, bool okForNotOwner = false) { if (Put(m_ints, hash, value)) IncreaseDataRevision(); }
    public void Set(int hash, bool value) => Set(hash, value ? 1 : 0);
    public void Set(int hash, long value) { if (Put(m_longs, hash, value)) IncreaseDataRevision(); }
    public void Set(int hash, string value) { if (Put(m_strings, hash, value ?? "")) IncreaseDataRevision(); }

    public void Set(int hash, byte[] value)
    {
        if (ZDOExtraData.SetByteArray(m_uid, hash, value)) IncreaseDataRevision();
    }

    public void Set(KeyValuePair<int, int> hashPair, ZDOID id)
    {
        Set(hashPair.Key, id.UserID);
        Set(hashPair.Value, (long)id.ID);
    }

    private static bool Put<T>(Dictionary<int, T> d, int hash, T value)
    {
        if (d.TryGetValue(hash, out T old) && EqualityComparer<T>.Default.Equals(old, value)) return false;
        d[hash] = value;
        return true;
    }

    public float GetFloat(string name, float defaultValue = 0f) => GetFloat(Hash(name), defaultValue);
    public int GetInt(string name, int defaultValue = 0) => GetInt(Hash(name), defaultValue);
    public long GetLong(string name, long defaultValue = 0L) => GetLong(Hash(name), defaultValue);
    public bool GetBool(string name, bool defaultValue = false) => GetBool(Hash(name), defaultValue);
    public string GetString(string name, string defaultValue = "") => GetString(Hash(name), defaultValue);
    public Vector3 GetVec3(string name, Vector3 defaultValue) => GetVec3(Hash(name), defaultValue);
    public bool GetVec3(string name, out Vector3 value) => GetVec3(Hash(name), out value);
    public Quaternion GetQuaternion(string name, Quaternion defaultValue) => GetQuaternion(Hash(name), defaultValue);
    public byte[] GetByteArray(string name, byte[] defaultValue = null) => GetByteArray(Hash(name), defaultValue);
    public ZDOID GetZDOID(string name) => GetZDOID(GetHashZDOID(name));

    public float GetFloat(int hash, float defaultValue = 0f) => m_floats.TryGetValue(hash, out float v) ? v : defaultValue;
    public int GetInt(int hash, int defaultValue = 0) => m_ints.TryGetValue(hash, out int v) ? v : defaultValue;
    public long GetLong(int hash, long defaultValue = 0L) => m_longs.TryGetValue(hash, out long v) ? v : defaultValue;
    public bool GetBool(int hash, bool defaultValue = false) => m_ints.TryGetValue(hash, out int v) ? v != 0 : defaultValue;
    public string GetString(int hash, string defaultValue = "") => m_strings.TryGetValue(hash, out string v) ? v : defaultValue;
    public Vector3 GetVec3(int hash, Vector3 defaultValue) => m_vec3.TryGetValue(hash, out Vector3 v) ? v : defaultValue;
    public bool GetVec3(int hash, out Vector3 value) => m_vec3.TryGetValue(hash, out value);
    public Quaternion GetQuaternion(int hash, Quaternion defaultValue) => m_quats.TryGetValue(hash, out Quaternion v) ? v : defaultValue;
    public byte[] GetByteArray(int hash, byte[] defaultValue = null) => ZDOExtraData.GetByteArray(m_uid, hash) ?? defaultValue;

    public ZDOID GetZDOID(KeyValuePair<int, int> hashPair)
    {
        long user = GetLong(hashPair.Key);
        uint id = (uint)GetLong(hashPair.Value);
        return user == 0L || id == 0u ? ZDOID.None : new ZDOID(user, id);
    }

    public bool RemoveFloat(int hash) { if (!m_floats.Remove(hash)) return false; IncreaseDataRevision(); return true; }
    public bool RemoveFloat(string name) => RemoveFloat(Hash(name));
    public bool RemoveInt(int hash) { if (!m_ints.Remove(hash)) return false; IncreaseDataRevision(); return true; }
    public bool RemoveLong(int hash) { if (!m_longs.Remove(hash)) return false; IncreaseDataRevision(); return true; }
    public bool RemoveVec3(int hash) { if (!m_vec3.Remove(hash)) return false; IncreaseDataRevision(); return true; }

    // --- connections (portals, sync transforms) ----------------------------------------------

    public ZDOID GetConnectionZDOID(ZDOExtraData.ConnectionType type)
        => ZDOExtraData.GetConnectionType(m_uid) == type ? ZDOExtraData.GetConnectionZDOID(m_uid) : ZDOID.None;

    public void SetConnection(ZDOExtraData.ConnectionType type, ZDOID target)
    {
        if (ZDOExtraData.SetConnection(m_uid, type, target)) IncreaseDataRevision();
    }

    // --- wire form: the values (not owner, prefab or position) -------------------------------

    public void Serialize(ZPackage pkg)
    {
        // The stub writes each value type in a fixed order, as a count followed by key/value
        // pairs. This is not the game's byte layout, so data written by one cannot be read by the
        // other.
        pkg.Write(m_floats.Count);
        foreach (var kv in m_floats) { pkg.Write(kv.Key); pkg.Write(kv.Value); }
        pkg.Write(m_vec3.Count);
        foreach (var kv in m_vec3) { pkg.Write(kv.Key); pkg.Write(kv.Value); }
        pkg.Write(m_quats.Count);
        foreach (var kv in m_quats) { pkg.Write(kv.Key); pkg.Write(kv.Value); }
        pkg.Write(m_ints.Count);
        foreach (var kv in m_ints) { pkg.Write(kv.Key); pkg.Write(kv.Value); }
        pkg.Write(m_longs.Count);
        foreach (var kv in m_longs) { pkg.Write(kv.Key); pkg.Write(kv.Value); }
        pkg.Write(m_strings.Count);
        foreach (var kv in m_strings) { pkg.Write(kv.Key); pkg.Write(kv.Value); }
        var bytes = ZDOExtraData.GetByteArrays(m_uid);
        pkg.Write(bytes.Count);
        foreach (var kv in bytes) { pkg.Write(kv.Key); pkg.Write(kv.Value); }
        pkg.Write((int)ZDOExtraData.GetConnectionType(m_uid));
        pkg.Write(ZDOExtraData.GetConnectionZDOID(m_uid));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Deserialize(ZPackage pkg)
    {
        m_floats.Clear(); m_vec3.Clear(); m_quats.Clear(); m_ints.Clear(); m_longs.Clear(); m_strings.Clear();
        ZDOExtraData.ClearByteArrays(m_uid);
        for (int n = pkg.ReadInt(); n > 0; n--) { int k = pkg.ReadInt(); m_floats[k] = pkg.ReadSingle(); }
        for (int n = pkg.ReadInt(); n > 0; n--) { int k = pkg.ReadInt(); m_vec3[k] = pkg.ReadVector3(); }
        for (int n = pkg.ReadInt(); n > 0; n--) { int k = pkg.ReadInt(); m_quats[k] = pkg.ReadQuaternion(); }
        for (int n = pkg.ReadInt(); n > 0; n--) { int k = pkg.ReadInt(); m_ints[k] = pkg.ReadInt(); }
        for (int n = pkg.ReadInt(); n > 0; n--) { int k = pkg.ReadInt(); m_longs[k] = pkg.ReadLong(); }
        for (int n = pkg.ReadInt(); n > 0; n--) { int k = pkg.ReadInt(); m_strings[k] = pkg.ReadString(); }
        for (int n = pkg.ReadInt(); n > 0; n--) { int k = pkg.ReadInt(); ZDOExtraData.SetByteArray(m_uid, k, pkg.ReadByteArray()); }
        var type = (ZDOExtraData.ConnectionType)pkg.ReadInt();
        ZDOID target = pkg.ReadZDOID();
        if (type != ZDOExtraData.ConnectionType.None) ZDOExtraData.SetConnection(m_uid, type, target);
    }

    // Network form: id-less header (owner, revisions, prefab, placement, flags) then the values.
    internal void WriteState(ZPackage pkg)
    {
        pkg.Write(m_owner);
        pkg.Write(DataRevision);
        pkg.Write((int)OwnerRevision);
        pkg.Write(m_prefab);
        pkg.Write(m_position);
        pkg.Write(m_rotation);
        pkg.Write(Persistent);
        pkg.Write(Distant);
        pkg.Write((int)Type);
        Serialize(pkg);
    }

    internal void ReadState(ZPackage pkg)
    {
        m_owner = pkg.ReadLong();
        DataRevision = pkg.ReadUInt();
        OwnerRevision = (ushort)pkg.ReadInt();
        m_prefab = pkg.ReadInt();
        Vector3 pos = pkg.ReadVector3();
        m_rotation = pkg.ReadQuaternion();
        Persistent = pkg.ReadBool();
        Distant = pkg.ReadBool();
        Type = (ObjectType)pkg.ReadInt();
        Deserialize(pkg);
        InternalSetPosition(pos);
    }

    internal void Init(ZDOID id, Vector3 position)
    {
        m_uid = id;
        m_position = position;
        m_sector = ZoneSystem.GetZone(position);
    }

    internal void SetOutsideZones(bool outside) => OutsideZones = outside;
}
