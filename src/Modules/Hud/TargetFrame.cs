using System;
using System.Collections.Generic;
using Ixrilio.Core;
using Ixrilio.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace Ixrilio.Modules.Hud;

/// <summary>
/// Frame for your hovered / tabbed target. Starts hidden; appears the moment you hover a
/// creature or press Tab, and lingers briefly after you look away so you can read the last one.
/// Enemy health is shown as a percentage by default.
/// </summary>
public class TargetFrame : HudElement
{
    public override string Id => "TargetFrame";
    public override string Title => "Target Frame";
    public override Vector2 Anchor => new(0, 1);
    public override Vector2 DefaultPos => new(372, -24);

    /// <summary>
    /// Used both in Build and when the stagger row changes the frame height.
    /// </summary>
    private const float FrameW = 330f;

    /// <summary>
    /// Static and public, so other code can read it. It stays null until BindExtra runs.
    /// </summary>
    public static ModOption<bool> ShowNumbers;
    private ModOption<float> Linger;

    private HudBar hp, sg;
    private TextMeshProUGUI name, stars, tag, initial;
    private Image frameImg, icon;
    private PortraitBadge pic;
    /// <summary>
    /// -1 never equals a star count (always 0 or more), so the first SetStars always applies.
    /// </summary>
    private int picVersion = -1, lastStars = -1;

    // Creature level shown as stars (level 1 = none).
    private Theme.StarRow starRow;
    private bool? lastSg;
    private CanvasGroup sgGroup;

    /// <summary>
    /// Writes only on change. When the drawn star row is used, the text is cleared so the stars do
    /// not show twice.
    /// </summary>
    void SetStars(int n)
    {
        if (n == lastStars) return;
        lastStars = n;
        if (starRow != null) { starRow.Set(n); stars.text = ""; return; }
        stars.text = n > 0 ? new string('★', n) : "";
    }

    private Character target;
    private float lastSeen;

    protected override void BindExtra()
    {
        ShowNumbers = Options.Bind(Mod, "ShowExactHealth", false, "Show exact enemy health numbers (off = percentage only, vanilla-level info)", true);
        Linger = Options.Bind(Mod, "LingerSeconds", 6f, "Keep showing the last target this long after you look away", false, 0f, 30f);
    }

    protected override void Build()
    {
        Root.sizeDelta = new Vector2(FrameW, 78);
        // Clearing these forces the first Tick after a rebuild to redraw name, portrait and stars
        // into the new objects.
        lastStars = -1; starRow = null;
        iconFor = null;

        var frame = Theme.Fill("Frame", Root);
        frameImg = Theme.Img(frame, Theme.Frame, Color.white, true, true);
        Theme.Shadow(frameImg, 4);

        var well = Theme.Rect("Portrait", Root);
        Theme.Place(well, new Vector2(0, .5f), new Vector2(0, .5f), new Vector2(6, 0), new Vector2(66, 66));
        if (Gilded.Well3 != null) Theme.Img(Theme.Fill("Disc", well, -1.5f), Gilded.Well3, Color.white, false, false);
        else Theme.Img(Theme.Fill("Disc", well, 5), Theme.Circle, new Color(0.12f, 0.09f, 0.06f), false, false);
        icon = Theme.Img(Theme.Fill("Icon", well, 11), null, Color.white, false, false);
        icon.preserveAspect = true; icon.enabled = false;    // shown only when there is a trophy sprite
        pic = PortraitBadge.Add(well, 66, -1.5f); picVersion = -1;
        if (Gilded.Ring3 != null) Theme.Img(Theme.Fill("Ring", well, -1.5f), Gilded.Ring3, Color.white, false, false);
        else Theme.Img(Theme.Fill("Ring", well), Theme.Ring, Color.white, false, false);
        initial = Theme.Label(well, "", 30, Theme.Gold, TextAlignmentOptions.Center, true);

        var col = Theme.Rect("Col", Root, Vector2.zero, Vector2.one, new Vector2(78, 10), new Vector2(-12, -8));
        {
            var v = col.gameObject.AddComponent<VerticalLayoutGroup>();
            v.spacing = 4; v.childControlHeight = true; v.childForceExpandHeight = false; v.childControlWidth = true;
        }
        nameFor = null;

        // Name line, with the level stars at its right.
        var top = Theme.Rect("Top", col);
        top.gameObject.AddComponent<LayoutElement>().preferredHeight = 24;
        name = Theme.Label(top, "", 18, Theme.Parchment, TextAlignmentOptions.Left, true);
        // The 48 right inset keeps the name clear of the star column.
        name.rectTransform.offsetMax = new Vector2(-48, 0);
        // No wrap: a name that does not fit ends in an ellipsis.
        name.overflowMode = TextOverflowModes.Ellipsis; name.textWrappingMode = TextWrappingModes.NoWrap;
        stars = Theme.Label(top, "", 16, Theme.Gold, TextAlignmentOptions.Right, false);
        // Fonts without the star glyph get a drawn star row instead.
        if (!Theme.HasGlyph(stars, '★')) starRow = new Theme.StarRow(stars.rectTransform, 16, 6, true);
        hp = new HudBar(col, Theme.Health, 24, 14);
        sg = new HudBar(col, Theme.Gold, 6, 9);
        sg.Root.gameObject.SetActive(false);
        lastSg = null;
        sgGroup = sg.Root.gameObject.AddComponent<CanvasGroup>();    // fades the stagger row as one unit
        // Starts at alpha 0, so the row is invisible until stagger appears.
        sgGroup.blocksRaycasts = false; sgGroup.interactable = false; sgGroup.alpha = 0f;
        var tagRect = Theme.Rect("Tag", col);
        tagRect.gameObject.AddComponent<LayoutElement>().preferredHeight = 12;
        tag = Theme.Label(tagRect, "", 11, Theme.TextDim, TextAlignmentOptions.Left, false);
        tag.characterSpacing = 1.5f;
        if (Theme.Usable(Theme.Norse)) { tag.font = Theme.Norse; tag.fontSharedMaterial = Theme.Norse.material; }
    }

