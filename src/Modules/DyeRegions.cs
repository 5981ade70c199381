using System.Collections.Generic;
using Ixrilio.Core;
using UnityEngine;

namespace Ixrilio.Modules
{
    /// <summary>
    /// Groups a colour texture's pixels into a handful of dyeable regions. <see cref="Analyse"/> reports
    /// how heavily each region is represented and where its pixels sit in colour space;
    /// <see cref="Recolor"/> produces an albedo whose regions have been retinted.
    /// </summary>
    internal static class DyeRegions
    {
        public const int Count = 4;

        private const int MainRegion = 0;
        private const int ClothRegion = 1;
        private const int MetalRegion = 2;
        private const int DetailsRegion = 3;

        public static readonly string[] Names = { "Main", "Cloth", "Metal", "Details" };

        public static readonly string[] Hints =
        {
            "leather, plate or the main colour",
            "linen and light fabric",
            "buttons, buckles, studs, rivets",
            "laces, strings, piping",
        };

        public class Analysis
        {
            /// <summary>Fraction of the non-transparent pixels falling in each region.</summary>
            public float[] Fraction = new float[Count];

            /// <summary>True when the metal texture marks any pixels as metal.</summary>
            public bool HasMetal;

            /// <summary>True for a Ixrilio composited saddle, whose regions come from its bands
            /// rather than from clustering.</summary>
            public bool Hf;

            /// <summary>Whether any pixel fell in <paramref name="r"/>, rather than it being one the item does without.</summary>
            public bool Present(int r) { return Fraction[r] >= 0.02f; }

            // Cluster-analysis detail, kept so the editor's preview can describe the regions it built.
            public Vector3[] Centroids = new Vector3[0];
            public int[] Label = new int[0];
        }

        private static readonly Dictionary<long, Analysis> analyses = new Dictionary<long, Analysis>();
        private static readonly Dictionary<string, Cached> results = new Dictionary<string, Cached>();
        private static readonly Dictionary<Texture, Texture> originals = new Dictionary<Texture, Texture>();

        /// <summary>Until this unscaled time <see cref="SizeFor"/> serves the small preview size for the
        /// player's own items, so the editor's preview updates quickly.</summary>
        public static float PreviewUntil;
        public const int PreviewSize = 192;

        /// <summary>Edge length a recolour targets: the preview size while the editor is previewing the
        /// player's own item, full size otherwise.</summary>
        public static int SizeFor(bool mine)
        {
            return mine && Time.unscaledTime < PreviewUntil ? PreviewSize : 1024;
        }

        /// <summary>The albedo a recoloured texture was derived from.</summary>
        public static Texture Original(Texture t)
        {
            return t != null && originals.TryGetValue(t, out var src) ? src : t;
        }

        /// <summary>
        /// The albedo id fills the high 32 bits. The metal id is cast to uint so its sign cannot
        /// spread into them. A null metal counts as 0.
        /// </summary>
        private static long Key(Texture a, Texture m) { return ((long)a.GetInstanceID() << 32) ^ (uint)(m != null ? m.GetInstanceID() : 0); }

        private static Color[] Read(Texture src, int w, int h, bool linear)
        {
            var rt = RenderTexture.GetTemporary(w, h, 0, RenderTextureFormat.ARGB32,
                linear ? RenderTextureReadWrite.Linear : RenderTextureReadWrite.sRGB);
            var prev = RenderTexture.active;
            try
            {
                // Blitting into a render texture of the target size is what does the scaling. The
                // active target is restored in finally.
                Graphics.Blit(src, rt);
                RenderTexture.active = rt;
                var tex = new Texture2D(w, h, TextureFormat.RGBA32, false, linear);
                tex.ReadPixels(new Rect(0, 0, w, h), 0, 0);
                tex.Apply(false);
                var px = tex.GetPixels();
                Object.Destroy(tex);
                return px;
            }
            finally
            {
                RenderTexture.active = prev;
                RenderTexture.ReleaseTemporary(rt);
            }
        }

