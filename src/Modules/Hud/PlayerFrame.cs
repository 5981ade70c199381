/*
 * Builds and refreshes the local player's HUD frame: an optional portrait medallion, a name line,
 * stacked bars for health, stamina, stagger and eitr, and a row of three food slots. Build creates
 * the objects and resets the change-tracking fields. Tick then reads the options and the Player
 * every frame. Layout work runs only when a tracked value differs from its cached nullable copy,
 * so a null cache forces the first pass. Replaces yields the vanilla health panel, stamina root
 * and eitr root that this frame stands in for.
 */
using System;
using System.Collections.Generic;
using Ixrilio.Core;
using Ixrilio.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace Ixrilio.Modules.Hud;

public class PlayerFrame : HudElement
{
    public override string Id => "PlayerFrame";
    public override string Title => "Player Frame";
    public override Vector2 Anchor => new(0, 1);
    public override Vector2 DefaultPos => new(24, -24);

    /// <summary>
    /// Bound in BindExtra and read on every Tick, so toggling an option takes effect without a
    /// rebuild.
    /// </summary>
    private ModOption<bool> ShowNumbers, ShowFood, ShowPortrait;

    private RectTransform portrait, bars;

    private HudBar hp, st, ei, sg;
    // Stagger is a whole row that comes and goes; it fades as one unit through its group.
    private CanvasGroup sgGroup;
    private TextMeshProUGUI name, initial;
    private RectTransform eitrRow, foodRow;
    private string shownName;
    private PortraitBadge pic;
    private readonly List<HudSlot> food = new();

    protected override void BindExtra()
    {
        ShowNumbers = Options.Bind(Mod, "ShowNumbers", true, "Show current/max values on your bars");
        ShowFood = Options.Bind(Mod, "ShowFood", true, "Show active foods under the frame");
        ShowPortrait = Options.Bind(Mod, "ShowPortrait", false, "Show the round portrait medallion at the top left");
    }

    public override System.Collections.Generic.IEnumerable<Transform> Replaces(global::Hud h)
    {
        yield return h.m_healthPanel;
        yield return h.m_staminaBar2Root;
        yield return h.m_eitrBarRoot;
    }

