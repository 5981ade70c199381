// Stand-in for the game's Procreation (game): a tamed animal's breeding rules and its pregnancy kept in its ZDO.
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Procreation : MonoBehaviour
{
    public float m_updateInterval = 10f;
    public float m_totalCheckRange = 10f;
    public int m_maxCreatures = 4;
    public float m_partnerCheckRange = 3f;
    public float m_pregnancyChance = 0.5f;
    public float m_pregnancyDuration = 10f;
    public int m_requiredLovePoints = 4;
    public GameObject m_offspring;
    public int m_minOffspringLevel;
    public float m_spawnOffset = 2f;
    public float m_spawnOffsetMax;
    public bool m_spawnRandomDirection;
    public GameObject m_seperatePartner;
    public GameObject m_noPartnerOffspring;

    private ZNetView m_nview;
    private Character m_character;
    private Tameable m_tameable;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_character = GetComponent<Character>();
        m_tameable = GetComponent<Tameable>();
        InvokeRepeating(nameof(Procreate), UnityEngine.Random.Range(m_updateInterval, m_updateInterval + m_updateInterval * 0.5f), m_updateInterval);
    }

    // The owner of a tamed animal gathers love points while a partner is near and the herd is small, becomes pregnant,
    // and gives birth once the pregnancy has lasted m_pregnancyDuration seconds.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Procreate()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner() || m_character == null || !m_character.IsTamed()) return;
        if (m_offspring == null || ZNet.instance == null) return;
        ZDO zdo = m_nview.GetZDO();
        long now = ZNet.instance.GetTime().Ticks;
        long pregnantAt = zdo.GetLong(ZDOVars.s_pregnant, 0L);
        if (pregnantAt != 0L)
        {
            if (now - pregnantAt < (long)(m_pregnancyDuration * TimeSpan.TicksPerSecond)) return;
            zdo.Set(ZDOVars.s_pregnant, 0L);
            Vector3 dir = m_spawnRandomDirection ? Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f) * Vector3.forward : transform.forward;
            float offset = m_spawnOffsetMax > 0f ? UnityEngine.Random.Range(m_spawnOffset, m_spawnOffsetMax) : m_spawnOffset;
            // No birth effect is played in this stub, unlike the game's version, which creates its
            // birth effects where the child appears.
            GameObject child = Instantiate(m_offspring, transform.position - dir * offset, Quaternion.identity);
            Character c = child.GetComponent<Character>();
            if (c != null) { c.SetTamed(true); c.SetLevel(Mathf.Max(m_minOffspringLevel, m_character.GetLevel())); }
            return;
        }
        // Only the chance roll can stop mating here; the game's version also gives up while the
        // animal is alerted or hungry.
        if (UnityEngine.Random.value <= m_pregnancyChance) return;
        GameObject self = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(Utils.GetPrefabName(gameObject)) : null;
        if (self == null) return;
        int herd = SpawnSystem.GetNrOfInstances(self, transform.position, m_totalCheckRange)
                   + SpawnSystem.GetNrOfInstances(m_offspring, transform.position, m_totalCheckRange);
        if (herd >= m_maxCreatures) return;
        GameObject partner = m_seperatePartner != null ? m_seperatePartner : self;
        int partners = SpawnSystem.GetNrOfInstances(partner, transform.position, m_partnerCheckRange, false, true);
        if (m_seperatePartner == null ? partners < 2 : partners < 1) return;
        // Love points are added silently in this stub, whereas the game's version plays its love
        // effects at this step.
        int love = zdo.GetInt(ZDOVars.s_lovePoints, 0) + 1;
        if (love >= m_requiredLovePoints)
        {
            love = 0;
            zdo.Set(ZDOVars.s_pregnant, now);
        }
        zdo.Set(ZDOVars.s_lovePoints, love);
    }
}
