/*
 * Builds a square HUD slot with a glow, border, icon, durability strip, count label, optional key
 * and timer labels, and a game tooltip. Its public fields are left for callers to read and update.
 * The static helpers format short countdown text through a cache, pick quality colours, give a
 * pulsing alpha, and set label text only when it differs.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Ixrilio.UI;

namespace Ixrilio.Modules.Hud;

public class HudSlot
{
    public RectTransform Root;
    public Image Icon;
    public Image Border;
    public Image Glow;
    public Image Durability;
    public TextMeshProUGUI Key;
    public TextMeshProUGUI Count;
    public TextMeshProUGUI Timer;
    public UITooltip Tooltip;
    public ItemDrop.ItemData LastItem;
    public StatusEffect LastSe;
    public bool LastEquipped;
    public bool LastEmpty;
    private bool glowCanvas;
    public float LastSize = -1;
    public int LastStack = int.MinValue;
    public int LastQuality = -1;
    public float LastDur = -1;

    private static readonly Dictionary<int, string> timeCache = new();

    public HudSlot(Transform parent, float size, bool withKey, bool withTimer)
    {
        Root = Theme.Rect("Slot", parent);
        Root.sizeDelta = new Vector2(size, size);
        var layout = Root.gameObject.AddComponent<LayoutElement>();
        layout.preferredWidth = size;
        layout.preferredHeight = size;
        // The glow extends 6 units past the slot on every side and starts fully transparent.
        Glow = Theme.Img(Theme.Fill("Glow", Root, -6), Theme.Glow, new Color(1, 0.8f, 0.3f, 0), false, false);
        Border = Theme.Img(Theme.Fill("Border", Root, 0), Theme.Slot, Color.white, true, true);
        Icon = Theme.Img(Theme.Fill("Icon", Root, 5), null, Color.white, false, false);
        Icon.preserveAspect = true;
        // A thin strip along the bottom edge, from 4 to 8 units up and inset 6 on each side.
        var dur = Theme.Rect("Durability", Root, new Vector2(0, 0), new Vector2(1, 0), new Vector2(6, 4), new Vector2(-6, 8));
        Durability = Theme.Img(dur, Theme.White, Theme.Good, false, false);
        Durability.type = Image.Type.Filled;
        Durability.fillMethod = Image.FillMethod.Horizontal;
        Count = Theme.Label(Root, "", size * 0.3f, Color.white, TextAlignmentOptions.BottomRight, false);
        Count.rectTransform.offsetMin = new Vector2(2, 3);
        Count.rectTransform.offsetMax = new Vector2(-5, -2);
        if (withKey)
        {
            Key = Theme.Label(Root, "", size * 0.26f, Theme.Parchment, TextAlignmentOptions.TopLeft, false);
            Key.rectTransform.offsetMin = new Vector2(5, 2);
            Key.rectTransform.offsetMax = new Vector2(-2, -3);
        }
        if (withTimer)
        {
            // The timer hangs 20 units below the slot and is 10 wider on each side, so the text
            // can run past the slot's width.
            var timer = Theme.Rect("Timer", Root, new Vector2(0, 0), new Vector2(1, 0), new Vector2(-10, -20), new Vector2(10, 0));
            Timer = Theme.Label(timer, "", 14, Theme.Parchment, TextAlignmentOptions.Center, false);
        }
        var prefab = Widgets.TooltipPrefab();
        // If no tooltip prefab exists yet, the slot has no tooltip until SetTooltip finds one
        // later.
        if (prefab != null)
        {
            Tooltip = Root.gameObject.AddComponent<UITooltip>();
            Tooltip.m_tooltipPrefab = prefab;
        }
    }

    public void SetTooltip(string topic, string text)
    {
        if (Tooltip == null)
        {
            var prefab = Widgets.TooltipPrefab();
            if (prefab == null)
            {
                return;
            }
            Tooltip = Root.gameObject.AddComponent<UITooltip>();
            Tooltip.m_tooltipPrefab = prefab;
        }
        Tooltip.m_topic = topic;
        Tooltip.m_text = text;
    }

    /// <summary>
    /// Quality 0 or below gives white.
    /// </summary>
    public static Color QualityColor(int q) => q > 0 ? Theme.Quality(q) : Color.white;

    /// <summary>
    /// An alpha that pulses between 0 and 0.6 on unscaled time, so it keeps moving while the game
    /// is paused.
    /// </summary>
    public static float Flash() => 0.3f + 0.3f * Mathf.Sin(UnityEngine.Time.unscaledTime * 4.48799f);

    public static void Put(TextMeshProUGUI t, string v)
    {
        if (t != null && t.text != v)
        {
            t.text = v;
        }
    }

    public void SetGlow(Color c)
    {
        if (Glow == null || Glow.color == c)
        {
            return;
        }
        // A Canvas is added the first time a visible glow is set, at most once per slot.
        if (c.a > 0 && !glowCanvas)
        {
            glowCanvas = true;
            if (Glow.GetComponent<Canvas>() == null)
            {
                Glow.gameObject.AddComponent<Canvas>();
            }
        }
        Glow.color = c;
    }

    public static string Time(float s)
    {
        // The key encodes the displayed unit and value. Hours map to 1000000+h, minutes to
        // 100000+m, and seconds to their raw count, so 125 s and 170 s share key 100003 and text
        // "3m".
        var key = s >= 3600 ? 1000000 + Mathf.FloorToInt(s / 3600)
            : s >= 60 ? 100000 + Mathf.CeilToInt(s / 60)
            : Mathf.CeilToInt(Mathf.Max(0, s));
        if (timeCache.TryGetValue(key, out var cached))
        {
            return cached;
        }
        // The cache is emptied once it holds more than 512 entries, which bounds its size.
        if (timeCache.Count > 512)
        {
            timeCache.Clear();
        }
        return timeCache[key] = TimeText(s);
    }

    private static string TimeText(float s)
    {
        if (s >= 3600)
        {
            return Mathf.FloorToInt(s / 3600) + "h";
        }
        if (s >= 60)
        {
            return Mathf.CeilToInt(s / 60) + "m";
        }
        // Seconds round up and negatives count as 0, so 59.2 s reads "60s" and -3 reads "0s".
        return Mathf.CeilToInt(Mathf.Max(0, s)) + "s";
    }
}
