/*
 * Builds saddle geometry (positions, normals, UVs, vertex colours and triangle indices in a Data)
 * for a fitted back, and a 256×256 texture atlas with albedo, metal/gloss and normal maps. Build
 * loads the art asset once under a lock. When the asset is present, BuildArt moves each of its
 * vertices from a reference ellipse onto the fitted one according to the vertex's part group.
 * Otherwise BuildProcedural sweeps grids and tubes around a Back ellipse built from the same fit.
 * Both paths end in BakeAO, which writes greyscale shading into the vertex colours. The textures
 * are built lazily through WarmUp, which prefers the asset's baked maps, and ToObj writes a Data
 * out as Wavefront OBJ text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Ixrilio.Core;
using UnityEngine;

namespace Ixrilio.Modules
{
    // Saddle geometry and its texture atlas. The mesh comes from the bundled
    // art asset when it is present and is reshaped to the fit; otherwise the
    // whole saddle is built procedurally from the same fit.
    public static class SaddleGeo
    {
        /// <summary>
        /// Atlas size in pixels. ArtPixels accepts a baked map only when it holds exactly
        /// AtlasW*AtlasH*4 bytes. UVof, UVfix, PatchUV and BandAt work with the literal 256 and
        /// fixed pixel bounds, so these values and those helpers have to change together.
        /// </summary>
        public const int AtlasW = 256, AtlasH = 256;
        /// <summary>
        /// Material band indices. They index BandX, BandPx and the hscale table in BuildTextures,
        /// so their order is fixed. Rope is 5 and Iron is 4 even though the rope pixels lie to the
        /// left of the iron pixels.
        /// </summary>
        public const int Leather = 0, Fur = 1, Bone = 2, Strap = 3, Iron = 4, Rope = 5;
        const float TwoPi = 2f * Mathf.PI;
        /// <summary>
        /// Half width and half thickness of every strap, used as cross-section radii and as the
        /// small lifts that keep parts clear of the strap surface.
        /// </summary>
        public const float StrapHalfW = 0.0225f;
        public const float StrapHalfT = 0.004f;
        /// <summary>
        /// Seat crown height above the top of the back at y = 0. The seat, the stitched patch, the
        /// rim and the seam profiles all start from this value.
        /// </summary>
        public const float SeatTop = 0.055f;

        // reference back the art asset was modelled on
        const float Ea0 = 0.232f, Eb0 = 0.2485f, L0 = 0.545f;
        /// <summary>
        /// Reference stirrup placement for BuildArt. T_ST is the ellipse angle (signed per side),
        /// H_ST the offset along the normal, Y_ST the z position, DROP the vertical fall, and CLR
        /// the minimum x clearance beyond the ellipse half-width. CLR is also the pad thickness in
        /// BuildProcedural.
        /// </summary>
        const float T_ST = 1.2f, H_ST = 0.0235f, Y_ST = 0.01f, DROP = 0.17f, CLR = 0.012f;
        /// <summary>
        /// Reference pouch placement for BuildArt: the ellipse angle T_BAG (signed per side), the
        /// offset along the normal H_BAG, and the z pivot Y_BAG about which pouch depth is
        /// rescaled.
        /// </summary>
        const float T_BAG = 1.12f, H_BAG = 0.0135f, Y_BAG = -0.27f;

        /// <summary>
        /// Cached asset mesh. It stays null after a failed or missing load, and artTried keeps that
        /// failure from being retried on later Build calls.
        /// </summary>
        static ArtAssetLod artLod;
        static bool artTried;
        /// <summary>
        /// Guards artTried and artLod so the asset is fetched at most once, even when several
        /// threads call Art at the same time.
        /// </summary>
        static readonly object artLock = new object();
        /// <summary>
        /// Atlas pixel arrays filled by BuildTextures. They stay null until WarmUp has run.
        /// </summary>
        static Color[] atlasPx, metalPx, normPx;
        /// <summary>
        /// Volatile so a TexturesReady read on another thread sees the flag only after WarmUp has
        /// finished building the arrays.
        /// </summary>
        static volatile bool texReady;
        static readonly object texLock = new object();

        /// <summary>
        /// Extra outward height for part group 9 in BuildArt, indexed by Fit.Kind after it is
        /// clamped to 0..3. Kind 0 adds nothing.
        /// </summary>
        static readonly float[] KindChest = { 0f, 0.008f, 0.004f, 0.006f };
        /// <summary>
        /// Extra outward height for part group 10 behind z = -0.3, indexed the same way as
        /// KindChest.
        /// </summary>
        static readonly float[] KindCroup = { 0f, 0.006f, 0.004f, 0.004f };

        /// <summary>
        /// Mesh under construction. V, N, UV and C are parallel lists with one entry per vertex,
        /// and T holds triangle indices in threes that point into them.
        /// </summary>
        public sealed class Data
        {
            public List<Vector3> V = new List<Vector3>();
            public List<Vector3> N = new List<Vector3>();
            public List<Vector2> UV = new List<Vector2>();
            public List<Color> C = new List<Color>();
            public List<int> T = new List<int>();
        }

        // One fitted saddle; Key is its value-equality key.
        public struct Fit
        {
            public int Kind;
            public float A;          // cantle half-width
            public float L;          // span half-length
            public float D;          // hanging depth
            public float Wide;       // seat/fender stretch
            public int Slots;        // pouch slot count, 0 = no pouches
            /// <summary>
            /// Value key with A, L and D rounded to three decimals and Wide to two, so fits that
            /// differ below that precision share a key. For example, Kind 1, A 0.25, L 0.545, D
            /// 0.5, Wide 0.5 and Slots 4 give "1:0.250:0.545:0.500:0.50:4" when the current culture
            /// uses a dot as its decimal separator.
            /// </summary>
            public string Key =>
                Kind + ":" + A.ToString("0.000") + ":" + L.ToString("0.000") + ":" +
                D.ToString("0.000") + ":" + Wide.ToString("0.00") + ":" + Slots;
        }

        /// <summary>
        /// Elliptical back cross-section in XY. Its top sits at the origin and its centre at (0,
        /// -eb). The angle t is measured from the top, positive toward +x, and z runs along the
        /// animal.
        /// </summary>
        sealed class Back
        {
            public float ea, eb;
            public Vector3 At(float t, float z, float off = 0f)
            {
                // The point is the ellipse point plus `off` along the unit normal. For example, ea
                // = eb = 0.25 and t = π/2 give (0.25, -0.25, z) for off = 0.
                float st = Mathf.Sin(t), ct = Mathf.Cos(t);
                Vector3 nrm = new Vector3(st / ea, ct / eb, 0f).normalized;
                return new Vector3(ea * st, -eb + eb * ct, z) + nrm * off;
            }
            /// <summary>
            /// The normal comes from the gradient of (x/ea)² + (y+eb)²/eb², so it points outward.
            /// </summary>
            public Vector3 Nrm(float t) => new Vector3(
                Mathf.Sin(t) / ea, Mathf.Cos(t) / eb, 0f).normalized;
            /// <summary>
            /// Unit derivative of the At position with respect to t. It points toward increasing t,
            /// so callers multiply it by the side sign to point outward on both flanks.
            /// </summary>
            public Vector3 Tan(float t) => new Vector3(
                ea * Mathf.Cos(t), -eb * Mathf.Sin(t), 0f).normalized;
            /// <summary>
            /// Inverts x = ea·sin t for the upper half of the ellipse only. The ratio is clamped to
            /// ±0.999 so x values at or beyond ea return about ±1.526 rad instead of NaN.
            /// </summary>
            public float TAt(float x) => Mathf.Asin(
                Mathf.Clamp(x / ea, -0.999f, 0.999f));
            /// <summary>
            /// Height of the upper half of the ellipse at x. The 1e-4 floor under the root gives
            /// -0.99·eb when |x| is at or beyond ea.
            /// </summary>
            public float Y(float x) => -eb + eb * Mathf.Sqrt(Mathf.Max(
                1e-4f, 1f - (x / ea) * (x / ea)));
        }

        sealed class ArtAssetLod
        {
            public Vector3[] V;
            public Vector3[] N;
            public Vector2[] UV;
            public byte[] G;
            public int[] I;
        }

        // ------------------------------------------------------------------
        static float Pw(float c, float p) => Mathf.Sign(c) * Mathf.Pow(Mathf.Abs(c), p);
        /// <summary>
        /// Smoothstep from a to b. When a &gt; b the ramp runs backwards; Pouch relies on this to
        /// get 1 at the top and 0 lower down.
        /// </summary>
        static float Sm(float a, float b, float x)
        {
            float q = Mathf.Clamp01((x - a) / (b - a));
            return q * q * (3f - 2f * q);
        }
        static float Hash(int a, int b, int c)
        {   // deterministic lattice hash in [0,1) — the texture's grain
            // Mixes the three lattice coordinates by multiplication and XOR, relying on integer
            // wrap-around. The low 16 bits are divided by 65535, so equal inputs always give equal
            // grain.
            int h = a * 73856093 ^ b * 19349663 ^ c * 83492791;
            int q = (h ^ (int)((uint)h >> 13)) * 1540483477;
            return ((q ^ (int)((uint)q >> 15)) & 65535) / 65535f;
        }
        static float Noise1(float x, int seed)
        {   // smooth noise in [-1,1], coordinates pre-scaled
            // Value noise: hashes at the neighbouring integers i and i + 1 are blended with a
            // smoothstep weight. The seed selects an independent row of the lattice.
            int i = Mathf.FloorToInt(x); float f = x - i; f = f * f * (3f - 2f * f);
            return Mathf.Lerp(Hash(i, seed, 1), Hash(i + 1, seed, 1), f) * 2f - 1f;
        }

        // --- UV helpers -----------------------------------------------------
        static void Range(int band, out float lo, out float hi)
        {
            // Leather UVs cover only 0.04..0.8 of the band, which is pixels 4..80 of its 100.
            // Texel measures leather edge distance over that window, and the pole strip at pixels
            // 88..99 stays free for PatchUV.
            if (band == Leather) { lo = 0.04f; hi = 0.8f; return; }
            lo = 0.05f; hi = 0.95f;
        }
        /// <summary>
        /// Remaps uc into the band's usable window, then into atlas X. For example, Strap with uc
        /// 0.5 gives 0.05 + 0.5·0.9 = 0.5, then (168 + 0.5·36)/256 ≈ 0.727. v passes through
        /// unclamped, and BuildTextures makes the normal map wrap in Y.
        /// </summary>
        static Vector2 UVof(int band, float uc, float v)
        {
            Range(band, out float lo, out float hi);
            uc = lo + Mathf.Clamp01(uc) * (hi - lo);
            return new Vector2((BandX[band] + uc * BandPx[band]) / 256f, v);
        }
        // remaps a just-added patch onto the leather band's pole strip
        static void PatchUV(Data d, int first, int ns, int nt, float v0)
        {
            // Expects every vertex from `first` to the end to come from a single Grid call with
            // the same ns and nt, so it must run straight after that Grid. Each ring of nt + 1
            // vertices is mapped across pixels 89.2..98.8, and v climbs 0.12 over all ns steps.
            // For example, ns 5 and v0 0.5 give rings at 0.5, 0.524, … 0.62.
            int row = nt + 1;
            for (int i = first; i < d.UV.Count; i++)
            {
                int ring = (i - first) / row;
                float a = (float)((i - first) % row) / nt * TwoPi;
                float uc = 0.5f - 0.5f * Mathf.Cos(a);
                d.UV[i] = new Vector2((89.2f + uc * 9.6f) / 256f, v0 + 0.12f * ring / ns);
            }
        }
        /// <summary>
        /// Like UVof but without the band window: uc is only clamped to 0.04..0.96 of the whole
        /// band.
        /// </summary>
        static Vector2 UVfix(int band, float uc, float v) =>
            new Vector2((BandX[band] + Mathf.Clamp(uc, 0.04f, 0.96f) * BandPx[band]) / 256f, v);

        // --- surface builders ----------------------------------------------
        // A parametric (s, t) patch: s in [0,1] along, t in [0,2π) around.
        // Normals face away from the patch centroid.
        static void Grid(Data d, Func<float, float, Vector3> P, int ns, int nt, bool wrapS,
                         int band, float vPerM = 0f, float uSpan = 1f)
        {
            // Each ring has nt + 1 samples. The last one repeats angle 0 through j % nt, so the
            // seam gets its own vertex with a distinct UV.
            int row = nt + 1, rows = ns + 1;
            var pos = new Vector3[rows * row];
            var nrm = new Vector3[rows * row];
            for (int i = 0; i < rows; i++)
                for (int j = 0; j < row; j++)
                    pos[i * row + j] = P((float)i / ns, (float)(j % nt) / nt * TwoPi);
            // The centroid of all samples decides whether the normals face outward and gives a
            // fallback normal direction.
            Vector3 centre = Vector3.zero;
            foreach (Vector3 q in pos) centre += q;
            centre /= pos.Length;
            float outward = 0f;
            for (int i = 0; i < rows; i++)
                for (int j = 0; j < row; j++)
                {
                    // Neighbour rings for the finite-difference normal. A wrapped patch (a closed
                    // sweep) wraps across ring 0. An open one falls back to a one-sided difference
                    // at its two end rings.
                    int ip = wrapS ? (i - 1 + ns) % ns : Mathf.Max(i - 1, 0);
                    int inx = wrapS ? (i + 1) % ns : Mathf.Min(i + 1, ns);
                    int jp = (j - 1 + nt) % nt, jn = (j + 1) % nt;
                    Vector3 ds = pos[inx * row + j] - pos[ip * row + j];
                    // The around-vector is crossed with the along-vector. Both are scaled by 1000
                    // so the 1e-6 test catches only truly collapsed rings at these metre-scale
                    // sizes: 1 mm edges give a magnitude of about 1.
                    Vector3 n = Vector3.Cross((pos[i * row + jn] - pos[i * row + jp]) * 1000f, ds * 1000f);
                    if (n.sqrMagnitude < 1e-6f)
                    {   // degenerate pole: point away from the neighbouring ring
                        // A pole ring averages the adjacent ring. An inner ring that collapses
                        // averages itself, which falls through to the centroid and finally to up
                        // when that is also degenerate.
                        int ri = i == 0 ? 1 : i == ns ? ns - 1 : i;
                        Vector3 ringCentre = Vector3.zero;
                        for (int k = 0; k < nt; k++) ringCentre += pos[ri * row + k];
                        ringCentre /= nt;
                        n = (pos[i * row + j] - ringCentre) * 1000f;
                        if (n.sqrMagnitude < 1e-6f) n = (pos[i * row + j] - centre) * 1000f;
                        if (n.sqrMagnitude < 1e-6f) n = Vector3.up;
                    }
                    n.Normalize();
                    nrm[i * row + j] = n;
                    outward += Vector3.Dot(n, pos[i * row + j] - centre);
                }
            // A negative sum of normal·(position − centroid) means most normals point inward. In
            // that case both the stored normals and the triangle winding are reversed, so front
            // faces point out.
            bool flip = outward < 0f;
            int first = d.V.Count;
            float arc = 0f;
            for (int i = 0; i < rows; i++)
            {
                // Arc length is measured down the column at t = π/2 (nt/4). With vPerM it sets v,
                // so texture density follows real length. For example, vPerM 8 on a 0.125 m strap
                // ends at v = 1.
                if (i > 0) arc += (pos[i * row + nt / 4] - pos[(i - 1) * row + nt / 4]).magnitude;
                for (int j = 0; j < row; j++)
                {
                    d.V.Add(pos[i * row + j]);
                    d.N.Add(flip ? -nrm[i * row + j] : nrm[i * row + j]);
                    d.C.Add(Color.white);
                    float ang = (float)j / nt * TwoPi;
                    // uc runs 0 → 1 → 0 around the ring, mirroring the band across the
                    // cross-section. uSpan then squeezes it toward 0.5: 0.8 gives 0.1..0.9, and 0
                    // gives a constant 0.5 that PatchUV later replaces.
                    float uc = 0.5f - 0.5f * Mathf.Cos(ang);
                    uc = 0.5f + (uc - 0.5f) * uSpan;
                    // Without vPerM, v spreads the rings evenly over 0.02..0.92.
                    d.UV.Add(UVof(band, uc, vPerM > 0f ? arc * vPerM : (float)i / ns * 0.9f + 0.02f));
                }
            }
            for (int i = 0; i < ns; i++)
                for (int j = 0; j < nt; j++)
                {
                    // Each quad is split into two triangles. a and b are on ring i, c and e on
                    // ring i + 1, and the seam vertex keeps j + 1 in range.
                    int a = first + i * row + j, b = a + 1;
                    int c = first + (i + 1) * row + j, e = c + 1;
                    if (!flip)
                    {
                        d.T.Add(a); d.T.Add(b); d.T.Add(c);
                        d.T.Add(b); d.T.Add(e); d.T.Add(c);
                    }
                    else
                    {
                        d.T.Add(a); d.T.Add(c); d.T.Add(b);
                        d.T.Add(b); d.T.Add(c); d.T.Add(e);
                    }
                }
        }

        // Catmull-Rom through the points
        static Vector3 Spline(Vector3[] p, float s, bool closed)
        {
            // Uniform Catmull-Rom curve. s in [0,1] covers all segments: n segments when closed, n
            // − 1 when open, so an open path needs at least two points. For example, four open
            // points and s = 0.5 give f = 1.5, segment 1, local t = 0.5. Open ends repeat the end
            // points through clamping, and closed paths wrap the indices.
            int n = p.Length;
            int segs = closed ? n : n - 1;
            float f = Mathf.Clamp01(s) * segs;
            // Clamps the segment so s = 1 lands at t = 1 of the last segment instead of past the
            // end.
            int i = Mathf.Min((int)f, segs - 1);
            float t = f - i;
            Func<int, Vector3> at = k => closed ? p[(k % n + n) % n] : p[Mathf.Clamp(k, 0, n - 1)];
            Vector3 p0 = at(i - 1), p1 = at(i), p2 = at(i + 1), p3 = at(i + 2);
            return 0.5f * (2f * p1 + (-p0 + p2) * t + (2f * p0 - 5f * p1 + 4f * p2 - p3) * t * t +
                           (-p0 + 3f * p1 - 3f * p2 + p3) * t * t * t);
        }
        /// <summary>
        /// Closed paths first fold s into [0,1). This lets Sweep's tangent samples just outside the
        /// range wrap around.
        /// </summary>
        static Func<float, Vector3> Path(Vector3[] pts, bool closed = false) =>
            s => closed ? Spline(pts, (s % 1f + 1f) % 1f, true) : Spline(pts, s, false);

        // A super-elliptic cross-section swept along a path; open ends taper shut.
        static void Sweep(Data d, Func<float, Vector3> path, Vector3 hint, Func<float, float> rx,
                          Func<float, float> rn, int ns, int nt, int band, float p = 1f,
                          bool closed = false, float vPerM = 0f, bool cap = true)
        {
            Func<float, float, Vector3> surf = (s, t) =>
            {
                // The tangent is a central difference 0.002 apart in s. Open paths clamp the
                // samples to [0,1], and closed ones may reach −1 or 2 because Path wraps them.
                const float eps = 0.002f;
                Vector3 c = path(s);
                Vector3 tan = path(Mathf.Min(s + eps, closed ? 2f : 1f)) -
                              path(Mathf.Max(s - eps, closed ? -1f : 0f));
                if (tan.sqrMagnitude < 1e-12f) tan = Vector3.forward;
                tan.Normalize();
                // The hint is projected perpendicular to the tangent to give the section's width
                // axis. If the hint runs along the path, tangent × up is used instead.
                Vector3 side = hint - tan * Vector3.Dot(hint, tan);
                if (side.sqrMagnitude < 1e-8f) side = Vector3.Cross(tan, Vector3.up);
                side.Normalize();
                Vector3 up = Vector3.Cross(tan, side);
                float taper = 1f;
                // Open capped sweeps shrink over the first and last 3 % of s to a point. For
                // example, s = 0.0075 gives taper √0.25 = 0.5.
                if (cap && !closed)
                    taper = Mathf.Sqrt(Mathf.Clamp01(Mathf.Min(s, 1f - s) / 0.03f));
                // Super-elliptic section: rx along side and rn along up, with Pw exponent p. p = 1
                // is an ellipse, and lower values such as the straps' 0.55 flatten it into a
                // rounded rectangle.
                return c + side * (rx(s) * taper * Pw(Mathf.Cos(t), p)) +
                           up * (rn(s) * taper * Pw(Mathf.Sin(t), p));
            };
            // Closed paths are passed as wrapS, so normals are continuous across the path's start
            // and end.
            Grid(d, surf, ns, nt, closed, band, vPerM, 1f);
        }
        static void Tube(Data d, Vector3[] pts, bool closed, float r, int ns, int band, Vector3 hint, int nt = 8)
        {
            // Circular cross-section of radius r along a Catmull-Rom path, with capped ends when
            // open.
            Sweep(d, Path(pts, closed), hint, s => r, s => r, ns, nt, band, 1f, closed, 0f, true);
        }
        static void Ball(Data d, Vector3 c, Vector3 rad, int band, float uc = 0.5f)
        {
            // Ellipsoid on a 6 × 8 grid. s runs from the +y pole to the −y pole, so both rows at
            // the ends collapse and Grid's pole handling supplies their normals.
            Grid(d, (s, t) =>
            {
                float a = s * Mathf.PI;
                return c + new Vector3(rad.x * Mathf.Sin(a) * Mathf.Cos(t), rad.y * Mathf.Cos(a),
                                       rad.z * Mathf.Sin(a) * Mathf.Sin(t));
            }, 6, 8, false, band, 0f, 1f);
        }
        static void Rivet(Data d, Vector3 c, Vector3 n, float r)
        {
            // Sphere of radius 0.9·r shifted 0.1·r along n, so it stands slightly proud of the
            // surface it is placed on.
            Ball(d, c + n * (r * 0.1f), new Vector3(r, r, r) * 0.9f, Iron, 0.5f);
        }

        // --- back ellipse helpers ------------------------------------------
        static Vector2 EllP(float ea, float eb, float t) =>
            new Vector2(ea * Mathf.Sin(t), -eb + eb * Mathf.Cos(t));
        /// <summary>
        /// Unit outward normal of an ellipse centred at (0, -eb), matching Back.Nrm in 2D.
        /// </summary>
        static Vector2 EllN(float ea, float eb, float t) =>
            new Vector2(Mathf.Sin(t) / ea, Mathf.Cos(t) / eb).normalized;
        /// <summary>
        /// Rotates v by the angle whose cosine is c and sine is s. BuildArt gets c and s from the
        /// dot and cross of the old and new normals.
        /// </summary>
        static Vector2 Rot2(Vector2 v, float c, float s) =>
            new Vector2(c * v.x - s * v.y, s * v.x + c * v.y);

        // Closest point on the reference back: its angle t and the signed height h.
        static void Foot(Vector2 p, out float t, out float h)
        {
            // Starting guess: the angle of p in the reference ellipse's normalised coordinates.
            t = Mathf.Atan2(p.x / Ea0, (p.y + Eb0) / Eb0);
            // Newton steps on g(t) = (p − q(t))·q′(t), which is zero at the closest point; gp is
            // its derivative. Each step is clamped to ±0.3 rad, and the loop stops after eight
            // steps, on a flat derivative, or once a step falls below 1e-6.
            for (int it = 0; it < 8; it++)
            {
                Vector2 q = EllP(Ea0, Eb0, t);
                Vector2 d1 = new Vector2(Ea0 * Mathf.Cos(t), -Eb0 * Mathf.Sin(t));
                Vector2 d2 = new Vector2(-Ea0 * Mathf.Sin(t), -Eb0 * Mathf.Cos(t));
                Vector2 r = p - q;
                float g = Vector2.Dot(r, d1);
                float gp = -d1.sqrMagnitude + Vector2.Dot(r, d2);
                if (Mathf.Abs(gp) < 1e-9f) break;
                float step = g / gp;
                t -= Mathf.Clamp(step, -0.3f, 0.3f);
                if (Mathf.Abs(step) < 1e-6f) break;
            }
            // Signed distance along the ellipse normal at the foot point: positive outside the
            // back, negative inside.
            h = Vector2.Dot(p - EllP(Ea0, Eb0, t), EllN(Ea0, Eb0, t));
        }
        /// <summary>
        /// Same smoothstep as Sm.
        /// </summary>
        static float Smooth(float a, float b, float x)
        {
            float q = Mathf.Clamp01((x - a) / (b - a));
            return q * q * (3f - 2f * q);
        }

        // ------------------------------------------------------------------
        // Reshapes the art asset's mesh onto the fitted back. G holds each
        // vertex's part group, which decides how it moves.
        static Data BuildArt(ArtAssetLod m, Fit f)
        {
            var d = new Data();
            // Lower bounds keep the fitted back usable: half-width at least 0.1, length at least
            // 0.3 and depth at least 0.25. The ellipse height eb is half the depth.
            float hw = Mathf.Max(0.1f, f.A);
            float len = Mathf.Max(0.3f, f.L);
            float depth = Mathf.Max(0.25f, f.D);
            float ea = hw, eb = depth * 0.5f;
            var bk = new Back { ea = ea, eb = eb };
            // Length scale for most parts: √(len/L0) clamped to 0.75..1.3. Group 0 takes the
            // larger of this and the full ratio. For example, len 0.6 gives sy1 ≈ 1.049 and syBase
            // ≈ 1.101.
            float sy1 = Mathf.Clamp(Mathf.Sqrt(len / L0), 0.75f, 1.3f);
            float syBase = Mathf.Max(len / L0, sy1);
            // Pouch scale grows 0.025 per slot from 0.8, capped at T_ST: 8 slots give 1.0, and 16
            // or more give 1.2.
            float bagScale = Mathf.Clamp(0.8f + 0.2f * f.Slots / 8f, 0.8f, T_ST);
            bool bags = f.Slots > 0;
            // The point on the old or new ellipse at the stirrup angle for side sx, lifted H_ST
            // along the normal.
            Func<float, Vector2> p0Old = sx =>
                EllP(Ea0, Eb0, sx * T_ST) + EllN(Ea0, Eb0, sx * T_ST) * H_ST;
            Func<float, Vector2> p0New = sx =>
                EllP(ea, eb, sx * T_ST) + EllN(ea, eb, sx * T_ST) * H_ST;
            // Stirrup position: x keeps at least CLR clear of the ellipse half-width, y falls DROP
            // below the anchor, and z is Y_ST (scaled by sy1 on the new back).
            Func<float, Vector3> stirOld = sx =>
            {
                Vector2 a = p0Old(sx);
                return new Vector3(sx * Mathf.Max(Mathf.Abs(a.x), Ea0 + CLR), a.y - DROP, Y_ST);
            };
            Func<float, Vector3> stirNew = sx =>
            {
                Vector2 a = p0New(sx);
                return new Vector3(sx * Mathf.Max(Mathf.Abs(a.x), ea + CLR), a.y - DROP, Y_ST * sy1);
            };
            // Wide is clamped here, so flare never exceeds 0.16 rad. Kind is clamped so it always
            // indexes the four-entry tables.
            float wide = Mathf.Clamp01(f.Wide);
            float flare = 0.16f * wide;
            int kind = Mathf.Clamp(f.Kind, 0, 3);
            float chest = KindChest[kind];
            float croup = KindCroup[kind];
            // Maps asset vertex indices to output indices. Dropped vertices stay at −1, and any
            // triangle touching one is skipped below.
            var remap = new int[m.V.Length];
            for (int i = 0; i < m.V.Length; i++)
            {
                int g = m.G[i];
                Vector3 v = m.V[i];
                Vector3 n = m.N[i];
                // With no slots, groups 4, 5 and 8 are dropped, taking their triangles with them.
                if (!bags && (g == 4 || g == 5 || g == 8))
                {
                    remap[i] = -1;
                    continue;
                }
                Vector3 pos, nrm;
                if (g == 2 || g == 3)
                {   // stirrup hardware moves rigidly
                    float side = g == 2 ? 1f : -1f;
                    // Stirrup parts keep their shape: every vertex moves by the change in stirrup
                    // position, and normals are unchanged.
                    pos = v + (stirNew(side) - stirOld(side));
                    nrm = n;
                }
                else if (g == 6 || g == 7)
                {   // stirrup leathers blend from the saddle edge to the stirrup
                    float side = g == 6 ? 1f : -1f;
                    Vector2 a0 = p0Old(side);
                    Vector2 a1 = p0New(side);
                    var top = new Vector3(a1.x - a0.x, a1.y - a0.y, Y_ST * (sy1 - 1f));
                    Vector3 so = stirOld(side);
                    // w is 0 at the leather's top anchor and 1 at stirrup height. Y_ST is the
                    // minimum span. A vertex halfway down moves by half the top anchor's shift
                    // plus half the stirrup's shift.
                    float w = Mathf.Clamp01((a0.y - v.y) / Mathf.Max(Y_ST, a0.y - so.y));
                    pos = v + Vector3.Lerp(top, stirNew(side) - so, w);
                    nrm = n;
                }
                else if (g == 4 || g == 5)
                {   // pouches rotate with the back and scale with the slot count
                    float t = (g == 4 ? 1f : -1f) * T_BAG;
                    // Pouch vertices rotate about the pouch anchor by the turn between the old and
                    // new normals at ±T_BAG. They are scaled by bagScale and re-anchored on the
                    // new ellipse. Depth is scaled about Y_BAG, and that pivot moves with sy1.
                    Vector2 o0 = EllP(Ea0, Eb0, t) + EllN(Ea0, Eb0, t) * H_BAG;
                    Vector2 o1 = EllP(ea, eb, t) + EllN(ea, eb, t) * H_BAG;
                    Vector2 n0 = EllN(Ea0, Eb0, t);
                    Vector2 n1 = EllN(ea, eb, t);
                    float c = Vector2.Dot(n0, n1);
                    float s = n0.x * n1.y - n0.y * n1.x;
                    Vector2 r = Rot2(new Vector2(v.x - o0.x, v.y - o0.y), c, s) * bagScale;
                    pos = new Vector3(o1.x + r.x, o1.y + r.y, Y_BAG * sy1 + (v.z - Y_BAG) * bagScale);
                    Vector2 rn = Rot2(new Vector2(n.x, n.y), c, s);
                    nrm = new Vector3(rn.x, rn.y, n.z);
                }
                else
                {   // everything else rides the back at the same angle and height
                    // All other groups keep their angle and height above the back: Foot finds them
                    // on the reference ellipse and they are rebuilt on the fitted one.
                    Foot(new Vector2(v.x, v.y), out float t0, out float h);
                    float at = Mathf.Abs(t0);
                    float t1 = t0;
                    // Group 0 spreads outward by up to `flare`. The push ramps in over |t|
                    // 0.35..1.2 and fades out toward π − 0.3. For example, Wide 1 and t0 0.8 give
                    // 0.16·0.529·1 ≈ +0.085 rad.
                    if (g == 0)
                        t1 += Mathf.Sign(t0) * flare * Mathf.Clamp01((at - 0.35f) / 0.85f) *
                              Mathf.Clamp01((2.8415928f - at) / 0.6f);
                    else if (g == 12)
                        h += 0.0095f * (Smooth(1.27f, 1.37f, at) - Smooth(1.27f + flare, 1.37f + flare, at));
                    else if (g == 9)
                    {
                        // Group 9 beyond |t| 1.15 and within |z| 0.295 is held at least 5 mm above
                        // the back, plus up to 7.5 mm more toward |t| 1.36 + flare. The kind's
                        // chest height then ramps in over |t| 1.3..2.3.
                        if (at > 1.15f && Mathf.Abs(v.z) < 0.295f)
                            h = Mathf.Max(h, 0.005f + 0.0075f * Mathf.Clamp01((1.36f + flare - at) / 0.11f));
                        h += chest * Mathf.Clamp01((at - 1.3f) / 1f);
                    }
                    else if (g == 10)
                        h += croup * Mathf.Clamp01((-v.z - 0.3f) / 0.08f);
                    // The normal's XY part turns by the same angle between the reference and
                    // fitted normals as the position.
                    Vector2 n0 = EllN(Ea0, Eb0, t0);
                    Vector2 n1 = EllN(ea, eb, t1);
                    Vector2 q = EllP(ea, eb, t1) + n1 * h;
                    float c = Vector2.Dot(n0, n1);
                    float s = n0.x * n1.y - n0.y * n1.x;
                    float sz = g == 0 ? syBase : sy1;
                    // Group 8 moves its pivot with sy1 but keeps its own depth unscaled. Every
                    // other group scales z directly.
                    float z = g == 8 ? Y_BAG * sy1 + (v.z - Y_BAG) : v.z * sz;
                    pos = new Vector3(q.x, q.y, z);
                    Vector2 rn = Rot2(new Vector2(n.x, n.y), c, s);
                    // Normal z is divided by the z scale, which is the inverse-transpose of a z
                    // stretch. The 0.5 floor limits it, and the vector is normalised when stored.
                    nrm = new Vector3(rn.x, rn.y, n.z / Mathf.Max(0.5f, sz));
                }
                if (nrm.sqrMagnitude < 1e-8f) nrm = Vector3.up;
                remap[i] = d.V.Count;
                d.V.Add(pos);
                d.N.Add(nrm.normalized);
                // UVs come unchanged from the asset, so its baked maps stay aligned.
                d.UV.Add(m.UV[i]);
                d.C.Add(Color.white);
            }
            for (int i = 0; i + 2 < m.I.Length; i += 3)
            {
                int a = remap[m.I[i]], b = remap[m.I[i + 1]], c = remap[m.I[i + 2]];
                if (a >= 0 && b >= 0 && c >= 0)
                {
                    d.T.Add(a); d.T.Add(b); d.T.Add(c);
                }
            }
            BakeAO(d, bk);
            return d;
        }

        /// <summary>
        /// Runs the asset load once under artLock. Every later call returns the cached result,
        /// including null. LOD 0 is accepted only when V and G exist and V, N, UV and G have equal
        /// lengths.
        /// </summary>
        static ArtAssetLod Art()
        {
            lock (artLock)
            {
                if (artTried) return artLod;
                artTried = true;
                try
                {
                    ArtAsset.Model model = ArtAsset.Get("hf_saddle_mesh");
                    if (model != null && model.Lods.Count > 0)
                    {
                        ArtAsset.Lod lod = model.Lods[0];
                        if (lod.V != null && lod.G != null && lod.V.Length == lod.G.Length &&
                            lod.V.Length == lod.N.Length && lod.V.Length == lod.UV.Length)
                            artLod = new ArtAssetLod { V = lod.V, N = lod.N, UV = lod.UV, G = lod.G, I = lod.I };
                    }
                }
                catch (Exception e)
                {
                    // A load failure is passed to Diag.Quiet and leaves the procedural path in use
                    // for the life of the process.
                    Diag.Quiet("SaddleGeo:art", e);
                    artLod = null;
                }
                return artLod;
            }
        }

        /// <summary>
        /// Reads one baked map from the asset's Extra table as RGBA bytes scaled to 0..1. It
        /// returns null for a missing model, a missing key or the wrong size, and fetches the model
        /// afresh on every call without caching.
        /// </summary>
        static Color[] ArtPixels(string key)
        {
            try
            {
                ArtAsset.Model model = ArtAsset.Get("hf_saddle_mesh");
                if (model == null || !model.Extra.TryGetValue(key, out byte[] raw) || raw == null ||
                    raw.Length != AtlasW * AtlasH * 4)
                    return null;
                var px = new Color[AtlasW * AtlasH];
                for (int i = 0; i < px.Length; i++)
                    px[i] = new Color(raw[i * 4] / 255f, raw[i * 4 + 1] / 255f,
                                      raw[i * 4 + 2] / 255f, raw[i * 4 + 3] / 255f);
                return px;
            }
            catch (Exception e)
            {
                Diag.Quiet("SaddleGeo:px", e);
                return null;
            }
        }

        // ------------------------------------------------------------------
        public static Data Build(Fit f)
        {
            // The asset path wins whenever Art loaded a usable LOD. Otherwise the whole saddle is
            // generated.
            ArtAssetLod art = Art();
            if (art != null) return BuildArt(art, f);
            return BuildProcedural(f);
        }

        static Data BuildProcedural(Fit f)
        {
            var d = new Data();
            // Same bounds as BuildArt, so both paths see the same back for a given fit.
            float hw = Mathf.Max(0.1f, f.A);
            float len = Mathf.Max(0.3f, f.L);
            float depth = Mathf.Max(0.25f, f.D);
            var bk = new Back { ea = hw, eb = depth * 0.5f };
            float hl = len * 0.5f;
            // Width ratio against 0.245, clamped to 0.6..3. It only positions the seat patch and
            // the tassel.
            float xs = Mathf.Clamp(hw / 0.245f, 0.6f, 3f);
            float sw = 0.62f * hw;
            // Seat centre shifts back with length: −0.03·min(1.4, len/0.5). For example, len 0.545
            // gives −0.0327.
            float zc = -0.03f * Mathf.Min(1.4f, len / 0.5f);
            float sl = 0.58f * hl;
            // Outer fender angle in radians. Wide is not clamped here, so it widens the fenders,
            // stirrups, pouches and bedroll anchor linearly.
            float tf = 1.18f + 0.16f * f.Wide;
            float pad = CLR;
            float tmax = 1f;

            // --- fur pad: two shaggy layers and loose tufts ---
            Func<float, float, float> rho = (th, ph0) =>
                1f - 0.16f * Mathf.Cos(4f * th + ph0) + 0.045f * Mathf.Sin(7f * th + 1f + ph0) +
                0.035f * Mathf.Sin(11f * th + 2.3f) + 0.022f * Mathf.Sin(19f * th + ph0) +
                0.05f * (Mathf.Repeat(th * 9f / TwoPi + ph0, 1f) - 0.5f) +
                0.05f * Mathf.Max(0f, -Mathf.Cos(th - 0.3f)) * Mathf.Sin(23f * th);
            // One closed fur pad. s sweeps th over 0..π from the underside (cs = −1) to the top
            // (cs = +1), and t is the outline angle. sin(th)·rho traces the shaggy outline, mapped
            // to z along the back and to an angle across it. thick spreads the faces apart, and
            // the noise bump is three times stronger on top.
            Action<float, float, float, float, int> furLayer = (sc, ph0, thick, extra, seed) =>
                Grid(d, (s, t) =>
                {
                    float th = s * Mathf.PI;
                    float rs = Mathf.Sin(th);
                    float cs = -Mathf.Cos(th);
                    float ang = t;
                    float r = rs * rho(ang, ph0) * 0.93f * sc;
                    float along = r * Mathf.Cos(ang);
                    float across = r * Mathf.Sin(ang);
                    float z = along * hl * 1.06f;
                    float tt = across * tmax;
                    float off = pad * 0.5f + extra +
                                cs * thick * (0.35f + 0.65f * Mathf.Pow(Mathf.Max(0f,
                                    Mathf.Sin(Mathf.Clamp(th, 0f, Mathf.PI))), 0.8f)) * 0.5f +
                                StrapHalfT * cs;
                    float bump = 0.003f * (Noise1(z * 23f + tt * 11f, seed) +
                                           0.6f * Noise1(z * 51f - tt * 29f, seed + 2)) *
                                 (cs > 0f ? 1f : 0.3f);
                    return bk.At(tt, z, off + bump + 0.0025f);
                }, 20, 60, false, Fur, 0f, 1f);
            // Main pad, then a smaller layer rotated by a 0.9 phase and raised 10.5 mm so it sits
            // on top.
            furLayer(1f, 0f, 0.017f, 0f, 3);
            furLayer(0.76f, 0.9f, 0.014f, 0.0105f, 8);
            // 120 tufts around the pad's outline, alternating big and small with a hashed angle
            // jitter. Tufts toward +z (cos q > 0) grow up to 1.5× longer.
            for (int n = 0; n < 120; n++)
            {
                bool big = (n & 1) == 0;
                float q = (n + 0.8f * (Hash(n, 1, 90) - 0.5f)) / 120f * TwoPi;
                float boost = 1f + 0.5f * Mathf.Max(0f, Mathf.Cos(q)) + 0.2f * Mathf.Max(0f, -Mathf.Cos(q));
                float tl = (0.024f + 0.034f * Hash(n, 2, 90)) * boost * (big ? 1f : 0.7f);
                float wid = (big ? 0.019f : 0.016f) + 0.009f * Hash(n, 3, 90);
                float r0 = rho(q, 0f) * 0.93f * (big ? 0.86f : 0.72f);
                // Outward growth in outline units, so a tuft ends r0 + dr from the centre. curl
                // bends its angle quadratically along its length.
                float dr = tl / 0.27f;
                float curl = (Hash(n, 4, 90) - 0.5f) * 0.42f;
                var pts = new Vector3[4];
                for (int k = 0; k < 4; k++)
                {
                    float a = k / 3f;
                    float rr = r0 + dr * a;
                    float ang = q + curl * a * a;
                    float lift = (big ? 0.0085f : 0.0165f) +
                                 0.005f * Mathf.Sin(Mathf.PI * Mathf.Min(1f, a * 0.9f)) * (0.5f + Hash(n, 5, 90)) -
                                 0.007f * a * a;
                    pts[k] = bk.At(rr * Mathf.Sin(ang) * tmax, rr * Mathf.Cos(ang) * hl * 1.06f, lift);
                }
                Vector3 nr = bk.Nrm(bk.TAt(pts[0].x));
                // The hint is the back normal crossed with the tuft's direction, which lays the
                // flat strip face down along the fur. Width tapers to 2 mm at the tip.
                Sweep(d, Path(pts, false), Vector3.Cross(nr, pts[3] - pts[0]),
                      s => wid * Mathf.Pow(1f - s, 0.45f) + 0.002f, s => 0.003f,
                      5, 6, Fur, 1f, false, 2.4f, true);
            }

            // --- seat ---
            Grid(d, (s, t) =>
            {
                // Rows are spaced by a sine, so they bunch toward the front and back ends. w
                // shapes the outline, and the front half narrows by up to 22 %.
                float zn = Mathf.Sin((s - 0.5f) * Mathf.PI);
                float z = zc + zn * sl;
                float w = Mathf.Max(0f, 1f - Mathf.Pow(Mathf.Abs(zn), 4.2f));
                float x = sw * (1f - 0.22f * Sm(0.1f, 1f, zn)) * Mathf.Sqrt(w) * Mathf.Cos(t);
                float xn = x / sw;
                // The underside follows the back's top plus the pad and 6 mm. The top is a crown
                // that drops 46 mm toward the sides and rises toward both ends, more at the back.
                float under = bk.Y(x) + pad + 0.006f;
                float top = SeatTop - 0.046f * xn * xn + 0.026f * zn * zn * zn * zn +
                            0.02f * Sm(0.5f, 1f, -zn) + 0.01f * Sm(0.6f, 1f, zn);
                float mid = 0.5f * (top + under);
                // Half-thickness is half the gap between top and underside, at least StrapHalfT,
                // and thins toward the outline through w^0.3. sin(t) wraps the top and bottom
                // faces into one closed loop.
                float halfT = Mathf.Max(StrapHalfT, 0.5f * (top - under)) * Mathf.Pow(w, 0.3f);
                return new Vector3(x, mid + halfT * Mathf.Sin(t), z);
            }, 26, 22, false, Leather, 0f, 0.8f);
            {   // stitched patch on the seat
                // Same formula as the seat's top surface, so the patch can follow it exactly.
                Func<float, float, float> seatY = (x, zn) =>
                {
                    float xn = x / sw;
                    return SeatTop - 0.046f * xn * xn + 0.026f * zn * zn * zn * zn +
                           0.02f * Sm(0.5f, 1f, -zn) + 0.01f * Sm(0.6f, 1f, zn);
                };
                float px0 = 0.03f * xs;
                float pzn = -0.42f;
                int first = d.V.Count;
                // Disc of radius 42 mm centred at xs-scaled x and zn −0.42. Its centre (s = 0) is
                // a pole, and it stands 3.5 mm off the seat plus a 1.2 mm dome. uSpan 0 leaves the
                // UVs to PatchUV.
                Grid(d, (s, t) =>
                {
                    float r = Mathf.Sin(s * Mathf.PI * 0.5f) * 0.042f;
                    float x = px0 + r * Mathf.Cos(t);
                    float zn = pzn + r * Mathf.Sin(t) / sl;
                    return new Vector3(x, seatY(x, zn) + 0.0035f + 0.0012f * (1f - s), zc + zn * sl);
                }, 5, 14, false, Leather, 0f, 0f);
                PatchUV(d, first, 5, 14, 0.5f);
            }
            // Forty points around the seat outline. |sin|^0.7 fills out the sides. The loop is
            // pulled in 1.5 % lengthwise and set CLR below the top surface so the tube hugs the
            // edge.
            var rim = new Vector3[40];
            for (int i = 0; i < rim.Length; i++)
            {
                float a = i * TwoPi / rim.Length;
                float zn = Mathf.Cos(a);
                float w = Mathf.Max(0f, 1f - Mathf.Pow(Mathf.Abs(zn), 4.2f));
                float x = sw * (1f - 0.22f * Sm(0.1f, 1f, zn)) * Mathf.Sqrt(w) *
                          Mathf.Sign(Mathf.Sin(a)) * Mathf.Pow(Mathf.Abs(Mathf.Sin(a)), 0.7f);
                float z = zc + zn * sl * 0.985f;
                float xn = x / sw;
                float y = SeatTop - 0.046f * xn * xn + 0.026f * zn * zn * zn * zn +
                          0.02f * Sm(0.5f, 1f, -zn) + 0.01f * Sm(0.6f, 1f, zn);
                rim[i] = new Vector3(x, y - CLR, z);
            }
            Tube(d, rim, true, 0.0062f, 60, Leather, Vector3.up, 6);
            // Centre seam from zn −0.74 to 0.52 at x = 0, where the crown term of the seat profile
            // is zero, lifted 1.5 mm.
            var seam = new Vector3[9];
            for (int i = 0; i < seam.Length; i++)
            {
                float zn = Mathf.Lerp(-0.74f, 0.52f, i / 8f);
                float y = SeatTop + 0.026f * zn * zn * zn * zn + 0.02f * Sm(0.5f, 1f, -zn) +
                          0.01f * Sm(0.6f, 1f, zn);
                seam[i] = new Vector3(0f, y + 0.0015f, zc + zn * sl);
            }
            Tube(d, seam, false, 0.003f, 24, Leather, Vector3.right, 6);

            // --- cantle ---
            float cz = zc - sl * 0.8f - CLR;
            float cw = sw * 0.84f;
            // Cantle centreline across x from −cw to cw. It is 73 mm up, bowing 12 mm higher and
            // 22 mm further back at the middle. Both section radii shrink to 2 mm at the tips
            // through 1 − a⁵.
            Func<float, Vector3> cantle = s =>
            {
                float u = (s - 0.5f) * 2f;
                float bow = 1f - u * u;
                return new Vector3(cw * u, 0.073f + 0.012f * bow, cz - 0.022f * bow + 0.01f * Mathf.Abs(u));
            };
            Sweep(d, cantle, Vector3.up,
                  s =>
                  {
                      float a = Mathf.Abs(2f * s - 1f);
                      return 0.04f * Mathf.Sqrt(Mathf.Max(0f, 1f - Mathf.Pow(a, 5f))) + 0.002f;
                  },
                  s =>
                  {
                      float a = Mathf.Abs(2f * s - 1f);
                      return 0.0105f * Mathf.Pow(Mathf.Max(0f, 1f - Mathf.Pow(a, 5f)), 0.4f) + 0.002f;
                  }, 26, 14, Leather, 0.8f, false, 0f, true);
            // Rolled edge along the cantle's top from s 0.1 to 0.9. Its height follows the same
            // thickness formula minus the 2 mm floor.
            var cantleRoll = new Vector3[11];
            for (int i = 0; i < cantleRoll.Length; i++)
            {
                float s0 = Mathf.Lerp(0.1f, 0.9f, i / 10f);
                Vector3 c = cantle(s0);
                float a = Mathf.Abs(2f * s0 - 1f);
                float th = 0.0105f * Mathf.Pow(Mathf.Max(0f, 1f - Mathf.Pow(a, 5f)), 0.4f);
                cantleRoll[i] = c + new Vector3(0f, th * 0.92f, StrapHalfT);
            }
            Tube(d, cantleRoll, false, 0.0038f, 30, Leather, Vector3.forward, 6);
            // Five rivets spread over s 0.18..0.82 on the cantle's rear face.
            for (int i = 0; i < 5; i++)
            {
                float s0 = Mathf.Lerp(0.18f, 0.82f, i / 4f);
                Vector3 c = cantle(s0);
                Rivet(d, c + new Vector3(0f, 0.002f, -0.0125f), Vector3.back, 0.0065f);
            }

            // --- pommel ---
            float pz = zc + sl * 0.84f;
            float bw = sw * 0.8f;
            // Pommel counterpart of the cantle, smaller and 61 mm up, bowing forward by 16 mm at
            // the middle.
            Func<float, Vector3> pommel = s =>
            {
                float u = (s - 0.5f) * 2f;
                float bow = 1f - u * u;
                return new Vector3(bw * u, 0.061f + 0.01f * bow, pz + 0.016f * bow - 0.008f * Mathf.Abs(u));
            };
            Sweep(d, pommel, Vector3.up,
                  s =>
                  {
                      float a = Mathf.Abs(2f * s - 1f);
                      return 0.026f * Mathf.Sqrt(Mathf.Max(0f, 1f - Mathf.Pow(a, 5f))) + 0.002f;
                  },
                  s =>
                  {
                      float a = Mathf.Abs(2f * s - 1f);
                      return 0.0095f * Mathf.Pow(Mathf.Max(0f, 1f - Mathf.Pow(a, 5f)), 0.4f) + 0.002f;
                  }, 22, 12, Leather, 0.8f, false, 0f, true);
            var pommelRoll = new Vector3[9];
            for (int i = 0; i < pommelRoll.Length; i++)
            {
                float s0 = Mathf.Lerp(0.12f, 0.88f, i / 8f);
                Vector3 c = pommel(s0);
                float a = Mathf.Abs(2f * s0 - 1f);
                float th = 0.0095f * Mathf.Pow(Mathf.Max(0f, 1f - Mathf.Pow(a, 5f)), 0.4f);
                pommelRoll[i] = c + new Vector3(0f, th * 0.9f, -0.003f);
            }
            Tube(d, pommelRoll, false, 0.0034f, 24, Leather, Vector3.forward, 6);
            for (int i = 0; i < 3; i++)
            {
                float s0 = Mathf.Lerp(0.3f, 0.7f, i / 2f);
                Rivet(d, pommel(s0) + new Vector3(0f, 0.002f, 0.011f), Vector3.forward, 0.006f);
            }

            // --- fenders with their pads and fringe ---
            float fz = zc + 0.01f;
            float fl = 0.92f * sl;
            // sg −1 and +1 build the left and right fenders as mirrors through the sign of the
            // back angle.
            foreach (int sg in new[] { -1, 1 })
            {
                // The fender starts at the angle under 82 % of the seat half-width.
                float t0 = bk.TAt(sw * 0.82f);
                Grid(d, (s, t) =>
                {
                    float zn = Mathf.Sin((s - 0.5f) * Mathf.PI);
                    float w = Mathf.Max(0f, 1f - Mathf.Pow(Mathf.Abs(zn), 3f));
                    float z = fz + zn * fl;
                    // cos(t) folds the section back on itself, so each ring runs from t0 out to an
                    // angle toward tf that shrinks toward the fender's ends. sin(t) separates the
                    // two faces by up to 4.5 mm, and noise adds ±3 mm ripple.
                    float ang = t0 + (tf - t0) * Mathf.Pow(w, 0.5f) * (0.5f + 0.5f * Mathf.Cos(t));
                    float thick = 0.0045f * Mathf.Pow(w, 0.3f) * Mathf.Sin(t);
                    return bk.At(sg * ang, z, pad + 0.016f + thick + 0.003f * Noise1(z * 40f + sg, 9));
                }, 22, 18, false, Leather, 0f, 0.8f);
                // Pad patch on each fender, placed asymmetrically: farther out and toward the back
                // on the right, nearer and toward the front on the left. Each side gets a
                // different pole-strip v0.
                float pang = Mathf.Lerp(t0, tf, sg > 0 ? 0.55f : 0.4f);
                float pzz = fz + (sg > 0 ? -0.55f : 0.45f) * fl * 0.55f;
                int first = d.V.Count;
                Grid(d, (s, t) =>
                {
                    float zn = Mathf.Sin((s - 0.5f) * Mathf.PI);
                    float c = Mathf.Cos(t);
                    return bk.At(sg * (pang + 0.2f * c * Mathf.Pow(Mathf.Abs(c), 0.2f)), pzz + zn * 0.034f,
                                 pad + 0.0235f + 0.0012f * Mathf.Sin(t));
                }, 6, 8, false, Leather, 0f, 0f);
                PatchUV(d, first, 6, 8, sg > 0 ? 0.2f : 0.45f);
                // Fourteen fringe strips from the fender's lower edge. Each hangs along the
                // outward tangent with a hashed length of 50–82 mm and a small z twist. cap is
                // false, so their ends stay full width.
                for (int k = 0; k < 14; k++)
                {
                    float zn = Mathf.Sin((0.13f + 0.74f * k / 13f - 0.5f) * Mathf.PI);
                    float w = Mathf.Max(0f, 1f - Mathf.Pow(Mathf.Abs(zn), 3f));
                    float z = fz + zn * fl;
                    float ang = t0 + (tf - t0) * Mathf.Pow(w, 0.5f);
                    Vector3 root = bk.At(sg * ang, z, pad + 0.0165f);
                    Vector3 tan = bk.Tan(sg * ang) * sg;
                    Vector3 nrm = bk.Nrm(sg * ang);
                    float flen = 0.05f + 0.032f * Hash(k, sg + 3, 92);
                    float twist = (Hash(k, sg + 3, 93) - 0.5f) * 0.014f;
                    var pts = new[]
                    {
                        root - tan * StrapHalfT,
                        root + tan * (flen * 0.35f) + nrm * 0.005f + new Vector3(0f, 0f, twist * 0.4f),
                        root + tan * (flen * 0.7f) + nrm * 0.01f + new Vector3(0f, 0f, twist * 0.8f),
                        root + tan * flen + nrm * 0.013f + new Vector3(0f, 0f, twist)
                    };
                    Sweep(d, Path(pts, false), Vector3.forward,
                          s2 => 0.0062f * (1f - 0.45f * Sm(0.6f, 1f, s2)), s2 => 0.0021f,
                          5, 6, Leather, 1f, false, 6f, false);
                }
            }

            // --- girth strap with buckles ---
            float zg = zc - 0.1f * hl * 2f * 0.5f - 0.02f;
            // The girth starts 0.28 rad past the angle under the seat edge and runs through t = π,
            // the bottom of the ellipse, to 2π − ta. It wraps under the body at 30 mm out, easing
            // to 18 mm near its ends.
            float ta = bk.TAt(sw * 1f) + 0.28f;
            Func<float, Vector3> girth = s =>
                bk.At(Mathf.Lerp(ta, TwoPi - ta, s), zg, 0.03f - 0.012f * Sm(0f, 0.12f, Mathf.Min(s, 1f - s)));
            Sweep(d, girth, Vector3.forward, s => StrapHalfW, s => StrapHalfT, 90, 8, Strap, 0.55f, false, 8f, true);
            // Buckles sit at ±1.62 rad. Only the left side (sg < 0) gets the free tail, and both
            // ends get a rivet 0.08 rad past the girth's start.
            foreach (int sg in new[] { -1, 1 })
            {
                float bt = 1.62f;
                Vector3 at = bk.At(sg * bt, zg, 0.036f);
                Vector3 tan = bk.Tan(sg * bt) * sg;
                Vector3 nrm = bk.Nrm(sg * bt);
                Buckle(d, at, tan, nrm, Vector3.forward, 1f);
                if (sg < 0)
                {   // free end of the strap
                    var tail = new[]
                    {
                        at + tan * 0.02f + nrm * 0.006f,
                        at + tan * 0.08f + nrm * 0.02f - new Vector3(0f, 0f, 0.01f),
                        at + tan * 0.15f + nrm * 0.035f - new Vector3(0f, 0f, 0.022f),
                        at + tan * 0.2f + nrm * 0.05f - new Vector3(0f, 0f, 0.034f)
                    };
                    Sweep(d, Path(tail, false), Vector3.forward,
                          s => StrapHalfW * (1f - 0.55f * Sm(0.78f, 1f, s)), s => StrapHalfT,
                          14, 8, Strap, 0.55f, false, 8f, true);
                }
                Rivet(d, bk.At(sg * (ta + 0.08f), zg, 0.039f), bk.Nrm(sg * (ta + 0.08f)), 0.0075f);
            }

            // --- breast and crupper straps meeting at iron rings ---
            float ringY = -0.42f * depth;
            // gp 1 builds the front ring and gp −1 the rear one. The front ring moves forward by
            // up to 0.06 more with the raw f.L, which has no 0.3 floor here.
            foreach (int gp in new[] { 1, -1 })
            {
                float rz = gp > 0 ? hl + 0.1f + 0.04f * Mathf.Clamp(f.L / 0.6f, 0.8f, 1.5f) : -(hl + 0.07f);
                float ry = gp > 0 ? ringY : ringY * 0.8f;
                var ring = new Vector3(0f, ry, rz);
                foreach (int hk in new[] { -1, 1 })
                {
                    // Two straps per ring, one from each side. They leave the back at ±0.85 rad
                    // near the fender ends, curve lower and closer to the ring, and end 12 mm
                    // either side of its centre.
                    float ht0 = 0.85f;
                    float z0 = fz + gp * fl * 0.78f;
                    Vector3 p0 = bk.At(hk * ht0, z0, pad + 0.03f);
                    Vector3 p1 = bk.At(hk * (ht0 + 0.55f), z0 + gp * (rz - z0) * 0.45f, 0.034f);
                    Vector3 p2 = bk.At(hk * (ht0 + 0.95f), z0 + gp * (rz - z0) * 0.75f, 0.03f);
                    Vector3 p3 = new Vector3(hk * 0.012f, ry + 0.012f, rz - gp * StrapHalfT);
                    Sweep(d, Path(new[] { p0, p1, p2, p3 }, false), Vector3.Cross(bk.Nrm(hk * ht0), p3 - p0),
                          s => StrapHalfW * 0.8f, s => StrapHalfT, 26, 8, Strap, 0.55f, false, 8f, true);
                    Rivet(d, p0 + bk.Nrm(hk * ht0) * StrapHalfT, bk.Nrm(hk * ht0), 0.0072f);
                    // Only the front straps carry a buckle, placed at their second control point.
                    if (gp > 0)
                    {
                        Vector3 dir = (p2 - p0).normalized;
                        Vector3 bn = bk.Nrm(hk * (ht0 + 0.55f));
                        Buckle(d, p1, dir, bn, Vector3.Cross(bn, dir).normalized, 1f);
                    }
                }
                // The ring is an iron tube of radius 24 mm in the XY plane, with a boss and rivet
                // on its top facing away from the saddle.
                var loop = new Vector3[18];
                for (int k = 0; k < loop.Length; k++)
                {
                    float a = k * TwoPi / loop.Length;
                    loop[k] = ring + new Vector3(0.024f * Mathf.Cos(a), 0.024f * Mathf.Sin(a), 0f);
                }
                Tube(d, loop, true, 0.0058f, 28, Iron, Vector3.forward, 8);
                Ball(d, ring + new Vector3(0f, 0.0285f, -gp * StrapHalfT), new Vector3(0.0125f, 0.0105f, 0.0042f), Iron, 0.5f);
                Rivet(d, ring + new Vector3(0f, 0.0285f, -gp * 0.0085f), new Vector3(0f, 0f, -gp), 0.0048f);
            }

            // --- stirrups ---
            float stirZ = zc + 0.03f;
            float stirAng = tf * 0.96f;
            float stirDrop = 0.36f;
            foreach (int hz in new[] { -1, 1 })
            {
                // The leather starts near the fender's outer angle. The stirrup's foot falls 0.36
                // below, pushed to the ellipse's x at that height plus 75 mm.
                Vector3 top = bk.At(hz * stirAng, stirZ, pad + 0.036f);
                float by = top.y - stirDrop;
                float bx = hw * Mathf.Sqrt(Mathf.Max(0f, 1f - Mathf.Pow((by + bk.eb) / bk.eb, 2f)));
                // When the drop falls below the ellipse's bottom (−depth), the x inset is replaced
                // by a quarter of the half-width.
                if (float.IsNaN(bx) || by < -depth) bx = 0.25f * hw;
                var foot = new Vector3(hz * (Mathf.Max(bx, 0f) + 0.075f), by, stirZ);
                Vector3 m1 = Vector3.Lerp(top, foot, 0.35f) + new Vector3(hz * 0.012f, 0f, 0f);
                Vector3 m2 = Vector3.Lerp(top, foot, 0.75f) + new Vector3(hz * 0.01f, 0f, 0f);
                // The leather ends 88 mm above the foot, near the top of the stirrup loop, which
                // reaches 84 mm.
                Vector3 hang = foot + new Vector3(0f, 0.088f, 0f);
                Sweep(d, Path(new[] { top, m1, m2, hang }, false), Vector3.forward,
                      s => 0.0165f, s => 0.0042f, 20, 8, Leather, 0.55f, false, 9f, true);
                Buckle(d, Vector3.Lerp(top, foot, 0.2f) + new Vector3(hz * 0.01f, 0f, 0f),
                       (foot - top).normalized, new Vector3(hz, 0f, 0f), Vector3.forward, 0.8f);
                // Stirrup outline: the first coordinate becomes a y offset and the second a z
                // offset. The loop therefore lies in the YZ plane at the foot's x.
                var prof = new[]
                {
                    new Vector2(-0.074f, 0f), new Vector2(-0.072f, 0.044f), new Vector2(-0.056f, 0.054f),
                    new Vector2(-0.01f, 0.044f), new Vector2(0.04f, 0.024f), new Vector2(0.07f, 0.0135f),
                    new Vector2(0.084f, 0f), new Vector2(0.07f, -0.0135f), new Vector2(0.04f, -0.024f),
                    new Vector2(-0.01f, -0.044f), new Vector2(-0.056f, -0.054f), new Vector2(-0.072f, -0.044f)
                };
                var stirrup = new Vector3[prof.Length];
                for (int k = 0; k < prof.Length; k++)
                    stirrup[k] = foot + new Vector3(0f, prof[k].x, prof[k].y);
                Tube(d, stirrup, true, 0.0062f, 48, Iron, Vector3.right, 8);
                // Tread bar across z ±0.05 at the bottom of the loop, then the short top bar the
                // leather hangs from.
                Sweep(d, Path(new[] { foot + new Vector3(0f, -0.075f, -0.05f), foot + new Vector3(0f, -0.075f, 0.05f) }, false),
                      Vector3.right, s => 0.0105f, s => 0.0045f, 6, 8, Iron, 0.6f, false, 0f, true);
                Sweep(d, Path(new[] { foot + new Vector3(-0.012f, 0.083f, 0f), foot + new Vector3(0.012f, 0.083f, 0f) }, false),
                      Vector3.forward, s => 0.0085f, s => 0.0045f, 4, 8, Iron, 0.6f, false, 0f, true);
            }

            // --- pouches ---
            if (f.Slots > 0)
            {
                // Pouch size grows with the cube root of Slots/2, clamped to 0.8..2.1: 2 slots
                // give 1.0 and 16 give 2.0. Rows are ⌈Slots/4⌉ clamped to 1..4, so 5 slots give 2
                // rows.
                float ps = Mathf.Clamp(Mathf.Pow(f.Slots / 2f, 1f / 3f), 0.8f, 2.1f);
                int rows = Mathf.Clamp((f.Slots + 3) / 4, 1, 4);
                foreach (int sg in new[] { -1, 1 })
                    Pouch(d, bk, sg, ps, rows, fz - fl * (sg > 0 ? 0.3f : 0.42f), tf, fz, fl, pad);
            }

            // --- bedroll with ties and a hanging horn ---
            {
                float lift = 0.075f;
                // The bedroll sits behind the fenders and moves 0.09 further back per unit of
                // pouch size above 1, using the same size formula.
                float rz0 = fz - fl - 0.085f -
                            (f.Slots > 0 ? (Mathf.Clamp(Mathf.Pow(f.Slots / 2f, 1f / 3f), 0.8f, 2.1f) - 1f) * 0.09f : 0f);
                float ang = 1.55f;
                Vector3 at = bk.At(-ang, rz0, lift);
                Vector3 nn = bk.Nrm(-ang);
                // Unit direction up along the back's surface at the roll's angle, from two nearby
                // points on the ellipse.
                Vector3 upv = (bk.At(-(ang - 0.05f), rz0, 0f) - bk.At(-(ang + 0.05f), rz0, 0f)).normalized;
                float lc = 0.021f;
                float rr0 = 0.044f;
                float half = 0.085f;
                Vector3 rc = at + nn * 0.012f + upv * 0.03f;
                // The roll runs ±85 mm along z with small radial ripples and an 8 % swell over the
                // last 15 % at each end.
                Sweep(d, u => rc + Vector3.forward * ((u - 0.5f) * 2f * half), upv,
                      u => rr0 * (1f + 0.06f * Mathf.Sin(u * 17f) + 0.08f * Sm(0.85f, 1f, Mathf.Abs(2f * u - 1f))),
                      u => rr0 * 0.82f * (1f + 0.05f * Mathf.Sin(u * 13f + 1f) + 0.08f * Sm(0.85f, 1f, Mathf.Abs(2f * u - 1f))),
                      24, 18, Fur, 1f, false, 0f, true);
                foreach (float side in new[] { -1f, 1f })
                {   // spiral end ties
                    // Each tie spirals three turns over its 40 points, shrinking from 92 % to 12 %
                    // of the roll radius, just past the roll's end.
                    var tie = new Vector3[40];
                    for (int k = 0; k < tie.Length; k++)
                    {
                        float w = (float)k / (tie.Length - 1);
                        float a = w * 3f * TwoPi;
                        float r = rr0 * (0.92f - 0.8f * w);
                        tie[k] = rc + Vector3.forward * (side * (half + StrapHalfT)) +
                                 upv * (r * Mathf.Cos(a)) + nn * (r * 0.82f * Mathf.Sin(a));
                    }
                    Tube(d, tie, false, 0.0042f, 60, Leather, Vector3.forward, 5);
                }
                // The strap runs from an anchor near the fender edge over the top of the roll,
                // with a rivet at the anchor.
                Vector3 anchor = bk.At(-(tf * 0.97f), rz0 + 0.03f, pad + 0.03f);
                var strap = new[]
                {
                    anchor,
                    Vector3.Lerp(anchor, rc + upv * rr0, 0.6f) + nn * 0.006f,
                    rc + upv * rr0 + Vector3.forward * 0.02f
                };
                Sweep(d, Path(strap, false), Vector3.forward, s => 0.01575f, s => StrapHalfT,
                      12, 8, Strap, 0.55f, false, 8f, true);
                Rivet(d, strap[0] + nn * StrapHalfT, nn, 0.0072f);
                foreach (float bz in new[] { -0.6f, 0.6f })
                {
                    var band = new Vector3[16];
                    for (int k = 0; k < band.Length; k++)
                    {
                        float a = k * TwoPi / band.Length;
                        band[k] = rc + Vector3.forward * (bz * half) + upv * (rr0 * 1.04f * Mathf.Cos(a)) +
                                  nn * (rr0 * 0.86f * Mathf.Sin(a));
                    }
                    Tube(d, band, true, 0.0048f, 32, Strap, Vector3.forward, 5);
                }
                // The cord hangs from the roll's underside. The horn grid starts at its last point
                // and tapers to a point (s = 1) while bending outward and back.
                Vector3 hang = rc - upv * rr0 + nn * (lc * 0.5f);
                var cord = new[] { hang, hang - upv * 0.03f + nn * 0.012f, hang - upv * 0.06f + nn * 0.016f };
                Sweep(d, Path(cord, false), Vector3.forward, s => 0.0028f, s => 0.0028f,
                      8, 5, Strap, 1f, false, 0f, true);
                Vector3 tip0 = cord[2];
                Grid(d, (s, t) =>
                {
                    float fall = 0.085f;
                    float bend = 0.03f * s * s;
                    float r = 0.0135f * Mathf.Pow(Mathf.Max(0f, 1f - s), 0.85f) *
                              (0.55f + 0.45f * Mathf.Sin(Mathf.Min(1f, s * 6f) * 1.5707f));
                    return tip0 - upv * (fall * s) + nn * bend + Vector3.forward * (-0.012f * s * s) +
                           (nn * Mathf.Cos(t) + Vector3.forward * Mathf.Sin(t)) * r;
                }, 10, 10, false, Bone, 0f, 1f);
                // Two rings around the horn's neck, the second 7.2 mm further down, plus a bead on
                // the cord.
                var hoop = new Vector3[10];
                for (int k = 0; k < hoop.Length; k++)
                {
                    float a = k * TwoPi / hoop.Length;
                    hoop[k] = tip0 - upv * 0.0085f + nn * (0.0006f + 0.0125f * Mathf.Cos(a)) +
                              Vector3.forward * (0.0125f * Mathf.Sin(a));
                }
                var hoop2 = new Vector3[hoop.Length];
                for (int k = 0; k < hoop.Length; k++) hoop2[k] = hoop[k] - upv * 0.0072f;
                Tube(d, hoop, true, 0.0034f, 20, Leather, upv, 5);
                Tube(d, hoop2, true, 0.003f, 20, Leather, upv, 5);
                Ball(d, cord[1] + (cord[2] - cord[1]) * 0.1f, new Vector3(0.0058f, 0.0058f, 0.0058f), Bone, 0.5f);
            }

            // --- tassel off the pommel ---
            {
                // The knot sits left of the pommel at a width scaled by xs. The cord falls about
                // 105 mm, and its tip carries a tassel cone 64 mm long.
                var knot = new Vector3(-0.058f * xs, 0.071f, pz + 0.006f);
                var cord = new[]
                {
                    knot,
                    knot + new Vector3(-0.012f, -0.035f, 0.02f),
                    knot + new Vector3(-0.02f, -0.075f, 0.035f),
                    knot + new Vector3(-0.022f, -0.105f, 0.04f)
                };
                Sweep(d, Path(cord, false), Vector3.right, s => 0.0026f, s => 0.0026f,
                      14, 5, Strap, 1f, false, 0f, true);
                Ball(d, cord[2], new Vector3(0.0048f, 0.0048f, 0.0048f), Bone, 0.5f);
                Vector3 tip = cord[3];
                Grid(d, (s, t) =>
                {
                    float r = 0.0115f * Mathf.Sin(Mathf.Pow(1f - s, 0.8f) * Mathf.PI * 0.5f);
                    return tip + new Vector3(r * Mathf.Cos(t) * 0.8f, -0.012f - 0.052f * s,
                                             r * Mathf.Sin(t) * 0.8f + 0.01f * s * s);
                }, 8, 8, false, Bone, 0f, 1f);
            }

            // --- notched lace on the right fender ---
            {
                // The lace leaves the right side at angle 1 near the rear end of the fender and
                // runs 0.2 along the tangent, lifting outward.
                Vector3 p0 = bk.At(1f, fz - fl * 0.8f, pad + 0.04f);
                Vector3 nr = bk.Nrm(1f);
                var pts = new[]
                {
                    p0,
                    p0 + bk.Tan(1f) * 0.07f + nr * 0.014f + new Vector3(0f, 0f, -0.01f),
                    p0 + bk.Tan(1f) * 0.14f + nr * 0.028f + new Vector3(0f, 0f, -0.018f),
                    p0 + bk.Tan(1f) * 0.2f + nr * 0.04f + new Vector3(0f, 0f, -0.03f)
                };
                // Three narrow dips near s 0.32, 0.54 and 0.76, each cutting width by 55 % between
                // smooth ramps.
                Func<float, float> notch = s =>
                    1f - 0.55f * (Sm(0.28f, 0.31f, s) * (1f - Sm(0.33f, 0.36f, s)) +
                                  Sm(0.5f, 0.53f, s) * (1f - Sm(0.55f, 0.58f, s)) +
                                  Sm(0.72f, 0.75f, s) * (1f - Sm(0.77f, 0.8f, s)));
                Sweep(d, Path(pts, false), Vector3.forward, s => 0.0155f * notch(s) * (1f - 0.35f * s),
                      s => 0.0034f, 24, 8, Leather, 0.7f, false, 10f, true);
            }
            BakeAO(d, bk);
            return d;
        }

        // A buckle: frame, bar, tongue, keeper loop and a rivet behind it.
        static void Buckle(Data d, Vector3 P, Vector3 T, Vector3 N, Vector3 B, float sc = 1f)
        {
            // Half-extents of the frame along the strap (T) and across it (B). The frame's bar
            // radius equals the strap's half-thickness, and all of it scales with sc.
            float bx = 0.0245f * sc;
            float by = 0.0285f * sc;
            float r = StrapHalfT * sc;
            // The frame sits on top of the strap along N. Pw 0.5 squares off the loop into a
            // rounded rectangle.
            Vector3 c = P + N * (StrapHalfT + r * 0.9f);
            var frame = new Vector3[28];
            for (int k = 0; k < frame.Length; k++)
            {
                float a = k * TwoPi / frame.Length;
                frame[k] = c + T * (bx * Pw(Mathf.Cos(a), 0.5f)) + B * (by * Pw(Mathf.Sin(a), 0.5f));
            }
            Tube(d, frame, true, r, 36, Iron, N, 6);
            // Bar across the frame's middle, then the tongue arching from the bar over to the
            // frame's far edge.
            Sweep(d, Path(new[]
                  {
                      c - T * (bx * 0.02f) - B * (by * 0.95f),
                      c - T * (bx * 0.02f) - B * (by * 0.3f),
                      c - T * (bx * 0.02f) + B * (by * 0.3f),
                      c - T * (bx * 0.02f) + B * (by * 0.95f)
                  }, false), N, s2 => r * 1.05f, s2 => r * 0.9f, 8, 7, Iron, 1f, false, 0f, true);
            Sweep(d, Path(new[]
                  {
                      c - T * (bx * 0.02f) - B * (by * 0.8f) + N * (r * 0.6f),
                      c + T * (bx * 0.55f) - B * (by * 0.3f) + N * (r * 1.7f),
                      c + T * bx + N * (r * 1.1f),
                      c + T * (bx * 1.02f) + B * (by * 0.1f) + N * (r * 0.1f)
                  }, false), N, s2 => r * 0.7f * (1f - 0.3f * s2), s2 => r * 0.7f * (1f - 0.3f * s2),
                  12, 6, Iron, 1f, false, 0f, true);
            // The keeper loop sits behind the buckle, 2.5 mm wider than the strap, with a rivet
            // further back.
            var keeper = new Vector3[8];
            Vector3 kc = P - T * (bx * 1.4f);
            float kw = StrapHalfW * sc + 0.0025f;
            float kh = 0.007f;
            for (int k = 0; k < keeper.Length; k++)
            {
                float a = k * TwoPi / keeper.Length;
                keeper[k] = kc + B * (kw * Pw(Mathf.Cos(a), 0.4f)) + N * (kh * Pw(Mathf.Sin(a), 0.4f));
            }
            Tube(d, keeper, true, 0.0026f * sc, 14, Strap, T, 5);
            Rivet(d, P - T * (bx * 2.4f) + N * (StrapHalfT + 0.001f), N, 0.0055f * sc);
        }

        static void Pouch(Data d, Back bk, int sg, float ps, int rows, float zc, float tf, float fz, float fl, float pad)
        {
            float hh = 0.16f * ps;
            float ww = 0.15f * ps;
            float dd = 0.075f * ps;
            // Left pouches sit 0.04 rad further out. Up follows the back's surface, tilted outward
            // per side.
            float ang = 1.28f + (sg > 0 ? 0f : 0.04f);
            Vector3 c = bk.At(sg * ang, zc, pad);
            Vector3 n = bk.Nrm(sg * ang);
            Vector3 up = (bk.At(sg * (ang - 0.05f), zc, 0f) - bk.At(sg * (ang + 0.05f), zc, 0f)).normalized;
            up = (up + n * (sg > 0 ? 0.1f : 0.17f)).normalized;
            Vector3 zh = Vector3.forward;
            // Body centre: half the depth plus 22 mm out from the back, and 0.3 of the height
            // down. W maps local coordinates (out, up, along) to world.
            Vector3 c0 = c + n * (dd * 0.5f + 0.022f) - up * (hh * 0.3f);
            Func<float, float, float, Vector3> W = (u, v, w) => c0 + n * u + up * v + zh * w;
            Func<float, float, Vector3> Bd = (ph, th) =>
            {
                // ph runs top to bottom over 0..π and th around. bulge rounds both ends, and the
                // reversed smoothstep pinches the top 12 % narrower. ph·0.318 maps ph to about
                // 0..1.
                float bulge = Mathf.Pow(Mathf.Max(0.0001f, Mathf.Sin(ph)), 0.42f);
                float y = Mathf.Cos(ph) * hh * 0.5f;
                float pinch = 1f - 0.12f * Sm(0.55f, 0f, ph * 0.318f);
                float wob = 1f + 0.05f * Noise1(ph * 3f + th * 2f, sg * 7 + 11);
                float x = ww * 0.5f * Pw(Mathf.Cos(th), 0.55f) * bulge * pinch * wob;
                // The side facing the horse (sin th < 0) is only 0.45 as deep, so the pouch sits
                // flatter there.
                float z = dd * 0.5f * Pw(Mathf.Sin(th), 0.7f) * bulge * (Mathf.Sin(th) < 0f ? 0.45f : 1f);
                float widen = 1f + 0.1f * Sm(0.5f, 1f, ph * 0.318f);
                return W(z, y, x * widen);
            };
            Grid(d, (s, t) => Bd(s * Mathf.PI, t), 14, 20, false, Leather, 0f, 0.8f);
            float span = 1.05f;
            Func<float, float, Vector3> flap = (s, t) =>
            {
                // The flap covers ph up to about 1.29 across the front of the body (th around π/2
                // ± span). It is scaled 1.07–1.11 from the central axis so it clears the body.
                float ph = s * 1.25f + 0.04f;
                float th = Mathf.PI * 0.5f + span * Mathf.Cos(t) * (1f - 0.18f * Sm(0.5f, 1f, s));
                Vector3 p = Bd(Mathf.Min(ph, Mathf.PI), th);
                Vector3 axis = W(0f, Mathf.Cos(ph) * hh * 0.5f, 0f);
                return axis + (p - axis) * (1.07f + 0.04f * Mathf.Sin(t));
            };
            Grid(d, flap, 10, 16, false, Leather, 0f, 0.8f);
            var edge = new Vector3[13];
            for (int i = 0; i < edge.Length; i++)
                edge[i] = flap(1f, Mathf.Lerp(0.04f, 3.1015928f, i / 12f));
            Tube(d, edge, false, 0.0036f, 26, Leather, up, 6);
            foreach (float k in new[] { 0.22f, 2.9215927f })
            {
                Vector3 at = flap(0.82f, k);
                Vector3 dir = (at - W(0f, Mathf.Cos(1.1f) * hh * 0.5f, 0f)).normalized;
                Rivet(d, at + dir * 0.0035f, dir, 0.0062f);
            }
            // The belt circles the body at ph 1.95, 5.5 mm out. The clasp buckle sits on the front
            // (th = π/2).
            float beltPh = 1.95f;
            var belt = new Vector3[16];
            for (int i = 0; i < belt.Length; i++)
            {
                float a = i * TwoPi / belt.Length;
                Vector3 q = Bd(beltPh, a);
                Vector3 axis = W(0f, Mathf.Cos(beltPh) * hh * 0.5f, 0f);
                belt[i] = q + (q - axis).normalized * 0.0055f;
            }
            Sweep(d, Path(belt, true), up, s => 0.0162f, s => StrapHalfT, 40, 8, Strap, 0.6f, true, 8f, true);
            Vector3 clasp = Bd(beltPh, Mathf.PI * 0.5f);
            Vector3 cn = (clasp - W(0f, Mathf.Cos(beltPh) * hh * 0.5f, 0f)).normalized;
            Buckle(d, clasp + cn * 0.0055f, zh, cn, up, 0.62f);
            for (int r = 0; r < rows; r++)
            {   // toggles, one per row of slots
                // Toggles are centred on the pouch with spacing min(34 mm, 0.8·ww/rows). For
                // example, 3 rows place them at −1, 0 and +1 spacing.
                float off = (r - (rows - 1) * 0.5f) * Mathf.Min(0.034f, ww * 0.8f / rows);
                Vector3 pc = W(dd * 0.5f * 1.12f + 0.006f, hh * (0.5f * Mathf.Cos(1.1f)), off);
                Grid(d, (s, t) =>
                {
                    float a = s * Mathf.PI;
                    return pc + n * (0.007f * Mathf.Sin(a) * Mathf.Sin(t)) +
                           zh * (0.0075f * Mathf.Sin(a) * Mathf.Cos(t)) + up * (0.026f * Mathf.Cos(a));
                }, 8, 8, false, Bone, 0f, 1f);
                var loop = new Vector3[8];
                for (int k = 0; k < loop.Length; k++)
                {
                    float a = k * TwoPi / loop.Length;
                    loop[k] = pc + n * (0.0066f * Mathf.Sin(a)) + zh * (0.007f * Mathf.Cos(a)) + up * 0.004f;
                }
                Tube(d, loop, true, 0.0017f, 16, Bone, up, 5);
            }
            foreach (float ay in new[] { -0.28f, 0.28f })
            {   // hanging straps up to the saddle
                // Two straps per pouch hang from the fender edge (96 % of tf) to the pouch top at
                // ±0.28 of its width.
                Vector3 end = W(dd * 0.35f, hh * 0.5f, ay * ww);
                Vector3 start = bk.At(sg * (tf * 0.96f), zc + ay * ww, pad + 0.03f);
                Vector3 mid = Vector3.Lerp(start, end, 0.5f) + n * 0.02f;
                Sweep(d, Path(new[] { start, mid, end }, false), Vector3.forward,
                      s => StrapHalfW * 0.8f, s => StrapHalfT, 14, 8, Strap, 0.55f, false, 8f, true);
                Rivet(d, end + n * StrapHalfT, n, 0.0072f);
            }
        }

        // Vertex-colour shading: neighbours facing the normal occlude it, and
        // surfaces close to the animal's back darken.
        static void BakeAO(Data d, Back bk)
        {
            const float cell = 0.035f;
            // Neighbours count up to 1.5 cells away, but only the 27 cells around each vertex's
            // own cell are searched.
            const float reach = cell * 1.5f;
            int count = d.V.Count;
            var cells = new Dictionary<long, List<int>>();
            // Packs the cell indices offset by 512, 10 bits each for y and z and the rest for x. y
            // and z stay distinct for indices −512..511, about ±17.9 m at 35 mm cells.
            Func<int, int, int, long> key = (a, b, c) => (a + 512) * 1048576L + (b + 512) * 1024L + (c + 512);
            for (int i = 0; i < count; i++)
            {
                Vector3 p = d.V[i];
                long k = key(Mathf.FloorToInt(p.x / cell), Mathf.FloorToInt(p.y / cell), Mathf.FloorToInt(p.z / cell));
                if (!cells.TryGetValue(k, out var list)) cells[k] = list = new List<int>();
                list.Add(i);
            }
            // Occlusion for each vertex: neighbours within reach are weighted 1 − dist/reach. Only
            // those more than 0.25 in front of the normal add to occ, rescaled to 0..1.
            for (int i = 0; i < count; i++)
            {
                Vector3 p = d.V[i];
                Vector3 n = d.N[i];
                int cx = Mathf.FloorToInt(p.x / cell);
                int cy = Mathf.FloorToInt(p.y / cell);
                int cz = Mathf.FloorToInt(p.z / cell);
                float occ = 0f, wsum = 0f;
                for (int dx = -1; dx <= 1; dx++)
                    for (int dy = -1; dy <= 1; dy++)
                        for (int dz = -1; dz <= 1; dz++)
                        {
                            if (!cells.TryGetValue(key(cx + dx, cy + dy, cz + dz), out var list)) continue;
                            foreach (int j in list)
                            {
                                if (j == i) continue;
                                Vector3 dv = d.V[j] - p;
                                float dist = dv.magnitude;
                                if (dist < 1e-5f || dist > reach) continue;
                                float w = 1f - dist / reach;
                                float facing = Vector3.Dot(n, dv / dist);
                                wsum += w;
                                if (facing > 0.25f) occ += w * (facing - 0.25f) / 0.75f;
                            }
                        }
                // The ratio is boosted 2.2× and clamped. For example, half the weight squarely in
                // front gives 1.1 → 1, a 45 % darkening.
                float ao = wsum > 0.001f ? Mathf.Clamp01(occ / wsum * 2.2f) : 0f;
                // Approximate distance outside the back ellipse: the normalised radius minus 1,
                // times the mean semi-axis. z plays no part.
                float gap = (Mathf.Sqrt(p.x / bk.ea * (p.x / bk.ea) +
                                        (p.y + bk.eb) / bk.eb * ((p.y + bk.eb) / bk.eb)) - 1f) *
                            0.5f * (bk.ea + bk.eb);
                Vector3 bn = new Vector3(p.x / (bk.ea * bk.ea), (p.y + bk.eb) / (bk.eb * bk.eb), 0f).normalized;
                // Contact darkening fades out by 45 mm from the back. It is weighted toward
                // surfaces whose normal turns away from the back's normal, with 0.35 as the
                // minimum.
                float contact = (1f - Sm(0.002f, 0.045f, gap)) *
                                (0.35f + 0.65f * Mathf.Clamp01(1f - Vector3.Dot(n, bn)) * 0.5f);
                float sky = 0.9f + 0.1f * (n.y * 0.5f + 0.5f);
                // Downward normals lose up to 10 % sky light. The product is clamped to 0.38..1
                // and stored as opaque grey.
                float shade = Mathf.Clamp((1f - 0.55f * ao) * (1f - 0.35f * contact) * sky, 0.38f, 1f);
                d.C[i] = new Color(shade, shade, shade, 1f);
            }
        }

        /// <summary>
        /// v, vt and vn lists come out with equal counts, so each face corner reuses one 1-based
        /// index for all three. The invariant culture keeps '.' as the decimal separator. Vertex
        /// colours are not written.
        /// </summary>
        public static string ToObj(Data d)
        {
            var sb = new StringBuilder();
            CultureInfo ci = CultureInfo.InvariantCulture;
            foreach (Vector3 v in d.V)
                sb.Append("v ").Append(v.x.ToString("0.0000", ci)).Append(' ')
                  .Append(v.y.ToString("0.0000", ci)).Append(' ')
                  .Append(v.z.ToString("0.0000", ci)).Append('\n');
            foreach (Vector2 uv in d.UV)
                sb.Append("vt ").Append(uv.x.ToString("0.0000", ci)).Append(' ')
                  .Append(uv.y.ToString("0.0000", ci)).Append('\n');
            foreach (Vector3 n in d.N)
                sb.Append("vn ").Append(n.x.ToString("0.0000", ci)).Append(' ')
                  .Append(n.y.ToString("0.0000", ci)).Append(' ')
                  .Append(n.z.ToString("0.0000", ci)).Append('\n');
            for (int i = 0; i < d.T.Count; i += 3)
            {
                sb.Append("f ");
                for (int k = 0; k < 3; k++)
                {
                    int idx = d.T[i + k] + 1;
                    if (k > 0) sb.Append(' ');
                    sb.Append(idx).Append("/").Append(idx).Append("/").Append(idx);
                }
                sb.Append('\n');
            }
            return sb.ToString();
        }

        // --- texture atlas --------------------------------------------------
        public static bool TexturesReady => texReady;

        /// <summary>
        /// Builds the atlas at most once under texLock. BuildTextures assigns atlasPx last on both
        /// paths, so a non-null atlasPx means all three arrays are set. texReady is raised only
        /// afterwards.
        /// </summary>
        public static void WarmUp()
        {
            lock (texLock)
            {
                if (atlasPx == null) BuildTextures();
            }
            texReady = true;
        }
        /// <summary>
        /// Returns the cached array itself, so every caller shares one instance.
        /// </summary>
        public static Color[] AtlasPixels()
        {
            WarmUp();
            return atlasPx;
        }
        public static Color[] MetalPixels()
        {
            WarmUp();
            return metalPx;
        }
        public static Color[] NormalPixels()
        {
            WarmUp();
            return normPx;
        }

        // Atlas bands along X: leather 0-99, fur 100-151, bone 152-167,
        // strap 168-203, rope 204-231, iron 232-255.
        static readonly int[] BandX = { 0, 100, 152, 168, 232, 204 };
        /// <summary>
        /// Band offsets and widths indexed by the band constants, not by X order: BandX[Rope] is
        /// 204 and BandX[Iron] is 232. BandAt is the inverse lookup.
        /// </summary>
        static readonly int[] BandPx = { 100, 52, 16, 36, 24, 28 };

        static int BandAt(int x)
        {
            if (x < 100) return Leather;
            if (x < 152) return Fur;
            if (x < 168) return Bone;
            if (x < 204) return Strap;
            if (x < 232) return Rope;
            return Iron;
        }

        // value noise tiling with period k across the 256-pixel atlas height
        static float TN(float x, float y, int k, int seed)
        {
            // k cells span 256 pixels, so k = 8 gives 32-pixel cells. The y lattice wraps mod k,
            // so the noise tiles over the atlas height; x does not wrap.
            float fx = x * k / 256f, fy = y * k / 256f;
            int ix = Mathf.FloorToInt(fx), iy = Mathf.FloorToInt(fy);
            float tx = fx - ix, ty = fy - iy;
            tx = tx * tx * (3f - 2f * tx);
            ty = ty * ty * (3f - 2f * ty);
            Func<int, int, float> h = (a, b) => Hash(a, (b % k + k) % k, seed);
            return Mathf.Lerp(Mathf.Lerp(h(ix, iy), h(ix + 1, iy), tx),
                              Mathf.Lerp(h(ix, iy + 1), h(ix + 1, iy + 1), tx), ty) * 2f - 1f;
        }
        static float Fb(float x, float y, int k, int oct, int seed)
        {
            // Each octave doubles k and halves amplitude, with seed + 7·o. Dividing by the summed
            // amplitude keeps the result in [−1,1]. At least one octave is needed.
            float amp = 0.5f, sum = 0f, norm = 0f;
            for (int o = 0; o < oct; o++)
            {
                sum += amp * TN(x, y, k << o, seed + o * 7);
                norm += amp;
                amp *= 0.5f;
            }
            return sum / norm;
        }
        /// <summary>
        /// Scales RGB and forces alpha to 1.
        /// </summary>
        static Color Mul(Color c, float k) => new Color(c.r * k, c.g * k, c.b * k, 1f);

        public static readonly Color LeatherCol = new Color(0.353f, 0.239f, 0.169f);
        public static readonly Color FurCol = new Color(0.659f, 0.604f, 0.525f);
        public static readonly Color BoneCol = new Color(0.76f, 0.70f, 0.58f);
        public static readonly Color StrapCol = new Color(0.149f, 0.11f, 0.075f);
        public static readonly Color IronCol = new Color(0.176f, 0.196f, 0.22f);
        public static readonly Color RopeCol = new Color(0.43f, 0.335f, 0.215f);

        // One atlas pixel: albedo c, height h and gloss gl.
        static void Texel(int x, int y, out Color c, out float h, out float gl)
        {
            // lx is the pixel's offset inside its band and fr its distance to the nearer band
            // edge.
            int band = BandAt(x), lx = x - BandX[band], n = BandPx[band];
            float u = x, v = y;
            h = 0.5f; gl = 0.08f;
            float fr = Mathf.Min(lx, n - 1 - lx);
            // Leather measures edges from pixels 4 and 80, matching the UV window from Range. For
            // example, lx 6 gives fr 2, inside the edge strip.
            if (band == Leather) fr =
                Mathf.Max(0f, Mathf.Min(lx - 4f, 80f - lx));
            switch (band)
            {
                case Leather:
                {
                    // Pixels 88..99 are the pole strip that PatchUV targets. It gets its own base
                    // colour, a rim groove and stitch dashes instead of edge strips and rivet
                    // pads.
                    bool pole = lx >= 88;
                    float grain = Fb(u, v, 6, 3, 11);
                    float marl = Fb(u, v, 56, 2, 12);
                    float side = 1f - Mathf.Abs(Fb(u, v, 38, 2, 13)) * 2.6f;
                    float shade1 = Sm(0.25f, 0.70f, Fb(u, v, 7, 2, 14) * 0.5f + 0.5f - 0.06f);
                    c = pole ? new Color(0.43f, 0.285f, 0.185f) : LeatherCol;
                    float lit = 1f + 0.10f*grain + 0.06f*marl - 0.05f*Mathf.Clamp01(-side);
                    h = 0.5f + 0.09f*marl + 0.06f*Mathf.Clamp(side, -1f, 1f) * (1f - 0.6f*shade1);
                    c = Color.Lerp(c, new Color(0.47f, 0.34f, 0.25f), shade1 * 0.38f);
                    gl = 0.08f + 0.14f * shade1;
                    // Thin lines where a noise field crosses zero become recessed marks, shown
                    // only where shade1 is high and never on the pole strip.
                    float sbow = 1f - Sm(0.000f, 0.018f, Mathf.Abs(Fb(u, v, 13, 2, 15)));
                    sbow *= Sm(0.35f, 0.8f, shade1);
                    if (!pole && sbow > 0.01f)
                    {
                        lit *= 1f - 0.3f * sbow;    h -= 0.06f * sbow;
                    }
                    // stitch recess: a groove, never a ridge
                    float st = Fb(u, v, 3, 2, 16);
                    if (st < -0.38f) lit *= 0.82f;
                    if (pole)
                    {
                        float dv = Mathf.Min(lx - 88, 99 - lx);
                        h += 0.10f;
                        if (dv < 0.9f) { lit *= 0.75f; h -= 0.15f; }
                        // Stitch dashes sit 1.2–2.4 px inside the strip's edge and take 6 of every
                        // 10 rows, each brightest mid-dash.
                        if (dv >= 1.2f && dv < 2.4f && y % 10 < 6)
                        {
                            c = new Color(0.40f, 0.32f, 0.225f);
                            lit = 1f + 0.08f * Mathf.Cos(((y % 10) / 6f) * 3.14159f);
                            h += 0.16f;
                        }
                    }
                    else    // edge strip plus seam grooves
                    {
                        // The outer 3.5 px form a lighter, raised, glossier strip, and the next 2
                        // px a dark groove.
                        if (fr < 3.5f) { c = Color.Lerp(c, new Color(0.52f, 0.385f, 0.28f), 0.40f * (1f - fr / 3.5f));
                                         h += 0.12f * (fr / 3.5f); lit *= 1f + 0.10f * (1f - fr / 3.5f);
                                         gl += 0.12f * (1f - fr / 3.5f); }
                        else if (fr >= 3.5f && fr < 5.5f) { lit *= 0.62f;  h -= 0.22f; }
                        // Domed pads at lx 11 and 73 fill 9 of every 14 rows, with a shadow in
                        // rows 9–10. For example, y = 100 gives dy 2, and dq = 0.82 +
                        // 0.3·cos(−0.698) ≈ 1.05.
                        foreach (int q in new[] { 11, 73 })
                        {   // domed rivet pads
                            float d = Mathf.Abs(lx - q), dy = y % 14;
                            if (d < 1.2f && dy < 9)
                            {
                                float dq = 0.82f + 0.30f * Mathf.Cos(((dy + 0.5f) / 9f - 0.5f) * 3.14159f);
                                c = new Color(0.47f*dq, 0.385f*dq, 0.275f*dq);
                                lit = 1f; h += 0.24f;
                            }
                            else if (d < 1.6f && dy >= 9 && dy < 11)
                            {
                                lit *= 0.55f; h -= 0.30f;
                            }
                            else if (d < 2.6f) lit *= 0.93f;   // AO rim
                        }
                    }
                    c = Mul(c, lit);
                    break;
                }
                case Fur:
                {
                    // Per-column hashes give a streak offset and a rare hair tint. tuft is a
                    // 64-row sawtooth that brightens toward each streak's end.
                    float spk = Hash(lx, 17, 1) - 0.5f;
                    float swirl = Fb(u * 0.5f, v, 12, 2, 21);
                    float tuft = ((y + Hash(lx, 3, 2) * 64f) % 64f) / 64f;
                    float lit = (0.8f + 0.3f * Mathf.Pow(tuft, 1.3f)) * (1f + 0.05f*spk + 0.10f*swirl);
                    c = FurCol;
                    float rs = Hash(lx, 5, 3);
                    if      (rs > 0.985f) c = new Color(0.9f, 0.87f, 0.8f);
                    else if (rs > 0.93f)  c = new Color(0.46f, 0.41f, 0.36f);
                    // Blocks 2 columns wide and 24 rows tall are tinted darker about 12 % of the
                    // time.
                    if (Hash(lx / 2, y / 24, 8) > 0.88f) c = Color.Lerp(c, new Color(0.4f, 0.32f, 0.24f), 0.5f);
                    if (fr < 5f) lit *= 0.72f + 0.056f*fr;
                    c = new Color(c.r * lit, c.g * lit * 0.985f, c.b * lit * 0.95f, 1f);
                    h = 0.5f + 0.06f * spk + 0.10f * tuft + 0.05f*swirl;
                    gl = 0.03f;
                    break;
                }
                case Bone:
                {
                    // Bone darkens toward low y, from full strength at row 0 to none from row 128.
                    float on = y / 256f;
                    float den = 1f - Sm(0f, 0.5f, on);
                    c = Color.Lerp(BoneCol,
                        new Color(0.69f, 0.60f, 0.43f), den * 0.65f);
                    float fib = Mathf.Sin(lx * 1.15f + Fb(u, v, 24, 1, 33) * 2f) * 0.5f;
                    float gr = Fb(u, v, 50, 2, 34);
                    float lit = 1f + 0.05f * fib + 0.06f * gr;
                    float seam = 1f - Sm(0f, 0.03f,
                        Mathf.Abs(Fb(u * 0.4f, v, 17, 2, 35)));
                    lit *= 1f - 0.22f * seam;          // hairlines recessed
                    // Speckles pair rows through y/2 and darken about 1.5 % of pixels.
                    if (Hash(x / 1, y / 2, 36) > 0.985f) lit *= 0.8f;
                    if (fr < 2f) lit *= 0.93f;         // edge darkening
                    c = Mul(c, lit);
                    h = 0.5f + 0.12f * fib + 0.10f * gr - 0.25f * seam;
                    gl = 0.12f;
                    break;
                }
                case Strap:
                {
                    float t = Fb(u, v, 8, 2, 41);
                    float pb = Fb(u, v, 60, 2, 42);
                    c = StrapCol;
                    float lit = 1f + 0.16f * pb + 0.14f * t;
                    h = 0.5f + 0.15f * pb;
                    gl = 0.09f;
                    // Pores appear where a stretched noise field nears zero. They darken and sink
                    // by up to 40 % and 0.26 height.
                    float pok = 1f - Sm(0f, 0.040f,
                        Mathf.Abs(TN(u * 0.12f, v * 1f, 40, 43)));
                    if (pok > 0.02f) { lit *= 1f - 0.4f * pok; h -= 0.26f * pok; }
                    float moss = Sm(0.1f, 0.6f, Fb(u, v, 6, 2, 44) * 0.5f + 0.5f);
                    // The tint applies only between lx 9 and 27, inside the stud rows.
                    if (lx > 8 && lx < 28)
                    {
                        c = Color.Lerp(c, new Color(0.25f, 0.175f, 0.115f), moss * 0.55f);
                        gl += 0.12f * moss;
                    }
                    // Outer 2.5 px are lighter and raised; the 3–4.5 px band is a dark groove.
                    if (fr < 2.5f)
                    {   // edges: locally darker, raised
                        c = Color.Lerp(c, new Color(0.33f, 0.22f, 0.145f), 0.55f * (1f - fr / 2.5f));
                        h += 0.10f;
                    }
                    else if (fr >= 3f && fr < 4.5f)
                    {   // darker groove just inside the edge
                        lit *= 0.70f;
                        h -= 0.16f;
                    }
                    // Studs at lx 7 and 28 take 8 of every 12 rows and override colour and
                    // lighting.
                    foreach (int q in new[] { 7, 28 })
                    {   // stud rows
                        int dy = y % 12;
                        if (Mathf.Abs(lx - q) < 1.1f && dy < 8)
                        {
                            float dp = 0.85f + 0.25f * Mathf.Cos(((dy + 0.5f) / 8f - 0.5f) * 3.14159f);
                            c = new Color(0.41f*dp, 0.34f*dp, 0.245f*dp);
                            lit = 1f; h += 0.32f;
                        }
                    }
                    c = Mul(c, lit);
                    break;
                }
                case Rope:
                {
                    // Strands stretch the noise across x and compress it along y, and the strand
                    // value also drives height.
                    float strand = Fb(u * 1.5f, v * 0.3f, 48, 2, 51);
                    float twist = Fb(u, v, 9, 2, 52);
                    c = RopeCol;
                    float lit = 1f + 0.20f * strand + 0.13f * twist;
                    if (fr < 4f) lit *= 0.72f + 0.07f*fr;
                    // loose fibres
                    if (Hash(lx, y / 2, 53) > 0.955f) c = new Color(0.62f, 0.52f, 0.36f);
                    c = Mul(c, lit);
                    h = 0.5f + 0.30f * strand;
                    gl = 0.05f;
                    break;
                }
                default:
                {
                    // Iron: rust patches dull the gloss, edges within 3 px get a lighter bevel
                    // with gloss at least 0.5, and thin noise-zero lines brighten by 55 %.
                    float s = Fb(u, v, 9, 3, 61);
                    float grad = Fb(u, v, 30, 1, 62);
                    c = IronCol;
                    float lit = 1f + 0.18f*s + 0.07f*(Hash(x, y, 63) - 0.5f);
                    h = 0.5f - 0.22f*Sm(0.1f, 0.7f, -grad) + 0.05f*s;
                    gl = 0.32f - 0.10f*Sm(0.2f, 0.8f, -grad);
                    // rust patches
                    float rust = Sm(0.18f, 0.50f, Fb(u, v, 6, 3, 64));
                    if (rust > 0f)
                    {
                        c = Color.Lerp(c, new Color(0.31f, 0.19f, 0.11f), rust * 0.85f);
                        gl *= 1f - 0.7f * rust;
                        h += 0.08f * rust;
                    }
                    if (fr < 3f)   // brushed bevel at the edges
                    {
                        c = Color.Lerp(c, new Color(0.46f, 0.47f, 0.50f), 0.55f * (1f - fr / 3f));
                        gl = Mathf.Max(gl, 0.5f);
                        h += 0.10f;
                    }
                    if (Mathf.Abs(TN(u * 0.4f, v * 2f, 60, 65)) < 0.018f) lit *= 1.55f;   // scratches
                    c = Mul(c, lit);
                    break;
                }
            }
            // Final albedo is clamped to 0..1 and made opaque.
            c = new Color(Mathf.Clamp01(c.r), Mathf.Clamp01(c.g), Mathf.Clamp01(c.b), 1f);
        }

        // Albedo, metal (R = metallic, A = gloss) and tangent-space normal maps.
        // The art asset's baked maps are used when all three are present.
        static void BuildTextures()
        {
            // The baked maps replace generation only when the asset mesh loaded and all three maps
            // are present and correctly sized. Otherwise every pixel is generated.
            if (Art() != null)
            {
                Color[] alb = ArtPixels("sa_alb");
                Color[] met = ArtPixels("sa_met");
                Color[] nrm = ArtPixels("sa_nrm");
                if (alb != null && met != null && nrm != null)
                {
                    normPx = nrm; metalPx = met; atlasPx = alb;
                    return;
                }
            }
            const int A = AtlasW * AtlasH;
            var px = new Color[A];
            var metal = new Color[A];
            var dens = new float[A];
            for (var y = 0; y < AtlasH; y++) for (var x = 0; x < AtlasW; x++)
            {
                Texel(x, y, out var c, out float h, out float gl);
                int k = y * AtlasW + x;
                px[k] = c; dens[k] = h;
                // Metallic is 1 only in the iron band. Gloss goes in alpha.
                metal[k] = new Color(BandAt(x) == Iron ? 1f : 0f, 0f, 0f,
                    Mathf.Clamp01(gl));
            }
            var norm = new Color[A];
            // height slopes: X stays inside each band, Y wraps
            float[] hscale = { 0.9f, 0.9f, 0.5f, 0.9f, 0.9f, 0.8f };
            for (var y = 0; y < AtlasH; y++) for (var x = 0; x < AtlasW; x++)
            {
                int b = BandAt(x);
                // X slopes are clamped to the band's own pixels, so heights never bleed between
                // materials, and edge pixels use a one-sided difference. Y slopes wrap mod AtlasH
                // to match the tiling noise.
                int x0 = BandX[b], x1 = x0 + BandPx[b] - 1;
                int ix0 = Mathf.Max(x0, x - 1), ix1 = Mathf.Min(x1, x + 1);
                float dx = (dens[y * AtlasW + ix1] - dens[y * AtlasW + ix0]) /
                           Mathf.Max(1, ix1 - ix0);
                float dy = (dens[((y + 1) % AtlasH) * AtlasW + x] -
                            dens[((y + AtlasH - 1) % AtlasH) * AtlasW + x]) * 0.5f;
                // The slope times the band scale times 4 tilts the normal, and the result is
                // packed into 0..1. For example, leather with dx 0.05 gives x −0.18 before
                // normalising, ≈ −0.177, stored as 0.41.
                Vector3 n = new Vector3(-dx * hscale[b] * 4f, -dy * hscale[b] * 4f,
                                        1f).normalized;
                norm[y * AtlasW + x] = new Color(
                    n.x * 0.5f + 0.5f, n.y * 0.5f + 0.5f, n.z * 0.5f + 0.5f, 1f);
            }
            // atlasPx is assigned last so WarmUp's null check sees the other arrays already in
            // place.
            normPx = norm; metalPx = metal; atlasPx = px;
        }
    }
}
