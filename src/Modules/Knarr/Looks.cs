/*
 * Prepares the Knarr ship's materials and textures. Prepare copies Custom/Piece materials from
 * ZNetScene prefabs through Moveable, derives gold and black metal variants, and averages the
 * ashwood colour. RecolourHull later reads that colour through Hold.LastMats to retint the hull
 * textures. ApplySail loads an embedded cloth PNG, adds panel seams, reef bands, cringles and a
 * hem, builds a matching normal map and installs a new sail material. LoadAsset and Readable are
 * the shared helpers for embedded PNGs and for reading GPU textures on the CPU.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Ixrilio.Core;
using UnityEngine;

namespace Ixrilio.Modules.Knarr
{
    internal static class Looks
    {
        /// <summary>
        /// Panel count across the sail width and reef band count down its height; both drive
        /// ApplySail's pattern.
        /// </summary>
        public const int Panels = 30;
        public const int Bands = 4;

        internal static Texture2D LoadPng(string name, bool linear = false)
           => LoadAsset("knarr_" + name, linear);

        /// <summary>
        /// Opens 'Ixrilio.assets.' + file + '.png'. The knarr_ prefix is dropped only from the
        /// warning label and the texture name. Returns null when the resource is missing; otherwise
        /// LoadImage resizes the 2x2 texture to the PNG's size.
        /// </summary>
        internal static Texture2D LoadAsset(string file, bool linear = false)
        {
            var asm = typeof(Looks).Assembly;
            var label = file.StartsWith("knarr_") ? file.Substring(6) : file;
            using var s = HfRes.Open(asm, "Ixrilio.assets." + file + ".png");
            if (s == null) { K.Log.LogWarning("missing resource " + label); return null; }
            var ms = new MemoryStream(); s.CopyTo(ms);
            var tex = new Texture2D(2, 2, TextureFormat.RGBA32, mipChain: true, linear: linear);
            tex.LoadImage(ms.ToArray());
            tex.name = "hf_" + label;
            tex.wrapMode = TextureWrapMode.Repeat;
            return tex;
        }

        /// <summary>
        /// Returns the prefab's own shared material from the first renderer (inactive ones
        /// included) that uses Custom/Piece, so callers copy it before changing it.
        /// </summary>
        private static Material FromPrefab(ZNetScene zns, string prefab)
        {
            var p = zns.GetPrefab(prefab);
            if (p == null) return null;
            var r = p.GetComponentsInChildren<Renderer>(true).FirstOrDefault(x =>
                x.sharedMaterial != null && x.sharedMaterial.shader.name == "Custom/Piece");
            return r ? r.sharedMaterial : null;
        }

        internal static Material Moveable(Material src, string name)
        {
            // The copy leaves the prefab material untouched. It is flagged as a moveable object
            // and has vertex value noise disabled, both the float and the keyword.
            var m = new Material(src) { name = name };
            m.SetFloat("_MoveableObject", 1f);
            m.EnableKeyword("_MOVEABLEOBJECT_ON");
            m.DisableKeyword("_VALUENOISEVERTEX_ON");
            if (m.HasProperty("_ValueNoise")) m.SetFloat("_ValueNoise", 0f);
            return m;
        }

        public static Mats Prepare(ZNetScene zns, GameObject ship)
        {
            var mats = new Mats();
            // The wall is preferred for ashwood and the floor for floorBase, each falling back to
            // the other, so either prefab alone supplies both.
            var ashBase = FromPrefab(zns, "ashwood_wall_2x2") ?? FromPrefab(zns, "ashwood_floor_2x2");
            var floorBase = FromPrefab(zns, "ashwood_floor_2x2") ?? ashBase;
            var shipHull = Builder.HullRenderer(ship);
            // When no prefab yields a material, the hull's material is used, and without a hull
            // renderer a Standard material from ShaderPick.
            var fallback = shipHull ? shipHull.sharedMaterial : ShaderPick.Mat("Standard");
            mats.ashwood = Moveable(ashBase ?? fallback, "hf_knarr_ashwood");
            mats.ashFloor = Moveable(floorBase ?? fallback, "hf_knarr_ashfloor");
            var stoneBase = FromPrefab(zns, "Piece_grausten_wall_2x2")
                         ?? FromPrefab(zns, "stone_wall_2x1") ?? fallback;
            mats.stone = Moveable(stoneBase, "hf_knarr_stone");
            if (ashBase != null && ashBase.HasProperty("_MainTex") && ashBase.GetTexture("_MainTex") != null)
                mats.ashMean = MeanColor(ashBase.GetTexture("_MainTex"));
            // Both metals copy the already-prepared ashwood material, inheriting its shader and
            // moveable settings.
            mats.gold = Metal(mats.ashwood, LoadPng("rail_gold"), new Color(1f, 0.78f, 0.36f), 0.9f, 0.62f, "hf_knarr_gold");
            mats.black = Metal(mats.ashwood, LoadPng("rail_black"), new Color(0.25f, 0.25f, 0.27f), 0.25f, 0.38f, "hf_knarr_black");
            K.Log.LogInfo($"[Knarr] materials: ashwood={(ashBase ? ashBase.name : "fallback")} stone={stoneBase.name} ashMean={mats.ashMean}");
            return mats;
        }

        private static Material Metal(Material baseMat, Texture2D tex, Color metalColor, float metallic, float gloss, string name)
        {
            // Normal and parallax keywords are turned off and the metallic-map keyword on
            // regardless of the shader. Each value below is written only where the shader has that
            // property.
            var m = new Material(baseMat) { name = name };
            m.SetTexture("_MainTex", tex);
            m.SetColor("_Color", Color.white);
            m.mainTextureScale = Vector2.one;
            if (m.HasProperty("_BumpMap")) m.SetTexture("_BumpMap", null);
            m.DisableKeyword("_NORMALMAP");
            m.DisableKeyword("_PARALLAXMAP");
            m.EnableKeyword("_METALLICGLOSSMAP");
            if (m.HasProperty("_MetallicTex")) m.SetTexture("_MetallicTex", Texture2D.whiteTexture);
            if (m.HasProperty("_Metallic")) m.SetFloat("_Metallic", metallic);
            if (m.HasProperty("_MetalColor")) m.SetColor("_MetalColor", metalColor);
            if (m.HasProperty("_Glossiness")) m.SetFloat("_Glossiness", gloss);
            if (m.HasProperty("_MetallicAlphaGloss")) m.SetFloat("_MetallicAlphaGloss", gloss);
            return m;
        }

        /// <summary>
        /// Blit scales src into a temporary sRGB render target capped at maxSize per side, so a
        /// 4096x1024 source with maxSize 64 comes back as 64x64. The previously active target is
        /// restored before release, and the caller owns the returned texture.
        /// </summary>
        internal static Texture2D Readable(Texture src, int maxSize = 2048)
        {
            int w = Mathf.Min(src.width, maxSize), h = Mathf.Min(src.height, maxSize);
            var rt = RenderTexture.GetTemporary(w, h, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
            Graphics.Blit(src, rt);
            var prev = RenderTexture.active; RenderTexture.active = rt;
            var t = new Texture2D(w, h, TextureFormat.RGBA32, mipChain: true, linear: false);
            t.ReadPixels(new Rect(0, 0, w, h), 0, 0);
            t.Apply(updateMipmaps: false);
            RenderTexture.active = prev; RenderTexture.ReleaseTemporary(rt);
            return t;
        }

        private static Color MeanColor(Texture t)
        {
            // With no graphics device nothing can be blitted, so a fixed colour is returned.
            if (t == null || SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null)
                return new Color(0.25f, 0.21f, 0.2f, 1f);
            // A 64-texel cap keeps the average cheap; the temporary texture is destroyed once its
            // pixels are copied.
            var s = Readable(t, 64);
            var px = s.GetPixels();
            Object.Destroy(s);
            Color acc = Color.black;
            foreach (var c in px) acc += c;
            acc /= px.Length;
            acc.a = 1f;
            return acc;
        }

        public static void RecolourHull(GameObject go)
        {
            var mats = Hold.LastMats;
            // The palette runs from 32% to 155% of the mean; the default mean (0.33, 0.25, 0.23)
            // gives about (0.106, 0.08, 0.074) to (0.51, 0.39, 0.36).
            var mean = mats != null ? mats.ashMean : new Color(0.33f, 0.25f, 0.23f);
            var shadow = mean * 0.32f;
            var lift = mean * 1.55f;
            shadow.a = lift.a = 1f;
            // Caches one derived material per source, so a shared material and its texture are
            // rebuilt only once.
            var map = new Dictionary<Material, Material>();
            foreach (var r in go.GetComponentsInChildren<Renderer>(true))
            {
                if (r.GetComponentInParent<HoldPart>() != null) continue;
                var shared = r.sharedMaterials;
                bool changed = false;
                for (int i = 0; i < shared.Length; i++)
                {
                    var m = shared[i];
                    if (m == null) continue;
                    var name = m.name.ToLowerInvariant();
                    // Only materials whose lower-cased names start with these two prefixes are
                    // replaced; renderers under a HoldPart were already skipped.
                    if (!name.StartsWith("ashlandsship") && !name.StartsWith("wornashlandsship")) continue;
                    if (!map.TryGetValue(m, out var derived))
                    {
                        derived = new Material(m) { name = m.name + "_hfashwood" };
                        var src = m.HasProperty("_MainTex") ? m.GetTexture("_MainTex") : null;
                        if (src != null)
                        {
                            var t = Readable(src);
                            var px = t.GetPixels32();
                            for (int p = 0; p < px.Length; p++)
                            {
                                var s = px[p];
                                // Rec. 709 luminance, then k = clamp01(lum·1.6)^0.9. For example,
                                // lum 0.3 gives 0.48^0.9 ≈ 0.52, about midway between shadow and
                                // lift, and lum 0.625 or more gives full lift.
                                float lum = (0.2126f * s.r + 0.7152f * s.g + 0.0722f * s.b) / 255f;
                                float k = Mathf.Pow(Mathf.Clamp01(lum * 1.6f), 0.9f);
                                var recoloured = Color.Lerp(shadow, lift, k);
                                var orig = (Color)s;
                                // 12% of the original pixel is mixed back in; alpha is carried
                                // over unchanged.
                                recoloured = Color.Lerp(recoloured, orig, 0.12f);
                                recoloured.a = s.a / 255f;
                                px[p] = recoloured;
                            }
                            t.SetPixels32(px); t.Apply(updateMipmaps: true);
                            t.name = src.name + "_hfashwood";
                            derived.SetTexture("_MainTex", t);
                        }
                        map[m] = derived;
                    }
                    shared[i] = derived;
                    changed = true;
                }
                // sharedMaterials hands out a copy of the array, so edits apply only when it is
                // assigned back.
                if (changed) r.sharedMaterials = shared;
            }
            K.Log.LogInfo($"[Knarr] ashwood hull recolour: {map.Count} material(s)");
        }

        public static void ApplySail(GameObject go)
        {
            var ship = go.GetComponent<Ship>();
            if (ship == null || ship.m_sailObject == null) return;
            var existing = ship.m_sailObject.GetComponentsInChildren<Renderer>(true)
                .FirstOrDefault(x => x.sharedMaterial
                    && x.sharedMaterial.name.ToLowerInvariant().Contains("sail"));
            // A sail renderer is one whose material name contains 'sail'; without one the ship is
            // left unchanged.
            if (existing == null) { K.Log.LogWarning("[Knarr] sail renderer not found"); return; }

            var color = LoadPng("sail_cloth", linear: false);
            if (color == null) return;
            int W = color.width, H = color.height;
            var cp = color.GetPixels32();
            var height = new float[W * H];
            // Texels per panel; about 34.1 for a 1024-wide texture.
            float texPerPanel = W / (float)Panels;

            for (int y = 0; y < H; y++)
            {
                // Belly is the largest of the band profiles, peaking where v0·Bands is a whole
                // number 1..Bands: v = 0.25, 0.5, 0.75 and 1.0 for four bands.
                float v0 = (y + 0.5f) / H;
                // belly profile: peaks at each band line
                float belly = 0f;
                for (int b = 1; b <= Bands; b++)
                    belly = Mathf.Max(belly, BandProfile(Mathf.Abs(v0 * Bands - b) * H, H / (float)Bands / 34f));

                for (int x = 0; x < W; x++)
                {
                    int i = y * W + x;
                    var px = cp[i];
                    float weave = (px.r + px.g + px.b) / (3f * 255f);

                    // panel seam: a thin ridge at each panel edge
                    float seam = Mathf.Clamp01((Mathf.Abs((x + 0.5f) % texPerPanel - texPerPanel / 2f) / (texPerPanel / 2f) - 0.90f) / 0.1f);

                    // Distance to the nearest texture edge. The hem peaks W/160 texels inside the
                    // border, e.g. 6.4 for W=1024, and reaches 0 at twice that depth.
                    float seamPx = Mathf.Min(Mathf.Min(x + 0.5f, W - x - 0.5f), Mathf.Min(y + 0.5f, H - y - 0.5f));
                    float hem = BandProfile(seamPx - W / 160f, W / 160f);

                    // reef cringles along the belly lines
                    float cring = (belly > 0.05f && Mathf.Abs(Mathf.Repeat(x, W / 260f) - W / 520f) < 0.6f) ? 0.35f : 0f;

                    // The seam term is nonzero only in the outer 10% of each half-panel, about 1.7
                    // texels either side of a panel edge at W=1024. Cringles appear only where
                    // belly exceeds 0.05 and dent the height along the band lines.
                    height[i] = weave * 6f + 0.55f * seam + 0.65f * belly + 1.10f * hem - cring * belly;

                    // Band lines are darkened by up to 10%, plus 6% scaled by cringle depth,
                    // before the hem's rope colour is blended over them.
                    float dim = 1f - 0.10f * belly - 0.06f * cring * belly;
                    var col = new Color32(
                        (byte)Mathf.Clamp(px.r * dim, 0, 255),
                        (byte)Mathf.Clamp(px.g * dim, 0, 255),
                        (byte)Mathf.Clamp(px.b * dim, 0, 255),
                        (byte)255);
                    if (hem > 0f) col = Color32.Lerp(col, new Color32(46, 38, 30, 255), hem * 0.8f); // rope darkening
                    cp[i] = col;
                }
            }

            // derive the normal map from the height field
            var np = new Color32[W * H];
            // Central differences, clamped at the borders, give the slope; 2.2 sets how far it
            // tilts the normal before each component is mapped from -1..1 to 0..255.
            for (int y = 0; y < H; y++)
            {
                for (int x = 0; x < W; x++)
                {
                    float dx = height[y * W + Mathf.Min(W - 1, x + 1)] - height[y * W + Mathf.Max(0, x - 1)];
                    float dy = height[Mathf.Min(H - 1, y + 1) * W + x] - height[Mathf.Max(0, y - 1) * W + x];
                    var n = new Vector3(-dx * 2.2f, -dy * 2.2f, 1f).normalized;
                    byte nx = (byte)Mathf.Clamp(Mathf.RoundToInt((n.x * 0.5f + 0.5f) * 255f), 0, 255);
                    byte ny = (byte)Mathf.Clamp(Mathf.RoundToInt((n.y * 0.5f + 0.5f) * 255f), 0, 255);
                    // DXT5nm layout: A = X component, G = Y component
                    np[y * W + x] = new Color32(255, ny, 0, nx);
                }
            }

            var tex = new Texture2D(W, H, TextureFormat.RGBA32, mipChain: true) { name = "hf_knarr_sail" };
            tex.wrapMode = TextureWrapMode.Repeat;
            tex.anisoLevel = 4;
            tex.SetPixels32(cp);
            tex.Apply(updateMipmaps: true);

            // Linear, so the normal components are not treated as sRGB.
            var normal = new Texture2D(W, H, TextureFormat.RGBA32, mipChain: true, linear: true) { name = "hf_knarr_sail_n" };
            normal.wrapMode = TextureWrapMode.Repeat;
            normal.anisoLevel = 4;
            normal.SetPixels32(np);
            normal.Apply(updateMipmaps: true);
            try
            {
                // DXT5 block compression done in place
                tex.Compress(highQuality: true);
                // Marking both textures unreadable frees their CPU copies. If Compress throws,
                // neither Apply runs and both textures stay readable; the normal map is not
                // compressed here.
                tex.Apply(updateMipmaps: false, makeNoLongerReadable: true);
                normal.Apply(updateMipmaps: false, makeNoLongerReadable: true);
            }
            catch (System.Exception e) { K.Log.LogWarning("[Knarr] sail texture compression skipped: " + e.Message); }
            Object.Destroy(color);

            // The copy keeps the sail's shader. The normal texture goes into every normal slot
            // present, and emission is cleared and switched off.
            var mat = new Material(existing.sharedMaterial) { name = "hf_knarr_sail" };
            mat.SetTexture("_MainTex", tex);
            mat.SetColor("_Color", Color.white);
            bool slotSet = false;
            foreach (var p in new[] { "_BumpMap", "_NormalMap" }) if (mat.HasProperty(p)) { mat.SetTexture(p, normal); slotSet = true; }
            if (mat.HasProperty("_BumpScale")) mat.SetFloat("_BumpScale", 1f);
            mat.EnableKeyword("_NORMALMAP");
            foreach (var p in new[] { "_EmissiveTex", "_EmissionMap" }) if (mat.HasProperty(p)) mat.SetTexture(p, null);
            if (mat.HasProperty("_EmissionColor")) mat.SetColor("_EmissionColor", Color.black);
            mat.DisableKeyword("_EMISSION");
            existing.sharedMaterial = mat;
            K.Log.LogInfo($"[Knarr] sail cloth: {W}x{H} {tex.format} + own normal map ({(slotSet ? "set" : "NO normal slot on '" + mat.shader.name + "'")}), shader '{mat.shader.name}', keywords [{string.Join(" ", mat.shaderKeywords)}]; {Panels} panels, {Bands} bands, bolt-rope hem; no emblem, no emission");
        }

        // smooth 1..0 falloff from a line (1 on it, 0 beyond width)
        private static float BandProfile(float dist, float width)
        {
            // Smoothstep of 1 − |dist|/width, with width at least 0.5: dist 0 gives 1, width/2
            // gives 0.5, and width or more gives 0.
            float t = Mathf.Clamp01(1f - Mathf.Abs(dist) / Mathf.Max(0.5f, width));
            return t * t * (3f - 2f * t);
        }
    }
}
