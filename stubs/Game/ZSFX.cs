// Stand-in for the game's ZSFX (game): a sound effect with a volume modifier.
using System.Runtime.CompilerServices;
using UnityEngine;

public class ZSFX : MonoBehaviour
{
    private float m_volumeModifier = 1f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
    }

    public float GetVolumeModifier() => m_volumeModifier;

    public void SetVolumeModifier(float v) => m_volumeModifier = v;
}
