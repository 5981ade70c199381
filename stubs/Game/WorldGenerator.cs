// Stand-in for the game's WorldGenerator (game): a plain seeded terrain - noise heights and biomes by distance from the centre.
using System.Runtime.CompilerServices;
using UnityEngine;

public class WorldGenerator
{
    public static WorldGenerator instance;

    public World m_world;
    private float m_offset0;
    private float m_offset1;
    private float m_offset2;

    public WorldGenerator(World world)
    {
        m_world = world;
        var random = new System.Random(world.m_seed);
        m_offset0 = random.Next(-10000, 10000);
        m_offset1 = random.Next(-10000, 10000);
        m_offset2 = random.Next(-10000, 10000);
        if (!world.m_menu) instance = this;
    }

    public static double WorldAngle(float wx, float wy) => System.Math.Sin(System.Math.Atan2(wx, wy) * 20.0);

    public static bool IsAshlands(float x, float y)
        => new Vector2(x, y + 4000f).magnitude > 12000f + (float)WorldAngle(x, y) * 100f;

    public static bool IsDeepnorth(float x, float y)
        => new Vector2(x, y - 4000f).magnitude > 12000f + (float)WorldAngle(x, y) * 100f;

    public static float GetAshlandsOceanGradient(Vector3 pos)
        => (new Vector2(pos.x, pos.z + 4000f).magnitude - 12000f - (float)WorldAngle(pos.x, pos.z) * 100f) / 300f;

    /// <summary>
    /// oceanLevel and waterAlwaysOcean are ignored in this stub, so no point is ever given as
    /// Ocean. The game's generator uses them to return Ocean for low ground.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public Heightmap.Biome GetBiome(float wx, float wy, float oceanLevel = 0.02f, bool waterAlwaysOcean = false)
    {
        if (m_world != null && m_world.m_menu) return Heightmap.Biome.Meadows;
        if (IsAshlands(wx, wy)) return Heightmap.Biome.AshLands;
        float distance = new Vector2(wx, wy).magnitude;
        return distance < 2000f + Mathf.PerlinNoise((m_offset0 + wx) * 0.001f, (m_offset0 + wy) * 0.001f) * 1000f
            ? Heightmap.Biome.Meadows : Heightmap.Biome.BlackForest;
    }

    public Heightmap.Biome GetBiome(Vector3 point) => GetBiome(point.x, point.z);

    public BiomeSector GetBiomeSector(Vector3 point, bool refreshSector)
        => new BiomeSector { Biome = GetBiome(point) };

    private float GetBaseHeight(float wx, float wy, bool menuTerrain)
    {
        float h = Mathf.PerlinNoise((m_offset0 + wx) * 0.002f, (m_offset1 + wy) * 0.002f) * 0.6f
                  + Mathf.PerlinNoise((m_offset1 + wx) * 0.01f, (m_offset2 + wy) * 0.01f) * 0.1f;
        return menuTerrain ? h * 0.5f : h;
    }

    public float GetHeight(float wx, float wy) => GetBaseHeight(wx, wy, m_world != null && m_world.m_menu) * 200f;
}
