using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Ixrilio.UI;

/// Procedural design tokens + primitives. Gilded art is used when installed; otherwise the frame, slot and bar sprites are drawn in code.
/// Sprites are created on first use.
public static class Theme
{
    public const string BadWorldHex = "#E8604F"; // rare-hostile banner red

    public static readonly Color Panel = new(0.075f, 0.062f, 0.050f, 0.95f);
    public static readonly Color PanelLight = new(0.14f, 0.115f, 0.09f, 0.97f);
    public static readonly Color Inset = new(0.045f, 0.038f, 0.032f, 0.92f);
    public static readonly Color GoldHi = new Color32(255, 230, 168, 255);
    public static readonly Color Gold = new Color32(245, 204, 115, 255);
    public static readonly Color GoldDeep = new Color32(219, 153, 61, 255);
    public static readonly Color GoldDim = new Color32(148, 115, 56, 255);
    public static readonly Color Amber = new Color32(245, 184, 76, 255);
    public static readonly Color Parchment = new Color32(242, 227, 189, 255);
    public static readonly Color Text = new Color32(237, 222, 189, 255);
    public static readonly Color TextDim = new Color32(153, 145, 128, 255);
    public static readonly Color TextDisabled = new Color32(122, 110, 90, 255);
    public static readonly Color Window = new Color32(32, 27, 22, 255);
    public static readonly Color FrameDark = new Color32(30, 25, 20, 255);
    public static readonly Color WellColor = new Color32(23, 19, 16, 255);
    public static readonly Color Deep = new Color32(19, 17, 14, 255);
    public static readonly Color Keyline = new Color32(18, 10, 3, 255);
    public static readonly Color Health = new Color32(219, 66, 51, 255);
    public static readonly Color Stamina = new Color32(255, 189, 66, 255);
    public static readonly Color Eitr = new Color32(158, 117, 255, 255);
    public static readonly Color Good = new Color32(92, 204, 87, 255);
    public static readonly Color Bad = new Color32(209, 66, 51, 255);
    public static readonly Color BadWorld = new Color32(232, 96, 79, 255); // rare hostile banner
    public static readonly Color Player = new Color32(111, 168, 255, 255); // other players
    private static readonly Color[] quality = // item quality ladder, levels 1..5
    {
        new Color32(207, 198, 180, 255), new Color32(102, 217, 102, 255), new Color32(89, 140, 255, 255),
        new Color32(191, 102, 255, 255), new Color32(255, 153, 51, 255),
    };
    public static readonly Color Highlight = new(1f, 0.85f, 0.45f, 0.35f);

    public static Color Quality(int q) => quality[Mathf.Clamp(q, 1, 5) - 1];
    public static Color Durability(float frac) => frac > 0.15f ? Amber : Bad; // red at or below 15%

    // --- sprite factory (lazy) ---
    private static Sprite frame, slot, bar, circle, ring, glow, white;
    private static Sprite procFrame, procSlot, procBar; // drawn fallbacks, kept apart so a sprite reset never discards them

    /// Drops the cached frame, slot and bar sprites so they are resolved again on next use.
    public static void ResetSprites()
    {
        frame = null;
        slot = null;
        bar = null;
    }

    /// Star sprite from the gilded art: the larger variant above 20pt.
    public static Sprite Star(float pt) => Gilded.Load(pt > 20f ? "g3_star_64" : "g3_star_32", 0f, 100f, true);

    /// Scales a window down so it fits its canvas with a 24px margin on each side, never below 30% and never above 100%.
    public static void FitWindow(RectTransform win, Vector2 size)
    {
        if (win == null) { return; }
        Vector2 view = CanvasSize(win.GetComponentInParent<Canvas>());
        // A canvas not yet laid out reports a near-zero size, which would drive the scale to the
        // 30% floor; the window is left untouched instead.
        if (view.x <= 1f || view.y <= 1f) { return; }
        // Example: a 1000x800 window on a 1280x720 canvas gives min((720-48)/800, (1280-48)/1000)
        // = min(0.84, 1.232) = 0.84.
        float s = Mathf.Min(1f, Mathf.Min((view.y - 48f) / size.y, (view.x - 48f) / size.x));
        win.localScale = Vector3.one * Mathf.Max(0.3f, s);
    }

