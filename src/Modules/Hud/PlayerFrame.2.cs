/*
 * Builds the player's own frame, which shows a name line, health, stamina and eitr bars, an
 * optional portrait medallion and up to three food slots. It replaces the game's health panel,
 * stamina bar and eitr bar. Build lays out a fixed object tree and resets the cached state. Tick
 * runs every frame but changes layout only when the portrait option, the name, whether the player
 * has eitr, or a food item differs from the previous frame. The nullable caches start as null, so
 * the first Tick after Build always applies the layout.
 */
using System.Collections.Generic;
using Ixrilio.Core;
using Ixrilio.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Ixrilio.Modules.Hud;

public class PlayerFrame : HudElement
{
    ModOption<bool> ShowNumbers;
    ModOption<bool> ShowFood;
    ModOption<bool> ShowPortrait;

    RectTransform portrait;
    RectTransform bars;
    HudBar hp, st, ei;
    TextMeshProUGUI name, initial;
    RectTransform eitrRow, foodRow;
    string shownName;
    /// <summary>
    /// Nullable so that the first comparison against a real bool always counts as a change.
    /// </summary>
    bool? lastPortrait, lastEitr;
    readonly List<HudSlot> food = new();

    public override string Id => "PlayerFrame";
    public override string Title => "Player Frame";
    public override Vector2 Anchor => new(0, 1);
    public override Vector2 DefaultPos => new(24, -24);

    protected override void BindExtra()
    {
        ShowNumbers = Options.Bind(Mod, "ShowNumbers", true, "Show current/max values on your bars");
        ShowFood = Options.Bind(Mod, "ShowFood", true, "Show active foods under the frame");
        ShowPortrait = Options.Bind(Mod, "ShowPortrait", false, "Show the round portrait medallion at the top left");
    }

    public override IEnumerable<Transform> Replaces(global::Hud h)
    {
        yield return h.m_healthPanel;
        yield return h.m_staminaBar2Root;
        yield return h.m_eitrBarRoot;
    }

    protected override void Build()
    {
        food.Clear();
        // Build creates new objects, so the caches are cleared to make the next Tick set them up
        // again.
        lastPortrait = lastEitr = null;
        shownName = null;
        Root.sizeDelta = new Vector2(330, 104);

        // Plate
        var frame = Theme.Fill("Frame", Root, 0);
        Theme.Img(frame, Theme.Frame, Color.white, true, true);
        Theme.Shadow(frame.GetComponent<Image>(), 4f);

        // Portrait medallion
        portrait = Theme.Rect("Portrait", Root);
        Theme.Place(portrait, new(0, 1), new(.5f, .5f), new(4, -4), new(84, 84));
        Theme.Img(Theme.Fill("Disc", portrait, 6), Theme.Circle, new(0.12f, 0.09f, 0.06f), false, false);
        // Uses the Gilded ring texture when it exists, inset by -2 so it reaches past the disc
        // edge. Otherwise it falls back to Theme.Ring.
        var ringTex = Gilded.Ring3;
        if (ringTex != null)
            Theme.Img(Theme.Fill("Ring", portrait, -2), ringTex, Color.white, false, false);
        else
            Theme.Img(Theme.Fill("Ring", portrait, 0), Theme.Ring, Color.white, false, false);
        initial = Theme.Label(portrait, "", 38, Theme.Gold, TextAlignmentOptions.Center, true);

        // Bars column
        bars = Theme.Rect("Bars", Root, new(0, 0), new(1, 1), new(50, 10), new(-12, -8));
        var col = bars.gameObject.AddComponent<VerticalLayoutGroup>();
        col.spacing = 3f;
        col.childControlHeight = true;
        col.childForceExpandHeight = false;
        col.childControlWidth = true;
        col.padding = new RectOffset(0, 0, 0, 0);

        var nameRow = Theme.Rect("Name", bars);
        nameRow.gameObject.AddComponent<LayoutElement>().preferredHeight = 22;
        name = Theme.Label(nameRow, "", 18, Theme.Parchment, TextAlignmentOptions.Left, true);
        name.rectTransform.offsetMin = new(6, 0);
        hp = new(bars, Theme.Health, 24, 15);
        st = new(bars, Theme.Stamina, 16, 12);
        ei = new(bars, Theme.Eitr, 16, 12);
        // The eitr bar's root is kept so that Tick can hide the whole bar for characters without
        // eitr.
        eitrRow = ei.Root;

        // Foods row
        foodRow = Theme.Rect("Food", Root);
        Theme.Place(foodRow, new(0, 0), new(0, 1), new(92, -4), new(200, 32));
        var fl = foodRow.gameObject.AddComponent<HorizontalLayoutGroup>();
        fl.spacing = 8;
        fl.childControlWidth = fl.childControlHeight = false;
        fl.childForceExpandWidth = false;
        // Exactly three food slots are created. Any further entries from GetFoods are never shown.
        for (int i = 0; i < 3; i++)
            food.Add(new(foodRow, 32, false, false));
    }

