// Stand-in for the game's Sadle (game): the saddle a rider uses to steer a tamed mount, with its own stamina.
using System.Runtime.CompilerServices;
using UnityEngine;

public class Sadle : MonoBehaviour, Interactable, Hoverable, IDoodadController
{
    public string m_hoverText = "";
    public float m_hoverOffset;
    public Transform m_attachPoint;
    public Vector3 m_detachOffset = new Vector3(0f, 0.5f, 0f);
    public string m_attachAnimation = "attach_lox";
    public float m_maxStamina = 100f;
    public float m_runStaminaDrain = 10f;
    public float m_swimStaminaDrain = 10f;
    public float m_staminaRegen = 10f;

    private Character m_character;
    private Tameable m_tambable;
    private Player m_rider;
    /// <summary>
    /// The game's Sadle keeps the mount's stamina in its ZDO. Here it is a plain field, so it is
    /// neither shared with other clients nor saved.
    /// </summary>
    private float m_stamina = -1f;
    private Vector3 m_moveDir;
    private bool m_run;

    private void Awake()
    {
        m_character = GetComponentInParent<Character>();
        m_tambable = GetComponentInParent<Tameable>();
        m_stamina = m_maxStamina;
    }

    private void FixedUpdate()
    {
        if (!UpdateRiding(Time.fixedDeltaTime)) m_stamina = Mathf.Min(m_maxStamina, m_stamina + m_staminaRegen * Time.fixedDeltaTime);
    }

    public Character GetCharacter() => m_character;
    public Tameable GetTameable() => m_tambable;
    public float GetStamina() => m_stamina;
    private void UseStamina(float v) { m_stamina = Mathf.Max(0f, m_stamina - v); }
    public float GetRiderSkill() => m_rider != null ? m_rider.GetSkillLevel(Skills.SkillType.Run) / 100f : 0f;
    public bool HaveValidUser() => m_rider != null && m_rider.GetDoodadController() == (IDoodadController)this;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ApplyControlls(Vector3 moveDir, bool run, bool block)
    {
        m_moveDir = moveDir;
        m_run = run;
    }

    // Moves the mount by the rider's last controls; returns false with no rider.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool UpdateRiding(float dt)
    {
        if (!HaveValidUser() || m_character == null) return false;
        bool run = m_run && m_stamina > 0f;
        if (run) UseStamina(m_runStaminaDrain * dt);
        if (m_character.IsSwimming()) UseStamina(m_swimStaminaDrain * dt);
        m_character.SetRun(run);
        m_character.SetMoveDir(m_moveDir);
        return true;
    }

    public bool Interact(Humanoid character, bool repeat, bool alt)
    {
        if (repeat || !(character is Player player)) return false;
        if (HaveValidUser()) { if (m_rider == player) player.StopDoodadControl(); return true; }
        m_rider = player;
        player.StartDoodadControl(this);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
    public string GetHoverText() => m_hoverText;
    public string GetHoverName() => m_hoverText;
}