    /// A canvas's REAL size in its own units. The fit must use this rather than Screen.height: the scaler's
    /// reference resolution and match are fixed per session while the window is resizable, so a panel sized
    /// from Screen.height can hang off whichever axis the window is proportionally shorter in.
    /// rootCanvas is the panel's actual host, nested panels included.
    public static Vector2 CanvasSize(Canvas cv)
    {
        if (cv == null) { return Vector2.zero; }
        cv = cv.rootCanvas;
        // In overlay mode the canvas rect can lag a resize, so the size is rebuilt from the
        // screen; a 1920x1080 screen at scale factor 1.5 gives 1280x720 canvas units.
        if (cv.renderMode == RenderMode.ScreenSpaceOverlay && cv.scaleFactor > 0f) { return new Vector2(Screen.width, Screen.height) / cv.scaleFactor; }
        return ((RectTransform)cv.transform).rect.size;
    }

    /// Whether the label's font (or its fallbacks) can draw the character.
    public static bool HasGlyph(TMP_Text t, char c)
    {
        try { return t != null && t.font != null && t.font.HasCharacter(c, searchFallbacks: true, tryAddCharacter: true); }
        catch { return false; }
    }

    /// <summary>
    /// Resolution order: large gilded frame, then the small gilded frame only when Gilded.Pref is
    /// set, then the drawn frame; the drawn one is built once and reused after ResetSprites.
    /// </summary>
    public static Sprite Frame => frame ? frame : (frame = Gilded.Frame3 ?? (Gilded.Pref ? Gilded.FrameSmall : null) ?? (procFrame ? procFrame : (procFrame = MakeFrame(24, 7, Gold, new Color(0.10f, 0.08f, 0.05f), Panel))));
    public static Sprite Slot => slot ? slot : (slot = Gilded.InsetSmall ?? (Gilded.Pref ? Gilded.SlotSmall : null) ?? (procSlot ? procSlot : (procSlot = MakeFrame(20, 6, new Color(0.72f, 0.57f, 0.30f), new Color(0.06f, 0.05f, 0.04f), new(0.16f, 0.135f, 0.105f, 0.96f)))));
    public static Sprite Bar => bar ? bar : (bar = Gilded.BarFill3 ?? (procBar ? procBar : (procBar = MakeBar())));
    /// <summary>
    /// Not cached, so a Gilded.Inset that appears later is picked up on the next read.
    /// </summary>
    public static Sprite Well => Gilded.Inset ?? Slot; // falls back to the slot sprite
    public static Sprite Circle => circle ? circle : (circle = MakeCircle(256, 0f, 1f, Color.white, false));
    public static Sprite Ring => ring ? ring : (ring = MakeCircle(256, 0.900f, 1f, Gold, true));
    public static Sprite Glow => glow ? glow : (glow = MakeCircle(64, 0f, 1f, new Color(1f, 0.85f, 0.40f, 1f), false, soft: true));
    public static Sprite White => white ? white : (white = Sprite.Create(Texture2D.whiteTexture, new Rect(0, 0, 4, 4), new Vector2(0.5f, 0.5f))); // 4px white, tinted by the Image

