using System;
using UnityEngine;

namespace Ixrilio.UI;

/// <summary>
/// The skill ring's margin, drawn with runes: a procedurally baked band texture
/// wrapped along the ring's own LineRenderers. The band is a single left-to-right
/// atlas: each rune is a fixed 48x48 cell whose strokes are drawn as anti-aliased
/// line segments between a pair of bright hairlines. Material shared per band;
/// the texture repeats around each ring's circumference.
/// </summary>
public static class RingFx
{
    /// <summary>
    /// Each cell is square, as tall as the band. With eleven glyphs the atlas is 528 × 48.
    /// </summary>
    public const int Cell = 48, H = 48;
    public static int Cells => Glyphs.Length;
    public static int W => Cells * RingFx.Cell;

    /// <summary>One rune per cell: each stroke is a polyline of x,y pairs within 0-1.
    /// A null entry has no strokes and is drawn as two soft dots instead.</summary>
    private static readonly float[][][] Glyphs = new float[][][] {
        new[]{new[]{.25f,0,.25f,1}, new[]{.75f,0,.75f,1}, new[]{.25f,.68f,.75f,.32f}},
        new[]{new[]{.2f,0,.2f,1}, new[]{.8f,0,.8f,1}, new[]{.2f,1,.5f,.62f, .8f,1}},
        new[]{new[]{.3f,0,.3f,1}, new[]{.3f,1,.75f,.74f}, new[]{.3f,.74f,.75f,.48f}},
        new[]{new[]{.3f,0,.3f,1}, new[]{.3f,1,.72f,.8f, .3f,.55f, .76f,0}},
        new[]{new[]{.3f,0,.3f,1}, new[]{.3f,.76f,.72f,.5f, .3f,.24f}},
        new[]{new[]{.3f,0,.3f,1}, new[]{.3f,.7f,.75f,1}, new[]{.3f,.42f,.75f,.72f}},
        new[]{new[]{.5f,1,.8f,.68f, .2f,0}, new[]{.5f,1,.2f,.68f, .8f,0}},
        new[]{new[]{.3f,0,.3f,1}, new[]{.3f,1,.72f,.8f, .3f,.55f, .76f,0}},
        new[]{new[]{.22f,1,.78f,0}, new[]{.78f,1,.22f,0}},
        new[]{new[]{.2f,0,.2f,1}, new[]{.8f,0,.8f,1}, new[]{.2f,1,.5f,.62f, .8f,1}},
        null, // no strokes: two soft dots, drawn below
    };

    /// <summary>
    /// Distance from point p to segment a-b. t is clamped so the nearest point stays on the
    /// segment. A zero-length segment measures to a.
    /// </summary>
    private static float Seg(float px, float py, float ax, float ay, float bx, float by)
    {
        float dx = bx - ax, dy = by - ay, l2 = dx * dx + dy * dy;
        float t = l2 > 0 ? Mathf.Clamp01(((px - ax) * dx + (py - ay) * dy) / l2) : 0f;
        float ex = ax + t * dx - px, ey = ay + t * dy - py;
        return Mathf.Sqrt(ex * ex + ey * ey);
    }
    /// <summary>
    /// Smoothstep from a to b. Callers must pass a ≠ b, or this divides by zero.
    /// </summary>
    private static float Sm(float a, float b, float x) { float t = Mathf.Clamp01((x - a) / (b - a)); return t * t * (3f - 2f * t); }

