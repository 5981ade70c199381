using System.Collections.Generic;
using TMPro;
using UnityEngine;

namespace Ixrilio.Modules.Hud;

/// <summary>
/// Lifts the build-piece panel clear of the HUD frames below it and holds its cost rows at their
/// first-seen size. All state is static, so there is one panel at a time.
/// </summary>
internal static class BuildInfoDock
{
    private const float Gap = 10;

    private static RectTransform panel;
    private static Vector2 baseLocal;
    private static Vector2 applied;
    private static bool have;
    private static bool logged;

    // The hotkey bars are re-found every two seconds, so the search does not walk the whole HUD
    // every frame.
    private static readonly List<HotkeyBar> bars = new();
    private static global::Hud barsFor;
    private static float barsAt;

    // The build-cost rows' original size and scale. They are put back whenever something changes them.
    private static readonly Dictionary<RectTransform, (Vector2 size, Vector3 scale)> slotOrig = new();

    // TMP texts already set to shrink-to-fit, so the prefab's hardcoded font sizes do not keep
    // overflowing the rows.
    private static readonly HashSet<TMP_Text> fitted = new();

    private static readonly Vector3[] wc = new Vector3[4];
    private static readonly List<TMP_Text> tmpBuf = new();

    private static RectTransform FindPanel(global::Hud hud)
    {
        if (hud.m_buildHud == null || hud.m_buildSelection == null)
        {
            return null;
        }
        // The panel is the child of the build HUD that holds the selection text.
        var t = hud.m_buildSelection.transform;
        var root = hud.m_buildHud.transform;
        while (t.parent != null && t.parent != root)
        {
            t = t.parent;
        }
        // Null when the selection text is not under the build HUD.
        return t.parent == root ? t as RectTransform : null;
    }

    private static Rect ScreenRect(RectTransform r)
    {
        var canvas = r.GetComponentInParent<Canvas>()?.rootCanvas;
        // Overlay canvases need a null camera for the screen-point conversion.
        var cam = canvas != null && canvas.renderMode != RenderMode.ScreenSpaceOverlay ? canvas.worldCamera : null;
        r.GetWorldCorners(wc);
        var a = RectTransformUtility.WorldToScreenPoint(cam, wc[0]);
        var b = RectTransformUtility.WorldToScreenPoint(cam, wc[2]);
        // Min and max keep the rect valid even if the corners come out flipped.
        return Rect.MinMaxRect(Mathf.Min(a.x, b.x), Mathf.Min(a.y, b.y), Mathf.Max(a.x, b.x), Mathf.Max(a.y, b.y));
    }

    /// <summary>
    /// A scale near zero counts as hidden, the same as inactive.
    /// </summary>
    private static bool On(RectTransform r) =>
        r != null && r.gameObject.activeInHierarchy && r.lossyScale.x > 0.001f;

