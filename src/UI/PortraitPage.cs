using System.Collections.Generic;
using Ixrilio.Core;
using Ixrilio.Modules;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Ixrilio.UI;

/// <summary>
/// The Social section's first page: your portrait, built by hand like the rest of the
/// menu. A square well shows the picture with the circle it is cut to, and beside it
/// the circles the portrait will appear as. Live: dropping a new PNG replaces it on the spot.
/// </summary>
public static class PortraitPage
{
    /// <summary>
    /// The picture is fitted into this square. The well is 8 px larger, and the text column starts
    /// 40 px past it.
    /// </summary>
    private const float SrcBox = 150f;   // the box your picture is fitted into
    /// <summary>
    /// The hero row reserves HeroH + 12, which covers the card's 6 px inset at the top and at the
    /// bottom.
    /// </summary>
    private const float HeroH  = 196f;

    /// <summary>Styles the three framing sliders and applies each change live.</summary>
    public static void StyleSliders()
    {
        // Slider indices 0, 1 and 2 are zoom, offset X and offset Y. SetLive takes whole numbers,
        // so each value is rounded first.
        SliderRow.Style(PortraitModule.Zoom,    5f, v => PortraitModule.SetLive(0, Mathf.RoundToInt(v)));
        SliderRow.Style(PortraitModule.OffsetX, 5f, v => PortraitModule.SetLive(1, Mathf.RoundToInt(v)));
        SliderRow.Style(PortraitModule.OffsetY, 5f, v => PortraitModule.SetLive(2, Mathf.RoundToInt(v)));
    }

    /// <summary>Hero card above the rows.</summary>
    public static void Decorate(RectTransform list, List<OptionRow> rows)
    {
        if (list == null) return;
        try
        {
            Hero(list);
            PortraitModule.Rescan(true);   // first build of the page: pick up whatever is already there
        }
        catch (System.Exception e) { Diag.Quiet("PortraitPage.Decorate", e); }
    }

