// Stand-in for the game's Skills (game): a player's skill levels per SkillType, raised through an accumulator and saved to a ZPackage.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Skills : MonoBehaviour
{
    public enum SkillType { None = 0, Axes = 1, Pickaxes = 2, Run = 3, Crafting = 4, Crossbows = 5, ElementalMagic = 6, BloodMagic = 7 }

    [Serializable]
    public class SkillDef
    {
        public SkillType m_skill;
        public Sprite m_icon;
        public string m_description = "";
        public float m_increseStep = 1f;
    }

    public class Skill
    {
        public SkillDef m_info;
        public float m_level;
        public float m_accumulator;

        public Skill(SkillDef info) { m_info = info; }

        // One level needs (level + 1) points; leftover points carry into the next level.
        public bool Raise(float factor)
        {
            // The game's Skill.Raise needs about (level + 1)^1.5 * 0.5 + 0.5 points for the next
            // level and clears the accumulator on a level-up, so it raises at most one level per
            // call. This stub asks for level + 1 points and carries the leftover.
            if (m_level >= 100f) return false;
            m_accumulator += (m_info != null ? m_info.m_increseStep : 1f) * factor;
            bool raised = false;
            while (m_level < 100f && m_accumulator >= m_level + 1f)
            {
                m_accumulator -= m_level + 1f;
                m_level = Mathf.Min(100f, m_level + 1f);
                raised = true;
            }
            if (m_level >= 100f) m_accumulator = 0f;
            return raised;
        }
    }

    private const int SaveVersion = 2;
    private const float DeathLowerFactor = 0.05f;

    public List<SkillDef> m_skills = new List<SkillDef>();
    private Dictionary<SkillType, Skill> m_skillData = new Dictionary<SkillType, Skill>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsSkillValid(SkillType type) => type != SkillType.None && Enum.IsDefined(typeof(SkillType), type);

    private Skill GetSkill(SkillType skillType)
    {
        if (m_skillData.TryGetValue(skillType, out Skill skill)) return skill;
        SkillDef def = m_skills.Find(d => d.m_skill == skillType) ?? new SkillDef { m_skill = skillType };
        skill = new Skill(def);
        m_skillData.Add(skillType, skill);
        return skill;
    }

    public float GetSkillLevel(SkillType skillType) => m_skillData.TryGetValue(skillType, out Skill s) ? s.m_level : 0f;

    public void RaiseSkill(SkillType skillType, float factor = 1f)
    {
        if (skillType == SkillType.None || !IsSkillValid(skillType)) return;
        if (GetSkill(skillType).Raise(factor))
            GetComponent<Player>()?.Message(MessageHud.MessageType.TopLeft, "$msg_skillup " + skillType + ": " + (int)GetSkillLevel(skillType));
    }

    public void ResetSkill(SkillType skillType) { m_skillData.Remove(skillType); }

    private static bool TryParse(string name, out SkillType type) =>
        Enum.TryParse(name, true, out type) && type != SkillType.None;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CheatRaiseSkill(string name, float value, bool showMessage = true)
    {
        if (!TryParse(name, out SkillType type)) return;
        Skill skill = GetSkill(type);
        skill.m_level = Mathf.Clamp(skill.m_level + value, 0f, 100f);
        if (showMessage) GetComponent<Player>()?.Message(MessageHud.MessageType.TopLeft, "Skill increased " + type + ": " + (int)skill.m_level);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CheatResetSkill(string name)
    {
        if (TryParse(name, out SkillType type)) ResetSkill(type);
    }

    // Every skill loses a share of its level on death.
    [MethodImpl(MethodImplOptions.NoInlining)]
    internal void OnDeath()
    {
        foreach (Skill skill in m_skillData.Values)
        {
            skill.m_level -= skill.m_level * DeathLowerFactor;
            skill.m_accumulator = 0f;
        }
        GetComponent<Player>()?.Message(MessageHud.MessageType.TopLeft, "$msg_skills_lowered");
    }

    public void Save(ZPackage pkg)
    {
        pkg.Write(SaveVersion);
        pkg.Write(m_skillData.Count);
        foreach (KeyValuePair<SkillType, Skill> kv in m_skillData)
        {
            pkg.Write((int)kv.Key);
            pkg.Write(kv.Value.m_level);
            pkg.Write(kv.Value.m_accumulator);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Load(ZPackage pkg)
    {
        int version = pkg.ReadInt();
        m_skillData.Clear();
        int count = pkg.ReadInt();
        for (int i = 0; i < count; i++)
        {
            SkillType type = (SkillType)pkg.ReadInt();
            float level = pkg.ReadSingle();
            float accumulator = version >= 2 ? pkg.ReadSingle() : 0f;
            if (!IsSkillValid(type)) continue;
            Skill skill = GetSkill(type);
            skill.m_level = level;
            skill.m_accumulator = accumulator;
        }
    }
}
