// Stand-in for the game's ZDOExtraData (game): the per-ZDO byte-array and connection stores, keyed by ZDOID.
using System.Collections.Generic;

public static class ZDOExtraData
{
    public enum ConnectionType
    {
        None,
        Portal,
        SyncTransform
    }

    private static Dictionary<ZDOID, BinarySearchDictionary<int, byte[]>> s_byteArrays = new Dictionary<ZDOID, BinarySearchDictionary<int, byte[]>>();
    private static Dictionary<ZDOID, BinarySearchDictionary<int, byte[]>> s_saveByteArrays = new Dictionary<ZDOID, BinarySearchDictionary<int, byte[]>>();
    private static readonly Dictionary<ZDOID, KeyValuePair<ConnectionType, ZDOID>> s_connections = new Dictionary<ZDOID, KeyValuePair<ConnectionType, ZDOID>>();

    internal static bool SetByteArray(ZDOID id, int hash, byte[] value)
    {
        if (!s_byteArrays.TryGetValue(id, out var values))
        {
            if (value == null) return false;
            s_byteArrays[id] = values = new BinarySearchDictionary<int, byte[]>();
        }
        if (values.TryGetValue(hash, out byte[] old) && ReferenceEquals(old, value)) return false;
        if (value == null) values.Remove(hash);
        else values[hash] = value;
        return true;
    }

    internal static byte[] GetByteArray(ZDOID id, int hash)
        => s_byteArrays.TryGetValue(id, out var values) && values.TryGetValue(hash, out byte[] v) ? v : null;

    internal static List<KeyValuePair<int, byte[]>> GetByteArrays(ZDOID id)
    {
        var list = new List<KeyValuePair<int, byte[]>>();
        if (s_byteArrays.TryGetValue(id, out var values))
            foreach (KeyValuePair<int, byte[]> kv in values) list.Add(kv);
        return list;
    }

    internal static void ClearByteArrays(ZDOID id) => s_byteArrays.Remove(id);

    internal static void Release(ZDOID id)
    {
        s_byteArrays.Remove(id);
        s_connections.Remove(id);
    }

    // Snapshot of the byte-array stores that a save writes (ZDOMan.PrepareSave).
    internal static void PrepareSave()
    {
        s_saveByteArrays = new Dictionary<ZDOID, BinarySearchDictionary<int, byte[]>>();
        foreach (var kv in s_byteArrays)
        {
            var copy = new BinarySearchDictionary<int, byte[]>();
            foreach (KeyValuePair<int, byte[]> v in kv.Value) copy[v.Key] = v.Value;
            s_saveByteArrays[kv.Key] = copy;
        }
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