    // ------------------------------------------------------------------- hero card
    private static void Hero(RectTransform list)
    {
        var header = list.Find("Header");
        // The card goes directly under the page header, or first in the list if there is no
        // header.
        int at = header != null ? header.GetSiblingIndex() + 1 : 0;
        var hero = Theme.Rect("PortraitHero", list);
        hero.SetSiblingIndex(at);
        var le = hero.gameObject.AddComponent<LayoutElement>();
        // Min and preferred height are equal, so the layout can never squeeze the card below 196 +
        // 12 = 208 px.
        le.preferredHeight = le.minHeight = HeroH + 12f;
        hero.gameObject.AddComponent<PanelKeep>();

        var card = Theme.Fill("Card", hero, 0f);
        card.offsetMin = new Vector2(2f, 6f); card.offsetMax = new Vector2(-2f, -6f);
        // The gilt frame round the card, or the plain theme frame until those textures are there.
        Gilded.Fit(Theme.Img(card, Gilded.Frame3 ?? Theme.Frame, Color.white), Gilded.Frame3, 12f);

        var live = hero.gameObject.AddComponent<PortraitPageLive>();

        // --- picture well: square, flush left --------------------------------------
        var box = Theme.Rect("Source", card);
        Theme.Place(box, new Vector2(0f, 0.5f), new Vector2(0f, 0.5f), new Vector2(14f, 4f), new Vector2(SrcBox + 8f, SrcBox + 8f));
        Gilded.Fit(Theme.Img(box, Gilded.Inset ?? Theme.Slot, Color.white), Gilded.Inset, 6f);

        var area = Theme.Fill("Area", box, 4f);
        live.Area = area;
        // One picture, seen in two: the dimmed copy is the slot's background, and the
        // same picture at full colour sits in a circle masked to the crop, so the part
        // that is kept stands out from the rest.
        live.Dim = Theme.Rect("Picture", area).gameObject.AddComponent<RawImage>();
        live.Dim.color = new Color(0.36f, 0.33f, 0.30f, 1f);   // grey, like the dead
        live.Dim.raycastTarget = false;                        // the clicks are the slot's
        var cut = Theme.Rect("Cut", area);
        live.Cut = cut;
        Theme.Img(cut, Theme.Circle, Color.white);
        // The circle image only shapes the mask and is not drawn itself.
        cut.gameObject.AddComponent<Mask>().showMaskGraphic = false;
        // Bright is a child of the masked circle, so only the cropped disc of it shows.
        live.Bright = Theme.Fill("Bright", cut, 0f).gameObject.AddComponent<RawImage>();
        live.Bright.raycastTarget = false;
        var outline = Theme.Rect("Outline", area);
        live.Outline = outline;
        Theme.Img(outline, Theme.Ring, Gilded.Gold);   // a gilt trace of the same circle

        live.Empty = Theme.Label(area, "Drop a PNG or JPG\nin the Portrait folder", 12f, Theme.TextDim,
            TextAlignmentOptions.Center);
        live.Empty.textWrappingMode = TextWrappingModes.Normal;

        // --- what this is, and how it behaves --------------------------------------
        var info = Theme.Rect("Results", card, new Vector2(0f, 0f), new Vector2(1f, 1f),
            new Vector2(SrcBox + 40f, 12f), new Vector2(-16f, -12f));
        var title = Theme.Label(info, "YOUR PORTRAIT", 17f, Gilded.Gold, TextAlignmentOptions.TopLeft, true);
        title.characterSpacing = 3f;
        Theme.Place(title.rectTransform, new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(0f, -2f), new Vector2(300f, 24f));

        var desc = Theme.Label(info,
            "Cut into the circle like a profile picture. Zoom and Offset below move the circle; the letter comes back if the picture is removed or can't be read.",
            12.5f, Theme.TextDim, TextAlignmentOptions.TopLeft);
        desc.textWrappingMode = TextWrappingModes.Normal;
        desc.rectTransform.anchorMin = new Vector2(0f, 1f); desc.rectTransform.anchorMax = new Vector2(1f, 1f);
        desc.rectTransform.pivot = new Vector2(0f, 1f);
        desc.rectTransform.offsetMin = new Vector2(0f, -62f); desc.rectTransform.offsetMax = new Vector2(-4f, -28f);

        // --- the three circles it will appear as -----------------------------------
        const float med = 84f, small = 66f, tiny = 40f;
        float sx = 0f;
        live.Badges.Clear();
        foreach (var (size, pad, role) in new[] { (med, -2f, "Player"), (small, -1.5f, "Target"), (tiny, -1f, "Party") })
        {
            var holder = Theme.Rect("Med" + role, info);
            Theme.Place(holder, new Vector2(0f, 0f), new Vector2(0f, 0f), new Vector2(sx, 40f), new Vector2(size, size));
            // The gilded well behind the picture, or a plain tile until its textures are there.
            if (Gilded.Well3 != null) Theme.Img(Theme.Fill("Disc", holder, pad), Gilded.Well3, Color.white); else Theme.Img(Theme.Fill("Disc", holder, 3f), Theme.Circle, new Color(0.12f, 0.09f, 0.06f, 1f));
            // The same PortraitBadge the HUD uses, so the preview can never drift from the
            // circles it promises.
            var badge = Ixrilio.Modules.Hud.PortraitBadge.Add(holder, size, pad);
            // The letter is sized to the circle, e.g. 84 px gives about 37.8 pt.
            var letter = Theme.Label(holder, "", size * 0.45f, Theme.Gold, TextAlignmentOptions.Center, true);
            // The gilded ring, or the plain fallback until those textures are there.
            if (Gilded.Ring3 != null) Theme.Img(Theme.Fill("Ring", holder, pad), Gilded.Ring3, Color.white);
            else Theme.Img(Theme.Fill("Ring", holder, 0f), Theme.Ring, Color.white);
            var lbl = Theme.Label(holder, role, 11f, Theme.GoldDim, TextAlignmentOptions.Top);
            lbl.rectTransform.anchorMin = new Vector2(0.5f, 0f); lbl.rectTransform.anchorMax = new Vector2(0.5f, 0f);
            lbl.rectTransform.pivot = new Vector2(0.5f, 1f);
            lbl.rectTransform.sizeDelta = new Vector2(70f, 14f); lbl.rectTransform.anchoredPosition = new Vector2(0f, -3f);
            // Update reads these pairs to set the picture and the letter on each circle together.
            live.Badges.Add((badge, letter));
            // Circles start at x 0, 106 and 194, with 22 px between them.
            sx += size + 22f;
        }

        // --- info line, beside the file buttons ------------------------------------
        var infoL = Theme.Label(info, "", 12f, Theme.GoldDim, TextAlignmentOptions.BottomLeft);
        infoL.overflowMode = TextOverflowModes.Ellipsis;
        infoL.rectTransform.anchorMin = new Vector2(0f, 0f); infoL.rectTransform.anchorMax = new Vector2(1f, 0f);
        infoL.rectTransform.pivot = new Vector2(0f, 0f);
        // The -250 keeps the line clear of the two 118 px buttons, which sit 126 px apart at the
        // bottom right.
        infoL.rectTransform.offsetMin = new Vector2(0f, 0f); infoL.rectTransform.offsetMax = new Vector2(-250f, 18f);
        live.Info = infoL;

        // --- the two only actions left ---------------------------------------------
        var open = Theme.Rect("OpenFolder", info);
        Theme.Place(open, new Vector2(1f, 0f), new Vector2(1f, 0f), new Vector2(-126f, 0f), new Vector2(118f, 26f));
        Widgets.Button(open, "Open folder", OpenFolder, 12f);
        var rescan = Theme.Rect("Rescan", info);
        Theme.Place(rescan, new Vector2(1f, 0f), new Vector2(1f, 0f), new Vector2(0f, 0f), new Vector2(118f, 26f));
        Widgets.Button(rescan, "Look again", () => PortraitModule.Rescan(true), 12f);
    }

