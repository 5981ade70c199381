// Stand-in for the game's EffectList (game): effect prefabs created together at a position.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class EffectList
{
    public class EffectData
    {
        public GameObject m_prefab;
    }

    public EffectData[] m_effectPrefabs = new EffectData[0];

    [MethodImpl(MethodImplOptions.NoInlining)]
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f, int variant = -1)
    {
        var list = new List<GameObject>();
        foreach (EffectData e in m_effectPrefabs)
        {
            if (e == null || e.m_prefab == null) continue;
            GameObject go = Object.Instantiate(e.m_prefab, basePos, baseRot);
            if (baseParent != null) go.transform.SetParent(baseParent, true);
            list.Add(go);
        }
        return list.ToArray();
    }
}
