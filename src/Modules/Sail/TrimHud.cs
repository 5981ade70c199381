/*
 * Draws a trim overlay around the game's ship wind rose while the local player steers a ship and
 * the ship HUD is active. Tick runs each frame, hides the overlay when it does not apply, and
 * rebuilds it through Build whenever there is none or the Hud instance has changed. Build places a
 * holder over the rose, with two sweet-band arcs and two no-go arcs mirrored about the icon's
 * outward angle, plus a rune. Tick then fades the group, tints the rune by the SailRules trim
 * class and pulses the sweet arcs. All state is static and shared between these calls.
 */
using Ixrilio.Core;
using Ixrilio.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Ixrilio.Modules.Sail;

/// <summary>Wind‑bearing trim overlay, centred on Valheim's own WindIcon root. Hidden when the player is not
/// steering a ship or the ship HUD is not showing.</summary>
internal static class TrimHud
{
    private static RectTransform holder;
    /// <summary>
    /// One arc per side: index 0 is mirrored clockwise of the outward angle and index 1
    /// counter-clockwise.
    /// </summary>
    private static Image[] sweet = new Image[2], nogo = new Image[2];
    private static TextMeshProUGUI rune;
    /// <summary>
    /// The Hud the overlay was built for; a different instance triggers a rebuild.
    /// </summary>
    private static global::Hud forHud;
    private static CanvasGroup cg;
    /// <summary>
    /// Group opacity, kept between frames so fades are gradual.
    /// </summary>
    private static float alpha;
    /// <summary>
    /// The ring sprite is built once and kept across Remove, so rebuilds reuse it.
    /// </summary>
    private static Sprite ring;

    private static readonly Color SweetCol = new(0.96f, 0.80f, 0.45f, 0.55f);
    private static readonly Color NoGoCol = new(0.55f, 0.16f, 0.10f, 0.5f);

    /// <summary>
    /// Destroying the holder also destroys the arcs and rune parented under it.
    /// </summary>
    internal static void Remove() { if (holder != null) Object.Destroy(holder.gameObject); holder = null; forHud = null; }

    internal static void Tick()
    {
        var hud = global::Hud.instance; var p = Player.m_localPlayer;
        if (!SeafaringModule.Feature(SeafaringModule.TrimHint) || hud == null || p == null || hud.m_shipWindIconRoot == null)
        { if (holder != null) holder.gameObject.SetActive(false); return; }

        var ship = p.GetControlledShip();
        bool show = ship != null && hud.m_shipHudRoot.activeSelf;
        // Resetting alpha makes the overlay fade in from zero the next time it is shown.
        if (!show) { if (holder != null) holder.gameObject.SetActive(false); alpha = 0f; return; }

        if (holder == null || forHud != hud) Build(hud);
        holder.gameObject.SetActive(true);

        float wa = ship.GetWindAngle();
        var speed = ship.GetSpeedSetting();
        bool shown = speed is Ship.Speed.Half or Ship.Speed.Full;
        var t = SailRules.Classify(wa, shown);

        // Moves toward full opacity at Half or Full speed and 0.35 otherwise, at 2.5 per second,
        // so a full fade takes about 0.4 s.
        alpha = Mathf.MoveTowards(alpha, shown ? 1f : 0.35f, Time.deltaTime * 2.5f);
        cg.alpha = alpha;

        Color runeTarget = t switch { SailRules.Trim.Sweet => Theme.Gold, SailRules.Trim.Fair => Theme.GoldDim,
            SailRules.Trim.NoGo => new Color(0.78f, 0.27f, 0.18f), _ => new Color(0, 0, 0, 0) };
        // Starts from the transparent colour set in Build, so the rune fades in.
        rune.color = Color.Lerp(rune.color, runeTarget, Time.deltaTime * 6f);

        // Sweet band throbs while in the sweet spot.
        float throb = t == SailRules.Trim.Sweet ? 0.5f + 0.5f * Mathf.Sin(Time.time * 2.4f) : 0f;
        // At SweetCol.a 0.55, the arc alpha swings from 0.44 to 0.66 in the sweet spot and stays
        // at 0.44 otherwise.
        foreach (var s in sweet) s.color = new Color(SweetCol.r, SweetCol.g, SweetCol.b, SweetCol.a * (0.8f + 0.4f * throb));
    }