    public override void Tick(Player p)
    {
        float dt = Time.deltaTime;
        bool pt = ShowPortrait.Value;
        if (pt != lastPortrait)
        {
            lastPortrait = pt;
            portrait.gameObject.SetActive(pt);
            // The bars and the food row both move their left edge to fill the space the portrait
            // would use.
            bars.offsetMin = new(pt ? 50 : 12, 10);
            foodRow.anchoredPosition = new(pt ? 92 : 12, foodRow.anchoredPosition.y);
        }
        var n = p.GetPlayerName();
        if (n != shownName)
        {
            shownName = n;
            name.text = n;
            // The medallion shows the first character of the name in upper case. A null or empty
            // name gives an empty label.
            initial.text = string.IsNullOrEmpty(n) ? "" : n.Substring(0, 1).ToUpperInvariant();
        }
        bool nums = ShowNumbers.Value;
        hp.SetValue(p.GetHealth(), p.GetMaxHealth(), nums, dt);
        st.SetValue(p.GetStamina(), p.GetMaxStamina(), nums, dt);
        // Eitr counts as present only when max eitr exceeds 0.1. When it is absent, the frame
        // height shrinks from 104 to 86.
        var eitrOn = p.GetMaxEitr() > 0.1f;
        if (eitrOn != lastEitr)
        {
            lastEitr = eitrOn;
            eitrRow.gameObject.SetActive(eitrOn);
            Root.sizeDelta = new(330, eitrOn ? 104 : 86);
        }
        if (eitrOn) ei.SetValue(p.GetEitr(), p.GetMaxEitr(), nums, dt);

        // SetActive is called only when the visible state actually differs from the option.
        if (foodRow.gameObject.activeSelf != ShowFood.Value)
            foodRow.gameObject.SetActive(ShowFood.Value);
        // While foods are hidden, the slots keep whatever state they last had until the option is
        // turned on again.
        if (!ShowFood.Value) return;
        var foods = p.GetFoods();
        for (int i = 0; i < food.Count; i++)
        {
            var s = food[i];
            // A slot is shown only if a food exists at that index and it has a non-null item.
            if (i < foods.Count && foods[i].m_item != null)
            {
                var f = foods[i];
                if (!s.Root.gameObject.activeSelf) s.Root.gameObject.SetActive(true);
                // Fraction of burn time left. For example, 300 of 1200 seconds gives 0.25. A burn
                // time of 0 is treated as full.
                var frac = f.m_item.m_shared.m_foodBurnTime > 0 ? f.m_time / f.m_item.m_shared.m_foodBurnTime : 1f;
                var sp = f.m_item.GetIcon();
                if (s.Icon.sprite != sp) s.Icon.sprite = sp;
                if (s.Icon.color != Color.white) s.Icon.color = Color.white;
                // Rounded to steps of 1/256, so the fill and color are rewritten only when the
                // value changes by a visible step. For example, 0.2501 becomes 64/256 = 0.25.
                float df = Mathf.Round(Mathf.Clamp01(frac) * 256f) / 256f;
                if (df != s.LastDur) { s.LastDur = df; s.Durability.fillAmount = df; s.Durability.color = Theme.Durability(frac); }
                if (!s.Durability.gameObject.activeSelf) s.Durability.gameObject.SetActive(true);
                HudSlot.Put(s.Count, HudSlot.Time(f.m_time));
                // The slot glows with a pulse once less than 15% of the burn time is left.
                s.SetGlow(new Color(1f, 0.8f, 0.3f, frac < 0.15f ? HudSlot.Flash() : 0));
                // The tooltip is rebuilt only when a different item object appears. LastItem is
                // cleared when the slot empties, so the next food always sets it.
                if (s.LastItem != f.m_item)
                {
                    s.LastItem = f.m_item;
                    s.SetTooltip(f.m_item.m_shared.m_name,
                        f.m_item.GetTooltip(-1));
                }
            }
            else
            {
                s.LastItem = null;
                if (s.Root.gameObject.activeSelf) s.Root.gameObject.SetActive(false);
            }
        }
    }
}