    /// <summary>One horizontal frame: W by 48 pixels for the rune band (runes=true),
    /// or a 96 px plain band (runes=false). White with alpha; the tint comes from
    /// the renderer.</summary>
    public static Color[] BandPixels(bool runes)
    {
        int cols = runes ? W : 96;
        var px = new Color[cols * H];
        for (int y = 0; y < H; y++) for (int x = 0; x < cols; x++)
        {
            float v = (y + .5f) / H, ang = Mathf.Abs(v - .5f) * 2f;   // 0 mid-band, 1 at either edge
            // Body alpha falls off between 0.7 and 0.98 of the half-height. It is about 15%
            // brighter in the very middle (exp is 1 at centre, about 0.02 at the edge).
            float em = (runes ? .66f : .72f) * (1f - Sm(.7f, .98f, ang)) * (.85f + .15f * Mathf.Exp(-ang * ang * 4));
            // Two hairlines per band: at 0.8 of the half-height for runes, 0.58 for the plain
            // band.
            float line = runes ? 1f - Sm(.05f, .09f, Mathf.Abs(ang - .8f)) : 1f - Sm(.07f, .13f, Mathf.Abs(ang - .58f));
            float a = Mathf.Max(em, line);
            float c = (runes ? .42f : .7f) + (runes ? .58f : .3f) * line;
            if (runes)
            {
                // Each rune sits in its own 48 px cell; its strokes are drawn in the
                // middle of the cell and of the band.
                int ci = x / Cell;
                float gx = x + .5f - ci * Cell;                                    // pixel inside the cell, 0-48
                float gy = (v - .25f) / .5f;                                        // glyph's own height, centred on the band's middle
                // d starts far beyond any stroke, so a cell stays empty until a stroke comes near.
                float d = 9f; var segs = Glyphs[ci];
                float fx = (gx / Cell), fy = gy * .5f;                              // block position: x 0-1 across the cell
                // Glyph x is squeezed into 0.35-0.65 of the cell and y into 0-0.5. The stroke-less
                // glyph is two dots of radius 0.03 at y 0.14 and 0.36.
                if (segs == null) d = Mathf.Min(Mathf.Sqrt((fx - .5f) * (fx - .5f) + (fy - .14f) * (fy - .14f)), Mathf.Sqrt((fx - .5f) * (fx - .5f) + (fy - .36f) * (fy - .36f))) - .03f;
                else foreach (var s in segs) for (int i = 0; i + 3 < s.Length; i += 2) d = Mathf.Min(d, Seg(fx, fy, .35f + s[i] * .3f, s[i + 1] * .5f, .35f + s[i + 2] * .3f, s[i + 3] * .5f));
                // Strokes are solid within about 0.026 of the cell's width and fade out by 0.042.
                float g = 1f - Sm(.026f, .042f, d);
                a = Mathf.Max(a, g); c = Mathf.Max(c, g);
            }
            px[y * cols + x] = new Color(c, c, c, Mathf.Clamp01(a));   // linear white; tint in the shader
        }
        return px;
    }

    /// <summary>One shared material per band, trilinear and mip-mapped so the runes
    /// stay readable when the band is drawn small.</summary>
    private static Material runic, plain;
    private static Material Make(bool runes)
    {
        // U repeats so the band tiles around the ring without a seam.
        var t = new Texture2D(runes ? W : 96, H, TextureFormat.RGBA32, true) { name = runes ? "HF_RingRunes" : "HF_RingBand", wrapMode = TextureWrapMode.Repeat, filterMode = FilterMode.Trilinear, anisoLevel = 4 };
        // V clamps so the top and bottom edges don't bleed into each other under filtering.
        t.wrapModeV = TextureWrapMode.Clamp;
        t.SetPixels(BandPixels(runes));
        // The CPU copy is dropped, so the pixels cannot be read back or edited after this.
        t.Apply(true, true);   // updateMips, makeNoLongerReadable
        return new Material(Shader.Find("Sprites/Default")) { name = t.name, mainTexture = t };
    }

    /// <summary>One LineRenderer, given the shared band material and fitted to its
    /// own circumference.</summary>
    public static void Style(LineRenderer lr, float width, bool runes, float circumference)
    {
        if (lr == null) return;
        try
        {
            // Each material is built on first use and shared by every ring. If the material was
            // destroyed, Unity's null check is true and it is built again.
            if (runes) { if (runic == null) runic = Make(true); lr.sharedMaterial = runic; }
            else { if (plain == null) plain = Make(false); lr.sharedMaterial = plain; }
            // Stretch spans the texture once along the whole line, and textureScale sets how many
            // times it repeats.
            lr.textureMode = LineTextureMode.Stretch; lr.numCapVertices = 0; lr.numCornerVertices = 2;
            Fit(lr, width, circumference, runes);
        }
        catch (Exception e) { Plugin.Log.LogWarning("[RingFx] " + e.Message); }
    }

    /// <summary>Sets the width and the tiling scale for a LineRenderer's circumference,
    /// so the texture pitch stays constant whatever the width: the repeat count is
    /// circumference / (width * cells), at least 1.</summary>
    public static void Fit(LineRenderer lr, float width, float circumference, bool runes = true)
    {
        if (lr == null) return;
        lr.widthMultiplier = width;
        // One repeat covers `cells` squares of the line's width (2 for the 96×48 plain band). The
        // floor avoids dividing by zero at width 0.
        float unit = Mathf.Max(0.001f, width * (runes ? Cells : 2));
        // E.g. width 0.5, 11 cells and circumference 30 give unit 5.5 and round(5.45) = 5 repeats.
        lr.textureScale = new Vector2(Mathf.Max(1, Mathf.Round(circumference / unit)), 1f);
    }
}
