using System;
using System.Collections.Generic;
using UnityEngine;

namespace Ixrilio.Modules
{
    /// <summary>
    /// Regional armour dyeing.
    ///
    /// This file tints PARTS of an item: it works out which part of the texture is the main colour,
    /// which is the cloth, which is the metal and which are the details, then builds a dyed COPY of
    /// that texture per dye scheme.
    ///
    /// Working on a copy leaves the shared original texture untouched. Copies are keyed by texture and
    /// dye scheme, so every item with the same texture and dye shares one result.
    /// </summary>
    internal static class DyeRegions
    {
        public const int Count = 4; // Main, Cloth, Metal, Details

        public static readonly string[] Names = { "Main", "Cloth", "Metal", "Details" };
        public static readonly string[] Hints = { "leather, plate or the main colour", "linen and light fabric", "buttons, buckles, studs, rivets", "laces, strings, piping" };

        public class Analysis
        {
            public Vector3[] Centroids = new Vector3[0];
            public int[] Label = new int[0];       // per cluster: 0 Main, 1 Cloth, 3 Details
            public float[] Fraction = new float[4];
            public bool HasMetal;

            /// True if the analysis found the region on the texture at all (at least 2% of its pixels).
            public bool Present(int r) { return Fraction[r] >= 0.02f; }
        }

        private static readonly Dictionary<long, Analysis> analyses = new Dictionary<long, Analysis>();
        private sealed class Cached { public Texture2D Tex; public int Refs; }
        private static readonly Dictionary<string, Cached> results = new Dictionary<string, Cached>();
        private static readonly Dictionary<Texture, Texture> originals = new Dictionary<Texture, Texture>();

        // Maps a dyed copy back to the texture it was made from; any other texture maps to itself.
        public static Texture Original(Texture t)
        {
            return t != null && originals.TryGetValue(t, out var o) ? o : t;
        }

        /// <summary>
        /// The albedo ID goes in the high 32 bits and the metal ID in the low 32. The cast to uint
        /// keeps a negative metal ID from sign-extending over the albedo half. With no metal
        /// texture, 0 is used.
        /// </summary>
        static long Key(Texture a, Texture m) { return ((long)a.GetInstanceID() << 32) ^ (uint)(m != null ? m.GetInstanceID() : 0); }

        static Color[] Read(Texture src, int w, int h, bool linear)
        {
            var rt = RenderTexture.GetTemporary(w, h, 0, RenderTextureFormat.ARGB32,
                linear ? RenderTextureReadWrite.Linear : RenderTextureReadWrite.sRGB);
            // The previous active target is restored in finally, so a failed Blit or read does not
            // leave a render target bound.
            var prev = RenderTexture.active;
            try
            {
                Graphics.Blit(src, rt);            // resolves compressed formats for us
                RenderTexture.active = rt;
                var tex = new Texture2D(w, h, TextureFormat.RGBA32, false, linear);
                tex.ReadPixels(new Rect(0, 0, w, h), 0, 0);
                tex.Apply(false);
                var px = tex.GetPixels();
                UnityEngine.Object.Destroy(tex);
                return px;
            }
            finally { RenderTexture.active = prev; RenderTexture.ReleaseTemporary(rt); }
        }

        /// <summary>Hue is circular, so it is mapped onto a disc with saturation as the radius, and value is
        /// scaled down as the third axis.</summary>
        static Vector3 Feat(Color c)
        {
            Color.RGBToHSV(c, out float h, out float s, out float v);
            float a = h * Mathf.PI * 2f;
            // Value is weighted by 0.8, so hue and saturation count for a bit more than brightness
            // in distances.
            return new Vector3(Mathf.Cos(a) * s, Mathf.Sin(a) * s, v * 0.8f);
        }

