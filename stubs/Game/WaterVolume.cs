// Stand-in for the game's WaterVolume (game): a body of water with its surface renderer; all live ones are listed.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class WaterVolume : MonoBehaviour
{
    public static List<WaterVolume> Instances { get; } = new List<WaterVolume>();

    public MeshRenderer m_waterSurface;
    public bool m_useGlobalWind = true;
    public float m_forceDepth = -1f;
    public float m_surfaceOffset;

    private void Awake()
    {
        Instances.Add(this);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
    }

    private void OnDestroy()
    {
        Instances.Remove(this);
    }
}
