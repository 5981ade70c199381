using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Ixrilio.UI;

/// <summary>Hand-rolled easing, shared by every tween.</summary>
public static class Ease
{
    /// <summary>Fast start, graceful landing.</summary>
    public static float OutCubic(float t)
    {
        // Clamping keeps out-of-range progress in bounds; t = 0.5 gives 1 - 0.5³ = 0.875.
        t = Mathf.Clamp01(t);
        float u = 1f - t;
        return 1f - u * u * u;
    }

    /// <summary>Symmetric ease in and out.</summary>
    public static float InOutCubic(float t)
    {
        t = Mathf.Clamp01(t);
        // Both halves meet at t = 0.5 (4·0.125 = 0.5 and 1 - 1³·0.5 = 0.5), so the curve has no
        // jump.
        return t < 0.5f ? 4f * t * t * t : 1f - Mathf.Pow(-2f * t + 2f, 3f) * 0.5f;
    }

    /// <summary>Overshoot — a little pop at the end.</summary>
    public static float OutBack(float t)
    {
        // Shifting t into -1..0 gives 0 at the start (1 - 2.4 + 1.4) and exactly 1 at the end,
        // peaking above 1 in between.
        t = Mathf.Clamp01(t) - 1f;
        const float s = 1.4f;
        return 1f + (s + 1f) * t * t * t + s * t * t;
    }
}

/// <summary>One shared drive for every tween, so many tweens at once are stepped from a single Update.</summary>
public static class UiTween
{
    public const float HoverIn = 0.12f, HoverOut = 0.18f, Press = 0.06f, Release = 0.14f,
        Toggle = 0.16f, Expand = 0.15f, WindowOpen = 0.18f, WindowClose = 0.12f, TooltipIn = 0.1f;

    private sealed class Runner : MonoBehaviour
    {
        private void Update()
        {
            // Unscaled time keeps tweens moving while Time.timeScale is 0.
            float dt = Time.unscaledDeltaTime;
            // Walking backwards lets RemoveAt drop a finished tween without skipping the next one.
            for (int i = tweens.Count - 1; i >= 0; i--)
            {
                ITween t = tweens[i];
                // A tween's target can be destroyed mid-flight and `t == null` on a Unity object is false —
                // so catch that too, or the list grows forever.
                bool live = false;
                try { live = t != null && (!(t is UnityEngine.Object uo) || uo != null) && t.Step(dt); } catch { live = false; }
                if (!live)
                {
                    // The list, the set and the counter are cleared together, so Active keeps
                    // matching the number of tweens in flight.
                    tweens.RemoveAt(i);
                    liveSet.Remove(t);
                    End();
                }
            }
        }
    }

    private static readonly System.Collections.Generic.List<ITween> tweens = new();
    private static readonly System.Collections.Generic.HashSet<ITween> liveSet = new();
    private static int active;
    private static Runner runner;

    public static int Active => active;
    public static void Begin() => active++;
    /// <summary>
    /// Clamped at zero so a stray End can't push Active negative.
    /// </summary>
    public static void End() { if (active > 0) active--; }

    /// <summary>When a panel last opened.</summary>
    public static float LastPanelOpen { get; private set; } = -99f;
    /// <summary>
    /// The -99 start value makes Calm true before any panel has opened.
    /// </summary>
    public static void PanelOpened() => LastPanelOpen = Time.unscaledTime;

    /// <summary>Nothing in flight and no panel has opened within the last 0.4s.</summary>
    public static bool Calm => active == 0 && Time.unscaledTime - LastPanelOpen >= 0.4f;

    /// <summary>Registers a tween. Idempotent — re-running a live tween is a no-op, so every Begin is
    /// paired with exactly one End.</summary>
    public static void Run(ITween t)
    {
        // HashSet.Add returns false for a tween that is already live, which is what keeps Begin
        // and End paired.
        if (t == null || !liveSet.Add(t)) return;
        tweens.Add(t);
        Begin();
        // The runner is made on first use and kept across scene loads; if it is destroyed, Unity's
        // null check makes the next Run build a new one.
        if (runner == null)
        {
            GameObject go = new("HF_UiTween");
            Object.DontDestroyOnLoad(go);
            runner = go.AddComponent<Runner>();
        }
    }

