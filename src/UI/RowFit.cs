using Ixrilio.Core;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Ixrilio.UI;

/// <summary>Keeps a row laid out at any width: re-fits on size change and sets the row's preferred height.</summary>
public class RowFit : MonoBehaviour
{
    private RectTransform row, ctl;
    private LayoutElement le;
    private TextMeshProUGUI name, desc, tag;
    private float ctlW;
    private float lastW = -1f;
    private bool below;
    public RectTransform Pill;     // the badge behind the tag, laid out with it

    private const float Pad = 14f, Gutter = 24f;
    private const float NameH = 24f, CtlH = 36f;

    public void Refit() { lastW = -1f; Fit(); }

    /// <summary>below: place the control in a full-width band under the text instead of to its right.</summary>
    public void Init(RectTransform row, LayoutElement le, TextMeshProUGUI name, TextMeshProUGUI desc, TextMeshProUGUI tag, RectTransform ctl, float ctlW, bool below)
    { this.row = row; this.le = le; this.name = name; this.desc = desc; this.tag = tag; this.ctl = ctl; this.ctlW = ctlW; this.below = below; Fit(); }

    /// <summary>
    /// The half-unit tolerance against the last fitted width keeps height-only changes from causing
    /// a refit.
    /// </summary>
    private void OnRectTransformDimensionsChange()
    { if (row != null && Mathf.Abs(row.rect.width - lastW) > 0.5f) Fit(); }

    private void OnEnable() { lastW = -1f; Fit(); }

    private void Fit()
    {
        if (row == null) return;
        float rowW = row.rect.width;
        // lastW keeps the real width, so the first realized width still triggers a refit.
        if (rowW < 50f) rowW = 760f;                 // layout not yet realized on first enable
        lastW = row.rect.width;

        // Control column reserves a gutter to its left.
        float reserve = below ? Pad : ctlW + 16f + Gutter;
        // With ctlW 200 the reserve is 200+16+24 = 240, so a 760 row leaves 760-14-240 = 506 for
        // text; never less than 120.
        float textW = Mathf.Max(120f, rowW - Pad - reserve);

        // Badges (tag + pill) first, since their width is what the title must yield.
        float tagW = 0f, tagH = 0f;
        bool hasPill = Pill != null && Pill.gameObject.activeSelf;
        float gap = hasPill ? 8f : 0f;
        if (tag != null)
        {
            // The tag is capped at 45% of the text column (about 228 of 506); without a pill it
            // gets 6 extra units.
            tagW = Mathf.Min(textW * 0.45f, tag.GetPreferredValues(tag.text, 1000f, 20f).x + (hasPill ? 0f : 6f));
            tagH = Mathf.Max(Pad, Mathf.Ceil(tag.GetPreferredValues(tag.text, 1000f, 0f).y));
            Place(tag.rectTransform, Pad + textW - tagW - gap, 6f, tagW, tagH);
            // The pill extends one gap past each side of the tag and is at least 20 tall.
            if (hasPill)
                Place(Pill, Pad + textW - tagW - gap * 2f, 3f, tagW + gap * 2f, Mathf.Max(20f, tagH + 6f));
        }

        // Measuring "Ag" sets the title height from the font's ascent and descent, not from the
        // current name.
        float nameH = Mathf.Max(NameH, Mathf.Ceil(name.GetPreferredValues("Ag", 1000f, 0f).y) + 2f);
        // The title gives up the tag width, both gaps and 8 more, but keeps at least 60.
        Place(name.rectTransform, Pad, 6f, Mathf.Max(60f, textW - tagW - gap * 2f - 8f), nameH);

        // An empty description takes no height.
        float descH = string.IsNullOrEmpty(desc.text) ? 0f
            : Mathf.Ceil(desc.GetPreferredValues(desc.text, textW, 0f).y) + 2f;
        Place(desc.rectTransform, Pad, 6f + nameH, textW, descH);

        // 6 above the title and 8 below the text.
        float content = 6f + nameH + descH + 8f;

        float targetH;
        if (below)
        {
            // The band sits 10 to 46 above the row's bottom, matching CtlH of 36.
            targetH = content + CtlH + 10f;
            ctl.anchorMin = new Vector2(0f, 0f);
            ctl.anchorMax = new Vector2(1f, 0f);
            ctl.pivot = new Vector2(0.5f, 0f);
            ctl.offsetMin = new Vector2(Pad, 10f);
            ctl.offsetMax = new Vector2(-16f, 46f);
        }
        else
        {
            // Rows with the control beside the text are never shorter than 58.
            targetH = Mathf.Max(58f, content);
            ctl.anchorMin = ctl.anchorMax = new Vector2(1f, 0.5f);
            ctl.pivot = new Vector2(1f, 0.5f);
            ctl.sizeDelta = new Vector2(ctlW, CtlH);
            // Short rows with a tag nudge the control down 4 so it clears the badge.
            ctl.anchoredPosition = new Vector2(-16f, tag != null && targetH < 64f ? -4f : 0f);
        }

        // Only a real height change marks a rebuild, so the rebuild's own resize doesn't loop.
        if (!Mathf.Approximately(le.preferredHeight, targetH))
        {
            // Setting the minimum too keeps the layout group from squeezing the row.
            le.preferredHeight = le.minHeight = targetH;
            LayoutRebuilder.MarkLayoutForRebuild(row);
        }
    }

    private static void Place(RectTransform r, float x, float y, float w, float h)
    {
        r.anchorMin = r.anchorMax = new Vector2(0f, 1f);
        r.pivot = new Vector2(0f, 1f);
        r.anchoredPosition = new Vector2(x, -y);
        r.sizeDelta = new Vector2(w, h);
    }
}

/// <summary>Per-row state for an option: lock-out when not editable and the SERVER tag.</summary>
public abstract class OptionRow : MonoBehaviour
{
    public IOption Option;
    internal TextMeshProUGUI Tag;            // the right-aligned badge, re-worded and recoloured by the lock
    internal CanvasGroup CtlGroup;
    private bool? lastLock;

    public abstract void Refresh();

    protected bool Editable => ConfigSync.CanEdit(Option);

    /// <summary>When the option can't be edited the control dims and the SERVER tag reads SERVER · LOCKED.
    /// Idempotent — only changes of the lock state update the row.</summary>
    public void RefreshLock()
    {
        // Null and ForeignOption rows keep their look unchanged.
        if (Option == null || Option is ForeignOption) return;
        bool locked = !Editable;
        // lastLock starts null so the first call always applies.
        if (lastLock == locked) return;
        lastLock = locked;
        // When locked, a control holding a ButtonFx stays at full alpha unless the row is a
        // ToggleRow or SliderRow; every other locked control dims to 0.45.
        if (CtlGroup != null) CtlGroup.alpha = locked && this is not ToggleRow
            && this is not SliderRow && CtlGroup.GetComponentInChildren<ButtonFx>(true) != null ? 1f : locked ? 0.45f : 1f;
        // Only server-synced options carry the lock wording on the tag.
        if (Tag != null && Option.ServerSynced)
        {
            Tag.text = locked ? "SERVER · LOCKED" : "SERVER";
            Tag.color = locked ? Theme.Bad : Theme.GoldDim;
            Tag.fontStyle = locked ? FontStyles.Bold : FontStyles.Normal;
            RowFit fit = GetComponent<RowFit>();
            if (fit != null)
            {
                if (fit.Pill != null && fit.Pill.gameObject.activeSelf != locked)
                {
                    fit.Pill.gameObject.SetActive(locked);     // the pill flips in lockstep with the word
                }
                fit.Refit();                                   // the wider word must displace the title
            }
        }
    }
}