    /// <summary>
    /// The Tab target takes priority over the hovered creature, and the local player is never
    /// taken. Any hit refreshes target and lastSeen, then the lingering rules decide.
    /// </summary>
    protected override bool VisibleNow()
    {
        var me = Player.m_localPlayer;
        var t = TabTargetModule.Current ?? (me != null ? me.GetHoverCreature() : null);
        if (t != null && t != me)
        {
            // A fresh target starts where it stands, not animating up from 0.
            if (t != target && hp != null) hp.Snap(t.GetHealthPercentage());
            target = t; lastSeen = Time.time;
        }
        return Valid();
    }

    /// <summary>
    /// Valid means alive, seen within Linger seconds, and within 60 units of the local player. For
    /// example, with Linger 6 and lastSeen 10.0, the frame hides after 16.0.
    /// </summary>
    private bool Valid() =>
        target != null && !target.IsDead() && Time.time - lastSeen <= Linger.Value &&
        Player.m_localPlayer != null && Vector3.Distance(target.transform.position, Player.m_localPlayer.transform.position) < 60f;

    private Character nameFor, iconFor;
    private string nameText;

    /// <summary>Sets the portrait sprite, or the name's initial when there is none.</summary>
    void SetPortrait(Sprite s, string who, Sprite picture = null)
    {
        if (icon.sprite != s) icon.sprite = s;
        bool live = s != null;
        if (icon.enabled != live) icon.enabled = live;
        // A trophy sprite takes precedence: the custom picture is used only when there is no
        // sprite. Its result decides the letter.
        bool custom = pic != null && pic.Set(live ? null : picture);
        string ltr = live ? "" : PortraitBadge.Letter(who, custom);
        if (initial.text != ltr) initial.text = ltr;
    }

    /// <summary>A monster's trophy drop, for the little portrait well. Memoised per prefab.</summary>
    static readonly Dictionary<string, Sprite> trophyIcons = new();

