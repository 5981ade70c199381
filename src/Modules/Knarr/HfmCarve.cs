/*
 * Adds detail to the LOD0 Knarr model by rewriting the index, position, normal and UV arrays of
 * the Trim submesh on two meshes. Apply runs the whole pass. It measures the submesh winding into
 * the static Wind field, which Tri reads for every triangle it adds afterwards. It then re-emits
 * knot-panel triangles as banded strips through Split and Clip, drops the old pillar triangles,
 * and builds two pillars from Lathe, Annulus, Disc, KnotBand and Shaft. Boss then does the same
 * swap on the helm wheel mesh. Each mesh's new vertices go into a Buf, which converts world
 * positions back to mesh-local space.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Ixrilio.Modules.Knarr
{
    // Detail pass over the standard (LOD0) Knarr mesh: the knot panel on the
    // Trim submesh is cut into textured bands, the two pillars are rebuilt as
    // turned geometry, and the helm wheel's boss is replaced.
    public static class HfmCarve
    {
        /// <summary>
        /// Report of one pass. Ok is true only when the body checks in Apply and the boss
        /// replacement both succeed. Why carries either the reason for stopping early or a summary
        /// of the counts.
        /// </summary>
        public sealed class Result
        {
            public bool   Ok;
            public int    Faces;      // panel faces carved
            public int    Cut;        // triangles those faces became
            public int    Added;      // triangles the whole pass added (LOD0 tris)
            public int    Bands;      // bands the carved faces were cut into
            public int    PillarOld;
            public int    PillarNew;
            public int    BossOld;
            public int    BossNew;
            public string Why = "";
        }

        /// <summary>
        /// Texture height in pixels, used to turn RuneRow pixel rows into V by v = 1 - row / H.
        /// </summary>
        public const float H = 3072f;
        /// <summary>
        /// Target world width of one carved band; Split divides a face's panel span by it to choose
        /// the band count. Pillar also reuses it as one ring radius.
        /// </summary>
        public const float BandW = 0.14f;

        // box around the knot panel and the pillars (world space)
        public const float BX = 1.8f;
        public const float BY0 = 5f;
        public const float BY1 = 8.2f;
        public const float BZ0 = -16.6f;
        public const float BZ1 = -13.9f;

        // pillar centre (mirrored in x) and its height range
        public const float PX = 1.35f;
        public const float PZ = -15.3f;
        public const float PY0 = 5.53f;
        public const float PY1 = 7.62f;

        const int K = 24;

        /// <summary>
        /// V bounds on the shared texture. The K pair selects existing knot-panel faces, B is the
        /// range each carved band is remapped into, F feeds the knot bands and bell, and W feeds
        /// the other pillar surfaces.
        /// </summary>
        public static readonly float KLo = 0.92089844f, KHi = 0.9550781f;
        public static readonly float FLo = 0.91878253f, FHi = 0.95654297f;
        public static readonly float BLo = 0.92057294f, BHi = 0.9554036f;
        public static readonly float WLo = 0.87890625f, WHi = 0.91471356f;
        public static readonly float ALo = 0.96158856f, AHi = 0.9973958f;

        // Face winding of the Trim submesh, measured in Apply against the
        // stored vertex normals.
        public static int Wind = 1;

        /// <summary>
        /// UV rectangle sampled by the boss's surfaces of revolution and by the rivets.
        /// </summary>
        static readonly float BrzULo = 0.053710938f, BrzUHi = 0.11230469f;
        static readonly float BrzVLo = 0.4453125f, BrzVHi = 0.47460938f;

        // texture rows of the rune strip, in pixels of H
        static readonly float[] RuneRow = { 1610f, 1624.5f, 1638f, 1652f, 1666.5f, 1680f, 1694.5f, 1708f };

        public static Result Apply(HfmModel m)
        {
            var R = new Result();
            // Only a node with this exact name that also has a mesh qualifies; without one nothing
            // is changed.
            var node = m.Nodes.FirstOrDefault(x => x.Name == "body_LOD0" && x.Mesh >= 0);
            if (node == null) { R.Why = "no body_LOD0"; return R; }
            var me = m.Meshes[node.Mesh];
            var o = node.Pos;
            int T = -1;
            // When several submeshes use the Trim material, the last one wins.
            for (int s = 0; s < me.SubMaterial.Count; s++)
                if (m.Materials[me.SubMaterial[s]].Name == "M_Knarr_Trim") T = s;
            if (T < 0 || me.Uv == null || me.Nrm == null) { R.Why = "no Trim submesh"; return R; }
            var idx = me.SubIndices[T];
            int trisBefore = me.Tris;

            // majority vote of the faces against their stored normals
            double vote = 0;
            // Each face votes +1 or -1 by whether its geometric normal (b-a)×(c-a) agrees with the
            // stored normal of its first vertex, so a few flipped faces cannot change the outcome.
            // A tie counts as +1.
            for (int t = 0; t + 2 < idx.Length; t += 3)
            {
                int a = idx[t], b = idx[t + 1], c = idx[t + 2];
                var g = Cross(Sub(Pv(me, b), Pv(me, a)), Sub(Pv(me, c), Pv(me, a)));
                vote += Math.Sign(g[0] * me.Nrm[a * 3] + g[1] * me.Nrm[a * 3 + 1] + g[2] * me.Nrm[a * 3 + 2]);
            }
            Wind = vote >= 0 ? 1 : -1;

            // New geometry is appended to copies of the vertex arrays, so existing indices stay
            // valid. Nothing is written back to the mesh until the pillar count has been checked.
            var B = new Buf { P = me.Pos.ToList(), N = me.Nrm.ToList(), U = me.Uv.ToList(), O = o };
            Func<int, float[]> World = v => new[] { me.Pos[v * 3] + o[0], me.Pos[v * 3 + 1] + o[1], me.Pos[v * 3 + 2] + o[2] };
            var keep = new List<int>(idx.Length + 8000);
            for (int t = 0; t + 2 < idx.Length; t += 3)
            {
                int a = idx[t], b = idx[t + 1], c = idx[t + 2];
                float[] pa = World(a), pb = World(b), pc = World(c);
                bool inBox = true, pillar = true, knot = true;
                // A face passes each test only if all three vertices pass it. The pillar test is a
                // cylinder of radius 0.15 (0.0225 = 0.15²) around either mirrored centre, plus a V
                // above 0.85. The knot test allows a 0.002 margin around KLo..KHi.
                foreach (var (p, vi) in new[] { (pa, a), (pb, b), (pc, c) })
                {
                    float v = me.Uv[vi * 2 + 1];
                    inBox &= Math.Abs(p[0]) < BX && p[1] > 5f && p[1] < BY1 && p[2] > BZ0 && p[2] < BZ1;
                    float ax = Math.Abs(p[0]);
                    pillar &= (ax - PX) * (ax - PX) + (p[2] - PZ) * (p[2] - PZ) < 0.0225f && p[1] > 5.52f && p[1] < 7.65f && v > 0.85f;
                    knot &= v > KLo - 0.002f && v < KHi + 0.002f;
                }
                // Pillar faces are counted and left out of keep, so they are dropped. A knot face
                // inside the box is kept as it was when Split refuses it.
                if (inBox && pillar) R.PillarOld++;
                else if (!(inBox && knot) || !Split(B, keep, new[] { a, b, c }, new[] { pa, pb, pc }, me, R))
                {
                    keep.Add(a);
                    keep.Add(b);
                    keep.Add(c);
                }
            }
            // The exact count guards against carving an unexpected mesh. On a mismatch the method
            // returns before writing back, so the mesh keeps its arrays, but Wind has already been
            // set.
            if (R.PillarOld != 704)
            {
                R.Why = $"pillars not found ({R.PillarOld} tris; expected Tova's 2 x 352)";
                return R;
            }
            int before = keep.Count / 3;
            // One pillar at x = +PX and one mirrored at x = -PX, both appended after the kept
            // faces.
            foreach (int side in new[] { 1, -1 }) Pillar(B, keep, side * PX, PZ);
            R.PillarNew = keep.Count / 3 - before;

            me.SubIndices[T] = keep.ToArray();
            me.Pos = B.P.ToArray();
            me.Nrm = B.N.ToArray();
            me.Uv = B.U.ToArray();
            // Counts only the body pass, because the boss triangles are added to a different mesh
            // afterwards.
            R.Added = me.Tris - trisBefore;
            // These thresholds accept the result only when enough faces were carved, each averaged
            // more than one band, and the pillars produced over 1000 triangles.
            R.Ok = R.Faces > 20 && R.Bands > R.Faces && R.PillarNew > 1000;
            R.Why = $"{R.Faces} knot-panel tris cut into {R.Bands} bands ({R.Cut} tris); pillars {R.PillarOld} -> {R.PillarNew} tris; LOD0 +{R.Added}";
            var boss = Boss(m, R);
            R.Why = R.Why + "; " + boss;
            R.Ok &= R.BossNew > 0;
            return R;
        }

        // Cuts one knot-panel triangle into bands along its V gradient.
        static bool Split(Buf B, List<int> keep, int[] vi, float[][] p, HfmMesh me, Result R)
        {
            // Split maps each vertex's V to a panel coordinate s that undoes StripV's 3% margins.
            // For example, V = KLo + 0.03·(KHi - KLo) gives s = 0, and V = KLo + 0.97·(KHi - KLo)
            // gives s = 1. U is kept as a second coordinate. The gradients of both over the
            // triangle set the band count and the U scale.
            var s = new float[3];
            var u = new float[3];
            for (int i = 0; i < 3; i++)
            {
                s[i] = ((me.Uv[vi[i] * 2 + 1] - KLo) / (KHi - KLo) - 0.03f) / 0.94f;
                u[i] = me.Uv[vi[i] * 2];
            }
            var gs = Grad(p, s);
            var gu = Grad(p, u);
            float ls = Len(gs), lu = Len(gu);
            // A face along which V or U barely changes cannot be banded. Returning false makes
            // Apply keep it as it was.
            if (ls < 1e-4f || lu < 1e-4f) return false;
            // 1/|∇s| is the world distance over which s goes from 0 to 1. For example, |∇s| = 2.5
            // gives span 0.4, and 0.4 / 0.14 ≈ 2.86 rounds to N = 3. N is capped at 8, and N = 1
            // rejects the face.
            float span = 1f / ls;
            int N = Math.Max(1, Math.Min(8, (int)Math.Round(span / BandW)));
            if (N < 2) return false;
            // Scales U so that one band's texture width tracks its world size. Each band k also
            // gets its own U offset, 0.29k + 0.11, so neighbouring bands sample different texture
            // columns.
            float su = 107f * N / span / 1024f / lu;
            R.Faces++;
            R.Bands += N;
            var nrm = new float[3][];
            for (int j = 0; j < 3; j++)
                nrm[j] = new[] { me.Nrm[vi[j] * 3], me.Nrm[vi[j] * 3 + 1], me.Nrm[vi[j] * 3 + 2] };
            for (int k = 0; k < N; k++)
            {
                float lo = (float)k / N, hi = (float)(k + 1) / N;
                var poly = new List<(float[] p, float[] n, float u, float s)>
                {
                    (p[0], nrm[0], u[0], s[0]), (p[1], nrm[1], u[1], s[1]), (p[2], nrm[2], u[2], s[2]),
                };
                // Each band is the triangle clipped to lo ≤ s ≤ hi. For N = 3, band 1 keeps s
                // between 1/3 and 2/3. The result is a convex polygon of up to five corners, or
                // fewer than three when the face misses the band.
                poly = Clip(poly, lo, true);
                poly = Clip(poly, hi, false);
                if (poly.Count < 3) continue;
                // Every clipped corner becomes a new vertex. Its V is s·N - k clamped into
                // BLo..BHi, so each band runs across the whole B range. The polygon is then
                // fan-triangulated from its first corner in clip order, keeping the original
                // winding without going through Tri.
                var ids = poly.Select(q => B.V(q.p, q.n, q.u * su + 0.29f * k + 0.11f, BLo + (BHi - BLo) * Clamp01(q.s * N - k))).ToArray();
                for (int j = 1; j + 1 < ids.Length; j++)
                {
                    keep.Add(ids[0]);
                    keep.Add(ids[j]);
                    keep.Add(ids[j + 1]);
                    R.Cut++;
                }
            }
            return true;
        }

        /// <summary>
        /// One Sutherland–Hodgman pass against the plane s = c. An edge crossing c gets an
        /// interpolated corner whose s is set to exactly c, so adjacent bands share their boundary
        /// values.
        /// </summary>
        static List<(float[] p, float[] n, float u, float s)> Clip(List<(float[] p, float[] n, float u, float s)> poly, float c, bool keepAbove)
        {
            var outp = new List<(float[] p, float[] n, float u, float s)>();
            for (int i = 0; i < poly.Count; i++)
            {
                var a = poly[i];
                var b = poly[(i + 1) % poly.Count];
                bool ina = keepAbove ? a.s >= c : a.s <= c;
                bool inb = keepAbove ? b.s >= c : b.s <= c;
                if (ina) outp.Add(a);
                if (ina != inb)
                {
                    float t = (c - a.s) / (b.s - a.s);
                    outp.Add((Lerp(a.p, b.p, t), Lerp(a.n, b.n, t), a.u + (b.u - a.u) * t, c));
                }
            }
            return outp;
        }

        static float[] RingPt(float cx, float cz, float y, float r, float sq, int i, float ph = 0)
        {
            const int K = 24;
            // Superellipse point: sq = 1 gives a circle, and smaller sq squares the outline. At
            // 45° with sq = 0.18, each coordinate is 0.7071^0.18 ≈ 0.94·r instead of 0.707·r.
            double t = 2 * Math.PI * i / K + ph;
            double c = Math.Cos(t), s = Math.Sin(t);
            double x = r * Math.Sign(c) * Math.Pow(Math.Abs(c), sq);
            double z = r * Math.Sign(s) * Math.Pow(Math.Abs(s), sq);
            return new[] { cx + (float)x, y, cz + (float)z };
        }

        static void Lathe(Buf B, List<int> keep, float cx, float cz,
            (float y, float r, float sq)[] rings, Func<int, int, float, float[]> uvf,
            float ph = 0, Func<int, float, float, float[]>? arcU = null)
        {
            const int K = 24;
            // Lathe builds K+1 columns per ring. Column K repeats column 0's position as a
            // separate vertex, so the wrap-around U can differ without a shared seam vertex.
            int R = rings.Length;
            float[,][] P = new float[R, K + 1][];
            for (int ring = 0; ring < R; ring++)
                for (int i = 0; i <= K; i++) P[ring, i] = RingPt(cx, cz, rings[ring].y, rings[ring].r, rings[ring].sq, i % K, ph);
            float[,] arc = new float[R, K + 1];
            for (int ring = 0; ring < R; ring++)
            {
                // Cumulative outline length per ring, normalised to 0..1. It is passed to arcU so
                // that U advances evenly along squarish outlines where angle steps are uneven.
                for (int i = 1; i <= K; i++) { var dd = Sub(P[ring, i], P[ring, i - 1]); arc[ring, i] = arc[ring, i - 1] + (float)Math.Sqrt(Dot(dd, dd)); }
                float f = Math.Max(1e-6f, arc[ring, K]);
                for (int i = 0; i <= K; i++) arc[ring, i] /= f;
            }
            int[,] vi = new int[R, K + 1];
            for (int ring = 0; ring < R; ring++)
            {
                for (int i = 0; i <= K; i++)
                {
                    // central-difference tangent, normal turned outward
                    var tang = Sub(P[ring, (i + 1) % K], P[ring, (i + K - 1) % K]);
                    // The vertical direction comes from the neighbouring rings, clamped at the
                    // first and last ring. It is crossed with the ring tangent and flipped if it
                    // points toward the axis at this ring's height.
                    var rad = Sub(P[Math.Min(R - 1, ring + 1), i % K], P[Math.Max(0, ring - 1), i % K]);
                    var n = Norm(Cross(rad, tang));
                    var outw = Sub(P[ring, i % K], new[] { cx, P[ring, 0][1], cz });
                    if (Dot(n, outw) < 0) n = Neg(n);
                    // When arcU is given, uvf is not called.
                    var uvv = arcU != null ? arcU(ring, arc[ring, i], rings[ring].y) : uvf(ring, i, rings[ring].y);
                    vi[ring, i] = B.V(P[ring, i], n, uvv[0], uvv[1]);
                }
            }
            // Each ring pair is joined by K quads. Tri orients every triangle, so the corner order
            // here does not decide facing.
            for (int ring = 0; ring + 1 < R; ring++)
                for (int i = 0; i < K; i++)
                    Quad(B, keep, vi[ring, i], vi[ring, i + 1], vi[ring + 1, i + 1], vi[ring + 1, i]);
        }

        static void Tri(Buf B, List<int> k, int a, int b, int c)
        {
            // Tri orients each triangle to match the summed normals of its corners, multiplied by
            // Wind, so added faces follow the winding convention Apply measured. Faces with
            // near-zero area are dropped entirely.
            float[] P(int i) => new[] { B.P[i * 3], B.P[i * 3 + 1], B.P[i * 3 + 2] };
            var n = new[] { B.N[a * 3] + B.N[b * 3] + B.N[c * 3], B.N[a * 3 + 1] + B.N[b * 3 + 1] + B.N[c * 3 + 1], B.N[a * 3 + 2] + B.N[b * 3 + 2] + B.N[c * 3 + 2] };
            var geom = Cross(Sub(P(b), P(a)), Sub(P(c), P(a)));
            if (Dot(geom, geom) < 1e-14f) return;  // skip degenerate slivers
            if (Dot(geom, n) * Wind >= 0) { k.Add(a); k.Add(b); k.Add(c); }
            else { k.Add(a); k.Add(c); k.Add(b); }
        }

        static void Quad(Buf B, List<int> k, int a, int b, int c, int d)
        {
            Tri(B, k, a, b, c); Tri(B, k, a, c, d);
        }

        // flat ring between two outlines, facing up or down
        static void Annulus(Buf B, List<int> keep, float cx, float cz, float y,
            float r0, float sq0, float r1, float sq1, bool up, float ph0 = 0, float ph1 = 0)
        {
            const int K = 24;
            // Annulus and Disc use one flat normal and planar UVs. U = dx·0.9 + 0.3, and V sits in
            // WLo..WHi at 0.5 + dz·2.2. For example, dz = 0.1 gives 72% of the range.
            var n = up ? new[] { 0f, 1f, 0f } : new[] { 0f, -1f, 0f };
            var inner = new int[K + 1]; var outer = new int[K + 1];
            for (int i = 0; i <= K; i++)
            {
                var p0 = RingPt(cx, cz, y, r0, sq0, i % K, ph0);
                var p1 = RingPt(cx, cz, y, r1, sq1, i % K, ph1);
                inner[i] = B.V(p0, n, (p0[0] - cx) * .9f + .3f, WLo + (WHi - WLo) * (.5f + (p0[2] - cz) * 2.2f));
                outer[i] = B.V(p1, n, (p1[0] - cx) * .9f + .3f, WLo + (WHi - WLo) * (.5f + (p1[2] - cz) * 2.2f));
            }
            for (int i = 0; i < K; i++) Quad(B, keep, inner[i], inner[i + 1], outer[i + 1], outer[i]);
        }

        static void Disc(Buf B, List<int> keep, float cx, float cz, float y, float r, float sq, bool up)
        {
            const int K = 24;
            var n = up ? new[] { 0f, 1f, 0f } : new[] { 0f, -1f, 0f };
            // The centre vertex is shared by all K fan triangles.
            var c = B.V(new[] { cx, y, cz }, n, .3f, (WLo + WHi) / 2);
            var ring = new int[K + 1];
            for (int i = 0; i <= K; i++)
            {
                var p = RingPt(cx, cz, y, r, sq, i % K);
                ring[i] = B.V(p, n, (p[0] - cx) * .9f + .3f, WLo + (WHi - WLo) * (.5f + (p[2] - cz) * 2.2f));
            }
            for (int i = 0; i < K; i++) Tri(B, keep, c, ring[i], ring[i + 1]);
        }

        // One turned pillar from PY0 to PY1: base, ledge, two knot bands
        // around an eight-sided shaft, a flared bell and a capped top.
        static void Pillar(Buf B, List<int> keep, float cx, float cz)
        {
            // Pillar stacks its sections upward, with y tracking the current top. The heights run
            // 5.53 → 5.68 → 5.78, a knot band to 6.00, the shaft to 7.02, a second knot band to
            // about 7.234, then 7.264 for the bell start, 7.454 for the bell top and 7.554 for the
            // cap. The final lathe ends at PY1.
            float knotH = 0.14804757f;
            // Each strip lathe maps its own height range to 0..1 in V through StripV. U runs 1.4
            // across the circumference, offset by the pillar's x, so the two mirrored pillars
            // differ in U.
            Func<float, float, Func<int, int, float, float[]>> strip = (y0, y1) => (a, i, yy) =>
                new[] { i / 24f * 1.4f + .17f * cx, StripV(WLo, WHi, (yy - y0) / Math.Max(1e-4f, y1 - y0)) };
            var y = PY0;
            Disc(B, keep, cx, cz, y, .18047999f, .18f, up: false);
            Lathe(B, keep, cx, cz, new[]
            {
                (y, .18047999f, .18f), (y + .12f, .18047999f, .18f), (y + .15f, .15547998f, .18f),
            }, strip(y, y + .15f));
            y += .15f;
            Annulus(B, keep, cx, cz, y, .112f, 1, .15547998f, .18f, up: true);
            Lathe(B, keep, cx, cz, new[]
            {
                (y, .132f, 1f), (y + .025f, BandW, 1f), (y + .05f, .13f, 1f),
                (y + .075f, .108f, 1f), (y + .1f, .116f, 1f),
            }, strip(y, y + .1f));
            y += .1f;
            KnotBand(B, keep, cx, cz, ref y, .104f, knotH, 0f);
            float shaftTop = 7.02f;
            Shaft(B, keep, cx, cz, y, shaftTop, .101f, .094f);
            y = shaftTop;
            // The second knot band scales its height with its radius: 0.148 × 0.1 / 0.104 ≈ 0.142.
            KnotBand(B, keep, cx, cz, ref y, .1f, knotH * .1f / .104f, .25f);
            Annulus(B, keep, cx, cz, y, .1f, 1, .108f, 1, up: false);
            Lathe(B, keep, cx, cz, new[]
            {
                (y, .108f, 1f), (y + .03f, .116f, .85f),
            }, strip(y, y + .03f));
            // The bell flares from radius 0.116 to 0.172, while its outline goes from round (sq
            // 0.85) to nearly square (sq 0.24).
            var bellH = 0.19f;
            var b0 = y + .03f;
            (float y, float r, float sq)[] prof = new[]
            {
                (b0, .116f, .85f), (b0 + bellH * .35f, .135f, .6f), (b0 + bellH * .7f, .158f, .38f),
                (b0 + bellH, .172f, .24f),
            };
            Lathe(B, keep, cx, cz, prof,
                (a, i, yy) => new[] { i / 24f * .5f + .4f, FLo + (FHi - FLo) * Clamp01((yy - b0) / bellH) },
                arcU: (a, f, yy) => new[] { f * .5f + .4f, FLo + (FHi - FLo) * Clamp01((yy - b0) / bellH) });
            y = b0 + bellH;
            Lathe(B, keep, cx, cz, new[]
            {
                (y, .172f, .24f), (y + .012f, .178f, .22f), (y + .05f, .178f, .22f),
                (y + .06f, .168f, .22f), (y + .1f, .16f, .22f),
            }, strip(y, y + .1f));
            y += .1f;
            Annulus(B, keep, cx, cz, y, .118f, .3f, .16f, .22f, up: true);
            Lathe(B, keep, cx, cz, new[]
            {
                (y, .118f, .3f), (7.605f, .118f, .3f), (PY1, .105f, .3f),
            }, strip(y, PY1));
            Disc(B, keep, cx, cz, PY1, .105f, .3f, up: true);
        }

        // Knot band: rounded collar / plain band / rounded collar.
        static void KnotBand(Buf B, List<int> keep, float cx, float cz,
                             ref float y, float rb, float h, float uo)
        {
            // KnotBand advances y by two collars of 0.036 each plus the band height h; h ≈ 0.148
            // moves y about 0.220. The collars bulge 0.011 beyond rb. U offset uo shifts where
            // each band samples the F range.
            float rs = rb + 0.014f, t = 0.036f;
            Func<float, float, Func<int, int, float, float[]>> S = (y0, y1) => (a, i, yy) =>
                new[] { i / 24f * 1.4f + 0.31f,
                    CollarV(WLo, WHi, (yy - y0) / Math.Max(1e-4f, y1 - y0)) };
            // collar, band, collar
            Lathe(B, keep, cx, cz, new[] { (y, rb, 1f), (y + .01f, rs - 0.003f, 1f),
                (y + .026f, rs - 0.003f, 1f), (y + t, rb, 1f) }, S(y, y + t));
            y += t;
            float k0 = y;
            Lathe(B, keep, cx, cz, new[] { (y, rb, 1f), (y + h, rb, 1f) },
                (a, i, yy) => new[] { i / 24f * .5f + uo,
                    FLo + (FHi - FLo) * Clamp01((yy - k0) / h) });
            y += h;
            Lathe(B, keep, cx, cz, new[] { (y, rb, 1f), (y + .01f, rs - 0.003f, 1f),
                (y + .026f, rs - 0.003f, 1f), (y + t, rb, 1f) }, S(y, y + t));
            y += t;
        }

        // Shaft: a straight taper from y0 to y1, eight sides with bevelled
        // corners, sides and bevels taking different v ranges.
        static void Shaft(Buf B, List<int> keep, float cx, float cz,
                          float y0, float y1, float r0, float r1)
        {
            // The shaft uses 8 sides and does not use the superellipse rings. Each side
            // contributes two corners offset by ±u along its tangent. Consecutive points alternate
            // between a side face (q even) and the bevel joining adjacent sides (q odd).
            const int K = 8;
            const double C8 = 0.92387953, S8 = 0.38268343;  // cos, sin of pi/8
            Func<float, float[][]> profile = rw =>
            {
                // The same formula is applied at both end radii, so the bevel shape scales with
                // the taper from r0 to r1.
                double u = (rw / C8 - 0.014 - rw * C8) / S8;
                var v = new List<float[]>();
                for (int e = 0; e < K; e++)
                {
                    double a = e * Math.PI / 4;
                    var ox = Math.Cos(a); var oz = Math.Sin(a);
                    // the side's two corners, offset along its tangent
                    v.Add(new[] { (float)(rw * ox + u * oz), (float)(rw * oz - u * ox) });
                    v.Add(new[] { (float)(rw * ox - u * oz), (float)(rw * oz + u * ox) });
                }
                return v.ToArray();
            };
            var p0 = profile(r0); var p1 = profile(r1);
            for (int q = 0; q < 2 * K; q++)
            {
                int r = (q + 1) % (2 * K);
                bool even = (q & 1) == 1;
                var V00 = new[] { cx + p0[q][0], y0, cz + p0[q][1] };
                var V10 = new[] { cx + p0[r][0], y0, cz + p0[r][1] };
                var V11 = new[] { cx + p1[r][0], y1, cz + p1[r][1] };
                var V01 = new[] { cx + p1[q][0], y1, cz + p1[q][1] };
                // The flat normal points horizontally from the axis through the bottom edge's
                // midpoint, so the slight taper is ignored. Each quad gets its own four vertices,
                // which makes the facets flat-shaded.
                var nm = new[] { (V00[0] + V10[0]) / 2 - cx, 0f, (V00[2] + V10[2]) / 2 - cz };
                var n = Norm(nm);
                var lenS = Len(Sub(V10, V00));
                // Faces with odd q take the narrow V span 0.44..0.56, and the others take
                // 0.03..0.97, both within WLo..WHi. du scales U along the height by the V span
                // over the edge width.
                var vlo = even ? .44f : .03f; var vhi = even ? .56f : .97f;
                float du = 110f * (vhi - vlo) / lenS / 1024f;
                float uo = .37f * q;
                Func<float[], float, int> V = (p, s) =>
                    B.V(p, n, (p[1] - y0) * du + uo, WLo + (WHi - WLo) * (vlo + (vhi - vlo) * s));
                var a00 = V(V00, 0); var a10 = V(V10, 1);
                var a11 = V(V11, 1); var a01 = V(V01, 0);
                Quad(B, keep, a00, a10, a11, a01);
            }
        }

        // ---------- The boss ----------
        // Replaces the helm wheel's boss on the Trim submesh: flanged plate,
        // a beaded band of 40 runes, a dome, a knob and 8 rivets.
        static string Boss(HfmModel m, Result R)
        {
            // Boss follows the same find-node, find-Trim-submesh steps as Apply, but on the helm
            // wheel mesh. A failure leaves that mesh unchanged and BossNew at 0, which makes
            // Result.Ok false.
            var n = m.Nodes.FirstOrDefault(x => x.Name == "helm_wheel_LOD0" && x.Mesh >= 0);
            if (n == null) return "boss: no helm_wheel_LOD0";
            var me = m.Meshes[n.Mesh];
            int T = -1;
            for (int s = 0; s < me.SubMaterial.Count; s++)
                if (m.Materials[me.SubMaterial[s]].Name == "M_Knarr_Trim") T = s;
            if (T < 0 || me.Uv == null || me.Nrm == null) return "boss: no Trim submesh";
            var o = n.Pos;
            float cx = o[0], cy = o[1], cz = o[2];
            var idx = me.SubIndices[T];
            var keep = new List<int>(idx.Length + 1200);
            // A face belongs to the old boss when every vertex sits in front of
            // the plate and close to the wheel axis.
            for (int t = 0; t + 2 < idx.Length; t += 3)
            {
                bool boss = true;
                for (int k = 0; k < 3; k++)
                {
                    int vi = idx[t + k];
                    float fx = me.Pos[vi * 3], fy = me.Pos[vi * 3 + 1], fz = me.Pos[vi * 3 + 2];
                    // The test uses mesh-local coordinates, with the wheel axis along local z
                    // through the origin.
                    boss &= fz < -0.0905f && fx * fx + fy * fy < 0.131f * 0.131f;
                }
                if (boss) { R.BossOld++; continue; }
                keep.Add(idx[t]);
                keep.Add(idx[t + 1]);
                keep.Add(idx[t + 2]);
            }
            // A count outside 64..1000 stops the replacement before anything is written.
            if (R.BossOld < 64 || R.BossOld > 1000)
                return $"boss: Tova's boss not found ({R.BossOld} tris), left as shipped";
            var B = new Buf
            {
                P = me.Pos.ToList(),
                N = me.Nrm.ToList(),
                U = me.Uv.ToList(),
                O = o,
            };
            int before = keep.Count / 3;
            // W converts a polar (radius, angle, z) point about the wheel axis to world space.
            // Buf.V subtracts the node position again.
            System.Func<float, float, float, float[]> W = (r, th, z) =>
                new[] { cx + r * (float)Math.Cos(th), cy + r * (float)Math.Sin(th), cz + z };

            // surface of revolution about the wheel axis from (z, r) profile points
            Action<(float z, float r)[]> Rev = rings =>
            {
                // Rev uses 20 segments. U follows the arc length along the profile. V is a tent
                // over the angle, zero at both ends, so the duplicated seam vertices at s = 0 and
                // s = 20 get equal V.
                int nr = rings.Length;
                var rv = new int[nr, 21];
                var arc = new float[nr];
                for (int i = 1; i < nr; i++)
                    arc[i] = arc[i - 1] + (float)Math.Sqrt(Math.Pow(rings[i].z - rings[i - 1].z, 2) + Math.Pow(rings[i].r - rings[i - 1].r, 2));
                for (int i = 0; i < nr; i++)
                {
                    int lo = Math.Max(0, i - 1), hi = Math.Min(nr - 1, i + 1);
                    float dz = rings[hi].z - rings[lo].z, dr = rings[hi].r - rings[lo].r;
                    // The normal (rad, ax) is the profile tangent turned 90°. It is flipped to
                    // point away from the axis, or toward -z when it is nearly axial.
                    float rad = -dz, ax = dr;
                    float len = (float)Math.Sqrt(rad * rad + ax * ax);
                    rad /= len;
                    ax /= len;
                    if (rad < -0.001f || Math.Abs(rad) <= 0.001f && ax > 0f) { rad = -rad; ax = -ax; }
                    for (int s = 0; s <= 20; s++)
                    {
                        float th = (float)(2 * Math.PI * s / 20);
                        float f = s / 20f;
                        float tent = 1f - Math.Abs(2f * f - 1f);
                        var nn = new[] { rad * (float)Math.Cos(th), rad * (float)Math.Sin(th), ax };
                        rv[i, s] = B.V(W(rings[i].r, th, rings[i].z), nn,
                            BrzULo + (BrzUHi - BrzULo) * arc[i] / Math.Max(1e-4f, arc[nr - 1]),
                            BrzVLo + (BrzVHi - BrzVLo) * tent);
                    }
                }
                for (int i = 0; i + 1 < nr; i++)
                    for (int s = 0; s < 20; s++)
                        Quad(B, keep, rv[i, s], rv[i, s + 1], rv[i + 1, s + 1], rv[i + 1, s]);
            };

            // plate rim, plate face, lower bead
            Rev(new[] { (-.087f, .137f), (-.1f, .137f) });
            Rev(new[] { (-.1f, .137f), (-.1f, .107f) });
            Rev(new[] { (-.1f, .109f), (-.1025f, .1185f), (-.1075f, .11f) });

            // band of 40 upright runes
            float rr = .1135f, zTop = -.106f, zBot = -.1305f;
            for (int q = 0; q < 40; q++)
            {
                float a0 = (float)(2 * Math.PI * q / 40), a1 = (float)(2 * Math.PI * (q + 1) / 40);
                // q·3 mod 7 cycles the rune rows 0, 3, 6, 2, 5, 1, 4. Each rune uses the row pair
                // (row, row+1), and the highest index, 7, is RuneRow's last entry.
                int row = q * 3 % 7;
                float vTop = 1f - RuneRow[row + 1] / H, vBot = 1f - RuneRow[row] / H;
                float uL = .036621094f, uR = .045410156f;
                Func<float, float[]> radial = th => new[] { (float)Math.Cos(th), (float)Math.Sin(th), 0f };
                int q00 = B.V(W(rr, a0, zTop), radial(a0), uL, vTop);
                int q01 = B.V(W(rr, a1, zTop), radial(a1), uR, vTop);
                int q11 = B.V(W(rr, a1, zBot), radial(a1), uR, vBot);
                int q10 = B.V(W(rr, a0, zBot), radial(a0), uL, vBot);
                Quad(B, keep, q00, q01, q11, q10);
            }

            // upper bead, dome, knob
            Rev(new[] { (-.129f, .11f), (-.1325f, .1185f), (-.1365f, .109f) });
            var dome = new List<(float z, float r)>();
            // The dome's profile points lie on an elliptical arc at these angles. It starts at
            // radius 0.106 at z = -0.135 and ends near radius 0.009 at z ≈ -0.210, where the knob
            // profile begins.
            foreach (float deg in new[] { 0f, 22f, 42f, 60f, 74f, 85f })
            {
                double ang = deg * Math.PI / 180;
                dome.Add((-.135f - .075f * (float)Math.Sin(ang), .106f * (float)Math.Cos(ang)));
            }
            Rev(dome.ToArray());
            Rev(new[] { (-.2085f, .0125f), (-.2125f, .024f), (-.2225f, .019f), (-.232f, 0f) });

            // 8 rivets on the plate
            for (int q = 0; q < 8; q++)
            {
                // Rivets sit at 22.5° plus multiples of 45°, on radius 0.1225. Each is a six-sided
                // cone whose tip stands about 0.005 in front of its rim.
                float ang = (float)(2 * Math.PI * (q + .5) / 8);
                float rx = cx + .1225f * (float)Math.Cos(ang), ry = cy + .1225f * (float)Math.Sin(ang);
                int tip = B.V(new[] { rx, ry, cz - .1052f }, new[] { 0f, 0f, -1f }, (BrzULo + BrzUHi) / 2, (BrzVLo + BrzVHi) / 2);
                var rim = new int[7];
                for (int s = 0; s <= 6; s++)
                {
                    double a = 2 * Math.PI * s / 6;
                    float ca = (float)Math.Cos(a), sa = (float)Math.Sin(a);
                    rim[s] = B.V(new[] { rx + .0068f * ca, ry + .0068f * sa, cz - .0998f },
                        Norm(new[] { .75f * ca, .75f * sa, -.66f }),
                        BrzULo + .01f * ca + .03f, BrzVLo + (BrzVHi - BrzVLo) * (.5f + .05f * sa));
                }
                for (int s = 0; s < 6; s++) Tri(B, keep, tip, rim[s], rim[s + 1]);
            }

            // BossNew counts only the new boss triangles, since before was taken after filtering.
            R.BossNew = keep.Count / 3 - before;
            me.SubIndices[T] = keep.ToArray();
            me.Pos = B.P.ToArray();
            me.Nrm = B.N.ToArray();
            me.Uv = B.U.ToArray();
            return $"wheel boss {R.BossOld} -> {R.BossNew} tris (flanged plate, 8 rivets, beaded band of 40 upright runes, dome, knob; LOD0)";
        }

        // gradient of a linear function f over triangle p
        static float[] Grad(float[][] p, float[] f)
        {
            // Grad solves the 2×2 normal equations for ka and kb so that ∇f = ka·a + kb·b lies in
            // the triangle's plane. This reproduces the value differences df1 and df2 along the
            // edges a and b. A degenerate triangle returns the zero vector, which Split then
            // rejects.
            var a = Sub(p[1], p[0]);
            var b = Sub(p[2], p[0]);
            float df1 = f[1] - f[0], df2 = f[2] - f[0];
            float aa = Dot(a, a), ab = Dot(a, b), bb = Dot(b, b);
            float det = aa * bb - ab * ab;
            if (Math.Abs(det) < 1e-12f) return new float[3];
            float ka = (df1 * bb - df2 * ab) / det;
            float kb = (df2 * aa - df1 * ab) / det;
            return new[] { a[0] * ka + b[0] * kb, a[1] * ka + b[1] * kb, a[2] * ka + b[2] * kb };
        }

        static float[] Pv(HfmMesh me, int i) => new[] { me.Pos[i * 3], me.Pos[i * 3 + 1], me.Pos[i * 3 + 2] };

        static float Clamp01(float x) => x < 0f ? 0f : x > 1f ? 1f : x;

        static float[] Lerp(float[] a, float[] b, float s) =>
            new[] { a[0] + (b[0] - a[0]) * s, a[1] + (b[1] - a[1]) * s, a[2] + (b[2] - a[2]) * s };

        static float[] Sub(float[] a, float[] b) => new[] { a[0] - b[0], a[1] - b[1], a[2] - b[2] };

        static float[] Neg(float[] a) => new[] { -a[0], -a[1], -a[2] };

        static float Dot(float[] a, float[] b) => a[0] * b[0] + a[1] * b[1] + a[2] * b[2];

        static float Len(float[] a) => (float)Math.Sqrt(Dot(a, a));

        static float[] Norm(float[] a)
        {
            float l = Len(a);
            // A near-zero vector falls back to +Y instead of dividing by its length.
            if (l < 1e-9f) return new[] { 0f, 1f, 0f };
            return new[] { a[0] / l, a[1] / l, a[2] / l };
        }

        static float[] Cross(float[] a, float[] b) =>
            new[] { a[1] * b[2] - a[2] * b[1], a[2] * b[0] - a[0] * b[2], a[0] * b[1] - a[1] * b[0] };

        /// <summary>
        /// StripV maps s, clamped to 0..1, into the middle 94% of lo..hi. For example, s = 0 gives
        /// lo + 0.03·(hi - lo), and s = 0.5 gives the midpoint.
        /// </summary>
        internal static float StripV(float lo, float hi, float s) => lo + (hi - lo) * (0.03f + 0.94f * Clamp01(s));

        internal static float CollarV(float lo, float hi, float s) => lo + (hi - lo) * (0.03f + 0.94f * Clamp01(s));

        // growing vertex buffer in mesh-local space (world minus O)
        sealed class Buf
        {
            public List<float> P;
            public List<float> N;
            public List<float> U;
            public float[] O;

            public int V(float[] p, float[] n, float u, float v)
            {
                // Buf.V appends a new vertex and returns its index; vertices are never shared or
                // deduplicated. Positions are stored relative to O, so callers pass world
                // positions.
                int i = P.Count / 3;
                P.Add(p[0] - O[0]);
                P.Add(p[1] - O[1]);
                P.Add(p[2] - O[2]);
                N.Add(n[0]);
                N.Add(n[1]);
                N.Add(n[2]);
                U.Add(u);
                U.Add(v);
                return i;
            }
        }
    }
}
