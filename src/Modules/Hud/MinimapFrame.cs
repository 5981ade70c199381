using Ixrilio.UI;
using TMPro;
using UnityEngine;

namespace Ixrilio.Modules.Hud;

/// <summary>
/// A gilded frame around the small minimap, with a footer for the day and your X Z. While it
/// shows, the map module leaves its own coordinate readout off.
/// </summary>
public class MinimapFrame : HudElement
{
    public override string Id => "Minimap";
    public override string Title => "Minimap";
    // Docked: it follows the game's minimap wherever that is moved.
    public override bool Movable => false;

    private static MinimapFrame instance;

    /// <summary>True while the footer shows your coordinates.</summary>
    public static bool DrawsCoords => instance != null && instance.Root != null && instance.Root.gameObject.activeInHierarchy;

    private TextMeshProUGUI footer;
    private int lastDay = int.MinValue, lastX = int.MinValue, lastZ = int.MinValue;

    protected override void BindExtra() => instance = this;

    protected override void Build()
    {
        lastDay = lastX = lastZ = int.MinValue;
        var frame = Theme.Img(Theme.Fill("Frame", Root, -6f), Theme.Frame, Color.white, true, false);
        frame.fillCenter = false;
        var foot = Theme.Rect("Footer", Root, new Vector2(0, 0), new Vector2(1, 0), new Vector2(8, -34), new Vector2(-8, -8));
        Theme.PlaqueImg(foot).raycastTarget = false;
        footer = Theme.Label(foot, "", 14f, Theme.Parchment, TextAlignmentOptions.Center, true);
    }

    protected override bool VisibleNow()
    {
        var mm = Minimap.instance;
        return mm != null && mm.m_mode == Minimap.MapMode.Small && mm.m_mapImageSmall != null
            && mm.m_mapImageSmall.gameObject.activeInHierarchy;
    }

    public override void Tick(Player p)
    {
        var mm = Minimap.instance;
        if (mm == null || mm.m_mapImageSmall == null) return;
        Cover(Root, mm.m_mapImageSmall.rectTransform);
        int day = EnvMan.instance != null ? EnvMan.instance.GetDay() : 0;
        var pos = p.transform.position;
        int x = Mathf.RoundToInt(pos.x), z = Mathf.RoundToInt(pos.z);
        // The text is rebuilt only when a whole number changes.
        if (day == lastDay && x == lastX && z == lastZ) return;
        lastDay = day; lastX = x; lastZ = z;
        footer.text = "Day " + day + "    X " + x + "   Z " + z;
    }

    private static readonly Vector3[] corners = new Vector3[4];

    /// <summary>
    /// Lays r over a rect on another canvas: the same screen area, in r's parent space and at r's
    /// own scale.
    /// </summary>
    internal static void Cover(RectTransform r, RectTransform over)
    {
        var parent = r.parent as RectTransform;
        if (parent == null) return;
        var root = over.GetComponentInParent<Canvas>()?.rootCanvas;
        // A screen-space overlay canvas needs a null camera for the screen conversion.
        var cam = root != null && root.renderMode != RenderMode.ScreenSpaceOverlay ? root.worldCamera : null;
        over.GetWorldCorners(corners);
        var bl = RectTransformUtility.WorldToScreenPoint(cam, corners[0]);
        var tr = RectTransformUtility.WorldToScreenPoint(cam, corners[2]);
        RectTransformUtility.ScreenPointToLocalPointInRectangle(parent, bl, null, out var lo);
        RectTransformUtility.ScreenPointToLocalPointInRectangle(parent, tr, null, out var hi);
        float s = r.localScale.x > 0f ? r.localScale.x : 1f;
        var at = (lo + hi) * 0.5f;
        var size = new Vector2(Mathf.Abs(hi.x - lo.x), Mathf.Abs(hi.y - lo.y)) / s;
        if (r.anchoredPosition != at) r.anchoredPosition = at;
        if (r.sizeDelta != size) r.sizeDelta = size;
    }
}
