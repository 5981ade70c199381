// Stand-in for the game's Floating (game): buoyancy and the liquid level lookups.
using System.Runtime.CompilerServices;
using UnityEngine;

public class Floating : MonoBehaviour
{
    private float m_waterLevel = -10000f;

    public static float GetLiquidLevel(Vector3 p, float waveFactor = 1f, LiquidType type = LiquidType.All) =>
        ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : -10000f;

    public static float GetWaterLevel(Vector3 p, ref WaterVolume previousAndOut) => GetLiquidLevel(p, 1f, LiquidType.Water);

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
