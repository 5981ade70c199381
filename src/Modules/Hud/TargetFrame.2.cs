/*
 * Shows the creature the player is targeting, with its name, level stars, a health bar and a tag
 * line. The tab target is used when one is set; otherwise the creature under the cursor.
 * VisibleNow records the latest target and when it was last seen, then reports whether it is still
 * valid. Tick fills the frame while the target stays valid, which lasts up to Linger seconds after
 * the player looks away, as long as the target is alive and within 60 units. In HUD edit mode, an
 * invalid target is replaced by sample content so the element can be sized and dragged.
 */
using Ixrilio.Core;
using Ixrilio.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Ixrilio.Modules.Hud;

public class TargetFrame : HudElement
{
    /// <summary>
    /// Static, so every TargetFrame reads the value bound by the latest BindExtra call. It is bound
    /// with sync: true.
    /// </summary>
    public static ModOption<bool> ShowNumbers;
    ModOption<float> Linger;

    HudBar hp;
    TextMeshProUGUI name, stars, tag;
    Image frameImg;
    Theme.StarRow starRow;
    Character target;
    float lastSeen;
    Character nameFor;
    string nameText;
    /// <summary>
    /// Starts at -1 so the first SetStars call always applies.
    /// </summary>
    int lastStars = -1;

    public override string Id => "TargetFrame";
    public override string Title => "Target Frame";
    public override Vector2 Anchor => new(0, 1);
    public override Vector2 DefaultPos => new(372, -24);

    /// <summary>
    /// When the font lacks the ★ glyph, Build creates a StarRow and stars are drawn with it.
    /// Otherwise the label shows n ★ characters.
    /// </summary>
    void SetStars(int n)
    {
        if (n == lastStars) return;
        lastStars = n;
        if (starRow != null) { starRow.Set(n); stars.text = ""; return; }
        stars.text = n > 0 ? new string('★', n) : "";
    }

    protected override void BindExtra()
    {
        ShowNumbers = Options.Bind(Mod, "ShowExactHealth", false, "Show exact enemy health numbers (off = percentage only, vanilla-level info)", sync: true);
        Linger = Options.Bind(Mod, "LingerSeconds", 6f, "Keep showing the last target this long after you look away", min: 0, max: 30);
    }

    protected override void Build()
    {
        Root.sizeDelta = new(290, 78);
        lastStars = -1;
        starRow = null;
        var frame = Theme.Fill("Frame", Root, 0);
        frameImg = Theme.Img(frame, Theme.Frame, Color.white, true, true);
        Theme.Shadow(frameImg, 4f);
        var col = Theme.Rect("Col", Root, Vector2.zero, Vector2.one, new(12, 10), new(-12, -8));
        var vg = col.gameObject.AddComponent<VerticalLayoutGroup>();
        vg.spacing = 4;
        vg.childControlHeight = true;
        vg.childForceExpandHeight = false;
        vg.childControlWidth = true;
        nameFor = null;
        var top = Theme.Rect("Top", col);
        top.gameObject.AddComponent<LayoutElement>().preferredHeight = 24;
        name = Theme.Label(top, "", 18, Theme.Parchment, TextAlignmentOptions.Left, true);
        ((TMP_Text)name).rectTransform.offsetMax = new(-48, 0);
        ((TMP_Text)name).overflowMode = TextOverflowModes.Ellipsis;
        ((TMP_Text)name).textWrappingMode = TextWrappingModes.NoWrap;
        stars = Theme.Label(top, "", 16, Theme.Gold, TextAlignmentOptions.Right, false);
        // A graphic star row is used only when the label's font cannot render ★.
        if (!Theme.HasGlyph(stars, '★'))
            starRow = new Theme.StarRow(((TMP_Text)stars).rectTransform, 16, 6, true);
        hp = new(col, Theme.Health, 24, 14);
        var tagRow = Theme.Rect("Tag", col);
        tagRow.gameObject.AddComponent<LayoutElement>().preferredHeight = 12;
        tag = Theme.Label(tagRow, "", 11, Theme.TextDim, TextAlignmentOptions.Left, false);
        ((TMP_Text)tag).characterSpacing = 1.5f;
        if (Theme.Usable(Theme.Norse))
        {
            ((TMP_Text)tag).font = Theme.Norse;
            ((TMP_Text)tag).fontSharedMaterial = Theme.Norse.material;
        }
    }

    protected override bool VisibleNow()
    {
        var p = Player.m_localPlayer;
        var cur = TabTargetModule.Current ??
                  (p != null ? p.GetHoverCreature() : null);
        if (cur != null && cur != p)
        {
            // Snap on a change of target so the bar does not animate over from the previous
            // creature's health.
            if (cur != target && hp != null) hp.Snap(cur.GetHealthPercentage());
            target = cur;
            lastSeen = Time.time;
        }
        return Valid();
    }

    /// <summary>
    /// All four conditions must hold. With the default Linger of 6, a target last seen at t = 10
    /// stays valid until t = 16.
    /// </summary>
    bool Valid() => target != null && !target.IsDead() &&
        Time.time - lastSeen <= Linger.Value &&
        Player.m_localPlayer != null &&
        Vector3.Distance(target.transform.position, Player.m_localPlayer.transform.position) < 60f;

    // Cached so the percentage label doesn't allocate every frame.
    static readonly string[] pct = new string[101];
    /// <summary>
    /// Clamps to 0–100 and fills the 101-entry cache the first time each value is asked for.
    /// </summary>
    static string Pct(int v)
    {
        v = Mathf.Clamp(v, 0, 100);
        return pct[v] ?? (pct[v] = v + "%");
    }

    public override void Tick(Player p)
    {
        if (HudModule.EditMode && !Valid())
        {
            // Sample so the element has a size while you're dragging it.
            nameFor = null;
            name.text = "Target";
            SetStars(2);
            hp.Set(.66f, "66%", Time.deltaTime);
            return;
        }
        if (!Valid()) return;
        // The name is localized only when the target changes, not every frame.
        if (target != nameFor)
        {
            nameFor = target;
            nameText = Util.Loc(target.GetHoverName());
            name.text = nameText;
        }
        // Stars = level - 1 so the number of stars is how hard the thing is.
        int lvl = target.GetLevel();
        SetStars(lvl > 1 ? lvl - 1 : 0);
        float f = target.GetHealthPercentage();
        if (ShowNumbers.Value)
            hp.SetValue(target.GetHealth(), target.GetMaxHealth(), true, Time.deltaTime);
        else
            hp.Set(f, Pct(Mathf.CeilToInt(f * 100)), Time.deltaTime);
        bool tamed = target.IsTamed(), boss = target.IsBoss();
        // Bar color priority is tamed, then player, then the default health color.
        hp.Color = tamed ? Theme.Good : target.IsPlayer() ? Theme.Player : Theme.Health;
        // Tag priority is BOSS, then TAMED, then PLAYER, and empty otherwise.
        HudSlot.Put(tag, boss ? "BOSS" : tamed ? "TAMED" : target.IsPlayer() ? "PLAYER" : "");
    }
}
