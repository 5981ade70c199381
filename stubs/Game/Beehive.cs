// Stand-in for the game's Beehive (game): a hive whose honey level, progress and last update time are kept in its ZDO.
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Beehive : MonoBehaviour, Hoverable
{
    public int m_maxHoney = 4;
    public float m_secPerUnit = 1200f;

    private ZNetView m_nview;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview == null || !m_nview.IsValid()) return;
        m_nview.Register("RPC_Extract", RPC_Extract);
        InvokeRepeating("UpdateBees", 0f, 10f);
    }

    private int GetHoneyLevel() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetInt(ZDOVars.s_level, 0) : 0;
    /// <summary>
    /// Both checks always pass here; the game checks the hive's biome and that it is not too
    /// covered.
    /// </summary>
    private bool CheckBiome() => true;
    private bool HaveFreeSpace() => true;

    public string GetHoverName() => "Beehive";

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText() => "Beehive ( " + GetHoneyLevel() + " / " + m_maxHoney + " )";

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateBees()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner() || ZNet.instance == null) return;
        if (!CheckBiome() || !HaveFreeSpace()) return;
        ZDO zdo = m_nview.GetZDO();
        DateTime now = ZNet.instance.GetTime();
        DateTime last = new DateTime(zdo.GetLong(ZDOVars.s_lastTime, now.Ticks));
        zdo.Set(ZDOVars.s_lastTime, now.Ticks);
        float product = zdo.GetFloat(ZDOVars.s_product, 0f) + (float)(now - last).TotalSeconds;
        if (m_secPerUnit > 0f && product > m_secPerUnit)
        {
            int units = (int)(product / m_secPerUnit);
            IncreseLevel(units);
            product -= units * m_secPerUnit;
        }
        zdo.Set(ZDOVars.s_product, product);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void IncreseLevel(int i)
    {
        int level = Mathf.Clamp(GetHoneyLevel() + i, 0, m_maxHoney);
        m_nview.GetZDO().Set(ZDOVars.s_level, level);
    }

    /// <summary>
    /// Unlike the game, which also drops honey items and plays an effect, this stub only resets the
    /// level.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_Extract(long caller)
    {
        if (m_nview.IsOwner() && GetHoneyLevel() > 0) m_nview.GetZDO().Set(ZDOVars.s_level, 0);
    }
}