    private static Sprite MakeFrame(int s, int border, Color trim, Color keyline, Color fill)
    {
        Texture2D tex = new(s, s, TextureFormat.RGBA32, false) { filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp };
        Color[] px = new Color[s * s];
        for (int y = 0; y < s; y++) for (int x = 0; x < s; x++)
        {
            // Each pixel centre is clamped into the inner square inset by the border, so d is the
            // distance inward from the rounded outline: corners get radius border, straight edges
            // measure plain depth.
            float r = border, cx = Mathf.Clamp(x + 0.5f, r, s - r), cy = Mathf.Clamp(y + 0.5f, r, s - r);
            float d = r - Vector2.Distance(new Vector2(x + 0.5f, y + 0.5f), new Vector2(cx, cy)); // outer edge of the rounded rect
            if (d < 0) { px[y * s + x] = new Color(0, 0, 0, 0); continue; }
            // Rings by whole pixels of depth: 0 is a dark shadow edge, 1 the trim, 2 the keyline,
            // 3 and deeper the body.
            int band = Mathf.FloorToInt(d);
            // Fractional coverage of the outermost pixel anti-aliases the curve.
            float cov = Mathf.Clamp01(d);
            float vgrad = 0.90f + 0.10f * ((float)y / (s - 1));
            Color body = new(fill.r * vgrad, fill.g * vgrad, fill.b * vgrad, fill.a);
            Color c = band == 0 ? new Color(0, 0, 0, 0.75f)
                    : band == 1 ? trim
                    : band == 2 ? new Color(keyline.r, keyline.g, keyline.b, 1f)
                    : Color.Lerp(body, new Color(0, 0, 0, Mathf.Max(body.a, 0.9f)), Mathf.Clamp01(1f - (band - 3f) / Mathf.Max(1, border - 3)) * 0.55f);
            c.a *= cov;
            px[y * s + x] = c;
        }
        tex.SetPixels(px); tex.Apply();
        // The slice border equals the corner radius, so 9-slicing stretches only the flat body and
        // keeps corners and rings intact.
        return Sprite.Create(tex, new Rect(0, 0, s, s), new Vector2(0.5f, 0.5f), 100f, 0, SpriteMeshType.FullRect, new Vector4(border, border, border, border));
    }

    private static Sprite MakeBar()
    {
        Texture2D tex = new(4, 32, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp };
        for (int y = 0; y < 32; y++)
        {
            float t = y / 31f;
            // Example: at the middle row (t≈0.5) v = 1.0; at the bottom v = 0.65; above 70% the
            // glaze adds 0.15, so values can exceed 1.
            float v = 0.65f + 0.35f * Mathf.Sin(t * Mathf.PI) + (t > 0.7f ? 0.15f : 0f); // rounded shading + brighter glaze band
            for (int x = 0; x < 4; x++) tex.SetPixel(x, y, new Color(v, v, v, 1f));
        }
        tex.Apply();
        // Borders of 1 horizontally and 2 vertically keep the top and bottom shading rows
        // unstretched when sliced.
        return Sprite.Create(tex, new Rect(0, 0, 4, 32), new Vector2(0.5f, 0.5f), 100f, 0, SpriteMeshType.FullRect, new Vector4(1, 2, 1, 2));
    }

    private static Sprite MakeCircle(int s, float inner, float outer, Color c, bool bevel, bool soft = false)
    {
        Texture2D tex = new(s, s, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp };
        float mid = s / 2f;
        for (int y = 0; y < s; y++) for (int x = 0; x < s; x++)
        {
            float d = Vector2.Distance(new Vector2(x + 0.5f, y + 0.5f), new Vector2(mid, mid)) / mid;
            // Multiplying by mid turns the normalised distance back into pixels, so each edge
            // fades over about one pixel; inner 0 makes the inner factor 1 except at the exact
            // centre.
            float a = Mathf.Clamp01((outer - d) * mid) * Mathf.Clamp01((d - inner) * mid);
            // The soft glow ignores inner and outer and falls off quadratically to zero at the
            // rim.
            if (soft) a = Mathf.Clamp01(1f - d) * Mathf.Clamp01(1f - d);
            Color px = c;
            if (bevel)
            {
                float t = Mathf.InverseLerp(inner, outer, d); // 0 inner → 1 outer
                // Lerp weight is 0 at 40% across the band and 0.96 at the outer edge, blending
                // toward a darkened GoldDim.
                px = Color.Lerp(c, GoldDim * 0.6f, Mathf.Abs(t - 0.4f) * 1.6f); // brightest at 40% across the band
                // Alpha is forced to 1 before coverage, because GoldDim * 0.6 also scales its
                // alpha.
                px.a = 1f;
            }
            px.a *= a;
            tex.SetPixel(x, y, px);
        }
        tex.Apply();
        return Sprite.Create(tex, new Rect(0, 0, s, s), new Vector2(0.5f, 0.5f));
    }

