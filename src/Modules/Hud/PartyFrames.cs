/*
 * Builds a HUD panel that lists party members and refreshes it every frame. Build creates the
 * frame, the header plaque and the list container, and Tick relies on both. Tick adds rows lazily
 * through NewRow and hides any surplus rows. Each row's name, badge and star are rebuilt only when
 * the member's identity, leader status, online state or the portrait version changes. Hp colour
 * and text are rebuilt only when the rounded numbers or the staleness change, and the frame is
 * resized when the member count or raid state changes.
 */
using System.Collections.Generic;
using Ixrilio.Core;
using Ixrilio.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Ixrilio.Modules.Hud;

// The vertical stack under Vitals: one row per member with a profile picture or first-letter badge,
// a leader star, name · hp · Dead/offline.
public class PartyFrames : HudElement
{
    public override string Id => "PartyFrames";
    public override string Title => "Party Frames";
    public override Vector2 Anchor => new(0, 1);
    public override Vector2 DefaultPos => new(24, -176);

    // One-time migration: a frame still at the old default column gets its vertical position moved
    // off the food row.
    protected override void BindExtra()
    {
        // A persisted flag makes the migration run at most once: PosY is moved only when PosX is
        // still about 24, but the flag is set to true either way, so a frame the user placed
        // elsewhere is never touched later.
        var moved = Options.Bind(Mod, "PartyPos1147", false,
            "Internal: party frame moved off the food row once");
        if (!moved.Value)
        {
            if (PosX != null && PosY != null && Mathf.Approximately(PosX.Value, 24f))
                DefaultMigration.Apply(PosY, -150f, "1.1.47", "Pos1147");
            moved.Value = true;
        }
    }

    /// <summary>
    /// HeadH is the left offset of the text column, which clears the 40-wide medallion. RowH and
    /// Gap feed both the layout and the height formula in Tick.
    /// </summary>
    private const float W = 262f, HeadH = 46f, RowH = 42f, Gap = 5f;
    private sealed class Row
    {
        public RectTransform Root; public TextMeshProUGUI Name, Initial; public PortraitBadge Pic;
        public HudBar Hp; public Theme.StarRow Star;
        /// <summary>
        /// The Last* fields hold what was last written to the widgets, so Tick can skip setting
        /// text and colours when nothing changed.
        /// </summary>
        public string LastName; public bool LastLead, LastOnline, LastStale; public int LastMax;
        public bool LastHpOnline;
        /// <see cref="PortraitModule.Version"/> the badge below was decided against, so a picture
        /// that arrives later is picked up once.
        public int PicVersion = -1;
        // Cached hp text; int.MinValue means 'never set'.
        public int LastHp = int.MinValue;
        public string HpText = "";
    }
    private readonly List<Row> rows = new();

    protected override void Build()
    {
        rows.Clear();
        // Resetting lastCount to -1 makes the next Tick recompute the header text and frame
        // height, even when the party size is unchanged.
        lastCount = -1;
        Root.sizeDelta = new Vector2(W, 56f);
        var frame = Theme.Fill("Frame", Root);
        Theme.Img(frame, Theme.Frame, Color.white, true, true);
        Theme.Shadow(frame.GetComponent<Image>(), 4f);

        var ph = Theme.Rect("HeaderPlaque", Root, new Vector2(0, 1), new Vector2(1, 1), new Vector2(14, -34), new Vector2(-14, -8));
        Theme.PlaqueImg(ph).raycastTarget = false;
        header = Theme.Label(ph, "Party", size: 15f, color: Theme.Gold,
                             align: TextAlignmentOptions.Center, header: true);
        Theme.Outline(header, 0.22f, new Color32(10, 6, 2, 220));
        // Divider under the header plaque, when the gilded art is loaded.
        if (Gilded.Divider3 != null)
            Theme.Img(Theme.Rect("Divider", Root, new Vector2(0, 1), new Vector2(1, 1),
                new Vector2(18, -44), new Vector2(-18, -36)), Gilded.Divider3, Color.white);

        list = Theme.Rect("List", Root, new Vector2(0, 0), new Vector2(1, 1), new Vector2(12, 8), new Vector2(-12, -48));
        var vlg = list.gameObject.AddComponent<VerticalLayoutGroup>();
        vlg.spacing = Gap; vlg.childControlHeight = true; vlg.childForceExpandHeight = false; vlg.childControlWidth = true;
        Gilded.Corners(Root, 0.24f);
    }

    private RectTransform list;
    private TextMeshProUGUI header;
    private int lastCount = -1;
    private bool lastRaid;