    /// <summary>
    /// Lift the build-piece stats panel clear of the HUD frames and hotkey bars that sit under it.
    /// </summary>
    public static void Tick(List<HudElement> elements)
    {
        var hud = global::Hud.instance;
        if (hud == null)
        {
            return;
        }

        var fresh = FindPanel(hud);
        if (fresh != panel)
        {
            panel = fresh;
            // A new panel object forces its base position to be captured again.
            have = false;
        }
        if (panel == null || !On(panel))
        {
            return;
        }
        if (!have)
        {
            baseLocal = panel.anchoredPosition;
            applied = baseLocal;
            have = true;
        }
        else if ((panel.anchoredPosition - applied).sqrMagnitude > 0.25f)
        {
            // Something else moved it. Carry that move over so the lift stacks on the new spot
            // instead of snapping back.
            baseLocal += panel.anchoredPosition - applied;
        }

        // Take the lift applied so far back out to find where the panel sits on its own.
        var cur = ScreenRect(panel);
        var applyNow = applied - baseLocal;
        var natural = new Rect(cur.x, cur.y - ScreenDelta(panel, applyNow), cur.width, cur.height);
        var need = natural.yMin;

        void Consider(RectTransform r)
        {
            if (!On(r))
            {
                return;
            }
            var rr = ScreenRect(r);
            // Frames whose bottom edge is in the top half of the screen cannot be under the panel.
            if (rr.yMin > Screen.height * 0.5f)
            {
                return;
            }
            if (rr.xMax < natural.xMin || rr.xMin > natural.xMax)
            {
                return;
            }
            // The panel must clear the frame's top edge by Gap pixels.
            need = Mathf.Max(need, rr.yMax + Gap);
        }

        // Every HUD frame that could sit under the panel, except the bag, tooltip and map frames.
        foreach (var e in elements)
        {
            if (e.Root != null && e is not BagFrames && e is not TooltipStyle
                && e is not WorldMapFrame)
            {
                Consider(e.Root);
            }
        }
        if (barsFor != hud || Time.unscaledTime >= barsAt)
        {
            barsFor = hud;
            barsAt = Time.unscaledTime + 2;
            bars.Clear();
            hud.GetComponentsInChildren(true, bars);
        }
        foreach (var b in bars)
        {
            if (b != null)
            {
                Consider(b.transform as RectTransform);
            }
        }
        if (hud.m_gpRoot != null) // gamepad buttons, down the bottom edge
        {
            Consider(hud.m_gpRoot);
        }

        // need starts at natural.yMin, so lift is never negative. It is capped at 45% of screen
        // height: with a natural bottom of 100 px and a frame top of 180, need is 190 and lift is
        // 90, with a cap of 486 at 1080 px high.
        var lift = Mathf.Min(need - natural.yMin, Screen.height * 0.45f);
        var want = baseLocal + new Vector2(0, LocalDelta(panel, lift));
        // 0.25 squared means half a unit, so small drift does not cause a write every frame.
        if ((panel.anchoredPosition - want).sqrMagnitude > 0.25f)
        {
            panel.anchoredPosition = want;
        }
        // Recorded even when the write is skipped for being under half a unit, so the next frame's
        // drift check compares against the target.
        applied = want;
        if (!logged && lift > 0.5f)
        {
            logged = true;
            Plugin.Log.LogInfo($"[HUD] build piece panel lifted {lift:0} px above the HUD frames under it");
        }

        Slots(hud);
    }

    // Screen pixels per local unit of the panel's parent, measured vertically.
    private static float Ratio(RectTransform r)
    {
        var parent = r.parent as RectTransform;
        if (parent == null)
        {
            return 1;
        }
        var from = parent.TransformPoint(Vector3.zero);
        var to = parent.TransformPoint(Vector3.up * 100);
        var canvas = r.GetComponentInParent<Canvas>()?.rootCanvas;
        var cam = canvas != null && canvas.renderMode != RenderMode.ScreenSpaceOverlay ? canvas.worldCamera : null;
        var px = RectTransformUtility.WorldToScreenPoint(cam, to).y - RectTransformUtility.WorldToScreenPoint(cam, from).y;
        return Mathf.Abs(px) < 0.01f ? 1 : px / 100;
    }

    private static float ScreenDelta(RectTransform r, Vector2 local) => local.y * Ratio(r);

    private static float LocalDelta(RectTransform r, float px) => px / Ratio(r);

    private static void FitTexts(GameObject go)
    {
        go.GetComponentsInChildren(true, tmpBuf);
        foreach (var t in tmpBuf)
        {
            if (t == null || !fitted.Add(t))
            {
                continue;
            }
            // Each text is set up only once, because after auto-sizing fontSize holds the shrunk
            // size and would lower the maximum each time. The minimum is 60% with a floor of 8: 18
            // gives 10.8 and 12 gives 8.
            var size = t.fontSize;
            t.enableAutoSizing = true;
            t.fontSizeMax = size;
            t.fontSizeMin = Mathf.Max(8, size * 0.6f);
            t.overflowMode = TextOverflowModes.Overflow;
            // Only texts whose object name contains "name" wrap.
            if (t.name.ToLowerInvariant().Contains("name"))
            {
                t.enableWordWrapping = true;
            }
        }
        tmpBuf.Clear();
    }

    private static void Slots(global::Hud hud)
    {
        foreach (var go in hud.m_requirementItems)
        {
            if (go == null || !go.activeSelf)
            {
                continue;
            }
            var rt = go.transform as RectTransform;
            if (rt == null)
            {
                continue;
            }
            // The size is captured the first time a row is seen active. Later changes are undone
            // each tick.
            if (!slotOrig.TryGetValue(rt, out var orig))
            {
                orig = (rt.sizeDelta, rt.localScale);
                slotOrig[rt] = orig;
                FitTexts(go);
            }
            if (rt.sizeDelta != orig.size)
            {
                rt.sizeDelta = orig.size;
            }
            if (rt.localScale != orig.scale)
            {
                rt.localScale = orig.scale;
            }
        }
    }
}
