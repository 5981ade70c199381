// Stand-in for the game's SmokeSpawner (game): the chimney that puffs smoke unless something blocks it.
using UnityEngine;

public class SmokeSpawner : MonoBehaviour
{
    public bool m_stopFireOnStart;
    public float m_testRadius = 0.5f;

    public bool IsBlocked() => false;
}
