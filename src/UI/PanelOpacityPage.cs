/*
 * Decorates the option rows of the opacity settings page after they have been built. Decorate
 * picks out rows belonging to the PanelOpacity module: the master row is lifted into a framed card
 * with a large preview, a reset button, slider tick marks and a summary line, and each panel row
 * gets a small preview swatch and an owner note. OpacityPreview builds a miniature window whose
 * frame, title bar and corners are faded through CanvasRenderer alpha, and repaints whenever
 * PanelOpacity.Version differs from the value it last applied. OpacityPageLive keeps the summary
 * text current the same way. Both the card and every preview host carry PanelKeep, so no PanelFade
 * above them claims their images as surfaces.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Ixrilio.Core;

namespace Ixrilio.UI
{
    /// <summary>
    /// Opacity page. The master is shown as a card leading the page, with a
    /// live preview, a reset button and a summary line; every panel row gets
    /// its own live preview.
    ///
    /// Live updates: OpacityPreview and OpacityPageLive each compare the last
    /// PanelOpacity.Version they applied and repaint when it moves.
    /// </summary>
    public static class PanelOpacityPage
    {
        /// <summary>Width reserved for a row's preview.</summary>
        public const float PreviewLead = 112f;

        /// <summary>
        /// Only rows whose option belongs to the PanelOpacity module are touched: the Master key
        /// goes to Hero, and any other key must match a PanelOpacityRules.Panels entry by Key. A
        /// row without a match is left as it was. A failure in one row is logged quietly and the
        /// loop moves on to the next row.
        /// </summary>
        public static void Decorate(RectTransform list, List<OptionRow> rows)
        {
            if (list == null || rows == null) return;
            foreach (OptionRow r in rows)
            {
                if (r == null || r.Option == null || r.Option.Module != nameof(PanelOpacity)) continue;
                try
                {
                    if (r.Option.Key == nameof(PanelOpacity.Master)) Hero(list, r);
                    else
                    {
                        // Array.Find returns null when no panel has this key, and the null check
                        // below then skips the row.
                        PanelOpacityRules.Panel p = Array.Find(PanelOpacityRules.Panels,
                            delegate(PanelOpacityRules.Panel x) { return x.Key == r.Option.Key; });
                        if (p != null) PanelRow(r, p);
                    }
                }
                catch (Exception e) { Diag.Quiet("PanelOpacityPage.Decorate", e); }
            }
        }

        // ---- per-panel rows --------------------------------------------------
        private const float PrevW = 98f, PrevH = 55f;
        /// <summary>
        /// The hero preview is 296 by 166, against 98 by 55 for a row swatch; the card's column
        /// starts just to the right of it.
        /// </summary>
        private const float HeroW = 296f, HeroH = 166f;

        /// <summary>
        /// Needs the row's "Control" child; without it the row is left undecorated. The swatch is
        /// anchored to the control's left-middle edge.
        /// </summary>
        private static void PanelRow(OptionRow r, PanelOpacityRules.Panel p)
        {
            RectTransform ctl = r.transform.Find("Control") as RectTransform;
            if (ctl == null) return;

            RectTransform prev = Theme.Rect("Preview", ctl);
            Theme.Place(prev, new Vector2(0f, 0.5f), new Vector2(0f, 0.5f),
                new Vector2(0f, 0f), new Vector2(PrevW, PrevH));
            OpacityPreview.Build(prev, p.Id, p.Title, false);

            // Rows owned by "art" get no note. "sail" rows are tagged as the sailing build, and
            // every other owner as the Build Menu+ build.
            if (p.Owner != "art")
            {
                TextMeshProUGUI desc = DescOf(r);
                // A description that already contains "Build Menu+" is left unchanged.
                if (desc != null && desc.text.IndexOf("Build Menu+", StringComparison.Ordinal) < 0)
                    desc.text += p.Owner == "sail" ? "  <color=#9C8A66>(sailing build)</color>"
                        : "  <color=#9C8A66>(Build Menu+ build)</color>";
            }
        }

        /// <summary>
        /// Finds the description label by matching its text to the option's description with the "
        /// [server-synced]" marker removed. The first match wins; null means no label matched, and
        /// callers then skip their edits.
        /// </summary>
        private static TextMeshProUGUI DescOf(OptionRow r)
        {
            string want = r.Option.Description.Replace(" [server-synced]", "");
            foreach (TextMeshProUGUI t in r.GetComponentsInChildren<TextMeshProUGUI>(true))
                if (t.text == want) return t;
            return null;
        }

        // ---- master: the lead, not one row among twenty ---------------------

        private static void Hero(RectTransform list, OptionRow r)
        {
            RectTransform row = (RectTransform)r.transform;
            // The card goes straight after the list's "Header" when there is one, otherwise at the
            // master row's old index.
            int at = row.GetSiblingIndex();
            Transform header = list.Find("Header");
            if (header != null) at = header.GetSiblingIndex() + 1;

            RectTransform card = Theme.Rect("OpacityHero", list);
            card.SetSiblingIndex(at);
            LayoutElement le = card.gameObject.AddComponent<LayoutElement>();
            // A fixed height of 196: the body is inset 6 top and bottom, giving 184 tall, so the
            // 166-tall preview centred in it has 9 to spare above and below.
            le.preferredHeight = le.minHeight = 196f;
            // PanelKeep stops any PanelFade above the card from treating the card's images as
            // surfaces to fade.
            card.gameObject.AddComponent<PanelKeep>();

            // The framed card stops it reading as one row among many.
            RectTransform body = Theme.Fill("Card", card, 0f);
            body.offsetMin = new Vector2(2f, 6f); body.offsetMax = new Vector2(-2f, -6f);
            Gilded.Fit(Theme.Img(body, Gilded.Frame3 ?? Theme.Frame,
                Color.white, true, false), Gilded.Frame3, 12f);

            // Added before its Summary label exists. Its Update returns early while Summary is
            // null, and the label is wired in at the end of this method.
            card.gameObject.AddComponent<OpacityPageLive>();

            RectTransform prev = Theme.Rect("Preview", body);
            Theme.Place(prev, new Vector2(0f, 0.5f), new Vector2(0f, 0.5f),
                new Vector2(12f, 0f), new Vector2(HeroW, HeroH));
            // A null id makes the preview show the master percentage alone.
            OpacityPreview.Build(prev, null, "Every panel", true);

            // Left offset 326 = 12 preview margin + 296 preview width + 18 gap.
            RectTransform col = Theme.Rect("Column", body, Vector2.zero, Vector2.one,
                new Vector2(326f, 12f), new Vector2(-16f, -12f));

            TextMeshProUGUI title = Theme.Label(col, "MASTER  ·  ALL PANELS", 17f,
                Gilded.Gold, TextAlignmentOptions.TopLeft, true);
            title.characterSpacing = 3f;
            Theme.Place(title.rectTransform, new Vector2(0f, 1f), new Vector2(0f, 1f),
                new Vector2(0f, -2f), new Vector2(330f, 26f));
            TextMeshProUGUI hint = Theme.Label(col,
                "How solid the background and frame of every panel are. Each panel below multiplies this. Text, icons and buttons always stay solid and clickable.",
                13f, Theme.TextDim, TextAlignmentOptions.TopLeft, false);
            hint.textWrappingMode = TMPro.TextWrappingModes.Normal;
            hint.overflowMode = TextOverflowModes.Overflow;
            // Full width below the title.
            hint.rectTransform.anchorMin = new Vector2(0f, 1f);
            hint.rectTransform.anchorMax = new Vector2(1f, 1f);
            hint.rectTransform.pivot = new Vector2(0f, 1f);
            // The hint occupies the band from 32 to 74 below the column top (42 tall), just under
            // the 26-tall title.
            hint.rectTransform.offsetMin = new Vector2(0f, -74f);
            hint.rectTransform.offsetMax = new Vector2(-4f, -32f);

            RectTransform reset = Theme.Rect("ResetAll", col);
            Theme.Place(reset, new Vector2(1f, 1f), new Vector2(1f, 1f),
                new Vector2(0f, 0f), new Vector2(118f, 26f));
            // The button sits at the column's top-right, level with the title.
            Widgets.Button(reset, "Reset all", delegate { ResetAll(); }, 12f, false);

            // The row moves into the card's column, runs its full width and
            // sits a band above the bottom edge, out of the list's layout.
            RowFit fit = r.GetComponent<RowFit>();
            // Dropping RowFit and ignoring layout keeps the list's layout from resizing or moving
            // the row once it lives inside the card.
            if (fit != null) UnityEngine.Object.DestroyImmediate(fit);
            LayoutElement le0 = r.GetComponent<LayoutElement>();
            if (le0 != null) le0.ignoreLayout = true;
            row.SetParent(col, false);
            row.anchorMin = new Vector2(0f, 0f); row.anchorMax = new Vector2(1f, 0f);
            row.pivot = new Vector2(0.5f, 0f);
            // The row fills the band from 30 to 76 above the column's bottom edge. The summary
            // line takes the bottom 16 units below it.
            row.offsetMin = new Vector2(0f, 30f); row.offsetMax = new Vector2(0f, 76f);
            Image bg = r.GetComponent<Image>();
            // The row's background is tinted almost fully transparent instead of being removed.
            if (bg != null) bg.color = new Color(1f, 1f, 1f, 0.001f);

            // Hide the row's own description and key label; they are the
            // row's DIRECT children, the slider's value lives under Control.
            TextMeshProUGUI desc = DescOf(r);
            // Only the row's direct children are tested, so the slider's value label under Control
            // is never hidden. A label is hidden when it is the description or shows the option's
            // key label.
            foreach (TextMeshProUGUI t in r.GetComponentsInChildren<TextMeshProUGUI>(true))
                if (t.transform.parent == row &&
                    (t == desc || t.text == Options.KeyLabel(r.Option)))
                    t.gameObject.SetActive(false);

            RectTransform sizer = row.Find("Control") as RectTransform;
            if (sizer != null)
            {
                sizer.anchorMin = new Vector2(0f, 0.5f);
                sizer.anchorMax = new Vector2(1f, 0.5f);
                sizer.pivot = new Vector2(0.5f, 0.5f);
                // The control spans the row's full width and is 40 tall, centred vertically.
                sizer.sizeDelta = new Vector2(0f, 40f);
                sizer.anchoredPosition = Vector2.zero;
            }
            // The slider spans the control, with room for the value at the right.
            SliderRow sr = r as SliderRow;
            if (sr != null && sr.SliderRect != null)
            {
                RectTransform sr2 = sr.SliderRect;
                // The slider is 22 tall and stops 96 short of the control's right edge.
                sr2.offsetMin = new Vector2(0f, -11f);
                sr2.offsetMax = new Vector2(-96f, 11f);
                RectTransform area = sr2.Find("HandleArea") as RectTransform;
                if (area != null)
                {
                    // Tick marks at 0/25/50/75/100, each with its number below.
                    for (int t = 0; t <= 4; t++)
                    {
                        // For t = 0..4, x = t/4 gives anchors 0, 0.25, 0.5, 0.75 and 1, labelled
                        // 0, 25, 50, 75 and 100.
                        float x = t / 4f;
                        RectTransform pip = Theme.Rect("Pip" + (t * 25), area);
                        // As first sibling, the pip draws before the handle, so the handle stays
                        // on top.
                        pip.SetSiblingIndex(0);
                        Theme.Place(pip, new Vector2(x, 0f), new Vector2(0.5f, 1f),
                            new Vector2(0f, -4f), new Vector2(9f, 9f));
                        if (Gilded.OpacityTick != null)
                            Theme.Img(pip, Gilded.OpacityTick, Color.white, false, false)
                                .preserveAspect = true;
                        else
                            Theme.Img(pip, null, Theme.GoldDim, false, false);
                        TextMeshProUGUI m = Theme.Label(pip, (t * 25).ToString(),
                            11f, Theme.GoldDim, TextAlignmentOptions.Top, false);
                        m.rectTransform.anchorMin = new Vector2(0.5f, 0f);
                        m.rectTransform.anchorMax = new Vector2(0.5f, 0f);
                        m.rectTransform.pivot = new Vector2(0.5f, 1f);
                        m.rectTransform.sizeDelta = new Vector2(34f, 14f);
                        m.rectTransform.anchoredPosition = new Vector2(0f, -1f);
                    }
                }
            }

            // Starts empty and is filled on OpacityPageLive's first Update, because its seen value
            // starts at -1.
            TextMeshProUGUI sink = Theme.Label(col, "", 12f, Theme.GoldDim,
                TextAlignmentOptions.BottomLeft, false);
            sink.rectTransform.anchorMin = new Vector2(0f, 0f);
            sink.rectTransform.anchorMax = new Vector2(1f, 0f);
            sink.rectTransform.pivot = new Vector2(0f, 0f);
            sink.rectTransform.offsetMin = new Vector2(0f, 0f);
            sink.rectTransform.offsetMax = new Vector2(0f, 16f);
            sink.gameObject.name = "Summary";
            card.GetComponent<OpacityPageLive>().Summary = sink;
        }

        /// <summary>
        /// Resets the master and every per-panel option, then clears the live state through
        /// PanelOpacity.ClearLive.
        /// </summary>
        private static void ResetAll()
        {
            if (PanelOpacity.Master != null) PanelOpacity.Master.Reset();
            foreach (ModOption<int> o in PanelOpacity.Per.Values) o.Reset();
            PanelOpacity.ClearLive();
            Plugin.Log.LogInfo("[PanelOpacity] F7: Reset all (Master and every panel back to 100 %)");
        }

        /// <summary>
        /// Counts panels set below 100. Example: with 20 panels, 3 of them lowered and Master at
        /// 80, it yields "20 panels · 3 set lower · every panel shows at Master 80 % x its own".
        /// </summary>
        internal static string SummaryText()
        {
            int lowered = 0;
            foreach (PanelOpacityRules.Panel p in PanelOpacityRules.Panels)
                if (PanelOpacity.PanelPct(p.Id) < 100) lowered++;
            int m = PanelOpacity.MasterPct;
            return string.Format("{0} panels  ·  {1}  ·  every panel shows at Master {2} % x its own",
                PanelOpacityRules.Panels.Length,
                lowered == 0 ? "all at 100 %" : lowered + " set lower", m);
        }
    }

    /// <summary>
    /// Keeps the master's summary line in step by polling PanelOpacity.Version.
    /// </summary>
    public class OpacityPageLive : MonoBehaviour
    {
        public TextMeshProUGUI Summary;
        private int seen = -1;
        private void Update()
        {
            // The -1 start guarantees one repaint once Summary is set; afterwards text is rebuilt
            // only when the Version moves.
            if (Summary == null || PanelOpacity.Version == seen) return;
            seen = PanelOpacity.Version;
            Summary.text = PanelOpacityPage.SummaryText();
        }

        /// <summary>
        /// Disabling the card, for example when the page closes, clears the live state.
        /// </summary>
        private void OnDisable() { PanelOpacity.ClearLive(); }
    }

    /// <summary>
    /// Live stand-in for a panel: real Gilded chrome with CanvasRenderer alpha.
    /// Self-repaints when PanelOpacity.Version moves.
    /// </summary>
    public class OpacityPreview : MonoBehaviour
    {
        /// <summary>
        /// A null id marks the master preview.
        /// </summary>
        private string id;
        /// <summary>
        /// Only the frame, title bar and corners are added here. Slots, knobs and the scene are
        /// never faded, which matches the hint that content stays solid.
        /// </summary>
        private readonly List<Graphic> surf = new List<Graphic>();
        private TextMeshProUGUI pct;
        private int seen = -1;

        /// <summary>Short panel name for the small swatch: drops any
        /// parenthesised or "&amp;" tail and the "Ixrilio " prefix.</summary>
        public static string ShortTitle(string t)
        {
            if (string.IsNullOrEmpty(t)) return t;
            // cut > 0 keeps a title that begins with " (" whole. "Ixrilio Storage (chests)"
            // ends up as "Storage".
            int cut = t.IndexOf(" (");
            if (cut > 0) t = t.Substring(0, cut);
            // Cuts at " & ", for example "Maps & Pins" becomes "Maps". As with " (", cut > 0 keeps
            // a title that starts with the separator whole.
            cut = t.IndexOf(" & ");
            if (cut > 0) t = t.Substring(0, cut);
            // 12 is the length of "Ixrilio ".
            if (t.StartsWith("Ixrilio ")) t = t.Substring(12);
            return t;
        }

        /// <summary>Build the live stand-in inside host.</summary>
        public static OpacityPreview Build(RectTransform host, string id, string title, bool big)
        {
            // PanelKeep keeps every PanelFade off the preview's images; the preview sets their
            // alpha itself.
            host.gameObject.AddComponent<PanelKeep>();
            OpacityPreview p = host.gameObject.AddComponent<OpacityPreview>();
            p.id = id;
            // trim scales the gap between slots: the inset is 1.5 × trim + 0.8, which is 2.3 for
            // the big preview and 1.43 for a swatch.
            float trim = big ? 1f : 0.42f;

            Gilded.Fit(Theme.Img(host, Gilded.Inset ?? Theme.Slot,
                Color.white, true, false), Gilded.Inset, big ? 8f : 4f);

            RectTransform scene = Theme.Fill("Scene", host, big ? 4f : 2.5f);
            if (Gilded.PreviewScene != null)
                Theme.Img(scene, Gilded.PreviewScene, Color.white, false, false);
            else
                Theme.Img(scene, null, new Color32(58, 74, 42, 255), false, false);

            // The panel's own frame.
            RectTransform win = Theme.Rect("Window", scene,
                new Vector2(0.17f, 0.12f), new Vector2(0.83f, 0.9f), Vector2.zero, Vector2.zero);
            Image frame = Theme.Img(win, Gilded.Window ?? Theme.Frame,
                Color.white, true, false);
            Gilded.Fit(frame, Gilded.Window, big ? 13f : 5.5f);
            // Slicing applies only when the Gilded window sprite exists, since the fallback frame
            // uses another sprite.
            if (Gilded.Window != null) frame.type = Image.Type.Sliced;
            p.surf.Add(frame);

            RectTransform tb = Theme.Rect("Title", win,
                new Vector2(0f, 1f), new Vector2(1f, 1f),
                new Vector2(big ? 9 : 4, -(big ? 30 : 13)), new Vector2(-(big ? 9 : 4), -(big ? 7 : 3)));
            if (Gilded.TitleBar != null)
            {
                Image th = Theme.Img(tb, Gilded.TitleBar, Color.white,
                    true, false);
                Gilded.Fit(th, Gilded.TitleBar, big ? 6f : 2.5f);
                p.surf.Add(th);
            }
            if (Gilded.WindowCorners != null)
            {
                Image ch = Theme.Img(Theme.Fill("Corners", win, 0f),
                    Gilded.WindowCorners, Color.white, true, false);
                Gilded.Fit(ch, Gilded.WindowCorners, big ? 22f : 9f);
                // With fillCenter off, only the corner art's border is drawn, not its middle.
                ch.fillCenter = false;
                p.surf.Add(ch);
            }
            TextMeshProUGUI ti = Theme.Label(tb, big ? title : ShortTitle(title),
                big ? 14f : 7.5f, Gilded.Gold,
                TextAlignmentOptions.Center | TextAlignmentOptions.Midline, true);
            ti.characterSpacing = big ? 1.5f : 0.5f;
            if (!big) // small swatch titles fit instead of clipping
            {
                ti.textWrappingMode = TMPro.TextWrappingModes.NoWrap;
                ti.enableAutoSizing = true;
                ti.fontSizeMin = 5.5f;
                ti.fontSizeMax = 7.5f;
            }
            // Item slots, some carrying a small knob.
            RectTransform slots = Theme.Rect("Slots", win,
                new Vector2(0f, 0f), new Vector2(1f, 1f),
                new Vector2(big ? 16 : 7, big ? 14 : 6), new Vector2(-(big ? 16 : 7), -(big ? 36 : 16)));
            // The big preview lays 5 slots across and a swatch lays 4, always in two rows.
            int cols = big ? 5 : 4;
            for (int i = 0; i < 2; i++)           // two rows
            {
                for (int c = 0; c < cols; c++)
                {
                    // Column c spans c/cols to (c+1)/cols, and row i spans 1-(i+1)/2 to 1-i/2, so
                    // row 0 is the top half. For a swatch, c = 1 spans 0.25 to 0.5.
                    RectTransform s = Theme.Rect("Slot", slots,
                        new Vector2((float)c / cols, 1f - (i + 1f) / 2f),
                        new Vector2((c + 1f) / cols, 1f - i / 2f),
                        new Vector2(1.5f * trim + 0.8f, 1.5f * trim + 0.8f),
                        new Vector2(-(1.5f * trim + 0.8f), -(1.5f * trim + 0.8f)));
                    Gilded.Fit(Theme.Img(s, Gilded.Slot3 ?? Theme.Slot,
                        Color.white, true, false), Gilded.Slot3, big ? 6f : 2.4f);
                    // (c + i·3) % 4 == 1 selects column 1 in the top row and column 2 in the
                    // bottom row, at both sizes.
                    if ((c + i * 3) % 4 == 1 && Gilded.KnobSmall != null)
                    {
                        Image kn = Theme.Img(Theme.Fill("Item", s, big ? 7f : 1.2f),
                            Gilded.KnobSmall, Color.white, false, false);
                        kn.preserveAspect = true;
                    }
                }
            }

            // The percentage plate sits in the host's bottom-right corner, outside the faded
            // surfaces.
            RectTransform pb = Theme.Rect("Pct", host);
            Theme.Place(pb, new Vector2(1f, 0f), new Vector2(1f, 0f),
                new Vector2(-(big ? 6 : 3), big ? 6 : 3), new Vector2(big ? 64 : 38, big ? 24 : 15));
            Gilded.Fit(Theme.Img(pb, Gilded.TimerPlate3 ?? Theme.Slot,
                Color.white, true, false), Gilded.TimerPlate3, big ? 6f : 4f);
            p.pct = Theme.Label(pb, "", big ? 14 : 10, Theme.Parchment,
                TextAlignmentOptions.Center, false);

            // Keep the meshes of faded surfaces.
            foreach (Graphic g in p.surf) g.canvasRenderer.cullTransparentMesh = false;
            // Paints once right away, so the preview is correct before its first Update.
            p.Apply();
            return p;
        }

        private void Update() { if (PanelOpacity.Version != seen) Apply(); }
        /// <summary>
        /// Resetting seen makes a re-enabled preview repaint on its next Update, even if the
        /// Version has not moved.
        /// </summary>
        private void OnEnable() { seen = -1; }

        private void Apply()
        {
            seen = PanelOpacity.Version;
            // The master preview uses MasterPct as is. A panel preview combines MasterPct with its
            // own PanelPct through PanelOpacityRules.EffectivePct.
            int eff = id == null
                ? PanelOpacity.MasterPct
                : PanelOpacityRules.EffectivePct(PanelOpacity.MasterPct, PanelOpacity.PanelPct(id));
            // A percentage maps straight to alpha, for example 60 to 0.6.
            float a = eff / 100f;
            // Entries whose graphic has been destroyed compare equal to null and are skipped.
            foreach (Graphic g in surf) if (g != null) g.canvasRenderer.SetAlpha(a);
            if (pct != null) pct.text = eff.ToString() + " %";
        }
    }
}
