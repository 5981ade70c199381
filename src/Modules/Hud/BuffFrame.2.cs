/*
 * Draws the player's HUD status effects as icon rows in place of the game's status effect list,
 * with helpful effects in one row and harmful ones in a second row below it. Build resets the slot
 * pools and creates both right-anchored rows. Tick then reads the current HUD effects each frame,
 * sorts each one into a row, and reuses a pooled HudSlot for its position in that row. Slots
 * remember their last size and last effect, so the sprite, border and tooltip are rewritten only
 * when a different effect lands in that slot. Slots left over at the end are hidden.
 */
using System.Collections.Generic;
using Ixrilio.Core;
using Ixrilio.UI;
using UnityEngine;
using UnityEngine.UI;

namespace Ixrilio.Modules.Hud;

public class BuffFrame : HudElement
{
    ModOption<int> IconSize;
    RectTransform buffRow, debuffRow;
    readonly List<HudSlot> buffs = new();
    readonly List<HudSlot> debuffs = new();

    /// <summary>
    /// Localization keys compared against StatusEffect.m_name, catching debuffs that the type tests
    /// in IsDebuff do not cover.
    /// </summary>
    static readonly HashSet<string> debuffNames = new()
    {
        "$se_wet_name", "$se_cold_name", "$se_freezing_name", "$se_smoked_name",
        "$se_encumbered_name", "$se_poison_name", "$se_burning_name", "$se_frost_name",
        "$se_tared_name", "$se_harpooned_name", "$se_puke_name",
    };

    public override string Id => "BuffFrame";
    public override string Title => "Buffs";
    public override Vector2 Anchor => new(1, 1);
    public override Vector2 DefaultPos => new(-300, -24);

    protected override void BindExtra() =>
        IconSize = Options.Bind(Mod, "IconSize", 40, "Buff icon size", min: 24, max: 72);

    public override IEnumerable<Transform> Replaces(global::Hud h)
    {
        yield return h.m_statusEffectListRoot;
    }

    protected override void Build()
    {
        buffs.Clear();
        debuffs.Clear();
        effects.Clear();
        Root.sizeDelta = new(420, 130);
        buffRow = Row("Buffs", 0);
        // The row is 60 high, so y = -66 places the debuff row directly under the buff row with a
        // 6 unit gap.
        debuffRow = Row("Debuffs", -66);
    }

    RectTransform Row(string n, float y)
    {
        var r = Theme.Rect(n, Root);
        Theme.Place(r, new(1, 1), new(1, 1), new(0, y), new(420, 60));
        var hl = r.gameObject.AddComponent<HorizontalLayoutGroup>();
        hl.spacing = 6;
        hl.childAlignment = TextAnchor.UpperRight;
        hl.childControlWidth = hl.childControlHeight = false;
        hl.childForceExpandWidth = false;
        hl.reverseArrangement = true; // anchored right; newest goes leftmost
        return r;
    }

    // List<StatusEffect> overload -- no allocation per frame.
    readonly List<StatusEffect> effects = new();

    /// <summary>
    /// An effect counts as a debuff if it matches one of the listed effect types or if its m_name
    /// is in debuffNames.
    /// </summary>
    static bool IsDebuff(StatusEffect se) =>
        se is SE_Poison || se is SE_Burning || se is SE_Frost || se is SE_Wet ||
        se is SE_Smoke || se is SE_Harpooned || se is SE_Puke ||
        debuffNames.Contains(se.m_name);

    public override void Tick(Player p)
    {
        effects.Clear();
        p.GetSEMan().GetHUDStatusEffects(effects);
        int bi = 0, di = 0;
        float sz = IconSize.Value;
        foreach (var se in effects)
        {
            // Debuffs get their own row so harmful and helpful never mix.
            bool d = IsDebuff(se);
            var pool = d ? debuffs : buffs;
            var row = d ? debuffRow : buffRow;
            // Each row counts its own index. For example, effects B1, D1, B2 give buff slots 0 and
            // 1 and debuff slot 0.
            int idx = d ? di++ : bi++;
            while (pool.Count <= idx) pool.Add(new(row, sz, false, iconOnly: true));
            var s = pool[idx];
            s.Root.gameObject.SetActive(true);
            if (s.LastSize != sz)
            {
                s.LastSize = sz;
                s.Root.sizeDelta = new(sz, sz);
                var le = s.Root.GetComponent<LayoutElement>();
                le.preferredWidth = le.preferredHeight = sz;
            }
            // Identity comparison, so only a different StatusEffect object causes the static parts
            // of the slot to be rebuilt.
            bool changed = !ReferenceEquals(s.LastSe, se);
            if (changed)
            {
                s.LastSe = se;
                s.Icon.sprite = se.m_icon;
                s.Border.color = d ? Theme.Bad : Color.white;
                s.Durability.gameObject.SetActive(false);
                s.Count.text = "";
                s.SetTooltip(se.m_name, se.GetTooltipString());
            }
            // A value of -1 marks an effect with no time-to-live, which has no countdown to show.
            float rem = se.m_ttl > 0 ? se.GetRemaningTime() : -1;
            if (rem >= 0)
                HudSlot.Put(s.Timer, HudSlot.Time(rem));
            else if (changed || (Time.frameCount & 15) == (idx & 15))
                s.Timer.text = se.GetIconText();
            // The glow alpha pulses while the effect asks to flash or has less than 10 seconds
            // left. Otherwise it is 0.
            s.SetGlow(new(1f, 0.8f, 0.3f,
                (se.m_flashIcon || (rem >= 0 && rem < 10)) ? HudSlot.Flash() : 0));
        }
        // LastSe is cleared so that an effect reappearing in this slot later counts as changed and
        // gets its sprite and tooltip again.
        for (int i = bi; i < buffs.Count; i++) { buffs[i].Root.gameObject.SetActive(false); buffs[i].LastSe = null; }
        for (int i = di; i < debuffs.Count; i++) { debuffs[i].Root.gameObject.SetActive(false); debuffs[i].LastSe = null; }
    }
}