    /// <summary>Remove without the t=1 snap — for targets on their way out (disable/destroy).</summary>
    public static void Stop(ITween t)
    {
        // The target keeps whatever value it reached; callers set the final state themselves.
        if (t != null && liveSet.Remove(t)) { tweens.Remove(t); End(); }
    }
}

/// <summary>A hover glow: a sprite behind the content whose alpha eases to its target over 120ms in /
/// 180ms out. Snaps to 0 in OnDisable so a glow can never be stranded on.</summary>
public sealed class HoverGlow : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, ITween
{
    public Graphic Glow;
    public float Max = 0.55f;

    private float a;
    private float from;
    private float goal;
    private float t = 1f;
    private Color tint = Color.white;
    private Selectable sel;
    private bool selLooked;

    /// <summary>Creates the glow child on host, first in sibling order, raycast-transparent so the pointer
    /// events land on the host.</summary>
    public static HoverGlow Add(RectTransform host, float max = 0.55f)
    {
        RectTransform rt = new GameObject("HoverGlow", typeof(RectTransform)).GetComponent<RectTransform>();
        rt.SetParent(host, false);
        // As first sibling the glow draws behind the host's other children.
        rt.SetSiblingIndex(0);
        rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.one;
        // Overhangs the host by 4 units on every side.
        rt.offsetMin = new Vector2(-4f, -4f); rt.offsetMax = new Vector2(4f, 4f);
        Image img = rt.gameObject.AddComponent<Image>();
        img.raycastTarget = false;
        HoverGlow g = host.gameObject.AddComponent<HoverGlow>();
        g.Glow = img;
        g.Max = max;
        if (Gilded.ButtonGlow != null) { img.sprite = Gilded.ButtonGlow; img.type = Image.Type.Sliced; }
        else
        {
            img.sprite = Theme.White;
            g.tint = new Color32(255, 230, 168, 255);
            g.Max = Mathf.Min(max, 0.14f);                 // a flat tinted slab at the glow default would glare
        }
        // Starts fully transparent.
        img.color = new Color(g.tint.r, g.tint.g, g.tint.b, 0f);
        return g;
    }

    private void Go(float g)
    {
        // Repeated enter or exit events with the same goal leave a running fade alone.
        if (Mathf.Approximately(g, goal)) return;
        // Starting from the current alpha lets a reversed hover turn around mid-fade without a
        // jump.
        from = a; goal = g; t = 0f;
        UiTween.Run(this);
    }

    public void OnPointerEnter(PointerEventData e)
    {
        // The Selectable is looked up once, inactive children included; if none is found the glow
        // always shows.
        if (!selLooked) { selLooked = true; sel = GetComponent<Selectable>() ?? GetComponentInChildren<Selectable>(true); }
        // A non-interactable control fades any glow out instead of lighting up.
        Go(sel != null && !sel.IsInteractable() ? 0f : Max);
    }
    public void OnPointerExit(PointerEventData e) => Go(0f);

    private void OnDisable()
    {
        UiTween.Stop(this);
        a = goal = 0f;
        t = 1f;
        if (Glow != null) Glow.color = new Color(tint.r, tint.g, tint.b, 0f);
    }

    public bool Step(float dt)
    {
        // Direction picks the timing: 0.12s OutCubic in, 0.18s InOutCubic out.
        bool ent = goal > from;
        t = Mathf.Min(1f, t + dt / (ent ? UiTween.HoverIn : UiTween.HoverOut));
        a = Mathf.Lerp(from, goal, ent ? Ease.OutCubic(t) : Ease.InOutCubic(t));
        if (Glow != null) Glow.color = new Color(tint.r, tint.g, tint.b, a);
        // Returning false at t = 1 lets the runner drop the tween.
        return t < 1f;
    }
}

/// <summary>The generic spin: rotates the local z angle toward a target over 150ms OutCubic.</summary>
public sealed class Spin : MonoBehaviour, ITween
{
    private float from;
    private float goal;
    private float t = 1f;

    /// <summary>Rotate arrow to angle.</summary>
    public static void To(Transform arrow, float angle)
    {
        if (arrow == null) return;
        Spin s = arrow.GetComponent<Spin>() ?? arrow.gameObject.AddComponent<Spin>();
        s.from = arrow.localEulerAngles.z;
        // localEulerAngles reports 0..360, so 270 becomes -90 and turning to 0 covers 90 degrees
        // rather than 270.
        if (s.from > 180f) s.from -= 360f;                 // shortest way round, always
        s.goal = angle;
        s.t = 0f;
        UiTween.Run(s);
    }