        /// <summary>
        /// Texture-space clustering into dye regions. Hue and saturation are projected onto the circle,
        /// value is the third axis; the clusters are seeded on the extremes of value.
        /// </summary>
        public static Analysis Analyse(Texture albedo, Texture metal)
        {
            if (albedo == null) return null;
            var key = Key(albedo, metal);
            if (analyses.TryGetValue(key, out var cached)) return cached;

            var a = new Analysis();
            if (TamerModule.IsHfAtlas(albedo))
            {
                a.Hf = true;
                a.HasMetal = metal != null;
                for (int r = 0; r < Count; r++) a.Fraction[r] = SaddleBands.Share(r);
                analyses[key] = a;
                return a;
            }

            try
            {
                const int N = 96;
                var px = Read(albedo, N, N, false);
                var mp = metal != null ? Read(metal, N, N, true) : null;

                var feats = new List<Vector3>(px.Length);
                int metalPx = 0;
                for (int i = 0; i < px.Length; i++)
                {
                    // Near-transparent pixels count in no region and in no total.
                    if (px[i].a < 0.1f) continue;
                    // Metal pixels are counted but not clustered, so the metal mask alone decides
                    // that region.
                    bool isMetal = mp != null && mp[i].r > 0.35f;
                    if (isMetal) { metalPx++; continue; }
                    feats.Add(Feat(px[i]));
                }
                int total = feats.Count + metalPx;
                // A fully transparent texture caches an analysis with every fraction at zero.
                if (total == 0) { analyses[key] = a; return a; }

                a.HasMetal = metalPx > 0;
                a.Fraction[MetalRegion] = (float)metalPx / total;
                const float MinArea = 0.02f;       // a family kept needs this much of the surface

                if (feats.Count > 0)
                {
                    // Seed on the extremes of value, so a dark and a light area start apart.
                    var sorted = new List<Vector3>(feats);
                    sorted.Sort((x, y) => x.z.CompareTo(y.z));
                    // These are the 10th, 50th and 90th percentile by value. For 1000 pixels the
                    // seeds are indices 100, 500 and 900.
                    var centers = new Vector3[]
                    {
                        sorted[sorted.Count / 10],
                        sorted[sorted.Count / 2],
                        sorted[sorted.Count * 9 / 10],
                    };
                    var count = new int[3];

                    // Plain Lloyd iteration.
                    for (int pass = 0; pass < 8; pass++)
                    {
                        var sums = new Vector3[3];
                        // Counts are rebuilt on every pass, so after the loop they hold the last
                        // pass's assignment, made against the centres as they stood before the
                        // final update.
                        count = new int[3];
                        foreach (var f in feats)
                        {
                            int best = Nearest(centers, f);
                            sums[best] += f; count[best]++;
                        }
                        // A centre that drew no pixels keeps its previous position rather than
                        // dividing by zero.
                        for (int c = 0; c < 3; c++) if (count[c] > 0) centers[c] = sums[c] / count[c];
                    }

                    var keep = new List<int>();
                    for (int c = 0; c < 3; c++)
                        if ((float)count[c] / total >= MinArea && keep.TrueForAll(o => (centers[o] - centers[c]).magnitude > 0.12f))
                            keep.Add(c);
                    // Even if every cluster is too small, one is kept so every pixel still gets a
                    // label.
                    if (keep.Count == 0) keep.Add(0);

                    // Largest first: keep order is what the UI labels by.
                    keep.Sort((x, y) => count[y].CompareTo(count[x]));
                    a.Centroids = new Vector3[keep.Count];
                    a.Label = new int[keep.Count];
                    for (int k = 0; k < keep.Count; k++) a.Centroids[k] = centers[keep[k]];

                    // Largest is the main colour.
                    a.Label[0] = MainRegion;
                    if (keep.Count >= 2)
                    {
                        // Of the remaining families, the one with the highest value less saturation is
                        // the cloth candidate; it is cloth when lighter than the main family and nearly
                        // neutral. All others are details.
                        int candidate = 1; float highest = float.MinValue;
                        for (int k = 1; k < keep.Count; k++)
                        {
                            var fk = a.Centroids[k];
                            float chroma = new Vector2(fk.x, fk.y).magnitude;
                            float val = fk.z - chroma;
                            if (val > highest) { highest = val; candidate = k; }
                        }
                        var c0 = a.Centroids[0]; var c1 = a.Centroids[candidate];
                        // A chroma under 0.35 counts as nearly neutral.
                        bool hasPanel = c1.z > c0.z
                            && new Vector2(c1.x, c1.y).magnitude < 0.35f;
                        for (int k = 1; k < keep.Count; k++)
                            a.Label[k] = k == candidate && hasPanel ? ClothRegion : DetailsRegion;
                    }
                    // Pixels from dropped clusters go to their nearest kept centroid, so the four
                    // fractions together with metal add up to 1.
                    foreach (var f in feats)
                        a.Fraction[a.Label[Nearest(a.Centroids, f)]] += 1f / total;
                }
            }
            catch (System.Exception ex)
            {
                Plugin.Log.LogWarning($"[Dye] analyse {albedo.name}: {ex.Message}");
            }
            // The whole cache is dropped at once. Analyses already handed out stay usable because
            // callers hold the objects.
            if (analyses.Count > 256) analyses.Clear();
            // A partial result is also cached after a failure, so the same pair is not retried.
            analyses[key] = a;
            return a;
        }

        private static int Nearest(Vector3[] c, Vector3 f)
        {
            int best = 0; float bd = float.MaxValue;
            for (int k = 0; k < c.Length; k++)
            {
                float d = (c[k] - f).sqrMagnitude;
                if (d < bd) { bd = d; best = k; }
            }
            return best;
        }

        // --- colouring -------------------------------------------------------------------------

        private class Cached
        {
            public Texture2D Tex;
            public int Refs;
        }

