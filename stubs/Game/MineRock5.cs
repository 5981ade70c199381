// Stand-in for the game's MineRock5 (game): a rock deposit of several hit areas, each with its own health.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class MineRock5 : MonoBehaviour
{
    public DropTable m_dropItems;
    private ZNetView m_nview;
    private List<HitArea> m_hitAreas = new List<HitArea>();

    private class HitArea
    {
        public Collider m_collider;
        public float m_health;
    }

    // Each child collider is one section, all with the same health.
    private const float AreaHealth = 2f;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        foreach (Collider c in GetComponentsInChildren<Collider>())
            if (c.gameObject != gameObject) m_hitAreas.Add(new HitArea { m_collider = c, m_health = AreaHealth });
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_Damage(long sender, HitData hit)
    {
        for (int i = 0; i < m_hitAreas.Count; i++)
            if (m_hitAreas[i].m_collider != null && m_hitAreas[i].m_collider.bounds.Contains(hit.m_point)) DamageArea(i, hit);
    }

    // Lowers one area's health by the hit; true when that broke it.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool DamageArea(int hitAreaIndex, HitData hit)
    {
        if (hitAreaIndex < 0 || hitAreaIndex >= m_hitAreas.Count) return false;
        var area = m_hitAreas[hitAreaIndex];
        if (area.m_health <= 0f) return false;
        area.m_health -= hit.GetTotalDamage();
        if (area.m_health > 0f) return false;
        // A broken section drops its loot where it stood.
        if (m_dropItems != null)
            foreach (GameObject drop in m_dropItems.GetDropList())
                Instantiate(drop, area.m_collider.bounds.center, Quaternion.identity);
        return true;
    }
}
