// Stand-in for the game's SpawnSystem (game): zone creature spawning; counts creature instances around a point.
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

public class SpawnSystem : MonoBehaviour
{
    [Serializable]
    public class SpawnData
    {
        public string m_name = "";
        public GameObject m_prefab;
    }

    // Creatures made from the prefab within maxRange of center (anywhere when maxRange is 0 or less).
    public static int GetNrOfInstances(GameObject prefab, Vector3 center, float maxRange, bool eventCreaturesOnly = false, bool procreationOnly = false)
    {
        if (prefab == null) return 0;
        string name = prefab.name;
        int count = 0;
        foreach (Character c in Character.GetAllCharacters())
        {
            if (c == null || Utils.GetPrefabName(c.gameObject) != name) continue;
            if (maxRange > 0f && Vector3.Distance(c.transform.position, center) > maxRange) continue;
            if (procreationOnly && c.GetComponent<Procreation>() == null) continue;
            count++;
        }
        return count;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool IsSpawnPointGood(SpawnData spawn, ref Vector3 spawnPoint) => spawn != null && spawn.m_prefab != null;
}