    // --- fonts (resolved lazily, and again whenever the cached asset is no longer usable) ---
    private static TMP_FontAsset norse, body;
    public static TMP_FontAsset Norse { get { if (!Usable(norse)) { norse = FindFont("norse", "averia"); } return norse; } }
    public static TMP_FontAsset Body { get { if (!Usable(body)) { body = FindFont("averiaseriflibre-regular", "averia", "norse"); } return body; } }

    /// A TMP font that can actually render: it needs a material and an atlas texture. A font asset
    /// delivered with no atlas collapses every glyph to zero width.
    public static bool Usable(TMP_FontAsset f)
    {
        if (f == null) { return false; }
        try
        {
            if (f.material == null) { return false; }
            Texture2D[] atlases = f.atlasTextures;
            // TMP keeps atlases in an array; an empty array or a null first entry means glyphs
            // have nowhere to be drawn.
            if (atlases == null || atlases.Length == 0 || atlases[0] == null) { return false; }
            return f.material.mainTexture != null || f.atlasTexture != null;
        }
        catch { return false; }
    }
    private static TMP_FontAsset FindFont(params string[] keys)
    {
        string key = keys.Length > 0 ? keys[0] : "";
        // Misses are keyed by the first key only, so two lookups sharing a first key share one
        // 2-second back-off; an empty key list is keyed by "" and still scans.
        if (fontMiss.TryGetValue(key, out float retryAt) && Time.unscaledTime < retryAt) { return null; } // negative result cached for 2s, so a miss doesn't re-scan every asset on every access
        TMP_FontAsset r = FindFontNow(keys);
        // Only a null result starts the back-off; a found font is not cached here, the Norse and
        // Body getters hold it and call again only when it stops being usable.
        if (r == null) { fontMiss[key] = Time.unscaledTime + 2f; }
        return r;
    }

    private static TMP_FontAsset FindFontNow(string[] keys)
    {
        TMP_FontAsset[] all;
        try { all = Resources.FindObjectsOfTypeAll<TMP_FontAsset>(); }
        catch { return null; }
        foreach (string key in keys)
        {
            foreach (TMP_FontAsset cand in all)
            {
                // Matching is a lowercase substring test, so keys must be given in lowercase.
                if (cand == null || !cand.name.ToLowerInvariant().Contains(key)) { continue; }
                if (Usable(cand)) { return cand; }
                // Each unusable font name is logged once per session through the warned set.
                if (warned.Add(cand.name)) { Plugin.Log.LogInfo("[UI] font " + cand.name + " has no atlas texture this session (another mod or the game left it empty); Ixrilio uses a fallback font"); }
            }
        }
        // Runs only when no keyed font was usable.
        foreach (TMP_FontAsset cand in all) // last resort: any usable font that is not a Liberation family
        {
            if (Usable(cand) && !cand.name.ToLowerInvariant().Contains("liberation")) { return cand; }
        }
        return null;
    }

    // --- shared theme helpers ---
    /// Gives a label a readable outline by switching it to a cached outline variant of its material. Writes only when changed.
    public static void Outline(TMP_Text t, float width, Color32 color)
    {
        if (t == null) { return; }
        try
        {
            if (!Usable(t.font) || t.fontSharedMaterial == null) { return; }
            Material want = Theme.OutlinePreset(t.fontSharedMaterial, width, color);
            // Assigning the same material again would still make TMP redo its material setup, so
            // it is skipped.
            if (t.fontSharedMaterial != want) { t.fontSharedMaterial = want; } // via the TMP API, not raw SetFloat, so TMP refreshes
        }
        catch { } // theming is cosmetic, never fatal
    }

