/*
 * Cuts the old mast slabs and dais rail out of each hull LOD mesh's trim submesh and appends
 * procedurally built replacements to that submesh: a mast fish with cross bolts, a carved rail
 * with posts and balusters, and quarterdeck stair cheeks and nosings. Apply finds every qualifying
 * hull node, calls HfmClear.CutProps with the removal boxes shifted into the node's frame, copies
 * the mesh arrays into a Buf, then runs Fish, Rail and Stair in that order. Those builders share
 * the Buf and add vertices and triangles through Beam, Lathe, Post and Baluster, with V
 * coordinates mapped by Lane. The grown arrays are written back to the mesh, and LOD0 counts are
 * reported in a Result.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Ixrilio.Modules.Knarr
{
    /// Removes the old mast slabs and dais rail from the hull trim and splices in rebuilt detail.
    public static class HfmFit
    {
        // ---- constants ----
        private const float Hh = 3072f;
        /// <summary>
        /// Ship-space heights, Z stations and X offsets for the new detail. FishZ1 is derived from
        /// FishZ0, so the fish spans Z from -0.45 to 2.45.
        /// </summary>
        public const float Deck = 3.8f;
        public const float MastZ = 1.0f;
        public const float FishZ0 = -0.45f;
        public const float FishZ1 = FishZ0 + 2.9f;
        public const float DaisY = 5.55f;
        public const float RailZ = -14.585f;
        public const float SideX = 1.66f;
        public const float SideZ1 = -15.20f;
        public const float CapTop = 6.13f;
        public const float StairX0 = -2.51f, StairX1 = -1.30f;

        /// <summary>
        /// The V band of the trim texture that Lane maps into.
        /// </summary>
        private static readonly float WLo = 225f / 256f;
        private static readonly float WHi = 2810f / Hh;

        /// <summary>
        /// Only element 0 of each array is read, and Rail mirrors it by sign to place posts on both
        /// sides.
        /// </summary>
        public static readonly float[] InnerPostX = { 0.52f };
        public static readonly float[] OuterPostX = { 1.52f };

        // Props removed by their original extent.
        public static readonly float[][] OldSlabs = { new[] { -0.7f, 0.7f, 3.78f, 4.13f, 0.2f, 1.8f } };
        /// <summary>
        /// Each box is {xmin, xmax, ymin, ymax, zmin, zmax} in ship space, the same layout ToLocal
        /// expects for OldSlabs.
        /// </summary>
        public static readonly float[][] OldRail = {
            new[] { -1.6f, 1.6f, 5.52f, 6.29f, -14.670f, -14.50f },
            new[] { -1.68f, 1.68f, 5.545f, 6.03f, -14.64f, -14.53f },
            new[] { -1.72f, -1.61f, 5.545f, 6.10f, -15.22f, -14.53f },
            new[] { 1.61f, 1.72f, 5.545f, 6.10f, -15.22f, -14.53f }
        };

        /// <summary>
        /// TreadY and TreadZ are paired by index, one entry per nosing bar built by Stair.
        /// </summary>
        public static readonly float[] TreadY = { 4.060f, 4.320f, 4.580f, 4.840f };
        public static readonly float[] TreadZ = { -11.062f, -11.658f, -12.270f, -12.895f };

        /// <summary>
        /// SlabTris and RailTris count triangles removed from the LOD0 mesh, and the *New fields
        /// count triangles added there. Why holds either the early-exit reason or the final
        /// summary.
        /// </summary>
        public sealed class Result
        {
            public int SlabTris, RailTris, FishNew, RailNew, StairNew;
            public string Why = "";
        }

        /// <summary>
        /// Clamps s to [0,1] and maps it to a point between 4% and 96% of the way from WLo to WHi,
        /// so every generated V stays inside the trim band even at s = 0 or 1.
        /// </summary>
        private static float Lane(float s) => WLo + (WHi - WLo) * (0.04f + 0.92f * Math.Max(0f, Math.Min(1f, s)));

        /// Shifts ship-space boxes (X, Y and Z ranges) into a node's local frame.
        private static float[][] ToLocal(float[][] boxes, float[] off) =>
            boxes.Select(b => new[] { b[0] - off[0], b[1] - off[0], b[2] - off[1], b[3] - off[1], b[4] - off[2], b[5] - off[2] }).ToArray();

        // ---- mutable buffers ----
        private sealed class Buf
        {
            public List<float> P, N, U;
            public List<int> I;
            public int Wind = 1;
            /// <summary>
            /// The new vertex's index is the vertex count before the append, so indices stay valid
            /// for the existing mesh indices copied into I.
            /// </summary>
            public int V(float x, float y, float z, float[] n, float u, float v)
            {
                int i = P.Count / 3;
                P.Add(x); P.Add(y); P.Add(z);
                N.Add(n[0]); N.Add(n[1]); N.Add(n[2]);
                U.Add(u); U.Add(v);
                return i;
            }
            /// <summary>
            /// Drops near-degenerate triangles, where the squared cross-product length is under
            /// 1e-14. Otherwise it orders the triangle so that its geometric normal, multiplied by
            /// Wind, agrees with the sum of its three vertex normals, swapping b and c if needed.
            /// </summary>
            public void T(int a, int b, int c)
            {
                float[] Pv(int i) => new[] { P[i * 3], P[i * 3 + 1], P[i * 3 + 2] };
                float[] fn = Cross(Sub(Pv(b), Pv(a)), Sub(Pv(c), Pv(a)));
                if (Dot(fn, fn) < 1e-14f) return;
                float[] nsum = { N[a * 3] + N[b * 3] + N[c * 3],
                                 N[a * 3 + 1] + N[b * 3 + 1] + N[c * 3 + 1],
                                 N[a * 3 + 2] + N[b * 3 + 2] + N[c * 3 + 2] };
                if (Dot(fn, nsum) * Wind >= 0f) { I.Add(a); I.Add(b); I.Add(c); }
                else { I.Add(a); I.Add(c); I.Add(b); }
            }
            /// <summary>
            /// Each quad gets four fresh vertices sharing one normal, so faces are flat-shaded. The
            /// quad is split along a–c into a,b,c and a,c,d.
            /// </summary>
            public void Q(float[] a, float[] b, float[] c, float[] d, float[] n,
                          float[] ua, float[] ub, float[] uc, float[] ud)
            {
                int ia = V(a[0], a[1], a[2], n, ua[0], ua[1]);
                int ib = V(b[0], b[1], b[2], n, ub[0], ub[1]);
                int ic = V(c[0], c[1], c[2], n, uc[0], uc[1]);
                int id = V(d[0], d[1], d[2], n, ud[0], ud[1]);
                T(ia, ib, ic); T(ia, ic, id);
            }
        }

        // ---- entry ----
        public static Result Apply(HfmModel m)
        {
            // The Result is filled only from the LOD0 node. The other LODs are modified but not
            // counted.
            Result r = new Result();
            IEnumerable<HfmNode> hull = m.Nodes.Where(n =>
                n.Group == "body" && n.Mesh >= 0 && n.Name.StartsWith("body_LOD") && !n.Name.Contains("cutout"));
            foreach (HfmNode h in hull)
            {
                HfmMesh me = m.Meshes[h.Mesh];
                if (me.Uv == null || me.Nrm == null) continue;
                // The LOD comes from the last character of the node name: "2" gives 2, "1" gives
                // 1, and anything else gives 0.
                int lod = h.Name.EndsWith("2") ? 2 : (h.Name.EndsWith("1") ? 1 : 0);

                int trim = -1;
                // The loop does not break, so if several submaterials use M_Knarr_Trim, the last
                // one wins. Meshes without it are skipped.
                for (int ti = 0; ti < me.SubMaterial.Count; ti++)
                {
                    int mi = me.SubMaterial[ti];
                    if (mi >= 0 && mi < m.Materials.Count && m.Materials[mi].Name == "M_Knarr_Trim") trim = ti;
                }
                if (trim < 0) continue;

                // The boxes are shifted by the node's position before cutting, because the mesh
                // positions are in the node's local frame.
                int gA = HfmClear.CutProps(me, ToLocal(OldSlabs, h.Pos));
                int gB = HfmClear.CutProps(me, ToLocal(OldRail, h.Pos));
                if (lod == 0) { r.SlabTris = gA; r.RailTris = gB; }
                // If LOD0 has nothing left to cut, the method returns immediately and does not
                // touch any nodes after it. This keeps a second run from stacking another copy of
                // the detail.
                if (gA == 0 && gB == 0 && lod == 0) { r.Why = "old mast slabs / dais rail not found (already rebuilt)"; return r; }

                int[] sub = me.SubIndices[trim];
                float[] off = h.Pos;
                Func<int, float[]> Q = i => new[] { me.Pos[i * 3], me.Pos[i * 3 + 1], me.Pos[i * 3 + 2] };
                // Each trim triangle votes +1 or -1 by whether its geometric normal agrees with
                // its first vertex's normal. A non-negative total sets Wind to 1, so the new
                // triangles follow the mesh's majority winding.
                double vol = 0;
                for (int t = 0; t + 2 < sub.Length; t += 3)
                {
                    int i0 = sub[t], i1 = sub[t + 1], i2 = sub[t + 2];
                    float[] fn2 = Cross(Sub(Q(i1), Q(i0)), Sub(Q(i2), Q(i0)));
                    vol += Math.Sign(fn2[0] * me.Nrm[i0 * 3] + fn2[1] * me.Nrm[i0 * 3 + 1] + fn2[2] * me.Nrm[i0 * 3 + 2]);
                }

                // The lists start as copies of the whole mesh. New vertices are appended after the
                // existing ones, so indices in other submeshes stay valid, and only the trim
                // submesh's index list grows.
                var B = new Buf
                {
                    P = me.Pos.ToList(), N = me.Nrm.ToList(), U = me.Uv.ToList(),
                    I = sub.ToList(), Wind = vol >= 0 ? 1 : -1
                };

                // The details are laid out in ship space; shift them into the node's local frame.

                int mark0 = B.I.Count / 3;
                Fish(B, lod, -off[0], -off[1], -off[2]);
                int fishCount = B.I.Count / 3 - mark0;

                int mark1 = B.I.Count / 3;
                Rail(B, lod, -off[0], -off[1], -off[2]);
                int railCount = B.I.Count / 3 - mark1;

                int mark2 = B.I.Count / 3;
                Stair(B, lod, -off[0], -off[1], -off[2]);
                int stairCount = B.I.Count / 3 - mark2;

                if (lod == 0) { r.FishNew = fishCount; r.RailNew = railCount; r.StairNew = stairCount; }

                // The mesh is replaced with the grown arrays only after all three builders finish.
                me.Pos = B.P.ToArray(); me.Nrm = B.N.ToArray(); me.Uv = B.U.ToArray();
                me.SubIndices[trim] = B.I.ToArray();
            }
            // Reached after the loop, and overwrites Why with the LOD0 counts.
            r.Why = string.Format("mast slabs {0} tris -> one mast fish {1} tris; dais rail {2} tris -> carved rail {3} tris; " +
                                  "quarterdeck stair cheeks + nosings {4} tris (LOD0)",
              r.SlabTris, r.FishNew, r.RailTris, r.RailNew, r.StairNew);
            return r;
        }

        /// Half-width and height of the fish section along its length.
        private static float FishW(float t) => 0.14f + 0.48f * (float)Math.Pow(Math.Sin(Math.PI * t), 0.75);
        /// <summary>
        /// For example, at the middle (t = 0.5) the half-width is 0.62 and the height 0.31. At both
        /// ends (t = 0 or 1) they fall to 0.14 and 0.07.
        /// </summary>
        private static float FishH(float t) => 0.07f + 0.24f * (float)Math.Pow(Math.Sin(Math.PI * t), 0.65);

        private static void Fish(Buf B, int lod, float ox, float oy, float oz)
        {
            // The number of cross sections along the fish: 21, 9 or 3 by LOD.
            int N = lod == 0 ? 21 : (lod == 1 ? 9 : 3);
            // The flat underside sits 0.002 below Deck, shifted into local Y.
            float yb = Deck - 0.002f + oy;

            // Builds a six-point section at parameter t: two bottom corners, two upright sides,
            // and two chamfered top corners. The chamfer is 0.3 of the height, capped at 0.06. Z
            // advances 2.9 per unit of t from FishZ0.
            Func<float, float[][]> cs = t =>
            {
                float hw = FishW(t), hh = FishH(t);
                float ct = Math.Min(0.06f, 0.3f * hh);
                float z = FishZ0 + 2.9f * t + oz;
                return new[]
                {
                    new[] { -hw + ox, yb,       z },
                    new[] { -hw + ox, yb + hh - ct, z },
                    new[] { -hw + ct + ox, yb + hh, z },
                    new[] {  hw - ct + ox, yb + hh, z },
                    new[] {  hw + ox, yb + hh - ct, z },
                    new[] {  hw + ox, yb,       z }
                };
            };

            var prof = new List<float[][]>();
            var tt = new List<float>();
            for (int i = 0; i < N; i++)
            {
                // The easing packs sections toward both ends, where the width changes fastest.
                // With N = 3 the values are 0, 0.5 and 1. With N = 21 the second section sits at t
                // ≈ 0.006 instead of 0.05.
                float t = (i / (float)(N - 1));
                // cosine ease toward both ends
                t = 0.5f - 0.5f * (float)Math.Cos(Math.PI * t);
                prof.Add(cs(t));
                tt.Add(t);
            }

            // Five strips join consecutive section points (side, chamfer, top, chamfer, side). No
            // strip is built between the two bottom corners, so the underside stays open against
            // the deck.
            for (int i = 0; i + 1 < N; i++)
            {
                for (int k = 0; k < 5; k++)
                {
                    float[] p1 = prof[i][k], p2 = prof[i][k + 1], p3 = prof[i + 1][k + 1], p4 = prof[i + 1][k];
                    float[] nm = Norm(Cross(Sub(p2, p1), Sub(p4, p1)));
                    float[] ctr = new[] { (p1[0] + p3[0]) / 2f - ox, 0f, 0f };    // centroid X
                    // The top strip (k = 2) is forced to face +Y. The other strips are flipped
                    // unless they point away from the centreline in X, and the chamfers also get a
                    // +Y lean in that test.
                    if (k == 2 && nm[1] < 0) nm = Neg(nm);
                    else if (k != 2 && Dot(nm, new[] { ctr[0], k == 1 || k == 3 ? 1f : 0f, 0f }) < 0) nm = Neg(nm);
                    // U runs along Z at 0.42 per unit, and V takes one fifth of the trim band per
                    // strip.
                    float z0 = p1[2] * 0.42f, z1 = p3[2] * 0.42f;
                    float v0 = Lane(k / 5f), v1 = Lane((k + 1) / 5f);
                    B.Q(p1, p2, p3, p4, nm, new[] { z0, v0 }, new[] { z0, v1 }, new[] { z1, v1 }, new[] { z1, v0 });
                }
            }

            // Both ends are capped with normals along ∓Z, and a cross bolt is placed near each
            // end.
            foreach (int end in new[] { 0, N - 1 })
            {
                float[][] cr = prof[end];
                var nn = new[] { 0f, 0f, end == 0 ? -1f : 1f };
                var endUv = cr.Select(p => new[] { p[0] * 0.9f + 0.3f, Lane((p[1] - yb) / 0.31f) }).ToArray();
                // two quads close the end section
                B.Q(cr[0], cr[1], cr[4], cr[5], nn, endUv[0], endUv[1], endUv[4], endUv[5]);
                B.Q(cr[1], cr[2], cr[3], cr[4], nn, endUv[1], endUv[2], endUv[3], endUv[4]);

                // cross bolt near this end
                float ai = FishW(0) + 0.01f;
                // The bolt half-length of 0.15 is 0.01 wider than the 0.14 end half-width, and the
                // shank radius is 0.062. Centred 0.035 inside each end (Z -0.415 and 2.415), it
                // rests on yb because by = yb + radius.
                float an = 0.062f;
                float bz = (end == 0 ? -0.415f : 2.415f) + oz;
                float by = yb + an;

                // LOD2 gets no bolts. LOD1 uses 5 segments and LOD0 uses 12.
                int smallN = lod == 0 ? 12 : (lod == 1 ? 5 : 0);
                if (smallN > 0)
                {
                    // A cylinder shank along X. The ring has smallN + 1 vertices so the last one
                    // repeats the first at a different U, and its normals are radial in the YZ
                    // plane.
                    int[] inner = new int[smallN + 1], outer = new int[smallN + 1];
                    for (int j = 0; j <= smallN; j++)
                    {
                        double a = 2 * Math.PI * j / smallN;
                        float ca = (float)Math.Sin(a), sa = (float)Math.Cos(a);
                        float[] nru = { 0, ca, sa };
                        inner[j] = B.V(-ai + ox, by + an * ca, bz + an * sa, nru,
                            (float)(j / (double)smallN) * 0.5f, Lane(0.1f));
                        outer[j] = B.V(ai + ox, by + an * ca, bz + an * sa, nru,
                            (float)(j / (double)smallN) * 0.5f, Lane(0.9f));
                    }
                    for (int j = 0; j < smallN; j++) { B.T(inner[j], inner[j + 1], outer[j + 1]); B.T(inner[j], outer[j + 1], outer[j]); }
                    // On each face of the fish, a washer annulus is built from the shank radius
                    // down to a barrel rim, then the barrel end is fanned closed from a centre
                    // pushed 0.008 outward.
                    foreach (float side in new[] { -1f, 1f })
                    {
                        var opx = new[] { side, 0f, 0f };
                        float px = side * ai + ox;
                        int plate0 = B.V(px + side * 0.008f, by, bz, opx,
                            0.30f, Lane(0.5f));
                        int[] plate = new int[smallN + 1], barrel0 = new int[smallN + 1], barrel1 = new int[smallN + 1];
                        for (int j = 0; j <= smallN; j++)
                        {
                            double ap = 2 * Math.PI * j / smallN;
                            float apc = (float)Math.Sin(ap);
                            float acc = (float)Math.Cos(ap);
                            // The barrel radius grows from 0.45 to 0.55 of the shank radius around
                            // the ring.
                            float hw = an * (0.45f + 0.1f * j / smallN);
                            plate[j] = B.V(px, by + an * apc, bz + an * acc, opx,
                                0.3f + apc * 0.05f, Lane(0.5f + acc * 0.4f));
                            barrel0[j] = B.V(px, by + hw * apc, bz + hw * acc, opx,
                                0.3f + apc * 0.03f, Lane(0.5f + acc * 0.25f));
                            barrel1[j] = B.V(px + side * 0.008f, by + hw * apc, bz + hw * acc, opx,
                                0.3f + apc * 0.03f, Lane(0.5f + acc * 0.25f));
                        }
                        for (int j = 0; j < smallN; j++)
                        {
                            B.T(plate[j], plate[j + 1], barrel0[j + 1]); B.T(plate[j], barrel0[j + 1], barrel0[j]);
                            B.T(plate0, barrel1[j], barrel1[j + 1]);
                            // ring joining the two barrel rims
                            float[] endN = { 0, (float)Math.Sin(2 * Math.PI * (j + .5) / smallN), (float)Math.Cos(2 * Math.PI * (j + .5) / smallN) };
                            // The band between the two barrel rims gets its own vertices so that
                            // its radial normals don't blend with the washer's flat ±X normals.
                            int a0 = B.V(B.P[barrel0[j] * 3], B.P[barrel0[j] * 3 + 1], B.P[barrel0[j] * 3 + 2], endN, 0.20f, Lane(0.3f));
                            int a1 = B.V(B.P[barrel0[j + 1] * 3], B.P[barrel0[j + 1] * 3 + 1], B.P[barrel0[j + 1] * 3 + 2], endN, 0.25f, Lane(0.3f));
                            int a2 = B.V(B.P[barrel1[j + 1] * 3], B.P[barrel1[j + 1] * 3 + 1], B.P[barrel1[j + 1] * 3 + 2], endN, 0.25f, Lane(0.4f));
                            int a3 = B.V(B.P[barrel1[j] * 3], B.P[barrel1[j] * 3 + 1], B.P[barrel1[j] * 3 + 2], endN, 0.20f, Lane(0.4f));
                            B.T(a0, a1, a2); B.T(a0, a2, a3);
                        }
                    }
                }
            }
        }

        // ---- rail ----
        private static void Rail(Buf B, int lod, float ox, float oy, float oz)
        {
            // The top of the sill beam. Sill beams are centred 0.04 below it with half-height
            // 0.04, so their tops land exactly on it.
            float sill = DaisY + 0.555f; // 6.105
            // The three X spans across the rail: between the inner posts, and from each outer post
            // out to ±1.66, the mirror of SideX.
            var sets = new List<(float, float)>
            {
                (-InnerPostX[0], InnerPostX[0]),
                (-1.66f, -OuterPostX[0]),
                (OuterPostX[0], SideX)
            };
            foreach ((float x0, float x1) in sets)
            {
                // LOD2 keeps only the sill beam. The cap rail is centred 0.0125 under CapTop with
                // half-height 0.0125, so its top is CapTop, and the mid rail sits 0.51 lower.
                Beam(B, lod, new[] { x0 + ox, sill - 0.04f + oy, RailZ + oz }, new[] { x1 + ox, sill - 0.04f + oy, RailZ + oz }, 0.05f, 0.04f, 0.006f);
                if (lod != 2)
                {
                    Beam(B, lod, new[] { x0 + ox, CapTop - 0.0125f + oy, RailZ + oz }, new[] { x1 + ox, CapTop - 0.0125f + oy, RailZ + oz }, 0.065f, 0.0125f, 0.008f);
                    Beam(B, lod, new[] { x0 + ox, CapTop - 0.51f + oy, RailZ + oz }, new[] { x1 + ox, CapTop - 0.51f + oy, RailZ + oz }, 0.035f, 0.025f, 0.005f);
                    // The spacing target is 0.16. For an outer span, 0.14 / 0.16 = 0.875 rounds to
                    // 1, giving n = 0, so those spans get no balusters. Balusters are spaced
                    // evenly at i/(n + 1) and are built only for LOD0.
                    int n = (int)Math.Round((x1 - x0) / 0.16f) - 1;
                    if (lod == 0)
                        for (int i = 1; i <= n; i++) Baluster(B, lod, x0 + (x1 - x0) * i / (n + 1) + ox, RailZ + oz, oy);
                }
            }
            // The side returns run along Z at x = ±SideX, from RailZ to SideZ1. Four posts per
            // side are built at every LOD: inner, outer, corner and aft end.
            foreach (float s in new[] { -1f, 1f })
            {
                float gx = s * SideX + ox;
                Beam(B, lod, new[] { gx, sill - 0.04f + oy, RailZ + oz }, new[] { gx, sill - 0.04f + oy, SideZ1 + oz }, 0.05f, 0.04f, 0.006f);
                Post(B, lod, s * InnerPostX[0] + ox, RailZ + oz, oy);
                Post(B, lod, s * OuterPostX[0] + ox, RailZ + oz, oy);
                Post(B, lod, gx, RailZ + oz, oy);
                Post(B, lod, gx, SideZ1 + oz, oy);
                if (lod != 2)
                {
                    // The side cap starts 0.0325 (half the cap width of 0.065) past RailZ, so it
                    // meets the cross cap rather than overlapping it.
                    Beam(B, lod, new[] { gx, CapTop - 0.0125f + oy, RailZ + 0.0325f + oz }, new[] { gx, CapTop - 0.0125f + oy, SideZ1 + oz }, 0.065f, 0.0125f, 0.008f);
                    Beam(B, lod, new[] { gx, CapTop - 0.51f + oy, RailZ + oz }, new[] { gx, CapTop - 0.51f + oy, SideZ1 + oz }, 0.035f, 0.025f, 0.005f);
                    // Three balusters sit at the quarter points of each side return, built only at
                    // LOD0.
                    if (lod == 0)
                        for (int k = 1; k <= 3; k++) Baluster(B, lod, gx, RailZ + (SideZ1 - RailZ) * k / 4f + oz, oy);
                }
            }
        }

        // ---- quarterdeck stairs ----
        private static void Stair(Buf B, int lod, float ox, float oy, float oz)
        {
            // A straight line through the tread nosings. At z = -11.062 it gives 4.06 (TreadY[0]),
            // and at TreadZ[3] = -12.895 it gives about 4.84 (TreadY[3]).
            Func<float, float> nose = z => 4.06f + (-11.062f - z) * 0.42553198f;
            // LOD2 gets no stair detail. At other LODs, each cheek is 0.44 tall and centred 0.22
            // below nose + 0.06, so its top edge stays 0.06 above the nosing line from z -11.0 to
            // -13.55.
            if (lod == 2) return;

            // outer cheek strings
            foreach (float x in new[] { -2.545f, -1.265f })
                Beam(B, lod, new[] { x + ox, nose(-11.0f) + 0.06f - 0.22f + oy, -11.0f + oz }, new[] { x + ox, nose(-13.55f) + 0.06f - 0.22f + oy, -13.55f + oz }, 0.035f, 0.22f, 0.008f);

            // LOD1 stops after the cheeks. For LOD0, each nosing bar is square (no chamfer), with
            // its top 0.006 above its tread and its Z 0.012 past the tread station.
            if (lod != 0) return;

            // nosing bars
            for (int i = 0; i < TreadY.Length; i++)
                Beam(B, lod, new[] { StairX0 + ox, TreadY[i] - 0.02f + oy, TreadZ[i] + 0.012f + oz }, new[] { StairX1 + ox, TreadY[i] - 0.02f + oy, TreadZ[i] + 0.012f + oz }, 0.028f, 0.026f, 0f);
        }

        // ---------- profile stacks ----------
        private static void Post(Buf B, int lod, float cx, float cz, float oy)
        {
            // The profile gives (height above the sill top, radius) pairs. The last ring has
            // radius 0, so the LOD0 and LOD1 posts close to a point at 0.705.
            float y0 = 5.545f + oy; // sill top 5.545
            var prof = new List<(float, float)>
            {
                (0.000f, 0.075f), (0.160f, 0.075f), (0.210f, 0.050f), (0.280f, 0.064f), (0.380f, 0.044f),
                (0.400f, 0.052f), (0.420f, 0.044f), (0.605f, 0.060f), (0.625f, 0.030f),
                (0.665f, 0.046f), (0.705f, 0.000f)
            };
            // The segment counts are 10, 5 and 4. LOD2 uses a two-ring straight taper with an open
            // top, and LOD1 keeps four key rings.
            int K = lod == 0 ? 10 : (lod == 1 ? 5 : 4);
            if (lod == 2) prof = new List<(float, float)> { (0.000f, 0.070f), (0.680f, 0.050f) };
            else if (lod == 1) prof = new List<(float, float)>
            {
                (0.000f, 0.075f), (0.210f, 0.050f), (0.605f, 0.060f), (0.705f, 0.000f)
            };
            // Only at LOD0 are the two lowest rings squared to form a plinth.
            Lathe(B, cx, cz, y0, prof, K, lod == 0 ? 2 : 0);
        }

        private static void Baluster(Buf B, int lod, float cx, float cz, float oy)
        {
            // Balusters start 0.1 above the post base and are 0.38 tall. LOD0 gets a turned
            // five-ring profile and other LODs a plain taper, all with 6 segments.
            float y0 = 5.645f + oy, t = 0.38f;
            List<(float, float)> prof = lod != 0
                ? new List<(float, float)> { (0f, 0.022f), (t, 0.018f) }
                : new List<(float, float)> { (0, 0.024f), (0.05f, 0.016f), (0.16f, 0.030f), (0.26f, 0.016f), (t, 0.022f) };
            Lathe(B, cx, cz, y0, prof, 6, 0);
        }

        /// <summary>
        /// Revolves a (dy, rr) profile about the vertical line through (cx, cz). The first sq rings
        /// are squared. U wraps 0 to 0.8 around the ring, and V follows arc length along the
        /// profile.
        /// </summary>
        private static void Lathe(Buf B, float cx, float cz, float y0, List<(float dy, float rr)> prof, int K, int sq)
        {
            int M = prof.Count;
            int[,] vi = new int[M, K + 1];
            float total = 0;
            var st = new float[M]; // 0..1 along-curve arc-length coordinate (u-axis)
            // st[i] is the cumulative profile length up to ring i. Dividing by total (floored at
            // 1e-4) gives V from 0 at the base to 1 at the top.
            for (int i = 1; i < M; i++)
            {
                float d = (float)Math.Sqrt(Math.Pow(prof[i].dy - prof[i - 1].dy, 2) + Math.Pow(prof[i].rr - prof[i - 1].rr, 2));
                total += d; st[i] = total;
            }
            for (int i = 0; i < M; i++)
            {
                float r = prof[i].rr;
                // Central differences, falling back to one-sided ones at the first and last rings,
                // give the profile slope used to tilt each ring's normal.
                float dr = (i + 1 < M ? prof[i + 1].rr : prof[i].rr) - (i > 0 ? prof[i - 1].rr : prof[i].rr);
                float dh = (i + 1 < M ? prof[i + 1].dy : prof[i].dy) - (i > 0 ? prof[i - 1].dy : prof[i].dy);
                for (int j = 0; j <= K; j++)
                {
                    // j runs to K inclusive so the seam vertex repeats with U = 0.8. The π/4
                    // offset turns the ring so the squared rings have faces aligned with the X and
                    // Z axes.
                    double ang = 2 * Math.PI * j / K + Math.PI / 4.0;
                    float x, y;
                    if (i < sq)
                    {
                        // square-on-circle mapping for the lowest rings
                        double cc = Math.Cos(ang), ss = Math.Sin(ang), k = Math.Max(Math.Abs(cc), Math.Abs(ss));
                        // Dividing by max(|cos|, |sin|) pushes each point out to a square of
                        // half-side r. For example, at 45° that would be r/0.707 ≈ 1.41r, which is
                        // clipped to 1.30r, so corners come out bevelled.
                        float sc = (float)(r / k);
                        if (sc > r * 1.30f) sc = (float)(r * 1.30f);
                        cc *= sc; ss *= sc;
                        float[] n0 = Norm(new float[] { (float)cc, 0, (float)ss });
                        vi[i, j] = B.V(cx + (float)cc, y0 + prof[i].dy, cz + (float)ss, n0, j / (float)K * 0.8f, Lane(st[i] / Math.Max(1e-4f, total)));
                        continue;
                    }
                    x = (float)Math.Cos(ang);
                    y = (float)Math.Sin(ang);
                    // The normal is perpendicular to the profile slope: it tilts up where the
                    // radius shrinks and down where it grows. A ring with no slope in either
                    // direction falls back to a horizontal radial normal.
                    float[] n = Norm(new float[] { x * dh, -dr, y * dh });
                    if (dh < 1e-5f && dr == 0) n = new[] { x, 0, y };
                    vi[i, j] = B.V(cx + r * x, y0 + prof[i].dy, cz + r * y, n, j / (float)K * 0.8f, Lane(st[i] / Math.Max(1e-4f, total)));
                }
            }
            // Quads join each ring to the next, and T fixes the winding.
            for (int i = 0; i + 1 < M; i++)
                for (int j = 0; j < K; j++)
                {
                    B.T(vi[i, j], vi[i, j + 1], vi[i + 1, j + 1]);
                    B.T(vi[i, j], vi[i + 1, j + 1], vi[i + 1, j]);
                }
        }

        // ---------- beams ----------
        private static void Beam(Buf B, int lod, float[] p, float[] q, float hw, float hh, float ch)
        {
            // The section frame uses world up, so beams must not run vertically. A vertical run
            // would make the cross product zero, and Norm would substitute (0,1,0). hw and hh are
            // half-sizes along side and up.
            float[] t = Norm(Sub(q, p));
            float[] up = { 0, 1, 0 };
            float[] side = Norm(Cross(t, up));
            // LOD1 and LOD2 drop the chamfer, so the section is a 4-point rectangle instead of an
            // 8-point chamfered octagon.
            if (lod >= 1) ch = 0f;
            var sec = ch > 0
                ? new (float, float)[] { (-hw + ch, hh), (hw - ch, hh), (hw, hh - ch), (hw, -hh + ch), (hw - ch, -hh), (-hw + ch, -hh), (-hw, -hh + ch), (-hw, hh - ch) }
                : new (float, float)[] { (-hw, hh), (hw, hh), (hw, -hh), (-hw, -hh) };
            float[] edq(float[] o, (float, float) c)
                => new[] { o[0] + side[0] * c.Item1 + up[0] * c.Item2, o[1] + side[1] * c.Item1 + up[1] * c.Item2, o[2] + side[2] * c.Item1 + up[2] * c.Item2 };

            float len = Len(Sub(q, p));
            // U starts from the beam's start position (x + z) and advances by length at 0.42 per
            // unit, matching the fish's U scale.
            float u0 = (p[0] + p[2]) * 0.42f, u1 = u0 + len * 0.42f;

            for (int i = 0; i < sec.Length; i++)
            {
                var c = sec[i];
                var c2 = sec[(i + 1) % sec.Length];
                float[] a0 = edq(p, c), a1 = edq(p, c2), a2 = edq(q, c2), a3 = edq(q, c);
                var mid = new float[] { (c.Item1 + c2.Item1) / 2, (c.Item2 + c2.Item2) / 2 };
                // Each face's normal points from the section centre toward the midpoint of that
                // face's edge.
                float[] n = Norm(new[] { side[0] * mid[0] + up[0] * mid[1], side[1] * mid[0] + up[1] * mid[1], side[2] * mid[0] + up[2] * mid[1] });
                float v0 = Lane(i / (float)sec.Length), v1 = Lane((i + 1) / (float)sec.Length);
                B.Q(a0, a1, a2, a3, n, new[] { u0, v0 }, new[] { u0, v1 }, new[] { u1, v1 }, new[] { u1, v0 });
            }
            // Both ends are closed by a fan from the centre, with normals along -t at p and +t at
            // q.
            foreach ((float[] o, float s) in new[] { (p, -1f), (q, 1f) })
            {
                float[][] pts = sec.Select(c => edq(o, c)).ToArray();
                int c0 = B.V(o[0], o[1], o[2], new[] { t[0] * s, t[1] * s, t[2] * s }, 0.3f, Lane(0.5f));
                int[] ci = pts.Select((pt, i) => B.V(pt[0], pt[1], pt[2], new[] { t[0] * s, t[1] * s, t[2] * s },
                                                     0.3f + sec[i].Item1, Lane(0.5f + sec[i].Item2 * 4f))).ToArray();
                for (int i = 0; i < ci.Length; i++)
                    B.T(c0, ci[i], ci[(i + 1) % ci.Length]);
            }
        }

        // ---------- vector helpers ----------
        static float[] Pv(HfmMesh me, int i) => new[] { me.Pos[i * 3], me.Pos[i * 3 + 1], me.Pos[i * 3 + 2] };
        static float[] Sub(float[] a, float[] b) => new[] { a[0] - b[0], a[1] - b[1], a[2] - b[2] };
        static float[] Neg(float[] a) => new[] { -a[0], -a[1], -a[2] };
        static float Dot(float[] a, float[] b) => a[0] * b[0] + a[1] * b[1] + a[2] * b[2];
        static float Len(float[] a) => (float)Math.Sqrt((double)Dot(a, a));
        /// <summary>
        /// Vectors shorter than 1e-9 normalise to +Y instead of dividing by near zero.
        /// </summary>
        static float[] Norm(float[] a)
        {
            float l = Len(a);
            return l < 1e-9f ? new[] { 0f, 1f, 0f } : new[] { a[0] / l, a[1] / l, a[2] / l };
        }
        static float[] Cross(float[] a, float[] b) => new[]
        {
            a[1] * b[2] - a[2] * b[1], a[2] * b[0] - a[0] * b[2], a[0] * b[1] - a[1] * b[0]
        };
    }
}
