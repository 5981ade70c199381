/*
 * Reshapes a model's stern in place. For each of three LODs it re-projects UVs on the post's hull
 * triangles and bends the rudder blade's vertices through Map. On LOD0 alone it then replaces the
 * blade and strap triangles with generated geometry and pulls the gudgeon vertices together. Every
 * pass reads world positions by adding the node position and subtracts it again on write. Deadwood
 * and Rebuild grow meshes by appending vertices, while Blade and Gudgeons move existing vertices
 * in place. Apply reports success only when the triangle and vertex counts meet fixed figures.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Ixrilio.Modules.Knarr
{
    // The stern of the c34d Knarr, in three passes.
    //
    // Deadwood: hull triangles inside the post get their own vertices and a box-projected
    // UV on the M_Knarr_Hull material at one tile per DwH. v is counted from the post bottom
    // or from the 1.47 seam and clamped to V0..V1, so the post reads as two stacked runs of
    // timber.
    //
    // Rudder: every LOD's blade is thinned and shortened aft (Map). On LOD0 the blade is
    // then rebuilt from scratch as a closed 3-D foil: two flanks, a rounded fore edge, a
    // trailing-edge strip and end caps. The old straps are replaced by four tapered wrapped
    // straps. The gudgeons on the body taper onto the post.
    public static class HfmStern
    {
        /// <summary>
        /// Deadwood takes triangles whose vertices all lie within DwX of the centreline and whose
        /// centroid z lies between DwZ1 and DwZ0, with centroid y at most DwYMax. DwY0 is the v
        /// origin of the lower half and DwH is the metres per UV tile.
        /// </summary>
        public const float DwX = 0.18f, DwZ0 = -14.40f, DwZ1 = -17.70f, DwYMax = 3.95f, DwY0 = -2.31f, DwH = 3.78f;
        /// <summary>
        /// Seam splits the post into a lower and an upper run. V0 and V1 bound every deadwood v and
        /// also the blade's chordwise v.
        /// </summary>
        public const float Seam = 1.47f, V0 = 0.51f, V1 = 0.99f;
        /// <summary>
        /// Lead and Trail are the z limits Map thins between, 1.96 apart. Vertices forward of Lead
        /// - 0.02 or above TopY are never moved. Keep is the 0.02 step that Slope divides by.
        /// </summary>
        public const float Lead = -17.63f, Trail = -19.59f, Keep = 0.02f, TopY = 2.5f;
        /// <summary>
        /// Thin is the fraction of half-thickness removed at full chord, so the trailing edge keeps
        /// 0.4 of it. HeadChord is the chord factor Map applies from y 1 upward.
        /// </summary>
        public const float Thin = 0.6f, HeadChord = 0.62f;
        public const float HeadY = 1f;
        public const float FullY = -0.6f;              // below this the blade runs full chord
        /// <summary>
        /// Gap in metres between each new strap and the blade surface it wraps.
        /// </summary>
        public const float StrapOff = 0.012f;
        /// <summary>
        /// Both int[3] arrays are indexed by LOD. The Old/New counts are LOD0 triangles, and Why
        /// carries the text summary.
        /// </summary>
        public sealed class Result { public bool Ok; public int BladeOld, BladeNew, StrapOld, StrapNew, GudVerts, GudRivets;
            public int[] DwTris = new int[3], Blade = new int[3]; public string Why = ""; }

        /// <summary>
        /// Rebuild sees the LOD0 positions after Blade has already mapped them, so its strap and
        /// rod tests run on the thinned shape.
        /// </summary>
        public static HfmStern.Result Apply(HfmModel m)
        {
            var R = new HfmStern.Result();
            for (int l = 0; l < 3; l++)
            {
                // Only nodes that carry a mesh count; a missing LOD leaves its slot at 0.
                var body = m.Nodes.FirstOrDefault(n => n.Name == "body_LOD" + l && n.Mesh >= 0);
                if (body != null) R.DwTris[l] = Deadwood(m, body);
                var rud = m.Nodes.FirstOrDefault(n => n.Name == "helm_rudder_LOD" + l && n.Mesh >= 0);
                if (rud != null) R.Blade[l] = Blade(m.Meshes[rud.Mesh], rud.Pos);
            }
            var rud0 = m.Nodes.FirstOrDefault(n => n.Name == "helm_rudder_LOD0" && n.Mesh >= 0);
            var body0 = m.Nodes.FirstOrDefault(n => n.Name == "body_LOD0" && n.Mesh >= 0);
            // A missing rudder or body skips that pass, its text goes into why, and Ok then fails
            // because the LOD0 counts stay 0.
            string why = rud0 == null ? "no helm_rudder_LOD0" : Rebuild(m, rud0, R);
            if (body0 != null) why += "; " + Gudgeons(m, body0, R);
            // Ok demands exactly 594 old blade and 560 old strap triangles, plus minimum counts
            // from the other passes. The printed 0.4 equals 1 - Thin.
            R.Ok = R.DwTris[0] > 60 && R.Blade[0] > 100 && R.Blade[1] > 0
                && R.BladeOld == 594 && R.BladeNew > 600 && R.StrapOld == 560 && R.StrapNew > 400 && R.GudVerts > 0;
            R.Why = "stern: deadwood re-UV as stacked timbers on " + R.DwTris[0] + "/" + R.DwTris[1] + "/" + R.DwTris[2]
                  + " LOD0/1/2 tris, rudder blade shaped on " + R.Blade[0] + "/" + R.Blade[1] + "/" + R.Blade[2]
                  + " vertices (thickness to x" + 0.4f.ToString("F1") + " at the trailing edge, head chord x" + HeadChord
                  + "); c34d LOD0: " + why;
            return R;
        }

        // ---------- the deadwood, as timbers ---------------------------------
        // Every hull triangle inside the post gets three fresh vertices. The UV is projected
        // along the dominant normal axis at one tile per DwH; v starts at the post bottom,
        // or at the seam for the upper half.
        static int Deadwood(HfmModel m, HfmNode node)
        {
            var me = m.Meshes[node.Mesh]; var o = node.Pos;
            int hull = -1;
            // The hull submesh is the last one whose material is M_Knarr_Hull; without it or
            // without UVs nothing changes and 0 is returned.
            for (int i = 0; i < me.SubMaterial.Count; i++)
                if (m.Materials[me.SubMaterial[i]].Name == "M_Knarr_Hull") hull = i;
            if (hull < 0 || me.Uv == null) return 0;
            var idx = me.SubIndices[hull];
            // New vertices are appended to copies of the arrays, and old vertices stay, so
            // untouched triangles that share them keep their UVs.
            var P = me.Pos.ToList(); var N = me.Nrm.ToList(); var U = me.Uv.ToList();
            int done = 0;
            for (int t = 0; t + 2 < idx.Length; t += 3)
            {
                bool post = true; float cz = 0f, cy = 0f;
                for (int k = 0; k < 3; k++)
                {
                    int v = idx[t + k];
                    // A triangle qualifies only if all three vertices lie within DwX of the
                    // centreline; the z and y tests use its centroid.
                    post &= Math.Abs(me.Pos[v * 3 + 0] + o[0]) < DwX;
                    cz += (me.Pos[v * 3 + 2] + o[2]) / 3f; cy += (me.Pos[v * 3 + 1] + o[1]) / 3f;
                }
                if (!post || cz > DwZ0 || cz < DwZ1 || cy > DwYMax) continue;
                // Example: a triangle centred at y 2.0 takes s = 1.47, so a vertex at y 2.0 on an
                // x-facing face gets v = 0.51 + 0.53/3.78 ≈ 0.650.
                float s = cy > Seam ? Seam : DwY0;                          // which half of the post
                for (int k = 0; k < 3; k++)
                {
                    int v = idx[t + k];
                    float x = me.Pos[v * 3 + 0] + o[0], y = me.Pos[v * 3 + 1] + o[1], z = me.Pos[v * 3 + 2] + o[2];
                    float nx = me.Nrm[v * 3 + 0], ny = me.Nrm[v * 3 + 1], nz = me.Nrm[v * 3 + 2];
                    float f = 1f / DwH;
                    float u, v2;
                    // The dominant normal axis picks the projection, with ties going to x and then
                    // y. Faces looking along y take v from x + DwX instead of from height.
                    if (Math.Abs(nx) >= Math.Abs(ny) && Math.Abs(nx) >= Math.Abs(nz)) { u = z * f; v2 = V0 + (y - s) * f; }
                    else if (Math.Abs(ny) >= Math.Abs(nz)) { u = z * f; v2 = V0 + (x + DwX) * f; }
                    else { u = x * f; v2 = V0 + (y - s) * f; }
                    // Clamping caps each run at 0.48 × 3.78 ≈ 1.81 m of height. For example, a
                    // lower-half vertex at y 0 would reach 1.12 and is held at 0.99.
                    v2 = Math.Max(V0, Math.Min(V1, v2));
                    // Each corner gets a new vertex index, so the triangle no longer shares UVs
                    // with its neighbours.
                    int ni = P.Count / 3;
                    P.Add(me.Pos[v * 3 + 0]); P.Add(me.Pos[v * 3 + 1]); P.Add(me.Pos[v * 3 + 2]);
                    N.Add(nx); N.Add(ny); N.Add(nz); U.Add(u); U.Add(v2);
                    idx[t + k] = ni;
                }
                done++;
            }
            me.Pos = P.ToArray(); me.Nrm = N.ToArray(); me.Uv = U.ToArray();
            return done;
        }

        /// <summary>
        /// Smoothstep of x between a and b. When a exceeds b, as in Map, the result rises as x
        /// falls.
        /// </summary>
        static float Smooth(float a, float b, float x)
        {
            float c = Math.Max(0f, Math.Min(1f, (x - a) / (b - a)));
            return c * c * (3f - 2f * c);
        }

        // ---------- the blade outline ----------------------------------------
        public const float BLead = -17.625f, BChordFull = 1.960f, BY0 = -1.95f, BY1 = 4.40f;
        /// <summary>
        /// Trailing-edge outline of the blade, giving z at each height in OY; TrailZ interpolates
        /// it.
        /// </summary>
        static readonly float[] OY = { -1.95f, -1.75f, -1.5f, -0.6f, -0.1f, 0.4f, 0.9f, 1.3f, 1.8f, 2.3f, 2.7f, 3.0f, 4.4f };
        static readonly float[] OZ = { -19.30f, -19.52f, -19.59f, -19.59f, -19.42f, -19.1f, -18.92f, -18.80f, -18.5f, -18.06f, -17.88f, -17.86f, -17.86f };
        /// <summary>
        /// Returns the trailing-edge z at height y, held constant outside OY's range. Slopes are
        /// the mean of the neighbouring secants, zero at a turning point, then scaled down where
        /// they would overshoot. Example: y -1.5 lands on a knot and returns -19.59, and the flat
        /// run up to -0.6 stays at -19.59.
        /// </summary>
        public static float TrailZ(float y)
        {
            int n = OY.Length;
            if (y <= OY[0]) return OZ[0]; if (y >= OY[n - 1]) return OZ[n - 1];
            // Monotone-Hermite through the outline.
            var d = new float[n - 1]; for (int k = 0; k < n - 1; k++) d[k] = (OZ[k + 1] - OZ[k]) / (OY[k + 1] - OY[k]);
            var sl = new float[n]; sl[0] = d[0]; sl[n - 1] = d[n - 2];
            for (int j = 1; j < n - 1; j++) sl[j] = d[j - 1] * d[j] <= 0f ? 0f : (d[j - 1] + d[j]) / 2f;
            for (int k = 0; k < n - 1; k++)
            {
                // A flat segment forces both of its end slopes to zero, which keeps it exactly
                // flat.
                if (d[k] == 0f) { sl[k] = 0f; sl[k + 1] = 0f; continue; }
                float a = sl[k] / d[k], b = sl[k + 1] / d[k], s = a * a + b * b;
                // Slope pairs outside the circle of radius 3 are scaled onto it, which keeps each
                // segment monotone.
                if (s > 9f) { float f = 3f / (float)Math.Sqrt(s); sl[k] = f * a * d[k]; sl[k + 1] = f * b * d[k]; }
            }
            // y is strictly inside the table here, so the search stops before the last knot.
            int i = 0; while (y > OY[i + 1]) i++;
            float hh = OY[i + 1] - OY[i], tt = (y - OY[i]) / hh, t2 = tt * tt, t3 = t2 * tt;
            return (2 * t3 - 3 * t2 + 1f) * OZ[i] + (t3 - 2 * t2 + tt) * hh * sl[i] + (-2 * t3 + 3 * t2) * OZ[i + 1] + (t3 - t2) * hh * sl[i + 1];
        }
        /// <summary>
        /// Half-thickness at the leading edge, eased by a smoothstep between y 2.2 and 2.8.
        /// </summary>
        static float T0(float y) => 0.093f + 0.026f * Smooth(2.2f, 2.8f, y);   // 9.3 cm at the toe to 11.9 cm under the head
        /// <summary>
        /// Example: half a full chord aft, at z = BLead - 0.98, this gives T0 × (1 - 0.6 × 0.5) =
        /// 0.7 T0; from 1.96 aft onward it stays at 0.4 T0.
        /// </summary>
        static float HalfT(float y, float z) => T0(y) * (1f - Thin * Math.Max(0f, Math.Min(1f, (BLead - z) / BChordFull)));
        /// <summary>
        /// Returns the transposed inverse of a 3×3 matrix as cofactors over the determinant; Blade
        /// uses it to carry normals through Map.
        /// </summary>
        static float[,] InvT(float[,] a)
        {
            float d = a[0, 0] * (a[1, 1] * a[2, 2] - a[1, 2] * a[2, 1]) - a[0, 1] * (a[1, 0] * a[2, 2] - a[1, 2] * a[2, 0]) + a[0, 2] * (a[1, 0] * a[2, 1] - a[1, 1] * a[2, 0]);
            var r = new float[3, 3];
            r[0, 0] = a[1, 1] * a[2, 2] - a[1, 2] * a[2, 1]; r[0, 1] = -(a[1, 0] * a[2, 2] - a[1, 2] * a[2, 0]); r[0, 2] = a[1, 0] * a[2, 1] - a[1, 1] * a[2, 0];
            r[1, 0] = -(a[0, 1] * a[2, 2] - a[0, 2] * a[2, 1]); r[1, 1] = a[0, 0] * a[2, 2] - a[0, 2] * a[2, 0]; r[1, 2] = -(a[0, 0] * a[2, 1] - a[0, 1] * a[2, 0]);
            r[2, 0] = a[0, 1] * a[1, 2] - a[0, 2] * a[1, 1]; r[2, 1] = -(a[0, 0] * a[1, 2] - a[0, 2] * a[1, 0]); r[2, 2] = a[0, 0] * a[1, 1] - a[0, 1] * a[1, 0];
            for (int u = 0; u < 3; u++) for (int v = 0; v < 3; v++) r[u, v] /= d; return r;
        }

        /// <summary>
        /// Moves, in place, every vertex that Map would move and returns how many moved. It works
        /// on the whole mesh, so vertices of any submesh in that region are moved too.
        /// </summary>
        static int Blade(HfmMesh me, float[] o)
        {
            var before = me.VertexCount; int moved = 0;
            // Positions are read from this clone while me.Pos is overwritten.
            var orig = (float[])me.Pos.Clone();
            for (int v = 0; v < before; v++)
            {
                float x = orig[v * 3 + 0] + o[0], y = orig[v * 3 + 1] + o[1], z = orig[v * 3 + 2] + o[2];
                if (z > Lead - 0.02f || y > TopY) continue;
                var m = Map(x, y, z);
                var J = new float[3, 3];
                for (int c = 0; c < 3; c++)
                {
                    // The Jacobian of Map is built from central differences with a step of 0.001
                    // on each axis.
                    var pp = Map(x + (c == 0 ? .001f : 0f), y + (c == 1 ? .001f : 0f), z + (c == 2 ? .001f : 0f));
                    var mm = Map(x - (c == 0 ? .001f : 0f), y - (c == 1 ? .001f : 0f), z - (c == 2 ? .001f : 0f));
                    for (int ri = 0; ri < 3; ri++) J[ri, c] = (pp[ri] - mm[ri]) / 0.002f;
                }
                if (me.Nrm != null)
                {
                    var n = new[] { me.Nrm[v * 3 + 0], me.Nrm[v * 3 + 1], me.Nrm[v * 3 + 2] };
                    var inv = InvT(J); var ww = new float[3];
                    // Normals transform by the inverse transpose of the Jacobian and are then
                    // renormalised; a near-zero result keeps the old normal.
                    for (int c = 0; c < 3; c++) ww[c] = inv[c, 0] * n[0] + inv[c, 1] * n[1] + inv[c, 2] * n[2];
                    float ln = (float)Math.Sqrt(ww[0] * ww[0] + ww[1] * ww[1] + ww[2] * ww[2]);
                    if (ln > 1e-6f) for (int c = 0; c < 3; c++) me.Nrm[v * 3 + c] = ww[c] / ln;
                }
                me.Pos[v * 3 + 0] = m[0] - o[0]; me.Pos[v * 3 + 1] = m[1] - o[1]; me.Pos[v * 3 + 2] = m[2] - o[2]; moved++;
            }
            return moved;
        }
        /// <summary>
        /// Example: a vertex at y 2 on the trailing edge (z -19.59) gets cut 1, so x × 0.4, and c =
        /// 0.62, so z = -17.63 - 1.96 × 0.62 ≈ -18.845. At y 0.2 the smoothstep is 0.5 and c =
        /// 0.81. Below y -0.6, c = 1 and only x thins.
        /// </summary>
        public static float[] Map(float x, float y, float z)
        {
            if (z > Lead - 0.02f || y > TopY) return new[] { x, y, z };
            float cut = Math.Max(0f, Math.Min(1f, (Lead - z) / (Lead - Trail)));
            float c = HeadChord + (1 - HeadChord) * Smooth(1f, FullY, y);
            return new[] { x * (1f - Thin * cut), y, Lead - (Lead - z) * c };
        }

        // ---------- the blade, re-cut in three dimensions ---------------------
        sealed class Bld
        {
            /// <summary>
            /// P, N and U start as copies of the mesh arrays and new vertices are appended with O
            /// subtracted. K collects the indices of whichever submesh is being built.
            /// </summary>
            public List<float> P, N, U; public float[] O; public List<int> K; public int Wind = 1;
            /// <summary>
            /// Adds one vertex from world coordinates and returns its index. The normal is
            /// normalised here, so callers may pass unscaled ones.
            /// </summary>
            public int V(float x, float y, float z, float[] n, float u, float v)
            {
                int i = P.Count / 3;
                P.Add(x - O[0]); P.Add(y - O[1]); P.Add(z - O[2]);
                float ln = (float)Math.Sqrt(n[0] * n[0] + n[1] * n[1] + n[2] * n[2]);
                N.Add(n[0] / ln); N.Add(n[1] / ln); N.Add(n[2] / ln); U.Add(u); U.Add(v); return i;
            }
            /// <summary>
            /// Drops a triangle of near-zero area. Otherwise it orders the corners so the face
            /// normal agrees with the summed vertex normals under the Wind sense, so the caller's
            /// corner order does not matter.
            /// </summary>
            public void T(int a, int b, int c)
            {
                var A = new[] { P[a * 3], P[a * 3 + 1], P[a * 3 + 2] };
                var B = new[] { P[b * 3], P[b * 3 + 1], P[b * 3 + 2] };
                var C = new[] { P[c * 3], P[c * 3 + 1], P[c * 3 + 2] };
                float ux = B[0] - A[0], uy = B[1] - A[1], uz = B[2] - A[2];
                float vx = C[0] - A[0], vy = C[1] - A[1], vz = C[2] - A[2];
                float cx = uy * vz - uz * vy, cy = uz * vx - ux * vz, cz = ux * vy - uy * vx;
                if (cx * cx + cy * cy + cz * cz < 1e-14f) return;
                float gx = N[a * 3] + N[b * 3] + N[c * 3], gy = N[a * 3 + 1] + N[b * 3 + 1] + N[c * 3 + 1], gz = N[a * 3 + 2] + N[b * 3 + 2] + N[c * 3 + 2];
                if ((cx * gx + cy * gy + cz * gz) * Wind >= 0) { K.Add(a); K.Add(b); K.Add(c); }
                else { K.Add(a); K.Add(c); K.Add(b); }
            }
            /// <summary>
            /// The quad a-b-c-d becomes two triangles, each oriented on its own.
            /// </summary>
            public void Q(int a, int b, int c, int d) { T(a, b, c); T(a, c, d); }
        }


        /// <summary>
        /// Returns with a message and no geometry change unless both submeshes, UVs and normals
        /// exist and the old counts are exactly 594 blade and 560 strap triangles. The new blade
        /// then replaces the hull submesh, and the new straps are appended to the trim triangles
        /// that survive.
        /// </summary>
        static string Rebuild(HfmModel m, HfmNode node, HfmStern.Result R)
        {
            var me = m.Meshes[node.Mesh]; var o = node.Pos;
            int hull = -1, trim = -1;
            for (int i = 0; i < me.SubMaterial.Count; i++)
            {
                string n = m.Materials[me.SubMaterial[i]].Name;
                if (n == "M_Knarr_Hull") hull = i; if (n == "M_Knarr_Trim") trim = i;
            }
            if (hull < 0 || trim < 0 || me.Uv == null || me.Nrm == null) return "rudder submeshes missing";
            Func<int, int, float> g = (v, k) => me.Pos[v * 3 + k] + o[k];
            // Central difference over y ± 0.01; Keep equals that 0.02 span.
            float Slope(float at) => (TrailZ(at + 0.01f) - TrailZ(at - 0.01f)) / Keep;   // dz/dy of the trailing edge
            // the authored outward sense of the blade triangles
            double scan = 0;
            var bIdx = me.SubIndices[hull];
            // Each hull triangle votes with the sign of its face normal against its first vertex's
            // normal; a tie counts as +1.
            for (int t = 0; t + 2 < bIdx.Length; t += 3)
            {
                int ia = bIdx[t], ib = bIdx[t + 1], ic = bIdx[t + 2];
                float ux = g(ib, 0) - g(ia, 0), uy = g(ib, 1) - g(ia, 1), uz = g(ib, 2) - g(ia, 2);
                float vx = g(ic, 0) - g(ia, 0), vy = g(ic, 1) - g(ia, 1), vz = g(ic, 2) - g(ia, 2);
                scan += Math.Sign((uy * vz - uz * vy) * me.Nrm[ia * 3] + (uz * vx - ux * vz) * me.Nrm[ia * 3 + 1]
                                + (ux * vy - uy * vx) * me.Nrm[ia * 3 + 2]);
            }
            int wind = scan >= 0 ? 1 : -1;  // authored winding relative to +normal

            // The old straps: trim triangles wholly below y 3.9 that are not on the pintle rod
            // (|x| < 0.045, z > -17.8) are dropped; their UV box is kept for the new straps.
            float suMin = 9f, sum = -9f, svMin = 9f, svMax = -9f;
            // Triangles that are kept are copied into outIdx. suMin/sum and svMin/svMax gather the
            // UV box of the dropped ones, starting from ±9 so the first dropped vertex sets them.
            var outIdx = new List<int>();
            var trIdx = me.SubIndices[trim];
            for (int t = 0; t + 2 < trIdx.Length; t += 3)
            {
                bool low = true, rod = true;
                for (int k = 0; k < 3; k++)
                {
                    int v = trIdx[t + k];
                    low &= g(v, 1) < 3.9f;
                    // A triangle counts as rod only if all three vertices lie inside the rod box.
                    rod &= Math.Abs(g(v, 0)) < 0.045f && g(v, 2) > -17.8f;
                }
                if (low && !rod)
                {
                    R.StrapOld++;
                    for (int k = 0; k < 3; k++) { int v = trIdx[t + k]; float u = me.Uv[v * 2], w = me.Uv[v * 2 + 1]; suMin = Math.Min(suMin, u); sum = Math.Max(sum, u); svMin = Math.Min(svMin, w); svMax = Math.Max(svMax, w); }
                }
                else { outIdx.Add(trIdx[t]); outIdx.Add(trIdx[t + 1]); outIdx.Add(trIdx[t + 2]); }
            }
            R.BladeOld = me.SubIndices[hull].Length / 3;
            // StrapOld keeps its count even on this early return, so Ok fails.
            if (R.StrapOld != 560 || R.BladeOld != 594) return "rudder not as shipped (blade " + R.BladeOld + ", straps " + R.StrapOld + " tris) - left alone";
            // Old vertices stay in the lists; the old blade triangles simply stop being indexed
            // once the hull submesh is replaced.
            var B = new Bld { P = me.Pos.ToList(), N = me.Nrm.ToList(), U = me.Uv.ToList(), O = o, K = new List<int>(), Wind = wind };
            const float du = 1f / DwH;              // the same whole-plank scale as the deadwood above
            // This equals (V1 - V0)/BChordFull, so v runs from 0.99 at the leading edge to 0.51 a
            // full chord aft.
            const float dvw = 0.24489796f;          // v per metre of chord

            // ---------- THE BLADE: ribs into a watertight 3-D foil ---------------
            var R0 = new List<float>();         // row heights, evenly spaced from the toe
            // 34 rows run from -1.95 to 2.90 about 0.147 apart; the three extra rows give 37 rows
            // and 36 bands.
            for (int i = 0; i <= 33; i++) R0.Add(BY0 + (4.8500004f) * i / 33f);
            R0.Add(3.40f); R0.Add(3.90f); R0.Add(BY1);              // extra rows at 3.4, 3.9 and the head
            int nets = R0.Count;

            // the two flanks: four columns per row from the leading to the trailing edge, thinning aft
            foreach (int fl in new[] { 1, -1 })
            {
                // Column 0 sits on BLead at half-thickness T0, the same points where the nose ring
                // ends; column 3 sits on the trailing edge.
                var g0 = new int[nets, 4];
                for (int r = 0; r < nets; r++)
                    for (int k = 0; k <= 3; k++)
                    {
                        float y = R0[r]; float a = BLead + (TrailZ(y) - BLead) * k / 3f;
                        float vv = fl * HalfT(y, a);
                        // The normal's z part is minus the rate at which HalfT changes along z,
                        // tilting both flanks' normals toward -z as they converge.
                        float depth = T0(y) * Thin / BChordFull, yn = -depth;
                        g0[r, k] = B.V(vv, y, a, new[] { fl, 0, yn }, y * du, V1 - (BLead - a) * dvw);
                    }
                // 3 quads per band on each flank gives 216 triangles a side.
                for (int r = 0; r + 1 < nets; r++) for (int k = 0; k < 3; k++) B.Q(g0[r, k], g0[r, k + 1], g0[r + 1, k + 1], g0[r + 1, k]);
            }


            // the rounded leading edge: a half ellipse from flank to flank, 0.9 x T0 deep
            {
                // The nose ring's x runs T0 cos θ and its z reaches 0.9 T0 forward of BLead; the
                // normal (cos θ, 0, sin θ/0.9) belongs to that ellipse.
                var ov = new int[nets, 9];          // t: 0 = +x flank ... 4 = nose ... 8 = -x flank
                for (int r = 0; r < nets; r++)
                    for (int t = 0; t <= 8; t++)
                    {
                        float y = R0[r]; float th = (float)Math.PI * t / 8f;
                        float y0 = y;
                        // v uses T0 × min(θ, π - θ), so it falls from V1 at both flanks to V1 -
                        // T0·π/2·dvw at the nose.
                        float zo0 = T0(y0) * Math.Min(th, (float)Math.PI - th);
                        ov[r, t] = B.V(T0(y0) * (float)Math.Cos(th), y0, BLead + 0.9f * T0(y0) * (float)Math.Sin(th), new[] { (float)Math.Cos(th), 0, (float)Math.Sin(th) / 0.9f }, y0 * du, V1 - zo0 * dvw);
                    }
                // 8 quads per band gives 576 triangles.
                for (int r = 0; r + 1 < nets; r++) for (int t = 0; t < 8; t++) B.Q(ov[r, t], ov[r, t + 1], ov[r + 1, t + 1], ov[r + 1, t]);
            }

            // closing the blade: a strip along the trailing edge, and fan caps on the bottom
            // and top rows
            {
                { var ee = new int[nets, 2];
                  // Strip vertices repeat the positions of the flanks' last column. Their normal
                  // (0, Slope, -1) is perpendicular to the edge curve's tangent (0, 1, Slope).
                  for (int r = 0; r < nets; r++) { float y = R0[r]; float a = TrailZ(y), s1 = HalfT(y, a);
                      var nn = new[] { 0f, Slope(y), -1 }; var pp = y * du; float wv = 0.63f;
                      // v spans from 0.63 to 0.63 plus the full trailing thickness times dvw.
                      ee[r, 0] = B.V(s1, y, a, nn, pp, wv); ee[r, 1] = B.V(-s1, y, a, nn, pp, wv + 2 * s1 * dvw); }
                  for (int r = 0; r + 1 < nets; r++) B.Q(ee[r, 0], ee[r, 1], ee[r + 1, 1], ee[r + 1, 0]);
                }
                // Each cap is a fan from a mid-chord centre to a 15-point ring: 4 + 4 flank points
                // and 7 nose points. The nose points run θ from 7π/8 back to π/8, so the ring
                // closes onto the start of the +x flank.
                foreach (int r in new[] { 0, nets - 1 })        // the bottom and the top row
                { float y0 = R0[r]; var nn = new[] { 0f, r == 0 ? -1 : 1, 0 };
                  var prof = new List<float[]>();               // outline: +x flank aft, -x flank forward, then the rounded nose
                  for (int k = 0; k <= 3; k++) { float a = BLead + (TrailZ(y0) - BLead) * k / 3f; prof.Add(new[] { HalfT(y0, a), a }); }
                  for (int k = 3; k >= 0; k--) { float a = BLead + (TrailZ(y0) - BLead) * k / 3f; prof.Add(new[] { -HalfT(y0, a), a }); }
                  for (int k = 7; k >= 1; k--) { float th = (float)Math.PI * k / 8f; prof.Add(new[] { T0(y0) * (float)Math.Cos(th), BLead + 0.9f * T0(y0) * (float)Math.Sin(th) }); }
                  float az = (BLead + TrailZ(y0)) / 2f;
                  { var ctr = B.V(0, y0, az, nn, az * du, V0 + 0.12f * du);
                    // Cap UVs project from above: u comes from z, and v from x offset by 0.12.
                    var ring = prof.Select(q => B.V(q[0], y0, q[1], nn, q[1] * du, V0 + (q[0] + 0.12f) * du)).ToList();
                    for (int i2 = 0; i2 < ring.Count; i2++) B.T(ctr, ring[i2], ring[(i2 + 1) % ring.Count]); }
                }
            }

            var newIdx = B.K;
            // With nothing degenerate, the blade totals 432 + 576 + 72 + 30 = 1110 triangles.
            R.BladeNew = newIdx.Count / 3;
            // From here B.K is the surviving trim list, so the straps land after off and StrapNew
            // counts only them.
            B.K = outIdx; int off = outIdx.Count;
            // ---------- THE STRAPS: one wrapped band per station ----------
            // Each band runs aft along the +x flank, round the nose and back along the -x flank,
            // narrowing towards its ends, with a top and a bottom cap.
            var stations = new[] { -1.41f, 0.09f, 1.59f, 3.24f };
            // Each station sits 0.14 above the matching GudY centre.
            foreach (var y in stations)
            {
                // Example: at y 3.24 the edge is flat at -17.86, the chord is 0.235, and L ≈ 0.2.
                // At -1.41 and 0.09 the chord exceeds 1.18, so L = 1.
                float L = Math.Min(1f, 0.85f * (BLead - TrailZ(y)));     // strap length along the chord
                // Band half-height is 0.05 at the nose and shrinks linearly toward 55%, pinched
                // toward 6% over the last 14% of L. At d = L it is 0.05 × 0.55 × 0.06 ≈ 0.0017.
                Func<float, float> ht = d => 0.05f * (1 - 0.45f * d / L) * Math.Min(1f, Math.Max(0.06f, (1 - d / L) / 0.14f));
                // Tuple fields: v is x, z is z, nz and ny are the x and z of the outward normal, w
                // is the half-height and dd is the u parameter.
                var cs = new List<(float v, float z, float nz, float ny, float w, float dd)>();
                // There are 13 samples on the +x flank from L aft up to the nose, 7 round the nose
                // and 13 back along -x, 33 in all.
                for (int k = 12; k >= 0; k--) { float dd = L * k / 12f, s = BLead - dd; cs.Add((HalfT(y, s) + StrapOff, s, 1, -T0(y) * Thin / BChordFull, ht(dd), dd)); }
                // Nose samples carry a negative dd, and the -x flank's dd is offset by Thin.
                for (int j = 1; j < 8; j++) { float th = (float)Math.PI * j / 8f, hw = T0(y) + StrapOff; cs.Add((hw * (float)Math.Cos(th), BLead + 0.9f * T0(y) * (float)Math.Sin(th) + StrapOff * (float)Math.Sin(th), (float)Math.Cos(th), (float)Math.Sin(th) / 0.9f, .05f, -hw * th)); }
                for (int k = 0; k <= 12; k++) { float dd = L * k / 12f, s = BLead - dd; cs.Add((-(HalfT(y, s) + StrapOff), s, -1, -T0(y) * Thin / BChordFull, ht(dd), dd + Thin)); }
                float su0 = suMin, sv0 = svMin, su1 = sum, sv1 = svMax;
                float span = su1 - su0;
                // dd passes through a sine into the old straps' u range, so u stays between suMin
                // and sum.
                Func<float, float> uf = u => su0 + span * (0.5f + 0.5f * (float)Math.Sin(u * 2.1f));
                int sn = cs.Count;
                var er = new int[sn, 2]; var pan = new int[sn, 4];
                for (int k = 0; k < sn; k++)
                {
                    var c = cs[k];
                    // The inner edge is pulled back along the normal by 0.95 × StrapOff, so on a
                    // flank it sits 0.0006 off the blade.
                    float hx = c.v - c.nz * StrapOff * 0.95f, hz = c.z - c.ny * StrapOff * 0.95f;  // inner edge of the caps
                    // er holds the outer face's bottom and top edges. pan holds the top cap
                    // (outer, inner) and the bottom cap (outer, inner), each cap using 20% of the
                    // old v range.
                    er[k, 0] = B.V(c.v, y - c.w, c.z, new[] { c.nz, 0, c.ny }, uf(c.dd), sv0);
                    er[k, 1] = B.V(c.v, y + c.w, c.z, new[] { c.nz, 0, c.ny }, uf(c.dd), sv1);
                    pan[k, 0] = B.V(c.v, y + c.w, c.z, new[] { 0f, 1, 0 }, uf(c.dd), sv1);
                    pan[k, 1] = B.V(hx, y + c.w, hz, new[] { 0f, 1, 0 }, uf(c.dd), sv1 - (sv1 - sv0) * 0.20f);
                    pan[k, 2] = B.V(c.v, y - c.w, c.z, new[] { 0f, -1, 0 }, uf(c.dd), sv0);
                    pan[k, 3] = B.V(hx, y - c.w, hz, new[] { 0f, -1, 0 }, uf(c.dd), sv0 + (sv1 - sv0) * 0.20f);
                }
                // 3 quads per sample pair gives 96 quads, or 192 triangles, per strap and at most
                // 768 for all four; the band ends stay open.
                for (int k = 0; k + 1 < sn; k++) { B.Q(er[k, 0], er[k + 1, 0], er[k + 1, 1], er[k, 1]); B.Q(pan[k, 0], pan[k + 1, 0], pan[k + 1, 1], pan[k, 1]); B.Q(pan[k, 2], pan[k + 1, 2], pan[k + 1, 3], pan[k, 3]); }
            }
            R.StrapNew = (B.K.Count - off) / 3;

            // The hull submesh now holds only the generated blade, and trim holds the kept
            // triangles plus the straps.
            me.SubIndices[hull] = newIdx.ToArray(); me.SubIndices[trim] = B.K.ToArray();
            me.Pos = B.P.ToArray(); me.Nrm = B.N.ToArray(); me.Uv = B.U.ToArray();
            return "blade rebuilt " + R.BladeOld + " -> " + R.BladeNew + " tris (" + nets + " rows, rounded fore edge, vertical planks), "
                 + "straps " + R.StrapOld + " -> " + R.StrapNew + " tris (4 long tapered wrapped straps)";
        }

        // ---------- the gudgeons, tapered on their bases ---------------------
        // The gudgeon blocks in the post pinch towards their centre height and in towards the
        // post the further aft they sit; the rivet blocks move 0.20 m aft and 0.01 m inboard.
        static readonly float[] GudY = { -1.55f, -0.05f, 1.45f, 3.10f };
        /// <summary>
        /// Collects trim vertices near each GudY centre into two sets and then moves them in place;
        /// no triangles are added. Without a trim submesh nothing moves.
        /// </summary>
        static string Gudgeons(HfmModel m, HfmNode node, HfmStern.Result R)
        {
            var me = m.Meshes[node.Mesh]; var o = node.Pos;
            int trim = -1;
            for (int i = 0; i < me.SubMaterial.Count; i++) if (m.Materials[me.SubMaterial[i]].Name == "M_Knarr_Trim") trim = i;
            if (trim < 0) return "gudgeons: no Trim";
            Func<int, int, float> g = (v, k) => me.Pos[v * 3 + k] + o[k];
            var idx = me.SubIndices[trim];
            // Keyed by vertex, so a vertex shared by several matching triangles moves once.
            // Centres are at least 1.5 apart and the y window is ±0.065, so a triangle matches at
            // most one centre.
            var outV = new Dictionary<int, float>();   // vert -> gudgeon centre y
            var rivV = new Dictionary<int, float>();
            for (int t = 0; t + 2 < idx.Length; t += 3)
                foreach (float yc in GudY)
                {
                    bool inPost = true, onRiv = true; float maxx = 0;
                    for (int k = 0; k < 3; k++)
                    {
                        int v = idx[t + k]; float x = Math.Abs(g(v, 0)), y = g(v, 1), z = g(v, 2);
                        maxx = Math.Max(maxx, x);
                        // Block triangles must lie wholly in the post box and reach beyond |x|
                        // 0.19. Rivet triangles must lie in the thin shell from 0.199 to 0.236
                        // out, near z -17.0.
                        inPost &= x < 0.201f && z > -17.634998f && z < -16.945f && Math.Abs(y - yc) < 0.065f;
                        onRiv &= x > 0.199f && x < 0.236f && z > -17.040f && z < -16.960f && Math.Abs(y - yc) < 0.065f;
                    }
                    if (inPost && maxx > 0.19f) { for (int k = 0; k < 3; k++) outV[idx[t + k]] = yc; }
                    else if (onRiv) { for (int k = 0; k < 3; k++) rivV[idx[t + k]] = yc; }
                }
            foreach (var kp in outV)                   // taper in y towards the centre and in x towards the post
            {
                float x = g(kp.Key, 0), y = g(kp.Key, 1), z = g(kp.Key, 2);
                // cut rises from 0 at z = Lead to 1 at z = Lead + 0.68.
                float cut = Math.Max(0f, Math.Min(1f, (z - Lead) / 0.68f));
                // Example: cut 0 keeps bite 1; cut 0.5 gives 0.7; cut 0.9 gives 0.46 × 0.667 ≈
                // 0.31; cut 1 gives 0.4 × 0.12 = 0.048 of the vertex's distance from the centre
                // height.
                float bite = (1f - Thin * cut) * Math.Max(0.12f, Math.Min(1f, (1f - cut) / 0.15f));
                me.Pos[kp.Key * 3 + 1] = kp.Value + (y - kp.Value) * bite - o[1];
                float sgn = Math.Sign(x), ax = Math.Abs(x);
                // Only the part beyond DwX shrinks; for example, x 0.2 at cut 1 becomes 0.18 +
                // 0.02 × 0.3 = 0.186.
                if (ax > DwX) me.Pos[kp.Key * 3 + 0] = sgn * (DwX + (ax - DwX) * (1 - 0.7f * cut)) - o[0];
            }
            // Rivet vertices shift 0.20 toward -z and 0.01 toward the centreline, applied as
            // deltas on the local positions.
            foreach (var kp in rivV) { float x = g(kp.Key, 0); me.Pos[kp.Key * 3 + 2] -= 0.20f; me.Pos[kp.Key * 3 + 0] -= Math.Sign(x) * 0.010f; }
            // These count distinct vertices, not triangles.
            R.GudVerts = outV.Count; R.GudRivets = rivV.Count;
            return "gudgeons tapered (" + outV.Count + " verts, " + rivV.Count + " rivet verts moved aft; 0 tris)";
        }
    }
}