    protected override void Build()
    {
        // Build can run more than once. Clearing the list stops a second run from appending three
        // more slots. Nulling the caches makes the next Tick reapply visibility, insets and the
        // name to the new objects.
        food.Clear(); lastPortrait = lastEitr = null; shownName = null;

        // Only a starting size: Tick replaces the height through AuditRules.PlayerFrameHeight once
        // lastEitr is null.
        Root.sizeDelta = new Vector2(330, 104);
        var frame = Theme.Fill("Frame", Root);
        Theme.Img(frame, Theme.Frame, Color.white, true, true);
        Theme.Shadow(frame.GetComponent<Image>(), 4);

        // Portrait medallion (invisible until ShowPortrait).
        portrait = Theme.Rect("Portrait", Root);
        Theme.Place(portrait, new Vector2(0, 1), new Vector2(.5f, .5f), new Vector2(4, -4), new Vector2(84, 84));
        // Uses the gilded sprite when it is loaded, otherwise a plain circle tinted dark brown.
        // The ring below follows the same fallback.
        if (Gilded.Well3 != null) Theme.Img(Theme.Fill("Disc", portrait, -2), Gilded.Well3, Color.white, false, false);
        else Theme.Img(Theme.Fill("Disc", portrait, 6), Theme.Circle, new Color(0.12f, 0.09f, 0.06f), false, false);
        // Resetting the version lets the next Tick repack the new badge.
        pic = PortraitBadge.Add(portrait, 84, -2); picVersion = -1;
        if (Gilded.Ring3 != null) Theme.Img(Theme.Fill("Ring", portrait, -2), Gilded.Ring3, Color.white, false, false);
        else Theme.Img(Theme.Fill("Ring", portrait), Theme.Ring, Color.white, false, false);
        initial = Theme.Label(portrait, "", 38, Theme.Gold, TextAlignmentOptions.Center, true);

        // The bars fill Root inside insets; Tick later switches the left inset between 50 and 12
        // depending on the portrait.
        bars = Theme.Rect("Bars", Root, new Vector2(0, 0), new Vector2(1, 1), new Vector2(50, 10), new Vector2(-12, -8));
        {
            var v = bars.gameObject.AddComponent<VerticalLayoutGroup>();
            // The group sets child heights from each row's preferred height, so a deactivated row
            // collapses and the rows below move up.
            v.spacing = 3; v.childControlHeight = true; v.childForceExpandHeight = false; v.childControlWidth = true; v.padding = new RectOffset();
        }
        var nameBox = Theme.Rect("Name", bars);
        nameBox.gameObject.AddComponent<LayoutElement>().preferredHeight = 22;
        name = Theme.Label(nameBox, "", 18, Theme.Parchment, TextAlignmentOptions.Left, true);
        name.rectTransform.offsetMin = new Vector2(6, 0);
        hp = new HudBar(bars, Theme.Health, 24, 15);
        st = new HudBar(bars, Theme.Stamina, 16, 12);
        // Stagger, between stamina and eitr; hidden until the stagger module turns it on.
        sg = new HudBar(bars, Theme.Gold, 8, 9);
        // A CanvasGroup lets one alpha value fade the whole stagger row, and it blocks no clicks.
        sgGroup = sg.Root.gameObject.AddComponent<CanvasGroup>();
        sgGroup.blocksRaycasts = false; sgGroup.interactable = false;
        // Starts inactive; Tick activates the row only while StaggerModule.BarOn is set.
        sg.Root.gameObject.SetActive(false);
        lastStag = null;
        ei = new HudBar(bars, Theme.Eitr, 16, 12);
        eitrRow = ei.Root;

        foodRow = Theme.Rect("Food", Root);
        Theme.Place(foodRow, new Vector2(0, 0), new Vector2(0, 1), new Vector2(92, -4), new Vector2(200, 32));
        var h = foodRow.gameObject.AddComponent<HorizontalLayoutGroup>(); h.spacing = 8; h.childControlWidth = false; h.childControlHeight = false; h.childForceExpandWidth = false;
        // There are always three slots. Tick shows slot i only when the player has a food at index
        // i with an item.
        for (int i = 0; i < 3; i++) food.Add(new HudSlot(foodRow, 32, false, false));
    }

    bool? lastPortrait;
    int picVersion = -1;
    bool? lastEitr, lastStag;