    private void OnDisable()
    {
        UiTween.Stop(this);
        // Unlike the hover tweens, an interrupted spin lands on its goal rather than resetting.
        if (t < 1f) { t = 1f; transform.localRotation = Quaternion.Euler(0f, 0f, goal); }
    }

    public bool Step(float dt)
    {
        t = Mathf.Min(1f, t + dt / UiTween.Expand);
        transform.localRotation = Quaternion.Euler(0f, 0f, Mathf.Lerp(from, goal, Ease.OutCubic(t)));
        return t < 1f;
    }
}

/// <summary>Alpha tween of an Image toward hovered ? Max : 0 over 120ms (180ms out). Gate (optional) keeps
/// it off while that control is non-interactable.</summary>
public sealed class HoverAlpha : MonoBehaviour, ITween, IPointerEnterHandler, IPointerExitHandler
{
    public Image Img;
    public float Max = 1f;
    public Selectable Gate;

    private float a;
    private float from;
    private float goal;
    private float t = 1f;
    private float dur = UiTween.HoverIn;

    /// <summary>Create-once per host: repeated calls reuse the existing HoverAlpha.</summary>
    public static HoverAlpha Add(GameObject host, Image img)
    {
        // A second call only swaps the image and reapplies the alpha.
        HoverAlpha h = host.GetComponent<HoverAlpha>() ?? host.AddComponent<HoverAlpha>();
        h.Img = img;
        h.Apply();
        return h;
    }

    private void Go(float g)
    {
        if (Mathf.Approximately(g, goal)) return;
        from = a; goal = g; t = 0f;
        // from was just set to a, so this compares the goal against the current alpha.
        dur = g > from ? UiTween.HoverIn : UiTween.HoverOut;
        UiTween.Run(this);
    }

    /// <summary>
    /// a runs from 0 to 1 and Apply scales it by Max, so Max can change without restarting the
    /// tween.
    /// </summary>
    public void OnPointerEnter(PointerEventData e) { if (Gate == null || Gate.IsInteractable()) Go(1f); }
    public void OnPointerExit(PointerEventData e) => Go(0f);

    private void OnDisable()
    {
        UiTween.Stop(this);
        a = goal = 0f;
        t = 1f;
        Apply();
    }

    /// <summary>
    /// A destroy without a prior disable still unregisters the tween.
    /// </summary>
    private void OnDestroy() => UiTween.Stop(this);

    private void Apply()
    {
        if (Img != null)
        {
            Color col = Img.color;
            float want = a * Max;
            // The color is only written when the alpha actually differs.
            if (!Mathf.Approximately(col.a, want)) { col.a = want; Img.color = col; }
        }
    }

    public bool Step(float dt)
    {
        // Unity's overloaded null check catches a destroyed component.
        if (this == null) return false;
        t = Mathf.Min(1f, t + dt / dur);
        a = Mathf.LerpUnclamped(from, goal, Ease.OutCubic(t));
        Apply();
        return t < 1f;
    }
}

/// <summary>Fade-in through a CanvasGroup, 0.15s OutCubic by default, or linear.</summary>
public sealed class FadeIn : MonoBehaviour, ITween
{
    private CanvasGroup g;
    private float t = 1f;
    private float dur = 0.15f;
    private bool linear;

    public static void Play(GameObject go, float duration = 0.15f, bool linear = false)
    {
        if (go == null) return;
        FadeIn f = go.GetComponent<FadeIn>() ?? go.AddComponent<FadeIn>();
        f.g = go.GetComponent<CanvasGroup>() ?? go.AddComponent<CanvasGroup>();
        // Replaying restarts from transparent even mid-fade: Run ignores the duplicate, and
        // resetting t restarts the curve.
        f.t = 0f;
        f.dur = duration;
        f.linear = linear;
        f.g.alpha = 0f;
        UiTween.Run(f);
    }

    private void OnDisable()
    {
        UiTween.Stop(this);
        t = 1f;
        // An interrupted fade leaves the object fully visible.
        if (g != null) g.alpha = 1f;
    }

    public bool Step(float dt)
    {
        t = Mathf.Min(1f, t + dt / dur);
        if (g != null) g.alpha = linear ? t : Ease.OutCubic(t);
        return t < 1f;
    }
}