    protected override bool VisibleNow() => SocialModule.PartyMembers.Count > 0 &&
                                            Plugin.Instance.Modules.IsEnabled<SocialModule>();

    private static readonly string GoldHex = "#" + ColorUtility.ToHtmlStringRGB(Theme.Gold);

    public override void Tick(Player p)
    {
        // Rows are never removed, only deactivated, so the pool stays at the largest party size
        // seen since the last Build.
        var ms = SocialModule.PartyMembers;
        while (rows.Count < ms.Count) rows.Add(NewRow());

        for (int i = 0; i < rows.Count; i++)
        {
            bool on = i < ms.Count;
            var r = rows[i];
            r.Root.gameObject.SetActive(on);
            if (!on) continue;
            var m = ms[i];
            bool lead = m.Name == SocialModule.PartyLeader;
            // A member counts as stale when offline or not seen for more than 5 seconds of game
            // time, and a stale member's bar is drawn grey.
            bool stale = !m.Online || Time.time - m.LastSeen > 5f;

            // Including PortraitModule.Version means a portrait that loads later triggers one
            // rebuild, even when nothing else about the member changed.
            if (r.LastName != m.Name || r.LastLead != lead || r.LastOnline != m.Online
                || r.PicVersion != PortraitModule.Version)
            {
                r.LastName = m.Name; r.LastLead = lead; r.LastOnline = m.Online;
                r.PicVersion = PortraitModule.Version;
                // Picture when the member has one, else the first letter on the Gold badge.
                // Greyed when offline either way.
                bool hasPic = r.Pic.Set(PortraitModule.ForName(m.Name));
                if (hasPic) r.Pic.Pic.color = m.Online ? Color.white : new Color(.55f, .55f, .55f, 1f);
                r.Initial.text = PortraitBadge.Letter(m.Name, hasPic);
                r.Initial.color = m.Online ? Theme.Gold : new Color(.48f, .43f, .35f);
                if (r.Star != null)
                {
                    r.Star.Set(lead ? 1 : 0);
                    // With a drawn StarRow, the name is pushed 16 units right for the leader to
                    // make room for the star.
                    r.Name.rectTransform.offsetMin = new Vector2(
                        lead ? 16f : 0f, r.Name.rectTransform.offsetMin.y);
                }
                r.Name.richText = true;
                // A null Star means the font has a ★ glyph, so the leader mark is written inline
                // in gold instead.
                r.Name.text = (lead && r.Star == null ? $"<color={GoldHex}>★</color> " : "") + m.Name
                            + (!m.Online ? " <color=#7A6E5A>(offline)</color>" : "");
            }

            // The Max guard keeps a zero MaxHp from dividing by zero; for example, 45 hp of 90
            // gives 0.5. Offline members always get an empty bar.
            float frac = m.Online ? m.Hp / Mathf.Max(1f, m.MaxHp) : 0f;
            // Rounding up keeps a living member with 0.2 hp showing 1 rather than 0.
            int hp = Mathf.CeilToInt(m.Hp), max = Mathf.CeilToInt(m.MaxHp);
            // The int.MinValue check forces the first pass to set a colour and text for a new row.
            if (hp != r.LastHp || max != r.LastMax || stale != r.LastStale || m.Online != r.LastHpOnline
                || r.LastHp == int.MinValue)
            {
                r.LastHp = hp; r.LastMax = max; r.LastStale = stale; r.LastHpOnline = m.Online;
                // Multiplying a Color also scales its alpha, so alpha is set back to 1 to keep the
                // darkened red opaque.
                var bad = Theme.Bad * .6f; bad.a = 1f;
                r.Hp.Color = stale ? new Color(.35f, .35f, .35f)
                           : m.Hp <= 0 ? bad
                           : Theme.Health;
                r.HpText = !m.Online ? "" : m.Hp <= 0 ? "Dead" : hp + " / " + max;
            }
            // The bar receives the cached text and the frame delta on every frame, even when
            // nothing above changed.
            r.Hp.Set(frac, r.HpText, Time.deltaTime);
        }

        // Header + overall height follow the count (leader + members), so the frame is only as tall as it
        // needs to be and the saved anchor (top-left, growing down) holds.
        if (ms.Count != lastCount || SocialModule.InRaid != lastRaid)
        {
            lastCount = ms.Count; lastRaid = SocialModule.InRaid;
            // The count shown is one more than the listed members: three rows read "Party  (3 +
            // 1)", that is "Party  (4)".
            header.text = (lastRaid ? "Raid" : "Party") + "  (" + (lastCount + 1) + ")";
            // Height is 56 for the chrome plus rows and the gaps between them; for three members
            // that is 56 + 3·42 + 2·5 = 192.
            Root.sizeDelta = new Vector2(W, 56f + lastCount * RowH + Mathf.Max(0, lastCount - 1) * Gap);
        }
    }

