// Stand-in for the game's ReflectionUpdate (game): the two ocean reflection probes.
using UnityEngine;

public class ReflectionUpdate : MonoBehaviour
{
    public static ReflectionUpdate instance;

    public ReflectionProbe m_probe1;
    public ReflectionProbe m_probe2;

    private void Awake() { instance = this; }
    private void OnDestroy() { if (instance == this) instance = null; }
}
