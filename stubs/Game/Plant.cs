// Stand-in for the game's Plant (game): a sapling or crop; its plant time is kept in its ZDO and it grows in its biomes.
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Plant : MonoBehaviour, Hoverable
{
    public enum Status { Healthy, WrongBiome }

    public string m_name = "Plant";
    public float m_growTime = 3000f;
    public Heightmap.Biome m_biome;
    public GameObject[] m_grownPrefabs = new GameObject[0];

    private ZNetView m_nview;
    private Status m_status;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview == null || m_nview.GetZDO() == null) return;
        if (m_nview.IsOwner() && m_nview.GetZDO().GetLong(ZDOVars.s_plantTime, 0L) == 0L && ZNet.instance != null)
            m_nview.GetZDO().Set(ZDOVars.s_plantTime, ZNet.instance.GetTime().Ticks);
        InvokeRepeating(nameof(SUpdate), 10f, 10f);
    }

    private double TimeSincePlanted()
    {
        if (ZNet.instance == null || m_nview == null || !m_nview.IsValid()) return 0d;
        DateTime now = ZNet.instance.GetTime();
        return (now - new DateTime(m_nview.GetZDO().GetLong(ZDOVars.s_plantTime, now.Ticks))).TotalSeconds;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetGrowTime() => m_growTime;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateHealth(double timeSincePlanted)
    {
        // Only the biome is checked and timeSincePlanted is ignored here; the game's version can
        // also mark the plant unhealthy for lacking sun, space or cultivated ground.
        m_status = (Heightmap.FindBiome(transform.position) & m_biome) == 0 ? Status.WrongBiome : Status.Healthy;
    }

    // The owner checks the plant's health and turns it into its grown form once the grow time has passed.
    private void SUpdate()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        double t = TimeSincePlanted();
        UpdateHealth(t);
        if (m_status != Status.Healthy || t < GetGrowTime() || m_grownPrefabs.Length == 0) return;
        GameObject grown = m_grownPrefabs[UnityEngine.Random.Range(0, m_grownPrefabs.Length)];
        if (grown != null) Instantiate(grown, transform.position, transform.rotation);
        if (ZNetScene.instance != null) ZNetScene.instance.Destroy(gameObject);
        else Destroy(gameObject);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText() => m_name + (m_status == Status.Healthy ? " ( $piece_plant_healthy )" : " ( $piece_plant_wrongbiome )");

    public string GetHoverName() => m_name;
}
