// Stand-in for the game's StatusEffect (game): a timed buff or debuff with its name, icon and tooltip.
using System.Runtime.CompilerServices;
using UnityEngine;

public class StatusEffect : ScriptableObject
{
    public string m_name = "";
    public Sprite m_icon;
    public bool m_flashIcon;
    public float m_cooldown;
    public float m_ttl;
    public string m_tooltip = "";

    protected Character m_character;
    protected float m_time;

    public int NameHash() => name.GetStableHashCode();

    public StatusEffect Clone()
    {
        StatusEffect copy = Instantiate(this);
        copy.name = name;
        return copy;
    }

    /// <summary>
    /// This stub only stores the character, unlike the game's Setup, which also triggers the
    /// effect's start effects on that character.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void Setup(Character character) { m_character = character; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void UpdateStatusEffect(float dt) { m_time += dt; }

    public virtual bool IsDone() => m_ttl > 0f && m_time > m_ttl;
    public void ResetTime() { m_time = 0f; }
    public float GetDuration() => m_time;
    public float GetRemaningTime() => m_ttl - m_time;

    public virtual string GetIconText() => m_ttl > 0f ? Mathf.CeilToInt(Mathf.Max(0f, GetRemaningTime())).ToString() : "";
    public virtual string GetTooltipString() => m_tooltip;

    public virtual void ModifySpeed(float baseSpeed, ref float speed, Character character, Vector3 dir) { }
    public virtual void ModifyStaminaRegen(ref float staminaRegen) { }
}