    private static void OpenFolder()
    {
        try
        {
            // The folder is created first so the URL always points at something that exists.
            PortraitModule.EnsureFolder();
            // A file:// URL (not the backslash path) with the separator explicit.
            Application.OpenURL(new System.Uri(PortraitModule.Dir + System.IO.Path.DirectorySeparatorChar).AbsoluteUri);
        }
        catch (System.Exception e) { Plugin.Log.LogWarning("[Portrait] could not open the folder: " + e.Message); }
    }

    /// <summary>The line under the preview: the source picture and the exact pixels
    /// that go to others - so nobody has to guess what the picture costs.</summary>
    internal static string InfoText()
    {
        // Order matters: a status message wins, then loading, then hidden, and only then the size
        // details.
        if (!string.IsNullOrEmpty(PortraitModule.Status)) return PortraitModule.Status;
        if (PortraitModule.Mine == null) return "Reading your picture…";
        string t = $"{PortraitModule.SourceName}  ·  {PortraitModule.SourceW}×{PortraitModule.SourceH}";
        // A missing setting counts as off.
        if (!(PortraitModule.ShowMine?.Value ?? false)) return t + "  ·  hidden (Show My Portrait is off)";
        // Bytes / 1024 to one decimal, e.g. 20480 bytes shows as "20.0 KB".
        if (PortraitModule.MyPng != null) t += $"  ·  others get {PortraitModule.MyPx} px, {PortraitModule.MyPng.Length / 1024f:0.0} KB";
        return t;
    }
}

/// <summary>
/// Drives the picture well: when the picture or the crop changes it refits the source
/// into the slot (keeping its own aspect - nothing is squashed or stretched), frames the
/// crop inside it, and lights up your circles beside it.
/// </summary>
public class PortraitPageLive : MonoBehaviour
{
    public RectTransform Area, Cut, Outline;
    public RawImage Dim, Bright;
    public TextMeshProUGUI Empty, Info;
    // each circle's badge and its letter, so a change of name re-letters the right circle
    internal readonly List<(Ixrilio.Modules.Hud.PortraitBadge Badge, TextMeshProUGUI Letter)> Badges = new();

    /// <summary>
    /// These start at -1, so the first frame differs from any non-negative version or zoom and lays
    /// out.
    /// </summary>
    private int seen = -1, lz = -1;
    private string lastInfo;
    private Texture lastTex;
    private int lx, ly;
    private Vector2 lastSize;