    private static void Build(global::Hud hud)
    {
        Remove(); forHud = hud;
        // All positions and angles below are measured in this root's local space.
        var r = hud.m_shipWindIconRoot;                       // the game's own wind rose — inside its rings
        var parent = r.parent as RectTransform; if (parent == null) return;
        // Read ring radius + outward angle off the game's own icon.
        Vector3 roffLocal = hud.m_shipWindIcon != null
            ? r.InverseTransformPoint(hud.m_shipWindIcon.rectTransform.position) : Vector3.zero;
        // Falls back to a radius of 46 when the icon is missing or sits within 4 units of the
        // centre.
        float ro = new Vector2(roffLocal.x, roffLocal.y).magnitude; if (ro < 4f) ro = 46f;
        // Subtracting 90 measures the angle from straight up: an icon at (0, 46) gives 0 and one
        // at (46, 0) gives -90.
        float outward = (ro < 4f || roffLocal.sqrMagnitude < 1f) ? 180f : Mathf.Atan2(roffLocal.y, roffLocal.x) * Mathf.Rad2Deg - 90f;

        holder = Theme.Rect("hf_sf_trim", parent);
        holder.anchorMin = holder.anchorMax = new Vector2(0.5f, 0.5f); holder.pivot = new Vector2(0.5f, 0.5f);
        holder.localPosition = r.localPosition;               // SAME center as the game's wind rose
        holder.localRotation = Quaternion.identity; holder.localScale = Vector3.one;
        // With ro = 46 the holder is 79.12 units wide; KeepUpright divides by the same 0.86.
        holder.sizeDelta = Vector2.one * (ro * 2f * 0.86f);    // arcs sit just inside the ring
        holder.SetSiblingIndex(r.GetSiblingIndex());           // drawn with/above the ring, below tooltips
        cg = holder.gameObject.AddComponent<CanvasGroup>(); cg.blocksRaycasts = false; cg.interactable = false;

        if (ring == null) ring = MakeRing(256, 0.84f);

        SailRules.SweetBand(0.985f, out float sweetDeg, out float sweetEndDeg);
        float nogoDeg = SailRules.NoGoEdgeTheta;

        // Each band is drawn twice, mirrored about the outward angle. The no-go band runs from its
        // edge angle out to 180 on each side.
        for (int side = 0; side < 2; side++)
        {
            float dir = side == 0 ? 1f : -1f;
            sweet[side] = Arc("sweet" + side, outward + dir * sweetDeg, outward + dir * sweetEndDeg, SweetCol);
            nogo[side] = Arc("nogo" + side, outward + dir * nogoDeg, outward + dir * 180f, NoGoCol);
        }

        var runeRect = Theme.Rect("rune", holder); runeRect.anchorMax = runeRect.anchorMin = new Vector2(0.5f, 0.5f);
        runeRect.anchoredPosition = Vector2.zero; runeRect.sizeDelta = new Vector2(30f, 30f);
        rune = runeRect.gameObject.AddComponent<TextMeshProUGUI>();
        rune.font = RuneFont.Font ?? Theme.Norse; rune.text = "ᚱ"; rune.fontSize = 22;
        rune.alignment = TextAlignmentOptions.Center; rune.color = new Color(0, 0, 0, 0); rune.raycastTarget = false;
        // Keep the rune upright and pinned UNDER the compass (so it sits along the ring, not on top of the dial).
        runeRect.gameObject.AddComponent<KeepUpright>();
    }

    /// <summary>Keeps the rune upright and pinned just below the ring.</summary>
    private class KeepUpright : MonoBehaviour
    {
        /// <summary>
        /// Runs after the frame's transforms update, so it overrides any rotation inherited from
        /// the holder.
        /// </summary>
        void LateUpdate()
        {
            transform.rotation = Quaternion.identity;
            var holder = transform.parent as RectTransform; if (holder == null) return;
            // Undoes the 0.86 factor from Build and scales into world units to recover the ring
            // radius.
            float ro = holder.rect.width * 0.5f * holder.lossyScale.y / 0.86f;     // back to ring radius
            // With ro = 46 and unit scale, the rune sits 61 units below the centre.
            transform.position = holder.position + Vector3.down * (ro + 15f * holder.lossyScale.y);
        }
    }

    private static Image Arc(string name, float a, float b, Color c)
    {
        var rt = Theme.Rect(name, holder);
        // Stretches to fill the holder, so every arc shares its centre and size.
        rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.one; rt.offsetMin = rt.offsetMax = Vector2.zero;
        var img = rt.gameObject.AddComponent<Image>();
        img.sprite = ring; img.type = Image.Type.Filled; img.fillMethod = Image.FillMethod.Radial360;
        img.fillOrigin = (int)Image.Origin360.Top; img.fillClockwise = true;
        img.color = c; img.raycastTarget = false;
        // Converts the start and end angles into a z-rotation and a fill fraction for the
        // top-origin, clockwise fill.
        Core.SailRules.Wedge(a, b, out float rot, out float fill);
        rt.localRotation = Quaternion.Euler(0, 0, rot); img.fillAmount = fill;
        return img;
    }

    private static Sprite MakeRing(int n, float inner)
    {
        // Mipmaps plus trilinear filtering keep the thin ring smooth when it is scaled down.
        var tex = new Texture2D(n, n, TextureFormat.RGBA32, true) { name = "hf_sf_ring" };
        tex.wrapMode = TextureWrapMode.Clamp; tex.filterMode = FilterMode.Trilinear;
        // c is the centre in pixels. aa is a 1.5-pixel feather in normalised radius, about 0.0117
        // at n = 256.
        var px = new Color32[n * n]; float c = n / 2f; float aa = 1.5f / c;
        for (int y = 0; y < n; y++) for (int x = 0; x < n; x++)
        {
            float dist = Mathf.Sqrt((x + .5f - c) * (x + .5f - c) + (y + .5f - c) * (y + .5f - c)) / c;
            // Alpha fades out at the outer edge (dist 1) and the inner edge (dist inner), leaving
            // an annulus. At n = 256 and inner 0.84, that is about 107.5 to 128 pixels from the
            // centre.
            float v = Mathf.Clamp01((1f - dist) / aa) * Mathf.Clamp01((dist - inner) / aa);
            px[y * n + x] = new Color32(255, 255, 255, (byte)(v * 255));
        }
        // Recalculates mipmaps, then marks the texture no longer readable from the CPU.
        tex.SetPixels32(px); tex.Apply(true, true);
        return Sprite.Create(tex, new Rect(0, 0, n, n), new Vector2(.5f, .5f), 100f);
    }
}