    /// Label outline is opt-in; this pure lookup prepares the material the caller passes to TMP.
    public static Material OutlinePreset(Material src, float width, Color32 color)
    {
        Material mat = src;
        if (mat == null) { return src; }
        // If src is already a variant this class built with the same width and colour, it is
        // returned as is, so calling again on a label's current material never stacks a copy of a
        // copy.
        if (outlineOf.TryGetValue(mat.GetInstanceID(), out (float w, Color32 c) live) && live.w == width && live.c.Equals(color)) { return mat; }
        (int inst, float w, Color32 c) key = (mat.GetInstanceID(), width, color);
        // Presets are keyed by source instance, width and colour; a destroyed preset compares
        // equal to null under Unity's rules and is rebuilt under the same key.
        if (!outlinePresets.TryGetValue(key, out Material preset) || preset == null)
        {
            preset = new Material(mat);
            preset.name = mat.name + " (HF outline)";
            preset.SetFloat(ShaderUtilities.ID_OutlineWidth, Mathf.Clamp01(width));
            preset.SetColor(ShaderUtilities.ID_OutlineColor, color);
            outlinePresets[key] = preset;
            // Records what the new variant bakes so a later call passing that variant as src can
            // recognise it.
            outlineOf[preset.GetInstanceID()] = (width, color);
        }
        return preset;
    }

    public static Material UnderlayPreset(Material src, Color color, float ox, float oy, float soft, float dilate)
    {
        Material mat = src;
        if (mat == null) { return src; }
        Vector4 want = new(ox, oy, soft, dilate);
        // Same self-recognition as the outline path: a variant already baking this colour and
        // offset set is returned unchanged.
        if (underlayOf.TryGetValue(mat.GetInstanceID(), out (Color c, Vector4 v) live) && live.c == color && live.v == want) { return mat; }
        (int inst, Color c, Vector4 v) key = (mat.GetInstanceID(), color, want);
        if (!underlayPresets.TryGetValue(key, out Material preset) || preset == null)
        {
            preset = new Material(mat);
            preset.name = mat.name + " (HF underlay)";
            preset.EnableKeyword(ShaderUtilities.Keyword_Underlay);
            preset.SetColor(ShaderUtilities.ID_UnderlayColor, color);
            preset.SetFloat(ShaderUtilities.ID_UnderlayOffsetX, ox);
            preset.SetFloat(ShaderUtilities.ID_UnderlayOffsetY, oy);
            preset.SetFloat(ShaderUtilities.ID_UnderlaySoftness, soft);
            // Dilate is written only when non-zero, so a zero leaves whatever the copied source
            // material had.
            if (dilate != 0f) { preset.SetFloat(ShaderUtilities.ID_UnderlayDilate, dilate); }
            underlayPresets[key] = preset;
            underlayOf[preset.GetInstanceID()] = (color, want);
        }
        return preset;
    }

    /// A UI rect on the UI layer, parented without keeping world position. Callers set anchors/offsets.
    public static RectTransform Rect(string name, Transform parent)
    {
        GameObject go = new(name, typeof(RectTransform)) { layer = 5 };
        go.transform.SetParent(parent, false);
        return (RectTransform)go.transform;
    }

    public static RectTransform Rect(string name, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 offMin, Vector2 offMax)
    {
        RectTransform r = Rect(name, parent);
        r.anchorMin = anchorMin; r.anchorMax = anchorMax; r.offsetMin = offMin; r.offsetMax = offMax;
        return r;
    }

    public static RectTransform Fill(string name, Transform parent, float inset = 0f)
        => Rect(name, parent, Vector2.zero, Vector2.one, new Vector2(inset, inset), new Vector2(-inset, -inset));

    public static Image Img(Component c, Sprite s, Color col, bool sliced = true, bool raycast = true)
    {
        // Reuses an existing Image instead of adding a second, which Unity would refuse on the
        // same object.
        Image img = c.GetComponent<Image>() ?? c.gameObject.AddComponent<Image>();
        img.sprite = s; img.color = col; img.raycastTarget = raycast;
        // Slicing needs a sprite with borders; without one the image is drawn simple so it is not
        // distorted.
        img.type = sliced && s != null && s.border != Vector4.zero ? Image.Type.Sliced : Image.Type.Simple;
        return img;
    }

