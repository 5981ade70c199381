// Stand-in for the game's BinarySearchDictionary (game): a dictionary kept as a sorted key list.
using System.Collections.Generic;

public class BinarySearchDictionary<TKey, TValue>
{
    private readonly List<TKey> m_keys = new List<TKey>();

    public bool ContainsKey(TKey key) => m_keys.BinarySearch(key) >= 0;
}