        public static Analysis Analyse(Texture albedo, Texture metal)
        {
            if (albedo == null) return null;
            long k = Key(albedo, metal);
            if (analyses.TryGetValue(k, out var ex)) return ex;
            var a = new Analysis();

            try
            {
                const int S = 96;
                var al = Read(albedo, S, S, false);
                // A mask is read in linear space, so the 0.35 threshold applies to the stored
                // value.
                Color[] mt = metal != null ? Read(metal, S, S, true) : null;   // linear, so no gamma error

                var feats = new List<Vector3>(al.Length);
                int metalPx = 0;
                for (int i = 0; i < al.Length; i++)
                {
                    // Pixels with alpha under 0.1 are left out of both the features and the total.
                    if (al[i].a < 0.1f) continue;
                    if (mt != null && mt[i].r > 0.35f) { metalPx++; continue; }
                    feats.Add(Feat(al[i]));
                }

                int total = feats.Count + metalPx;
                // A texture that is fully transparent gets an empty analysis and is still cached,
                // so the work is not repeated.
                if (total == 0) { analyses[k] = a; return a; }
                a.HasMetal = metalPx > 0;
                a.Fraction[2] = (float)metalPx / total;

                if (feats.Count > 0)
                {
                    // Seed centroids at value quantiles so the result is repeatable: a k-means run is a pure
                    // function of its features and its seeds.
                    var sorted = new List<Vector3>(feats);
                    sorted.Sort((x, y) => x.z.CompareTo(y.z));
                    // Seeds sit at the 10th, 50th and 90th percentiles of scaled value. With 500
                    // features that is indices 50, 250 and 450. Any count of at least 1 gives
                    // valid indices, although the seeds may coincide.
                    var cen = new[] { sorted[sorted.Count / 10], sorted[sorted.Count / 2], sorted[sorted.Count * 9 / 10] };
                    int[] cnt = { 0, 0, 0 };
                    for (int it = 0; it < 8; it++)
                    {
                        var sum = new Vector3[3]; cnt = new[] { 0, 0, 0 };
                        foreach (var f in feats)
                        {
                            int best = Nearest(cen, f);
                            sum[best] += f; cnt[best]++;
                        }
                        // A cluster that gets no points keeps its old centroid, which avoids
                        // dividing by zero.
                        for (int j = 0; j < 3; j++) if (cnt[j] > 0) cen[j] = sum[j] / cnt[j];
                    }

                    // A cluster under 2% of the pixels is noise, not a region; a centroid within 0.12 of one
                    // already kept is the same region and is dropped.
                    var keep = new List<int>();
                    for (int j = 0; j < 3; j++)
                    {
                        // The share is taken over total, so metal pixels count. This means that on
                        // a mostly-metal texture, colour clusters can fall below 2%.
                        if ((float)cnt[j] / total < 0.02f) continue;
                        bool distinct = true;
                        for (int ki = 0; ki < keep.Count; ki++)
                            if ((cen[keep[ki]] - cen[j]).magnitude <= 0.12f) { distinct = false; break; }
                        if (distinct) keep.Add(j);
                    }
                    // If every cluster is dropped, cluster 0 is kept so that Main always has a
                    // centroid.
                    if (keep.Count == 0) keep.Add(0);
                    keep.Sort((x, y) => cnt[y].CompareTo(cnt[x]));
                    a.Centroids = new Vector3[keep.Count];
                    a.Label = new int[keep.Count];
                    for (int i = 0; i < keep.Count; i++) a.Centroids[i] = cen[keep[i]];

                    // The most populous cluster is Main, always.
                    a.Label[0] = 0;
                    // A brighter but desaturated cluster is Cloth, the light fabric; the other clusters are Details.
                    if (keep.Count >= 2)
                    {
                        int det = 1; float bestExcess = float.MinValue;
                        for (int i = 1; i < keep.Count; i++)
                        {
                            var c = a.Centroids[i];
                            // Excess is value minus chroma radius. For example, a centroid (0.1,
                            // 0, 0.7) gives 0.6, so the cluster is bright and grey.
                            float ex = c.z - new Vector2(c.x, c.y).magnitude;
                            if (ex > bestExcess) { bestExcess = ex; det = i; }
                        }
                        var m0 = a.Centroids[0]; var m1 = a.Centroids[det];
                        // Only the best candidate can be Cloth. It must be brighter than Main and
                        // have a chroma radius under 0.35. Otherwise every non-Main cluster
                        // becomes Details.
                        bool chrome = m1.z > m0.z && new Vector2(m1.x, m1.y).magnitude < 0.35f;
                        for (int i = 1; i < keep.Count; i++) a.Label[i] = (i == det && chrome) ? 1 : 3;
                    }

                    // The fractions are shares of all counted pixels including metal, so the four
                    // entries add up to about 1.
                    foreach (var f in feats) a.Fraction[a.Label[Nearest(a.Centroids, f)]] += 1f / total;
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("[Dye] analyse " + albedo.name + ": " + e.Message); }

            // Once there are more than 256 entries the whole cache is dropped, which keeps memory
            // bounded at the cost of redoing analyses.
            if (analyses.Count > 256) analyses.Clear();
            analyses[k] = a;
            return a;
        }

        static int Nearest(Vector3[] c, Vector3 f)
        {
            int b = 0; float bd = float.MaxValue;
            for (int i = 0; i < c.Length; i++) { float d = (c[i] - f).sqrMagnitude; if (d < bd) { bd = d; b = i; } }
            return b;
        }

        /// <summary>Dyed copy of one texture, or null where there is nothing to recolour. Copies are shared
        /// per texture and dye scheme and counted; Release frees them.</summary>
        public static Texture2D Recolor(Texture albedo, Texture metal, DyeModule.Dye dye)
        {
            if (albedo == null || !dye.Any) return null;
            // The texture key is XORed with the dye encoding, so one analysis can back many dyed
            // copies. A cache hit adds a reference, and each hit needs its own Release.
            string key = Key(albedo, metal) + "|" + DyeModule.Encode(dye);
            if (results.TryGetValue(key, out var hit)) { hit.Refs++; return hit.Tex; }

            var an = Analyse(albedo, metal);
            if (an == null) return null;

            // The dyed copy is capped at 1024 on each side, so larger albedos come out downscaled.
            int w = Mathf.Min(1024, albedo.width), h = Mathf.Min(1024, albedo.height);
            var px = Read(albedo, w, h, false);
            Color[] mt = metal != null && an.HasMetal ? Read(metal, w, h, true) : null;

            for (int i = 0; i < px.Length; i++)
            {
                var c = px[i];
                // Metal is decided per pixel from the metal map before any clustering, with the
                // same 0.35 threshold used in Analyse. Region 2 is never a cluster label.
                int region = (mt != null && mt[i].r > 0.35f) ? 2
                    : an.Centroids.Length > 0 ? an.Label[Nearest(an.Centroids, Feat(c))] : 0;
                var t = dye.Regions[region];
                if (!t.IsSet) continue;

                Color.RGBToHSV(c, out float _, out float olds, out float oldv);
                // Hue and saturation are replaced by the dye's values. The old value is scaled,
                // which keeps the shading, and clamped to 1.
                var n = Color.HSVToRGB(t.H, t.S, Mathf.Clamp01(oldv * t.V));
                n.a = c.a; px[i] = n;
            }

            var outTex = new Texture2D(w, h, TextureFormat.RGBA32, true, false)
            {
                name = albedo.name + "_HFdye",
                wrapMode = albedo.wrapMode,
                filterMode = albedo.filterMode,
                anisoLevel = 4
            };
            outTex.SetPixels(px);
            outTex.Apply(true, false);
            results[key] = new Cached { Tex = outTex, Refs = 1 };
            // Original() uses this link to find the source texture. It is removed together with
            // the cache entry.
            originals[outTex] = albedo;
            return outTex;
        }

        public static void Release(Texture t)
        {
            if (t == null) return;
            // Removing inside the foreach is allowed only because the method returns right after.
            // Continuing the loop after a Remove would make the enumerator throw.
            foreach (var kv in results) if (kv.Value.Tex == t)
            {
                if (--kv.Value.Refs <= 0) { results.Remove(kv.Key); originals.Remove(t); UnityEngine.Object.Destroy(t); }
                return;
            }
        }
    }
}
