// Stand-in for the game's LocationProxy (game): the network object that spawns a location's content (plain).
using System.Runtime.CompilerServices;
using UnityEngine;

public class LocationProxy : MonoBehaviour
{
    private GameObject m_instance;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool SpawnLocation() => m_instance != null;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnDestroy() { }
}
