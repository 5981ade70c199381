// Stand-in for the game's Growup (game): a young creature that grows up after m_growTime seconds.
using System.Runtime.CompilerServices;
using UnityEngine;

public class Growup : MonoBehaviour
{
    public float m_growTime = 60f;

    private void Start() { InvokeRepeating("GrowUpdate", m_growTime, 5f); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void GrowUpdate() { }
}