    private Row NewRow()
    {
        var r = new Row();
        r.Root = Theme.Rect("Member", list);
        r.Root.gameObject.AddComponent<LayoutElement>().preferredHeight = RowH;

        // Medallion: Well3 under the picture, Ring3 over it.
        var med = Theme.Rect("Medallion", r.Root);
        // A 40×40 medallion is pinned to the row's left edge and centred vertically.
        Theme.Place(med, new Vector2(0, .5f), new Vector2(0, .5f), new Vector2(0, 0), new Vector2(40, 40));
        if (Gilded.Well3 != null)
            Theme.Img(Theme.Fill("Disc", med, -1f), Gilded.Well3, Color.white);
        else
            Theme.Img(Theme.Fill("Disc", med, 3f), Theme.Circle, new Color(.12f, .09f, .06f));
        // With med 40 and inset -1, the picture is (40 + 2)·0.7 = 29.4 wide, padded by 5.3 on each
        // side.
        r.Pic = PortraitBadge.Add(med, 40f, -1f);
        r.Initial = Theme.Label(med, "", size: 18f, color: Theme.Gold,
                                align: TextAlignmentOptions.Center, header: true);
        r.Initial.raycastTarget = false;
        Theme.Outline(r.Initial, 0.2f, new Color32(10, 6, 2, 230));
        if (Gilded.Ring3 != null)
            Theme.Img(Theme.Fill("Ring", med, -1f), Gilded.Ring3, Color.white);
        else
            Theme.Img(Theme.Fill("Ring", med), Theme.Ring, Color.white);

        var col = Theme.Rect("Col", r.Root, new Vector2(0, 0), new Vector2(1, 1), new Vector2(HeadH, 1), new Vector2(0, -1));
        var vlg = col.gameObject.AddComponent<VerticalLayoutGroup>();
        vlg.childControlHeight = true; vlg.childForceExpandHeight = false; vlg.childControlWidth = true; vlg.spacing = 2f;
        var nameRow = Theme.Rect("Name", col);
        nameRow.gameObject.AddComponent<LayoutElement>().preferredHeight = 17f;
        r.Name = Theme.Label(nameRow, "", size: 14f, color: Theme.Parchment,
                             align: TextAlignmentOptions.MidlineLeft, header: true);
        // A separate star widget is built only when the font cannot render ★, which is why Star
        // may be null.
        if (!Theme.HasGlyph(r.Name, '★')) r.Star = new Theme.StarRow(nameRow, 13f, 1, true);
        r.Hp = new HudBar(col, Theme.Health, 20f, 12f);
        return r;
    }
}

// The member's picture in the medallion when one is available; otherwise the first letter shows.
internal sealed class PortraitBadge
{
    public const float RingShare = .7f;
    public Image Pic;
    private Sprite shown;
    private bool has;

    public static PortraitBadge Add(RectTransform medallion, float med, float ringInset)
    {
        // The picture takes RingShare of the medallion after the ring inset on both sides is
        // removed, and a negative inset enlarges that base.
        float d = (med - 2f * ringInset) * RingShare;
        float pad = (med - d) / 2f;
        var holder = Theme.Fill("Picture", medallion, pad);
        // Square, centred inside the circle — never stretch a portrait.
        holder.gameObject.AddComponent<PanelKeep>();
        var img = Theme.Img(holder, null, Color.white);
        img.preserveAspect = true;
        // The image starts hidden and is shown only once Set receives a non-null sprite.
        img.enabled = false;
        return new PortraitBadge { Pic = img };
    }

    // true = has a picture (Initial stays hidden). enabled only flips across that edge.
    public bool Set(Sprite s)
    {
        if (Pic == null) return false;
        // Repeating the same sprite returns early, so each frame's call costs nothing unless the
        // portrait changes.
        if (ReferenceEquals(s, shown) && has == (s != null)) return has;
        shown = s; has = s != null;
        Pic.sprite = s;
        if (Pic.enabled != has) Pic.enabled = has;
        return has;
    }

    /// <summary>
    /// The result is empty when a picture is shown or the name is empty; otherwise it is the first
    /// character upper-cased, so "ada" gives "A".
    /// </summary>
    public static string Letter(string who, bool picture) =>
        picture || string.IsNullOrEmpty(who) ? "" : who.Substring(0, 1).ToUpperInvariant();
}