    /// <summary>
    /// Keyed by prefab name. A null result is cached too, so creatures without a trophy are not
    /// rescanned. The first Trophy drop wins, and a failure is logged and cached as null.
    /// </summary>
    static Sprite TrophyIcon(Character c)
    {
        if (c == null) return null;
        string prefab = Utils.GetPrefabName(c.gameObject);
        if (trophyIcons.TryGetValue(prefab, out var cached)) return cached;
        Sprite found = null;
        try
        {
            var drop = c.GetComponent<CharacterDrop>();
            if (drop != null && drop.m_drops != null)
                foreach (var d in drop.m_drops)
                {
                    var it = d?.m_prefab != null ? d.m_prefab.GetComponent<ItemDrop>() : null;
                    if (it != null && it.m_itemData?.m_shared != null && it.m_itemData.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Trophy)
                    { found = it.m_itemData.GetIcon(); break; }
                }
        }
        catch (Exception e) { Diag.Quiet("TargetFrame:trophy", e); }
        // Bound the cache.
        if (trophyIcons.Count > 256) trophyIcons.Clear();
        return trophyIcons[prefab] = found;
    }

    // Cached percentage strings, 0..100.
    static readonly string[] pct = new string[101];
    /// <summary>
    /// Each string is built once. For example, 37 gives "37%", and values outside 0..100 are
    /// clamped.
    /// </summary>
    static string Pct(int v)
    {
        v = Mathf.Clamp(v, 0, 100);
        return pct[v] ?? (pct[v] = v + "%");
    }

    public override void Tick(Player p)
    {
        // The reset name and icon owners make a real target redraw fully once it becomes valid
        // again.
        if (HudModule.EditMode && !Valid())  // preview in the editor so it can be seen + dragged
        {
            nameFor = null; iconFor = null;
            SetPortrait(null, "Target");
            name.text = "Target"; SetStars(2); hp.Set(.66f, "66%", Time.deltaTime);
            return;
        }
        if (!Valid()) return;
        // The name is localised once per target, not every frame.
        if (target != nameFor) { nameFor = target; nameText = Util.Loc(target.GetHoverName()); name.text = nameText; }

        // Portrait: art on change, else the name's initial.
        if (target != iconFor || (target.IsPlayer() && picVersion != PortraitModule.Version))
        {
            iconFor = target; picVersion = PortraitModule.Version;
            bool hero = target.IsPlayer();
            SetPortrait(hero ? null : TrophyIcon(target),
                nameText, hero ? PortraitModule.For(target as Player) : null);
        }

        int level = target.GetLevel();
        // Level 1 shows no stars and level 3 shows two.
        SetStars(level > 1 ? level - 1 : 0);

        float pct = target.GetHealthPercentage();
        if (ShowNumbers.Value)
            hp.SetValue(target.GetHealth(), target.GetMaxHealth(), true, Time.deltaTime);
        else
            hp.Set(pct, Pct(Mathf.CeilToInt(pct * 100)), Time.deltaTime);

        bool tamed = target.IsTamed(), boss = target.IsBoss();
        // Tamed colour wins over player colour, which wins over the default.
        hp.Color = tamed ? Theme.Good : target.IsPlayer() ? Theme.Player : Theme.Health;
        // Set on change only; the boss word wins over tamed.
        HudSlot.Put(tag, boss ? "BOSS" : tamed ? "TAMED" : target.IsPlayer() ? "PLAYER" : "");

        // Enemy stagger, not shown for players.
        bool on = StaggerModule.BarOn && StaggerModule.EnemyBars.Value && !target.IsPlayer();
        float fill = on ? StaggerModule.EnemyStagger(target) : 0f;
        bool live = fill > 0.0001f;
        // Row visibility follows only the options, not the target, so the frame height stays the
        // same across targets. For players the row stays present at alpha 0.
        bool shown = StaggerModule.BarOn && StaggerModule.EnemyBars.Value;
        if (lastSg != shown)
        {
            lastSg = shown;
            sg.Root.gameObject.SetActive(shown);
            Root.sizeDelta = new Vector2(FrameW, AuditRules.EnemyFrameHeight(shown));
        }
        // Hidden by the group's alpha while there is no stagger.
        float bar = live ? 1f : 0f;
        if (sgGroup.alpha != bar) sgGroup.alpha = bar;
        if (live)
        {
            // The colour depends on the fill and the RedAt option.
            var (r, gg, b) = AuditRules.StaggerColour(fill, StaggerModule.RedAt.Value);
            sg.Color = new Color(r, gg, b);
            sg.Set(fill, "", Time.deltaTime);
        }
    }
}
