// Stand-in for the game's DistantFogEmitter (game): far fog banks drawn as particles.
using UnityEngine;

public class DistantFogEmitter : MonoBehaviour
{
    public int m_particles = 100;
    public float m_waterSpawnChance = 0.5f;
}