        /// <summary>
        /// An albedo with the analysed regions retinted, or null if nothing applies.
        /// <para>
        /// A new texture is made; the shared source is not written, because that would repaint every
        /// item using it.
        /// </para>
        /// </summary>
        public static Texture2D Recolor(Texture albedo, Texture metal, DyeModule.Dye dye, int maxSize = 1024)
        {
            if (albedo == null || !dye.Any) return null;
            maxSize = Mathf.Clamp(maxSize, 32, 1024);
            // The size is part of the key, so the preview and full-size copies are cached
            // separately.
            string key = Key(albedo, metal) + "|" + DyeModule.Encode(dye) + "|" + maxSize;
            // Every texture returned, whether new or from the cache, adds a reference that needs
            // one Release.
            if (results.TryGetValue(key, out var hit)) { hit.Refs++; return hit.Tex; }

            var a = Analyse(albedo, metal);
            if (a == null) return null;

            // Never upscale past the source.
            int w = Mathf.Min(maxSize, albedo.width), h = Mathf.Min(maxSize, albedo.height);
            var px = Read(albedo, w, h, false);
            var mp = metal != null && a.HasMetal ? Read(metal, w, h, true) : null;

            for (int i = 0; i < px.Length; i++)
            {
                var o = px[i];
                // Ixrilio composites take their region from the saddle bands.
                int r = a.Hf ? SaddleBands.Region(i % w, w, mp != null && mp[i].r > 0.35f)
                    : mp != null && mp[i].r > 0.35f ? MetalRegion
                    : a.Centroids.Length > 0 ? a.Label[Nearest(a.Centroids, Feat(o))] : MainRegion;
                if (r < 0) continue;
                var tint = dye.Regions[r];
                if (!tint.IsSet) continue;
                // Only the original value survives. Hue and saturation come from the dye. For
                // example, v 0.6 with tint.V 1.2 gives 0.72.
                Color.RGBToHSV(o, out _, out var s, out var v);
                var nc = Color.HSVToRGB(tint.H, tint.S, Mathf.Clamp01(v * tint.V));
                // Keep the source alpha so cutouts still work.
                nc.a = o.a;
                px[i] = nc;
            }

            var tex = new Texture2D(w, h, TextureFormat.RGBA32, true, false)
            {
                name = albedo.name + "_HFdye"
            };
            // Carry the wrap and filter settings across from the source.
            tex.wrapMode = albedo.wrapMode;
            tex.filterMode = albedo.filterMode;
            tex.anisoLevel = 4;
            tex.SetPixels(px);
            // Generate mipmaps and keep the texture readable.
            tex.Apply(true, false);
            results[key] = new Cached { Tex = tex, Refs = 1 };
            // This lets Original map the copy back to its source.
            originals[tex] = albedo;
            return tex;
        }

        private static Vector3 Feat(Color c)
        {
            Color.RGBToHSV(c, out float h, out float s, out float v);
            float ang = h * Mathf.PI * 2f;
            // Hue sits on a circle scaled by saturation, so greys gather near the origin whatever
            // their hue. Value is weighted by 0.8, so a light/dark gap counts slightly less than a
            // chroma gap.
            return new Vector3(Mathf.Cos(ang) * s, Mathf.Sin(ang) * s, v * 0.8f);
        }

        /// <summary>Whether an item's analysed regions overlap anything the dye sets.</summary>
        public static bool Affects(Analysis a, DyeModule.Dye d)
        {
            if (a == null || d == null) return false;
            for (int r = 0; r < Count; r++)
                if (d.Regions[r].IsSet && a.Fraction[r] >= 0.02f) return true;
            return false;
        }

        /// <summary>
        /// Flat colour for a material that cannot be recoloured per region. Of the regions the dye sets,
        /// the one covering most of the item wins.
        /// </summary>
        public static Color FallbackTint(DyeModule.Dye d, Analysis a)
        {
            int pick = -1; float best = -1f;
            for (int r = 0; r < Count; r++)
            {
                if (!d.Regions[r].IsSet) continue;
                // With no analysis every share is 0, so the first set region wins. Ties go to the
                // lower index.
                var share = a != null ? a.Fraction[r] : 0f;
                if (pick < 0 || share > best) { pick = r; best = share; }
            }
            if (pick < 0) return Color.white;
            var t = d.Regions[pick];
            // The colour is 85% of the way from white to the full-value hue. Brightness is clamped
            // to 0.6–1.2, so tint.V 2 acts as 1.2.
            var c = Color.Lerp(Color.white, Color.HSVToRGB(t.H, t.S, 1f), 0.85f) * Mathf.Clamp(t.V, 0.6f, 1.2f);
            c.a = 1f;
            return c;
        }

        /// <summary>Drop a reference; the texture is freed with the last of its users.</summary>
        public static void Release(Texture t)
        {
            if (t == null) return;
            foreach (var kv in results)
                if ((Texture)kv.Value.Tex == t)
                {
                    var c = kv.Value;
                    // Removing from the dictionary inside the foreach is only sound because of the
                    // return straight after it, which stops the enumeration before it can advance
                    // over a changed collection.
                    if (--c.Refs <= 0) { results.Remove(kv.Key); originals.Remove(t); Object.Destroy(t); }
                    return;
                }
        }
    }
}
