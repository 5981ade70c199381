// Stand-in for the game's WearNTear (game): a building piece's health (kept in its ZDO), support, wear and snow.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class WearNTear : MonoBehaviour
{
    public enum MaterialType
    {
        Wood,
        Stone,
        Iron,
        HardWood,
        Marble,
        Ashstone
    }

    private static readonly List<WearNTear> s_allInstances = new List<WearNTear>();

    public GameObject m_new;
    public GameObject m_worn;
    public GameObject m_broken;
    public GameObject m_wet;
    public Renderer m_snow;
    public Renderer m_snowWorn;
    public Renderer m_snowBroken;
    public GameObject[] m_fragmentRoots;
    public List<Renderer> m_nonSolidRenderers = new List<Renderer>();
    public bool m_noRoofWear;
    public bool m_noSupportWear;
    public MaterialType m_materialType;
    public bool m_supports = true;
    public bool m_autoCreateFragments = true;
    public float m_health = 100f;
    public EffectList m_destroyedEffect = new EffectList();
    public EffectList m_hitEffect = new EffectList();
    public EffectList m_switchEffect = new EffectList();

    private ZNetView m_nview;
    private Collider[] m_colliders;
    private float m_support = 1f;
    private float m_healthPercentage = 1f;
    private bool m_haveRoof = true;
    private float m_supportTimer;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview == null || m_nview.GetZDO() == null) return;
        m_nview.Register<HitData>("RPC_Damage", RPC_Damage);
        m_nview.Register("RPC_Remove", RPC_Remove);
        m_nview.Register("RPC_ClearCachedSupport", RPC_ClearCachedSupport);
        m_support = GetMaxSupport();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
        s_allInstances.Add(this);
        UpdateVisual(false);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnDestroy()
    {
        s_allInstances.Remove(this);
    }

    public static List<WearNTear> GetAllInstances() => s_allInstances;

    // --- health --------------------------------------------------------------------------------------

    public float GetHealthPercentage()
    {
        if (m_nview == null || !m_nview.IsValid()) return 1f;
        return Mathf.Clamp01(m_nview.GetZDO().GetFloat(ZDOVars.s_health, m_health) / m_health);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit)
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        m_nview.InvokeRPC("RPC_Damage", hit);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_Damage(long sender, HitData hit)
    {
        if (!m_nview.IsValid() || !m_nview.IsOwner() || hit == null) return;
        // The stub takes the hit's total damage at full value. The game's pieces first scale it by
        // their damage modifiers and check the tool tier.
        if (ApplyDamage(hit.GetTotalDamage(), hit)) m_hitEffect.Create(hit.m_point, Quaternion.identity);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool ApplyDamage(float damage, HitData hitData = null)
    {
        ZDO zdo = m_nview.GetZDO();
        float health = zdo.GetFloat(ZDOVars.s_health, m_health);
        if (health <= 0f || damage <= 0f) return false;
        health -= damage;
        zdo.Set(ZDOVars.s_health, health);
        if (health <= 0f) Destroy(hitData, false);
        else UpdateVisual(true);
        return true;
    }

    /// <summary>
    /// hitData and blockDrop have no effect in this stub, and no resources are dropped. The game's
    /// pieces drop their build resources unless the drop is blocked.
    /// </summary>
    private void Destroy(HitData hitData = null, bool blockDrop = false)
    {
        if (!m_nview.IsValid() || !m_nview.IsOwner()) return;
        m_destroyedEffect.Create(transform.position, transform.rotation);
        // Its chests go with it: the piece's own, or a hold that answers to this piece's view (a ship's).
        foreach (Container c in GetComponentsInChildren<Container>())
            if (c.gameObject == gameObject || c.m_rootObjectOverride == m_nview) c.OnDestroyed();
        if (ZNetScene.instance != null) ZNetScene.instance.Destroy(gameObject);
        else Object.Destroy(gameObject);
    }

    private void RPC_Remove(long sender)
    {
        if (m_nview.IsValid() && m_nview.IsOwner()) Destroy(null, false);
    }

    private void UpdateVisual(bool triggerEffects)
    {
        float pct = GetHealthPercentage();
        if (triggerEffects && pct != m_healthPercentage) m_switchEffect.Create(transform.position, transform.rotation);
        m_healthPercentage = pct;
        if (m_new != null) m_new.SetActive(pct > 0.75f || (m_worn == null && m_broken == null));
        if (m_worn != null) m_worn.SetActive(pct > 0.25f && pct <= 0.75f);
        if (m_broken != null) m_broken.SetActive(pct <= 0.25f);
    }

    // --- support -------------------------------------------------------------------------------------

    private void SetupColliders()
    {
        m_colliders = GetComponentsInChildren<Collider>(true);
    }

    private float GetMaxSupport()
    {
        switch (m_materialType)
        {
            case MaterialType.Stone: return 1000f;
            case MaterialType.Iron: return 1500f;
            case MaterialType.HardWood: return 140f;
            case MaterialType.Marble: return 1500f;
            case MaterialType.Ashstone: return 2000f;
            default: return 100f;
        }
    }

    private float GetSupportLoss()
    {
        switch (m_materialType)
        {
            case MaterialType.Stone: return 100f;
            case MaterialType.Iron: return 20f;
            case MaterialType.HardWood: return 10f;
            case MaterialType.Marble: return 50f;
            case MaterialType.Ashstone: return 30f;
            default: return 10f;
        }
    }

    private void ClearCachedSupport()
    {
        m_colliders = null;
        m_support = GetMaxSupport();
    }

    private void RPC_ClearCachedSupport(long sender) => ClearCachedSupport();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateSupport()
    {
        if (m_colliders == null) SetupColliders();
        float max = GetMaxSupport();
        float ground = ZoneSystem.instance != null ? ZoneSystem.instance.GetGroundHeight(transform.position) : transform.position.y;
        if (transform.position.y - ground < 0.5f)
        {
            m_support = max;
        }
        else
        {
            float best = 0f;
            foreach (WearNTear piece in s_allInstances)
            {
                if (piece == this || !piece.m_supports || (piece.transform.position - transform.position).sqrMagnitude > 4f) continue;
                if (piece.transform.position.y > transform.position.y) continue;
                best = Mathf.Max(best, Mathf.Min(piece.m_support, max) - GetSupportLoss());
            }
            m_support = best;
        }
        if (m_nview.IsOwner()) m_nview.GetZDO().Set(ZDOVars.s_support, m_support);
    }

    // --- wear, cover, weather -------------------------------------------------------------------------

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool HaveRoof() => m_haveRoof;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool IsUnderWater() => ZoneSystem.instance != null && transform.position.y < ZoneSystem.instance.m_waterLevel;

    public void UpdateCover(float dt)
    {
        m_haveRoof = Physics.Raycast(transform.position + Vector3.up * 0.5f, Vector3.up, 100f);
    }

    /// <summary>
    /// The body is empty in this stub, so no Ashlands wear values are ever set on the piece's
    /// materials.
    /// </summary>
    public void UpdateAshlandsMaterialValues(float time)
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateWear(float time)
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        ZDO zdo = m_nview.GetZDO();
        m_supportTimer += Time.deltaTime;
        if (m_supports && m_supportTimer >= 0.5f)
        {
            m_supportTimer = 0f;
            UpdateSupport();
        }
        bool cold = WorldGenerator.IsDeepnorth(transform.position.x, transform.position.z);
        float snow = zdo.GetFloat(ZDOVars.s_snow, 0f);
        float next = cold && !HaveRoof() ? Mathf.Min(1f, snow + Time.deltaTime * 0.01f) : Mathf.Max(0f, snow - Time.deltaTime * 0.05f);
        if (next != snow) zdo.Set(ZDOVars.s_snow, next);
        if (m_supports && !m_noSupportWear && m_support <= 0f) ApplyDamage(m_health * 0.1f * Time.deltaTime);
        if (IsUnderWater() && !m_noRoofWear) ApplyDamage(Time.deltaTime);
    }

    internal void WearUpdate(float time) => UpdateWear(time);
}
