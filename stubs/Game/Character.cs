// Stand-in for the game's Character (game): creature state, health and tame state kept in its ZDO, movement tuning fields and the patched motion steps.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Character : MonoBehaviour, Hoverable, IDestructible
{
    public enum Faction { Players, AnimalsVeg, Boss, Dverger, PlayerSpawned, TrainingDummy, ForestMonsters }

    private static readonly List<Character> s_characters = new List<Character>();

    public string m_name = "";
    public Faction m_faction;
    public bool m_boss;
    public float m_health = 10f;
    public float m_walkSpeed = 1.6f;
    public float m_runSpeed = 4f;
    public float m_swimSpeed = 2f;
    public float m_turnSpeed = 300f;
    public float m_runTurnSpeed = 300f;
    public float m_swimTurnSpeed = 100f;
    public float m_swimDepth = 2f;
    public int InNumShipVolumes;

    private ZNetView m_nview;
    private SEMan m_seman;
    private GameObject m_visual;
    private Rigidbody m_body;
    private Rigidbody m_lastGroundBody;
    private Animator m_animator;
    private Quaternion m_lookYaw = Quaternion.identity;
    private Vector3 m_lastGroundNormal = Vector3.up;
    private float m_cashedInLiquidDepth;
    private float m_localHealth = -1f;
    private float m_staggerDamage;
    private int m_level = 1;
    private bool m_tamed;
    private bool m_dead;
    private bool m_onGround = true;
    private bool m_run;
    private bool m_walk;
    private Vector3 m_moveDir;
    private Vector3 m_currentVel;
    private float m_liquidLevel = -10000f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_visual = gameObject;
        m_body = GetComponent<Rigidbody>();
        m_animator = GetComponentInChildren<Animator>();
        m_seman = new SEMan(this, m_nview);
        s_characters.Add(this);
    }

    protected virtual void OnDestroy() { s_characters.Remove(this); }

    protected virtual void FixedUpdate()
    {
        if (m_nview != null && m_nview.IsValid() && !m_nview.IsOwner()) return;
        CustomFixedUpdate(Time.fixedDeltaTime);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CustomFixedUpdate(float fixedDeltaTime)
    {
        CalculateLiquidDepth();
        UpdateMotion(fixedDeltaTime);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateMotion(float dt)
    {
        Vector3 target = m_moveDir * (IsSwimming() ? m_swimSpeed : m_run ? m_runSpeed : m_walkSpeed);
        if (IsSwimming())
        {
            UpdateSwimming(dt);
            AddPushbackForce(ref m_currentVel);
        }
        else
        {
            ApplyGroundForce(ref m_currentVel, target);
            if (m_onGround) ApplySlide(dt, ref m_currentVel, target, m_run);
        }
        transform.position += new Vector3(m_currentVel.x, 0f, m_currentVel.z) * dt;
        m_currentVel.y = Mathf.MoveTowards(m_currentVel.y, 0f, 20f * dt);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateSwimming(float dt)
    {
        m_currentVel = Vector3.Lerp(m_currentVel, m_moveDir * m_swimSpeed, Mathf.Clamp01(dt * 2f));
        float surface = m_liquidLevel - m_swimDepth;
        if (transform.position.y < surface) m_currentVel.y = 0f;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void CalculateLiquidDepth()
    {
        m_liquidLevel = Floating.GetLiquidLevel(transform.position, 1f, LiquidType.All);
        m_cashedInLiquidDepth = Mathf.Max(0f, m_liquidLevel - transform.position.y);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void ApplyGroundForce(ref Vector3 vel, Vector3 targetVel)
    {
        vel.x = targetVel.x;
        vel.z = targetVel.z;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void AddPushbackForce(ref Vector3 velocity) { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private float GetSlideAngle() => 38f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void ApplySlide(float dt, ref Vector3 currentVel, Vector3 bodyVel, bool running)
    {
        // Ground steeper than the slide angle pushes the character down it.
        if (Vector3.Angle(Vector3.up, m_lastGroundNormal) > GetSlideAngle())
            currentVel += Vector3.ProjectOnPlane(Vector3.down, m_lastGroundNormal) * dt;
    }

    public static List<Character> GetAllCharacters() => s_characters;

    public static void GetCharactersInRange(Vector3 point, float radius, List<Character> characters)
    {
        foreach (Character c in s_characters)
            if (c != null && Vector3.Distance(c.transform.position, point) < radius) characters.Add(c);
    }

    public virtual bool IsPlayer() => this is Player;
    public Faction GetFaction() => m_faction;
    public bool IsBoss() => m_boss;
    public bool IsOwner() => m_nview != null && m_nview.IsValid() && m_nview.IsOwner();
    public ZDOID GetZDOID() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().m_uid : ZDOID.None;
    public BaseAI GetBaseAI() => GetComponent<BaseAI>();
    public SEMan GetSEMan() => m_seman;
    public float GetRadius() { var c = GetComponent<CapsuleCollider>(); return c != null ? c.radius : 0.5f; }
    public Vector3 GetCenterPoint() => transform.position + Vector3.up * GetRadius();
    public virtual string GetHoverName() => m_name;
    public virtual string GetHoverText() => m_name;
    public DestructibleType GetDestructibleType() => DestructibleType.Default;

    private ZDO Zdo => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO() : null;

    public float GetMaxHealth() { var z = Zdo; return z != null ? z.GetFloat(ZDOVars.s_maxHealth, m_health) : m_health; }

    public float GetHealth()
    {
        var z = Zdo;
        if (z != null) return z.GetFloat(ZDOVars.s_health, GetMaxHealth());
        return m_localHealth < 0f ? GetMaxHealth() : m_localHealth;
    }

    public void SetHealth(float health)
    {
        health = Mathf.Clamp(health, 0f, GetMaxHealth());
        var z = Zdo;
        if (z != null) z.Set(ZDOVars.s_health, health); else m_localHealth = health;
        if (health <= 0f && !m_dead) OnDeath();
    }

    public float GetHealthPercentage() => GetMaxHealth() > 0f ? GetHealth() / GetMaxHealth() : 0f;
    public bool IsDead() => m_dead;

    public int GetLevel() { var z = Zdo; return z != null ? z.GetInt(ZDOVars.s_level, m_level) : m_level; }
    public void SetLevel(int level) { m_level = level; Zdo?.Set(ZDOVars.s_level, level); }
    public bool IsTamed() { var z = Zdo; return z != null ? z.GetBool(ZDOVars.s_tamed, m_tamed) : m_tamed; }
    public void SetTamed(bool tamed) { m_tamed = tamed; Zdo?.Set(ZDOVars.s_tamed, tamed); }

    public void Damage(HitData hit) { RPC_Damage(0L, hit); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_Damage(long sender, HitData hit)
    {
        if (hit == null || IsDead()) return;
        ApplyDamage(hit, true, true);
        AddStaggerDamage(hit.GetTotalDamage(), hit.m_dir);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ApplyDamage(HitData hit, bool showDamageText, bool triggerEffects)
    {
        if (IsDead()) return;
        float damage = hit.GetTotalDamage();
        if (damage <= 0f) return;
        SetHealth(GetHealth() - damage);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void AddStaggerDamage(float damage, Vector3 forceDirection)
    {
        if (damage > 0f) m_staggerDamage += damage;
    }

    public float GetStaggerPercentage() => GetMaxHealth() > 0f ? Mathf.Clamp01(m_staggerDamage / GetMaxHealth()) : 0f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnDeath()
    {
        m_dead = true;
        if (!IsPlayer()) Destroy(gameObject);
    }

    public virtual void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null, bool showInCenter = false) { }

    public bool CanMove() => !IsDead();
    public bool HaveRider() { var s = GetComponent<Tameable>(); return s != null && s.m_saddle != null && s.m_saddle.HaveValidUser(); }
    public bool InAttack() => false;
    public bool InDodge() => false;
    public bool InEmote() => false;
    public bool InMinorAction() => false;
    public virtual bool IsAttached() => false;
    public bool IsKnockedBack() => false;
    public bool IsStaggering() => false;
    public bool IsOnGround() => m_onGround && !IsSwimming();
    public bool IsSwimming() => m_cashedInLiquidDepth > m_swimDepth;
    public void SetMoveDir(Vector3 dir) { m_moveDir = dir; }
    public void SetRun(bool run) { m_run = run; }
    public void SetWalk(bool walk) { m_walk = walk; }
    /// <summary>
    /// This stub uses a fixed upward speed of 8, where the game uses the character's jump force.
    /// </summary>
    public void Jump(bool force = false) { if (m_onGround || force) m_currentVel.y = 8f; }
    public void ForceJump(Vector3 vel, bool effects = true) { m_currentVel = vel; }
}