    private static TMP_FontAsset anyFont;
    private static TMP_FontAsset AnyFont()
    {
        // Cached only while usable; when nothing qualifies it returns the last cached value, which
        // may be null or unusable.
        if (Usable(anyFont)) { return anyFont; }
        foreach (TMP_FontAsset f in Resources.FindObjectsOfTypeAll<TMP_FontAsset>())
        {
            // Unlike FindFontNow, this checks the name's start with case-sensitive matching.
            if (Usable(f) && !f.name.StartsWith("LiberationSans")) { return anyFont = f; }
        }
        return anyFont;
    }

    /// <param name="header">Norse font for small chrome labels (title, footer); body font for paragraphs.</param>
    public static TextMeshProUGUI Label(Transform parent, string text, float size, Color color, TextAlignmentOptions align = TextAlignmentOptions.Left, bool header = false)
    {
        RectTransform gRt = Fill("Label", parent);
        GameObject go = gRt.gameObject;
        bool wasActive = go.activeSelf;
        // The component is added while inactive so FontGuard's OnEnable fires after the font is
        // set, when the label is reactivated.
        go.SetActive(false); // add + configure while inactive, so FontGuard's OnEnable sees the configured label
        TextMeshProUGUI t = go.AddComponent<TextMeshProUGUI>();
        TMP_FontAsset font = header ? Norse : Body;
        // Checked with "is null" so only a truly absent font falls back; Norse and Body already
        // re-resolve an unusable one.
        if (font is null) { font = AnyFont(); }
        if (font != null) { t.font = font; if (font.material != null) { t.fontSharedMaterial = font.material; } }
        go.AddComponent<FontGuard>().Header = header;
        go.SetActive(wasActive);
        // Text, size and style are set after reactivation; FontGuard only inspects the font.
        t.text = text; t.fontSize = size;
        t.color = color; t.alignment = align; t.textWrappingMode = TextWrappingModes.NoWrap; t.overflowMode = TextOverflowModes.Ellipsis;
        t.raycastTarget = false;
        Outline(t, 0.15f, new Color32(0, 0, 0, 200));
        return t;
    }

    /// Title bar: the gilded title bar when present, otherwise a tinted slot.
    public static Image TitleBarImg(Component c)
    {
        if (Gilded.TitleBar == null) { return Img(c, Slot, new Color(0.9f, 0.8f, 0.6f, 0.9f), sliced: true); }
        Image i = Img(c, Gilded.TitleBar, Color.white, sliced: true);
        Gilded.Fit(i, Gilded.TitleBar, 8f);
        return i;
    }

    public static Image PlaqueImg(Component c)
    {
        if (Gilded.Header == null) { return Img(c, Gilded.Banner ?? Slot, Color.white, sliced: true); }
        Image i = Img(c, Gilded.Header, Color.white, sliced: true);
        Gilded.Fit(i, Gilded.Header, 26f);
        return i;
    }

    public static void Shadow(Component c, float dist = 3f)
    {
        // Adds a new Shadow on every call; calling twice stacks two shadows.
        Shadow s = c.gameObject.AddComponent<Shadow>();
        s.effectColor = new Color(0, 0, 0, 0.6f);
        s.effectDistance = new Vector2(dist, -dist);
    }

    public static void Place(RectTransform r, Vector2 anchor, Vector2 pivot, Vector2 pos, Vector2 size)
    {
        r.anchorMin = r.anchorMax = anchor; r.pivot = pivot; r.anchoredPosition = pos; r.sizeDelta = size;
    }

    /// Applies the designed frame sprite, sliced and untinted.
    public static void Skin(Image bg)
    {
        if (bg == null) { return; }
        bg.sprite = Frame;
        bg.type = Image.Type.Sliced;
        bg.color = Color.white;
    }