    public override void Tick(Player p)
    {
        float dt = Time.deltaTime;

        // Portrait row: visibility plus the inset it reserves.
        bool showPic = ShowPortrait.Value;
        // The first comparison is against null, so it always applies once after Build.
        if (showPic != lastPortrait)
        {
            lastPortrait = showPic;
            portrait.gameObject.SetActive(showPic);
            // With the portrait on, the bars start at x 50 and the food row at x 92, clearing the
            // medallion. With it off, both sit at 12.
            bars.offsetMin = new Vector2(showPic ? 50 : 12, 10);
            foodRow.anchoredPosition = new Vector2(showPic ? 92 : 12, foodRow.anchoredPosition.y);
        }

        // Name and initial: written once on change; the portrait repacks when
        // the enabled picture set changes or when the name does.
        string who = p.GetPlayerName();
        // The name is compared by reference, which is a cheap test. A bump of
        // PortraitModule.Version also triggers a repack without rewriting the name.
        if ((object)who != shownName || picVersion != PortraitModule.Version)
        {
            if ((object)who != shownName) { shownName = who; name.text = who; }
            picVersion = PortraitModule.Version;
            // The result of pic.Set is passed to Letter, which chooses the initial's text.
            bool custom = pic.Set(PortraitModule.For(p));
            initial.text = PortraitBadge.Letter(who, custom);
        }

        // Bars.
        bool numbers = ShowNumbers.Value;
        hp.SetValue(p.GetHealth(), p.GetMaxHealth(), numbers, dt);
        st.SetValue(p.GetStamina(), p.GetMaxStamina(), numbers, dt);
        // A maximum of 0.1 or less counts as having no eitr, so the row hides.
        bool hasEitr = p.GetMaxEitr() > 0.1f;

        // Stagger, sampled every frame: the row fades out the moment it empties.
        bool stag = StaggerModule.BarOn;
        if (stag)
        {
            StaggerModule.BarState(p, out float max, out Color col, out float fill);
            // In edit mode the row stays visible while empty so it can be seen and placed.
            bool on = fill > 0.001f || HudModule.EditMode;
            if (on)
            {
                sg.Color = col;
                sg.Set(HudModule.EditMode && max <= 0f ? 0.4f : max, "", dt);
            }
            // Alpha follows fill: a fill of 0.5 gives a half-opaque row, and edit mode always
            // gives 1.
            float a = HudModule.EditMode ? 1f : (on ? fill : 0f);
            if (sgGroup.alpha != a) sgGroup.alpha = a;
            // Stamps the current frame number on StaggerModule whenever the bar is sampled.
            StaggerModule.BarDrawnFrame = Time.frameCount;
        }

        // Row visibility and frame height change only when eitr or stagger does.
        if (hasEitr != lastEitr || stag != lastStag)
        {
            lastEitr = hasEitr; lastStag = stag;
            eitrRow.gameObject.SetActive(hasEitr);
            sg.Root.gameObject.SetActive(stag);
            Root.sizeDelta = new Vector2(330,
                AuditRules.PlayerFrameHeight(hasEitr, stag));
        }
        // Eitr is only written while its row is active.
        if (hasEitr) ei.SetValue(p.GetEitr(), p.GetMaxEitr(), numbers, dt);

        // Food: activate/deactivate once, then sprite + done-fraction.
        if (foodRow.gameObject.activeSelf != ShowFood.Value) foodRow.gameObject.SetActive(ShowFood.Value);
        // With food hidden, all slot work is skipped.
        if (!ShowFood.Value) return;
        var foods = p.GetFoods();
        for (int i = 0; i < food.Count; i++)
        {
            var s = food[i];
            if (i < foods.Count && foods[i].m_item != null)
            {
                var f = foods[i];
                if (!s.Root.gameObject.activeSelf) s.Root.gameObject.SetActive(true);
                var icon = f.m_item.GetIcon();
                if (s.Icon.sprite != icon) s.Icon.sprite = icon;
                if (s.Icon.color != Color.white) s.Icon.color = Color.white;

                float burn = f.m_item.m_shared.m_foodBurnTime;
                // A burn time of 0 counts as full, which avoids a division by zero. For example,
                // m_time 600 with a burn time of 1200 gives 0.5.
                float frac = burn > 0 ? f.m_time / burn : 1;
                // Rounding to steps of 1/256 means tiny changes skip the fill update: 0.5 becomes
                // 128/256. The colour still uses the unrounded frac.
                float amt = Mathf.Round(Mathf.Clamp01(frac) * 256f) / 256f;
                if (amt != s.LastDur)
                {
                    s.LastDur = amt;
                    s.Durability.fillAmount = amt;
                    s.Durability.color = Theme.Durability(frac);
                }
                if (!s.Durability.gameObject.activeSelf) s.Durability.gameObject.SetActive(true);

                // Remaining time as digits.
                HudSlot.Put(s.Count, HudSlot.Time(f.m_time));
                // The glow flashes only below 15% remaining; otherwise its alpha is 0.
                s.SetGlow(new Color(1f, 0.8f, 0.3f, frac < 0.15f ? HudSlot.Flash() : 0f));
                // The tooltip is rebuilt only when the item reference changes.
                if (s.LastItem != f.m_item) { s.LastItem = f.m_item; s.SetTooltip(f.m_item.m_shared.m_name, f.m_item.GetTooltip()); }
            }
            else
            {
                // Clearing LastItem makes a food that returns to this slot set its tooltip again.
                s.LastItem = null;
                if (s.Root.gameObject.activeSelf) s.Root.gameObject.SetActive(false);
            }
        }
    }
}
