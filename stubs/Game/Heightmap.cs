// Stand-in for the game's Heightmap (game): a terrain tile with its height grid, biome lookup and rebuild.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Heightmap : MonoBehaviour
{
    /// <summary>
    /// Only some of the game's biome flags; their values match it, and Swamp, Mountain, Plains and
    /// others are missing.
    /// </summary>
    [System.Flags]
    public enum Biome { None = 0, Meadows = 1, BlackForest = 8, AshLands = 32 }

    private static readonly List<Heightmap> s_heightmaps = new List<Heightmap>();

    public int m_width = 32;
    public float m_scale = 1f;
    public bool IsDistantLod;

    private List<float> m_heights = new List<float>();
    private Texture2D m_paintMask;

    private void Awake()
    {
        s_heightmaps.Add(this);
        Generate();
    }

    private void OnDestroy() { s_heightmaps.Remove(this); }

    public static List<Heightmap> GetAllHeightmaps() => s_heightmaps;

    public static Biome FindBiome(Vector3 point) =>
        WorldGenerator.instance != null ? WorldGenerator.instance.GetBiome(point) : Biome.None;

    public static void FindHeightmap(Vector3 point, float radius, List<Heightmap> heightmaps)
    {
        foreach (Heightmap h in s_heightmaps)
        {
            if (h == null) continue;
            float half = h.m_width * h.m_scale * 0.5f + radius;
            Vector3 d = point - h.transform.position;
            if (Mathf.Abs(d.x) <= half && Mathf.Abs(d.z) <= half) heightmaps.Add(h);
        }
    }

    public static bool GetHeight(Vector3 worldPos, out float height)
    {
        var found = new List<Heightmap>();
        FindHeightmap(worldPos, 0f, found);
        height = 0f;
        if (found.Count == 0) return false;
        Heightmap h = found[0];
        Vector3 local = worldPos - h.transform.position;
        int x = Mathf.Clamp(Mathf.RoundToInt(local.x / h.m_scale + h.m_width * 0.5f), 0, h.m_width);
        int y = Mathf.Clamp(Mathf.RoundToInt(local.z / h.m_scale + h.m_width * 0.5f), 0, h.m_width);
        int i = y * (h.m_width + 1) + x;
        height = h.transform.position.y + (i < h.m_heights.Count ? h.m_heights[i] : 0f);
        return true;
    }

    /// <summary>
    /// Heights stay 0 here rather than being built from the world generator as in the game.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool Generate()
    {
        int n = (m_width + 1) * (m_width + 1);
        while (m_heights.Count < n) m_heights.Add(0f);
        return true;
    }

    public void Regenerate() { Generate(); }

    public void Poke(int frames, bool clearOnly) { Regenerate(); }

    public TerrainComp GetAndCreateTerrainCompiler() => GetComponentInChildren<TerrainComp>();
}
