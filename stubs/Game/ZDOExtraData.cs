// Stand-in for the game's ZDOExtraData (game): the per-ZDO byte-array and connection stores, keyed by ZDOID.
using System.Collections.Generic;
using System.Reflection;

public static class ZDOExtraData
{
    public enum ConnectionType
    {
        None,
        Portal,
        SyncTransform
    }

    // The game's stores, read by name: which value hashes each ZDO holds a byte array under (live, and as of the
    // last PrepareSave). The values themselves are kept in s_byteArrayValues.
    private static Dictionary<ZDOID, BinarySearchDictionary<int, byte[]>> s_byteArrays = new Dictionary<ZDOID, BinarySearchDictionary<int, byte[]>>();
    private static Dictionary<ZDOID, BinarySearchDictionary<int, byte[]>> s_saveByteArrays = new Dictionary<ZDOID, BinarySearchDictionary<int, byte[]>>();
    private static readonly Dictionary<ZDOID, Dictionary<int, byte[]>> s_byteArrayValues = new Dictionary<ZDOID, Dictionary<int, byte[]>>();
    private static readonly Dictionary<ZDOID, KeyValuePair<ConnectionType, ZDOID>> s_connections = new Dictionary<ZDOID, KeyValuePair<ConnectionType, ZDOID>>();

    // BinarySearchDictionary offers ContainsKey only; its key list is filled here so the stores answer it.
    private static readonly FieldInfo s_keyList = typeof(BinarySearchDictionary<int, byte[]>).GetField("m_keys", BindingFlags.Instance | BindingFlags.NonPublic);

    private static BinarySearchDictionary<int, byte[]> KeysOf(IEnumerable<int> hashes)
    {
        var store = new BinarySearchDictionary<int, byte[]>();
        if (s_keyList?.GetValue(store) is List<int> keys)
        {
            keys.AddRange(hashes);
            keys.Sort();
        }
        return store;
    }

    internal static bool SetByteArray(ZDOID id, int hash, byte[] value)
    {
        if (!s_byteArrayValues.TryGetValue(id, out Dictionary<int, byte[]> values))
        {
            if (value == null) return false;
            s_byteArrayValues[id] = values = new Dictionary<int, byte[]>();
        }
        if (values.TryGetValue(hash, out byte[] old) && ReferenceEquals(old, value)) return false;
        if (value == null && !values.Remove(hash)) return false;
        if (value != null) values[hash] = value;
        // The game keeps each byte array inside its s_byteArrays entry; here that entry is rebuilt
        // on every change as a sorted list of hashes with no arrays, so the arrays can be read
        // back only through GetByteArray or GetByteArrays.
        s_byteArrays[id] = KeysOf(values.Keys);
        return true;
    }

    internal static byte[] GetByteArray(ZDOID id, int hash)
        => s_byteArrayValues.TryGetValue(id, out Dictionary<int, byte[]> values) && values.TryGetValue(hash, out byte[] v) ? v : null;

    internal static List<KeyValuePair<int, byte[]>> GetByteArrays(ZDOID id)
        => s_byteArrayValues.TryGetValue(id, out Dictionary<int, byte[]> values)
            ? new List<KeyValuePair<int, byte[]>>(values) : new List<KeyValuePair<int, byte[]>>();

    internal static void ClearByteArrays(ZDOID id)
    {
        s_byteArrayValues.Remove(id);
        s_byteArrays.Remove(id);
    }

    internal static void Release(ZDOID id)
    {
        ClearByteArrays(id);
        s_connections.Remove(id);
    }

    // Snapshot of the byte-array stores that a save writes (ZDOMan.PrepareSave).
    internal static void PrepareSave()
    {
        s_saveByteArrays = new Dictionary<ZDOID, BinarySearchDictionary<int, byte[]>>();
        // Like the live store, this snapshot holds the hashes of each ZDO but none of the arrays.
        foreach (var kv in s_byteArrayValues) s_saveByteArrays[kv.Key] = KeysOf(kv.Value.Keys);
    }

    public static ConnectionType GetConnectionType(ZDOID id)
        => s_connections.TryGetValue(id, out var c) ? c.Key : ConnectionType.None;

    internal static ZDOID GetConnectionZDOID(ZDOID id)
        => s_connections.TryGetValue(id, out var c) ? c.Value : ZDOID.None;

    public static bool SetConnection(ZDOID id, ConnectionType type, ZDOID target)
    {
        if (s_connections.TryGetValue(id, out var c) && c.Key == type && c.Value == target) return false;
        if (type == ConnectionType.None) s_connections.Remove(id);
        else s_connections[id] = new KeyValuePair<ConnectionType, ZDOID>(type, target);
        return true;
    }
}
