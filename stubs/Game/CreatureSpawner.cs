// Stand-in for the game's CreatureSpawner (game): a spawn point that creates its creature.
using System.Runtime.CompilerServices;
using UnityEngine;

public class CreatureSpawner : MonoBehaviour
{
    public GameObject m_creaturePrefab;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private ZNetView Spawn()
    {
        if (m_creaturePrefab == null) return null;
        GameObject go = Instantiate(m_creaturePrefab, transform.position, transform.rotation);
        return go.GetComponent<ZNetView>();
    }
}