    private void Update()
    {
        int v = PortraitModule.Version;
        Texture2D tex = PortraitModule.WorkTex;
        PortraitModule.Framing(out int zoom, out int offX, out int offY);
        Vector2 box = Area != null ? Area.rect.size : Vector2.zero;

        // The layout is redone only when one of its inputs changed. The well size is included, so
        // a resize refits the picture.
        if (v != seen || tex != lastTex || zoom != lz || offX != lx || offY != ly || box != lastSize)
        {
            seen = v; lastTex = tex; lz = zoom; lx = offX; ly = offY; lastSize = box;
            Layout(tex, zoom, offX, offY, box);

            // With no local player the letter comes from "Viking".
            string me = Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerName() : "Viking";
            foreach (var (h, letter) in Badges)
            {
                bool pic = h.Set(PortraitModule.Mine);   // picture cut to the crop, else the name's letter
                letter.text = Ixrilio.Modules.Hud.PortraitBadge.Letter(me, pic);
            }
        }

        // The text is refreshed every 15 frames and assigned only when it changed, so TMP isn't
        // rebuilding the label each frame.
        if (Info != null && Time.frameCount % 15 == 0)
        {
            string t = PortraitPage.InfoText();
            if (t != lastInfo) { lastInfo = t; Info.text = t; }
        }
        if (Time.frameCount % 120 == 0) PortraitModule.Rescan(false);   // cheap poll: picks up new drops while open
    }

    /// <summary>The picture at its own shape (never stretched), centred in the square
    /// well; the crop is a bright circle framed to match.</summary>
    private void Layout(Texture tex, int zoom, int offX, int offY, Vector2 box)
    {
        // A well 1 px wide or less has nothing to fit into, and the scale below would divide by
        // its size.
        bool has = tex != null && box.x > 1f;
        Dim.gameObject.SetActive(has); Cut.gameObject.SetActive(has); Outline.gameObject.SetActive(has);
        Empty.gameObject.SetActive(!has);
        if (!has) return;

        int w = tex.width, h = tex.height;
        // Fit without distortion: e.g. a 600×300 picture in a 150 px well gives s = 0.25, size
        // 150×75, drawn at (0, 37.5).
        float s = Mathf.Min(box.x / w, box.y / h);
        Vector2 size = new Vector2(w * s, h * s);
        Vector2 pos = (box - size) / 2f;
        var rt = Dim.rectTransform;
        // Bottom-left anchors and pivot make anchoredPosition the corner's offset from the well's
        // own corner, which the crop maths below relies on.
        rt.anchorMin = rt.anchorMax = Vector2.zero; rt.pivot = Vector2.zero;
        rt.anchoredPosition = pos; rt.sizeDelta = size;
        Dim.texture = tex; Bright.texture = tex;

        // --- the circle cut out of the picture: exactly the square the crop takes ---
        var c = PortraitRules.CropRect(w, h, zoom, offX, offY);
        float cs = (float)c.Size * s;                                           // screen size of the circle
        var ab = pos + new Vector2((float)c.X * s, (float)(h - c.Y - c.Size) * s);      // its corner, y flipped: the rect's origin is bottom-left
        foreach (var r in new[] { Cut, Outline })
        {
            r.anchorMin = r.anchorMax = Vector2.zero; r.pivot = Vector2.zero;
            r.anchoredPosition = ab; r.sizeDelta = new Vector2(cs, cs);
        }
        // the gilt trace drawn round the cut, so it reads as placed on the picture
        Outline.anchoredPosition -= new Vector2(1.5f, 1.5f); Outline.sizeDelta += new Vector2(3f, 3f);
        // and the same square in full colour, through the mask
        Bright.uvRect = new Rect((float)c.X / w, (float)(h - c.Y - c.Size) / h, (float)c.Size / w, (float)c.Size / h);
    }

    /// <summary>
    /// Any live framing applied from this page is dropped whenever it is hidden, not only when it
    /// is destroyed.
    /// </summary>
    private void OnDisable()
    {
        // Undo the page's part the moment you leave the screen.
        PortraitModule.ClearLive();
    }
}
