// Stand-in for the game's ImpactEffect (game): effects on collisions (plain).
using System.Runtime.CompilerServices;
using UnityEngine;

public class ImpactEffect : MonoBehaviour
{
    public float m_minVelocity;
    public LayerMask m_triggerMask;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnCollisionEnter(Collision info) { }
}