    /// "LeftShift" → "LShift" etc: keycap captions that fit a small cap. Cached per key.
    private static readonly Dictionary<string, string> keyNames = new()
    { { "Alpha", "" }, { "Keypad", "N" }, { "LeftShift", "LShift" }, { "RightShift", "RShift" }, { "LeftControl", "LCtrl" }, { "RightControl", "RCtrl" }, { "LeftAlt", "LAlt" }, { "RightAlt", "RAlt" }, { "Mouse", "M" } };
    private static readonly Dictionary<KeyCode, string> keyNameCache = new();
    public static string KeyName(KeyCode k)
    {
        if (keyNameCache.TryGetValue(k, out string cached)) { return cached; }
        string s = k.ToString();
        string result = s;
        foreach (KeyValuePair<string, string> kv in keyNames)
        {
            // The first matching prefix wins in dictionary order; "Alpha" maps to an empty prefix
            // so Alpha1 becomes "1", and Mouse0 becomes "M0".
            if (s.StartsWith(kv.Key)) { result = kv.Value + s.Substring(kv.Key.Length); break; }
        }
        // Results are cached per KeyCode because KeyCode.ToString allocates each time.
        return keyNameCache[k] = result;
    }

    private static readonly HashSet<string> warned = new(); // unusable-font names already reported this session, so the record doesn't repeat per lookup
    private static readonly Dictionary<string, float> fontMiss = new(); // FindFont misses, cached for 2s (see there)
    private static readonly Dictionary<(int inst, float w, Color32 c), Material> outlinePresets = new();
    private static readonly Dictionary<(int inst, Color c, Vector4 v), Material> underlayPresets = new(); // inst = SOURCE material
    private static readonly Dictionary<int, (float w, Color32 c)> outlineOf = new(); // what each prepared variant currently bakes
    private static readonly Dictionary<int, (Color c, Vector4 v)> underlayOf = new();

    /// A row of up to max star images, stepping left from the right edge or right from the left edge; Set(n) shows the first n.
    public sealed class StarRow
    {
        private readonly Image[] imgs;
        /// <summary>
        /// -1 so the first Set always applies, even Set(0).
        /// </summary>
        private int shown = -1;
        public StarRow(RectTransform parent, float pt, int max, bool right)
        {
            imgs = new Image[max];
            Sprite s = Theme.Star(pt);
            for (int i = 0; i < max; i++)
            {
                RectTransform rt = Theme.Rect("Star" + i, parent);
                // Stars are pt wide with 1-unit gaps; for pt 16 the centres sit at 8, 25, 42 from
                // the edge.
                float across = (pt + 1) * i + pt / 2f; // distance from the anchored edge
                rt.anchorMin = rt.anchorMax = new Vector2(right ? 1f : 0f, 0.5f);
                rt.pivot = new Vector2(0.5f, 0.5f);
                rt.anchoredPosition = new Vector2(right ? -across : across, 0f); // anchored right: stars step left from the edge
                rt.sizeDelta = new Vector2(pt, pt);
                Image img = rt.gameObject.AddComponent<Image>();
                img.sprite = s; img.color = Color.white; img.raycastTarget = false;
                img.preserveAspect = true;
                imgs[i] = img;
                rt.gameObject.SetActive(false);
            }
        }
        public void Set(int n)
        {
            if (n == shown) { return; }
            shown = n;
            // n above max shows all; n zero or below hides all.
            for (int i = 0; i < imgs.Length; i++) { imgs[i].gameObject.SetActive(i < n); }
        }
    }

    public class FontGuard : UnityEngine.MonoBehaviour // swaps in a usable font when the label's font has become unusable
    {
        public bool Header;
        private void OnEnable()
        {
            try
            {
                TextMeshProUGUI t = GetComponent<TextMeshProUGUI>();
                // A label whose font still renders is left alone, so a font chosen by the caller
                // is kept.
                if (t == null || Usable(t.font)) { return; }
                TMP_FontAsset font = Header ? Theme.Norse : Theme.Body;
                if (font is null) { font = AnyFont(); }
                if (Usable(font)) { t.font = font; t.fontSharedMaterial = font.material; }
            }
            catch { }
        }
    }
}
