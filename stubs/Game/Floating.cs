// Stand-in for the game's Floating (game): buoyancy and the liquid level lookups over the live water volumes.
using System.Runtime.CompilerServices;
using UnityEngine;

public class Floating : MonoBehaviour
{
    private float m_waterLevel = -10000f;

    /// <summary>
    /// Ignores waveFactor and type, unlike the game: there are no waves and no tar, just the
    /// highest flat water surface over the point.
    /// </summary>
    public static float GetLiquidLevel(Vector3 p, float waveFactor = 1f, LiquidType type = LiquidType.All)
    {
        WaterVolume volume = null;
        return GetWaterLevel(p, ref volume);
    }

    public static float GetWaterLevel(Vector3 p, ref WaterVolume previousAndOut)
    {
        float level = -10000f;
        foreach (WaterVolume wv in WaterVolume.Instances)
        {
            if (wv == null) continue;
            Collider c = wv.GetComponent<Collider>();
            if (c != null)
            {
                Bounds b = c.bounds;
                if (p.x < b.min.x || p.x > b.max.x || p.z < b.min.z || p.z > b.max.z) continue;
            }
            float surface = wv.transform.position.y + wv.m_surfaceOffset;
            if (surface > level) { level = surface; previousAndOut = wv; }
        }
        return level;
    }

    private void FixedUpdate()
    {
        SetLiquidLevel(GetLiquidLevel(transform.position, 1f, LiquidType.Water), LiquidType.Water, null);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetLiquidLevel(float level, LiquidType type, Component liquidObj)
    {
        if (type == LiquidType.Water) m_waterLevel = level;
    }
}
