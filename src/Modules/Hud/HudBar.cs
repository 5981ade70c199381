/*
 * Draws one horizontal meter with a solid fill, a pale trailing fill behind it and a centred bold
 * label. Set eases the fill toward the target fraction and lets the trail fall slowly after a
 * loss. SetValue turns current and maximum values into that fraction and a cached label. Snap
 * jumps both at once without easing.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Ixrilio.UI;

namespace Ixrilio.Modules.Hud;

public class HudBar
{
    public RectTransform Root;
    private Image fill;
    private Image ghost;
    private TextMeshProUGUI text;
    private bool lastNums;
    private float shown = 1;
    private float trail = 1;
    private int lastCur = int.MinValue;
    private int lastMax = int.MinValue;
    private string lastLabel = "";

    public HudBar(Transform parent, Color color, float height, float fontSize)
    {
        Root = Theme.Rect("Bar", parent);
        Root.gameObject.AddComponent<LayoutElement>().preferredHeight = height;
        Theme.Img(Root, Theme.Slot, Color.white, true, false);
        var area = Theme.Fill("Area", Root, 3);
        // The ghost is created before the fill, so it renders behind it and shows only the lost
        // part.
        ghost = MakeFill(area, new Color(1, 0.95f, 0.8f, 0.55f));
        fill = MakeFill(area, color);
        text = Theme.Label(Root, "", fontSize, Color.white, TextAlignmentOptions.Center, false);
        text.alignment = TextAlignmentOptions.Midline;
        text.enableAutoSizing = true;
        text.fontSizeMax = fontSize;
        text.fontSizeMin = 9;
        text.margin = new Vector4(6, 0, 6, 0);
        text.fontStyle = FontStyles.Bold;
        text.raycastTarget = false;
        Theme.Outline(text, 0.2f, new Color32(18, 10, 3, 255));
    }

    private static Image MakeFill(Transform parent, Color c)
    {
        var img = Theme.Img(Theme.Fill("Fill", parent, 0), Theme.Bar, c, false, false);
        img.type = Image.Type.Filled;
        img.fillMethod = Image.FillMethod.Horizontal;
        img.fillOrigin = 0;
        return img;
    }

    public Color Color
    {
        set
        {
            if (fill.color != value)
            {
                fill.color = value;
            }
        }
    }

    public void Set(float frac, string label, float dt)
    {
        frac = Mathf.Clamp01(frac);
        // Exponential easing that is frame-rate independent. Going from 1 to 0.5 with dt 0.016
        // moves shown to about 0.90. Within 0.0005 of the target it snaps exactly.
        shown = Mathf.Abs(frac - shown) < 0.0005f ? frac : Mathf.Lerp(shown, frac, 1 - Mathf.Exp(-14 * dt));
        // The trail jumps up at once on a gain but drops at only 0.35 of the bar per second.
        // Taking the max with shown keeps the ghost from ever falling behind the fill.
        trail = frac > trail ? frac : Mathf.MoveTowards(trail, frac, dt * 0.35f);
        var back = Mathf.Max(trail, shown);
        if (fill.fillAmount != shown)
        {
            fill.fillAmount = shown;
        }
        if (ghost.fillAmount != back)
        {
            ghost.fillAmount = back;
        }
        if (text.text != label)
        {
            text.text = label;
        }
    }

    public void SetValue(float cur, float max, bool nums, float dt)
    {
        // Both values are rounded up, so 72.3 of 150 reads "73 / 150". The label string is only
        // rebuilt when a rounded value or the nums flag changes.
        var c = Mathf.CeilToInt(cur);
        var m = Mathf.CeilToInt(max);
        if (c != lastCur || m != lastMax || nums != lastNums)
        {
            lastCur = c;
            lastMax = m;
            lastNums = nums;
            lastLabel = nums ? c + " / " + m : "";
        }
        // A max below 1 divides by 1, so a zero max cannot produce an infinite or NaN fraction.
        Set(cur / Mathf.Max(1, max), lastLabel, dt);
    }

    public void Snap(float frac)
    {
        shown = trail = Mathf.Clamp01(frac);
    }
}
