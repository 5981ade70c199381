// Stand-in for the game's DropTable (game): a list of items something can drop.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

[Serializable]
public class DropTable
{
    [Serializable]
    public class DropData
    {
        public GameObject m_item;
    }

    public List<DropData> m_drops = new List<DropData>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public List<GameObject> GetDropList()
    {
        var list = new List<GameObject>();
        foreach (DropData d in m_drops) if (d != null && d.m_item != null) list.Add(d.m_item);
        return list;
    }
}
