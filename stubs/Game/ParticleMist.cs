// Stand-in for the game's ParticleMist (game): the mist emitter around the local player; one instance at a time.
using UnityEngine;

public class ParticleMist : MonoBehaviour
{
    private static ParticleMist m_instance;

    private void Awake() { m_instance = this; }
    private void OnDestroy() { if (m_instance == this) m_instance = null; }
}
