/*
 * Turns a look's list of parts into mesh buffers for rendering. Build sends each part, by its
 * shape, to one generator. Each generator works out local-space polygons for that part and passes
 * them to Data through Poly, Face, Tri or Quad. Those methods rotate each point by the part's
 * Euler angles, offset it by Pos, append the vertex, normal and UV, and add triangle indices to
 * the submesh for the part's material. Part order sets vertex order and the order in which
 * submeshes first appear. Triangulate is a public ear-clipper that Prism uses for its caps.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Ixrilio.Core
{
    /// <summary>Builds mesh data for a look's parts: positions, normals and UVs, with one
    /// triangle list (submesh) per material.</summary>
    public static class StoreMesh
    {
        /// <summary>
        /// Accumulating mesh buffer shared by every part of one look. Mats and Tris are parallel
        /// lists: Tris[i] holds the triangle indices for the material named Mats[i].
        /// </summary>
        public sealed class Data
        {
            public readonly List<string> Mats = new List<string>();
            /// <summary>
            /// The add methods always append to V, N and UV together, so the three lists stay the
            /// same length and one index addresses one vertex in each.
            /// </summary>
            public readonly List<Vector3> V = new List<Vector3>();
            public readonly List<Vector3> N = new List<Vector3>();
            public readonly List<Vector2> UV = new List<Vector2>();
            public readonly List<List<int>> Tris = new List<List<int>>();

            /// <summary>
            /// Returns the triangle list for a material, creating a new submesh the first time a
            /// name is seen. The search is a linear IndexOf, so parts that share a name share one
            /// submesh.
            /// </summary>
            private List<int> T(string mat)
            {
                int i = Mats.IndexOf(mat);
                if (i < 0) { Mats.Add(mat); Tris.Add(new List<int>()); i = Mats.Count - 1; }
                return Tris[i];
            }

            /// <summary>
            /// Appends a polygon whose corners all share normal n and fans it from its first
            /// corner, so k points give k-2 triangles. Winding is used as given, so callers order
            /// loc themselves, as Box and the cylinder caps do. uv needs at least loc.Count
            /// entries.
            /// </summary>
            internal void Poly(StoreArt.Part p, List<Vector3> loc, Vector3 n, List<Vector2> uv)
            {
                List<int> ti = T(p.Mat);
                // Index that the first new vertex will get; the fan indices are offsets from it.
                int b = V.Count;
                for (int i = 0; i < loc.Count; i++)
                {
                    V.Add(p.Pos + StoreArt.Rot(p.Euler, loc[i]));
                    N.Add(StoreArt.Rot(p.Euler, n));
                    UV.Add(uv[i]);
                }
                // Fan triangles (b, b+i, b+i+1); for four points that is (b, b+1, b+2) and (b,
                // b+2, b+3).
                for (int i = 1; i + 1 < loc.Count; i++) { ti.Add(b); ti.Add(b + i); ti.Add(b + i + 1); }
            }

            internal void Face(StoreArt.Part p, Vector3[] v, Vector3[] n, Vector2[] uv)
            {
                // Flip winding when the geometry's own normal disagrees with its declared shading
                // normal.
                List<int> ti = T(p.Mat);
                // Base index of this face's vertices, taken before any are added.
                int b = V.Count;
                // This is a sum, not a mean, because only its direction matters for the sign test
                // below.
                Vector3 avg = Vector3.zero; foreach (Vector3 nv in n) avg += nv;
                Vector3 gn = Vector3.zero;
                // Summing the fan triangles' cross products gives a vector along the face's
                // geometric normal, whose direction follows the given vertex order.
                for (int i = 1; i + 1 < v.Length; i++) gn += Vector3.Cross(v[i] - v[0], v[i + 1] - v[0]);
                // The flip happens only when the dot product is strictly negative; a geometric
                // normal at right angles to the shading normals keeps the given order.
                bool flip = Vector3.Dot(gn, avg) < 0;
                for (int i = 0; i < v.Length; i++)
                {
                    V.Add(p.Pos + StoreArt.Rot(p.Euler, v[i]));
                    N.Add(StoreArt.Rot(p.Euler, n[i]).normalized);
                    UV.Add(uv[i]);
                }
                for (int i = 1; i + 1 < v.Length; i++)
                {
                    ti.Add(b);
                    // Swapping the last two indices of every fan triangle reverses each one's
                    // orientation and keeps b as the pivot.
                    if (!flip) { ti.Add(b + i); ti.Add(b + i + 1); } else { ti.Add(b + i + 1); ti.Add(b + i); }
                }
            }

            /// <summary>
            /// Single triangle with one normal at all three corners, sent through Face so its
            /// winding still follows n.
            /// </summary>
            internal void Tri(StoreArt.Part p, Vector3 a, Vector3 b, Vector3 c, Vector3 n,
                              Vector2 ua, Vector2 ub, Vector2 uc)
            {
                Face(p, new[] { a, b, c }, new[] { n, n, n }, new[] { ua, ub, uc });
            }

            /// <summary>
            /// Adds a quad a-b-c-d split along the a-c diagonal. Unlike Face, it tests winding on
            /// triangle a-b-c only, and it does not normalise the normals.
            /// </summary>
            internal void Quad(StoreArt.Part p, Vector3 a, Vector3 b, Vector3 c, Vector3 d,
                               Vector3 na, Vector3 nb, Vector3 nc, Vector3 nd,
                               Vector2 ua, Vector2 ub, Vector2 uc, Vector2 ud)
            {
                List<int> ti = T(p.Mat);
                int b0 = V.Count;
                // Per-vertex normals vary across a bevelled face: use their sum for winding.
                Vector3 sumN = na + nb + nc + nd;
                bool flip = Vector3.Dot(Vector3.Cross(b - a, c - a), sumN) < 0;
                void Add(Vector3 v, Vector3 n, Vector2 uv)
                {
                    V.Add(p.Pos + StoreArt.Rot(p.Euler, v));
                    N.Add(StoreArt.Rot(p.Euler, n));
                    UV.Add(uv);
                }
                Add(a, na, ua); Add(b, nb, ub); Add(c, nc, uc); Add(d, nd, ud);
                // Triangles (a,b,c) and (a,c,d), or the same two with their last pair swapped when
                // flip is set.
                if (!flip) { ti.Add(b0); ti.Add(b0 + 1); ti.Add(b0 + 2); ti.Add(b0); ti.Add(b0 + 2); ti.Add(b0 + 3); }
                else { ti.Add(b0); ti.Add(b0 + 2); ti.Add(b0 + 1); ti.Add(b0); ti.Add(b0 + 3); ti.Add(b0 + 2); }
            }
        }

        /// <summary>
        /// Builds one Data holding every part of the look, in list order. Any shape not matched by
        /// an earlier test falls through to Ring.
        /// </summary>
        public static Data Build(StoreArt.Look look)
        {
            Data D = new Data();
            foreach (StoreArt.Part p in look.Parts)
            {
                if (p.Shape == StoreArt.Shape.Box) Box(D, p);
                else if (p.Shape == StoreArt.Shape.Cyl) Cyl(D, p);
                else if (p.Shape == StoreArt.Shape.Lathe) Lathe(D, p);
                else if (p.Shape == StoreArt.Shape.Prism) Prism(D, p);
                else if (p.Shape == StoreArt.Shape.Rock) Rock(D, p);
                else if (p.Shape == StoreArt.Shape.Mound) Mound(D, p);
                else if (p.Shape == StoreArt.Shape.Drape) Drape(D, p);
                else if (p.Shape == StoreArt.Shape.Sheet) Sheet(D, p);
                else if (p.Shape == StoreArt.Shape.Loft) Loft(D, p);
                else if (p.Shape == StoreArt.Shape.Ribbon) Ribbon(D, p);
                else Ring(D, p);
            }
            return D;
        }

        // Map two in-plane axes to UV by the face axis; longer world axis runs along the image's
        // "length" so grain/engraving direction is predictable for plates and webbing.
        private static Vector2 Uv(StoreArt.Part p, Vector3 v, Vector3 n)
        {
            // The face axis f is the normal's largest absolute component, with ties going to x and
            // then y. For n=(0,1,0), f=1, u=0 (x) and t=2 (z). If Size.z is larger than Size.x,
            // the swap makes u=z and t=x. Position maps to UV at 0.5 per unit plus UvOff.
            Vector3 a = new Vector3(Mathf.Abs(n.x), Mathf.Abs(n.y), Mathf.Abs(n.z));
            int f = a.x >= a.y && a.x >= a.z ? 0 : a.y >= a.z ? 1 : 2;
            int u = f == 0 ? 1 : 0, t = f == 2 ? 1 : 2;
            // The swap happens only when the t size is strictly larger, so equal sizes keep the
            // default axis order.
            if (p.Size[t] > p.Size[u]) { int s = u; u = t; t = s; }
            return new Vector2(v[u] * 0.5f + p.UvOff.x, v[t] * 0.5f + p.UvOff.y);
        }

        /// <summary>
        /// Visits the 26 neighbours of a 3x3x3 direction grid. One non-zero axis gives one of 6
        /// faces, two give one of 12 bevel strips, and three give one of 8 corner triangles. With
        /// no bevel, only the 6 faces are made.
        /// </summary>
        private static void Box(Data d, StoreArt.Part p)
        {
            Vector3 h = p.Size * 0.5f;
            // The bevel stays below 90% of the smallest half-extent. For example, Size (1, 0.2,
            // 0.4) gives h=(0.5, 0.1, 0.2), so a Bevel of 0.2 becomes 0.09.
            float B = Mathf.Clamp(p.Bevel, 0f, Mathf.Min(h.x, Mathf.Min(h.y, h.z)) * 0.9f);
            // Inner half-extents where the flat faces stop and the bevel strips begin.
            Vector3 c = h - Vector3.one * B;
            List<Vector3> loc = new List<Vector3>(4);
            List<Vector2> luv = new List<Vector2>(4);
            for (int ax = -1; ax <= 1; ax++)
                for (int ay = -1; ay <= 1; ay++)
                    for (int az = -1; az <= 1; az++)
                    {
                        int nz = (ax != 0 ? 1 : 0) + (ay != 0 ? 1 : 0) + (az != 0 ? 1 : 0);
                        // Skips the centre direction, and skips edges and corners when there is no
                        // bevel.
                        if (nz == 0 || (B <= 0 && nz > 1)) continue;
                        Vector3 s = new Vector3(ax, ay, az);
                        loc.Clear();
                        if (nz == 1)
                        {
                            // u and t are the two axes that follow f cyclically, so each face quad
                            // spans the other two axes.
                            int f = ax != 0 ? 0 : (ay != 0 ? 1 : 2), u = (f + 1) % 3, t = (f + 2) % 3;
                            foreach ((int su, int st) in new[] { (-1, -1), (1, -1), (1, 1), (-1, 1) })
                            {
                                Vector3 v = new Vector3();
                                // The face lies at the full half-extent along f but only reaches c
                                // in the other axes, which leaves a margin of B for the strips.
                                v[f] = s[f] * h[f]; v[u] = su * c[u]; v[t] = st * c[t];
                                loc.Add(v);
                            }
                        }
                        else if (nz == 2)
                        {
                            // r and w are the two non-zero axes, and e is the zero axis that the
                            // edge strip runs along.
                            int r = -1, w = -1, e = -1;
                            for (int i = 0; i < 3; i++)
                            {
                                if (s[i] == 0) e = i; else if (r < 0) r = i; else w = i;
                            }
                            foreach ((bool side, int sb) in new[] { (true, -1), (true, 1), (false, 1), (false, -1) })
                            {
                                Vector3 v = new Vector3();
                                // The two side=true corners lie on face r's border (full h along
                                // r, inset c along w), and the side=false corners lie on face w's
                                // border, so the strip joins the two faces.
                                v[r] = s[r] * (side ? h[r] : c[r]);
                                v[w] = s[w] * (side ? c[w] : h[w]);
                                v[e] = sb * c[e];
                                loc.Add(v);
                            }
                        }
                        else
                        {
                            // Each corner-triangle point sits at the inner corner c but is pushed
                            // out to the full h along one axis, so the triangle meets the ends of
                            // the three strips that meet there.
                            for (int i = 0; i < 3; i++)
                            {
                                Vector3 v = new Vector3(s.x * c.x, s.y * c.y, s.z * c.z);
                                v[i] = s[i] * h[i];
                                loc.Add(v);
                            }
                        }
                        // Diagonal normal, for example (1,1,0)/√2 for an edge strip or (1,1,1)/√3
                        // for a corner.
                        Vector3 n = s.normalized;
                        // enforce outward winding
                        if (Vector3.Dot(Vector3.Cross(loc[1] - loc[0], loc[2] - loc[0]), n) < 0) loc.Reverse();
                        luv.Clear();
                        // UVs are computed after any reversal so each UV stays paired with its
                        // point.
                        foreach (Vector3 v in loc) luv.Add(Uv(p, v, n));
                        d.Poly(p, loc, n, luv);
                    }
        }

        /// <summary>
        /// Side count by diameter: at least 0.2 gives 24, at least 0.05 gives 12, and anything
        /// smaller gives 8. A diameter of 0.1 gives 12.
        /// </summary>
        private static int Sides(float diam) { return diam >= 0.2f ? 24 : diam >= 0.05f ? 12 : 8; }

        /// <summary>
        /// Cylinder along local Y with radius Size.x/2 and height Size.y. Size.z is not read here.
        /// Each side quad uses the two radial edge directions as normals so the wall shades
        /// smoothly, and each end is one polygon.
        /// </summary>
        private static void Cyl(Data d, StoreArt.Part p)
        {
            float r = p.Size.x / 2, hh = p.Size.y / 2;
            int seg = Sides(p.Size.x);
            float circ = 2 * Mathf.PI * r;
            for (int i = 0; i < seg; i++)
            {
                float t0 = i * 2 * Mathf.PI / seg, t1 = (i + 1) * 2 * Mathf.PI / seg;
                Vector3 n0 = new Vector3(Mathf.Cos(t0), 0, Mathf.Sin(t0));
                Vector3 n1 = new Vector3(Mathf.Cos(t1), 0, Mathf.Sin(t1));
                // U is arc length at 0.5 per unit. With r=0.1 and 24 sides, the circumference is
                // about 0.628, so each quad spans about 0.013 in U.
                float u0 = circ * i / seg * 0.5f + p.UvOff.x, u1 = circ * (i + 1) / seg * 0.5f + p.UvOff.x;
                d.Quad(p, n0 * r + Vector3.down * hh, n1 * r + Vector3.down * hh,
                       n1 * r + Vector3.up * hh, n0 * r + Vector3.up * hh,
                       n0, n1, n1, n0,
                       new Vector2(u0, -hh * 0.5f), new Vector2(u1, -hh * 0.5f),
                       new Vector2(u1, hh * 0.5f), new Vector2(u0, hh * 0.5f));
            }
            foreach (float s in new[] { -1f, 1f })
            {
                List<Vector3> loc = new List<Vector3>();
                List<Vector2> u = new List<Vector2>();
                Vector3 n = new Vector3(0, s, 0);
                for (int i = 0; i < seg; i++)
                {
                    float t = i * 2 * Mathf.PI / seg;
                    Vector3 v = new Vector3(Mathf.Cos(t) * r, s * hh, Mathf.Sin(t) * r);
                    loc.Add(v);
                    // Cap UVs are a planar projection of local x and z.
                    u.Add(new Vector2(v.x * 0.5f + p.UvOff.x, v.z * 0.5f + p.UvOff.y));
                }
                // wind each cap so it faces outwards
                if (Vector3.Dot(Vector3.Cross(loc[1] - loc[0], loc[2] - loc[0]), n) < 0) { loc.Reverse(); u.Reverse(); }
                d.Poly(p, loc, n, u);
            }
        }

        /// <summary>
        /// Tube about Y. Its outer radius is Size.x/2, its wall thickness is Size.z and its height
        /// is Size.y. Each segment adds four quads: outer wall, inner wall, and top and bottom
        /// annuli. Quad sets the winding of each from its normals.
        /// </summary>
        private static void Ring(Data d, StoreArt.Part p)
        {
            // Same 0.5-per-unit scaling plus UvOff as U2.
            Vector2 U(float u, float v) => new Vector2(u * 0.5f + p.UvOff.x, v * 0.5f + p.UvOff.y);
            float r = p.Size.x / 2f;
            // The inner radius never drops below 0.001. For example, Size.x 0.1 with Size.z 0.02
            // gives r=0.05 and ir=0.03, and Size.z 0.06 gives ir=0.001.
            float ir = Mathf.Max(0.001f, r - p.Size.z);
            float hh = p.Size.y / 2f;
            int seg = Sides(p.Size.x);
            for (int i = 0; i < seg; i++)
            {
                float t0 = i * 2 * Mathf.PI / seg, t1 = (i + 1) * 2 * Mathf.PI / seg;
                Vector3 a = new Vector3(Mathf.Cos(t0), 0, Mathf.Sin(t0));
                Vector3 b = new Vector3(Mathf.Cos(t1), 0, Mathf.Sin(t1));
                // U is arc length at the outer radius, and the inner wall reuses the same U
                // values.
                float u0 = r * t0, u1 = r * t1;
                d.Quad(p, a * r + Vector3.down * hh, b * r + Vector3.down * hh,
                       b * r + Vector3.up * hh, a * r + Vector3.up * hh, a, b, b, a,
                       U(u0, -hh), U(u1, -hh), U(u1, hh), U(u0, hh));
                // Negated radial normals point the inner wall's faces towards the axis.
                d.Quad(p, a * ir + Vector3.down * hh, b * ir + Vector3.down * hh,
                       b * ir + Vector3.up * hh, a * ir + Vector3.up * hh, -a, -b, -b, -a,
                       U(u0, -hh), U(u1, -hh), U(u1, hh), U(u0, hh));
                foreach (float s in new[] { -1f, 1f })
                {
                    Vector3 n = new Vector3(0, s, 0);
                    // Corners go inner → outer at angle a, then outer → inner at angle b. V on the
                    // annulus is the radius, so the texture runs radially.
                    d.Quad(p, a * ir + n * hh, a * r + n * hh, b * r + n * hh, b * ir + n * hh, n, n, n, n,
                           U(u0, ir), U(u0, r), U(u1, r), U(u1, ir));
                }
            }
        }

        /// <summary>
        /// Shared UV scaling used by the lathe, prism, rock and sheet-style generators: 0.5 per
        /// unit plus the part's UV offset.
        /// </summary>
        private static Vector2 U2(StoreArt.Part p, float u, float v) { return new Vector2(u * 0.5f + p.UvOff.x, v * 0.5f + p.UvOff.y); }

        // Full lathe solid about Y from a 2-D profile: container vessels (and anything round).
        private static void Lathe(Data d, StoreArt.Part p)
        {
            // Profile points are (radius, height). With fewer than two there is no surface, so
            // nothing is added.
            if (p.Profile == null || p.Profile.Length < 2) return;
            // Here Size acts as per-axis scale factors on the profile, not as dimensions; zero or
            // negative entries become 1.
            float sx = p.Size.x > 0 ? p.Size.x : 1, sy = p.Size.y > 0 ? p.Size.y : 1, sz = p.Size.z > 0 ? p.Size.z : 1;
            float maxR = 0;
            foreach (Vector2 pr in p.Profile) maxR = Mathf.Max(maxR, pr.x);
            // Greatest world radius, using the larger of the two horizontal scales.
            float reachM = maxR * Mathf.Max(sx, sz);
            // An explicit Seg above 2 wins. Otherwise the count comes from the reach: for example
            // maxR 0.5 with sx 0.3 gives 0.15, which falls in the band for 28 segments. Without an
            // explicit Seg the minimum is 10, so flat shading needs Seg set between 3 and 8.
            int seg = p.Seg > 2 ? p.Seg : reachM >= 0.4f ? 40 : reachM >= 0.1f ? 28 : reachM >= 0.025f ? 16 : 10;
            bool flat = seg <= 8;                 // faceted prism: tight lid/band rings don't fold
            // The half-step offset turns the ring so that faces, not corners, sit on the axes.
            // With seg 4 the corners fall at 45°, 135° and so on, and the face centres at 90°.
            float flatH = flat ? Mathf.PI / seg : 0f;
            float acc = 0; bool smooth = p.Bevel < 0f;     // negative bevel: normals averaged across joins
            // SN holds one unit 2-D normal per profile segment, or zero for a segment of zero
            // length.
            Vector2[] SN = new Vector2[p.Profile.Length - 1];
            Vector3 W(float cy, float cz, float a) =>
                new Vector3(Mathf.Cos(a) * cy * sx, cz * sy, Mathf.Sin(a) * cy * sz);
            // Dividing by the scales applies the inverse-transpose of the non-uniform scale, so
            // the normals stay perpendicular to the stretched surface.
            Vector3 Nrm(float nr, float ny, float a) =>
                new Vector3(Mathf.Cos(a) * nr / sx, ny / sy, Mathf.Sin(a) * nr / sz).normalized;
            // The end joints take their single neighbour's normal; interior joints take the sum of
            // the two adjacent segment normals.
            Vector2 VN(int dt)  // joint vertex normal (unscaled profile space)
            {
                if (dt == 0) return SN[0].normalized;
                if (dt >= SN.Length) return SN[^1].normalized;
                return (SN[dt - 1] + SN[dt]).normalized;
            }
            for (int k = 0; k + 1 < p.Profile.Length; k++)
            {
                float dr = p.Profile[k + 1].x - p.Profile[k].x, dy = p.Profile[k + 1].y - p.Profile[k].y;
                float ln = Mathf.Sqrt(dr * dr + dy * dy);
                // (dy, -dr) turns the segment clockwise. A segment rising straight up from (0.1,
                // 0) to (0.1, 1) gets (1, 0), pointing outward.
                SN[k] = ln < 1e-6f ? Vector2.zero : new Vector2(dy, -dr) / ln;
            }
            for (int k = 0; k + 1 < p.Profile.Length; k++)
            {
                Vector2 A = p.Profile[k], B = p.Profile[k + 1];
                float dr = B.x - A.x, dy = B.y - A.y, ln = Mathf.Sqrt(dr * dr + dy * dy);
                // Zero-length segments add no faces and do not advance the V coordinate.
                if (ln < 1e-6f) continue;
                float nr = dy / ln, ny = -dr / ln;
                for (int i = 0; i < seg; i++)
                {
                    float a0 = flatH + i * 2 * Mathf.PI / seg, a1 = flatH + (i + 1) * 2 * Mathf.PI / seg;
                    float aM = (a0 + a1) * 0.5f;
                    // Mean radius of the segment, with the horizontal scales averaged, used to
                    // turn angle into U arc length.
                    float meanR = (A.x + B.x) * 0.5f * (sx + sz) * 0.5f;
                    float u0 = a0 * meanR, u1 = a1 * meanR;
                    // Faceted rings give both edges the mid-angle normal, so each facet shades
                    // flat; otherwise each edge takes its own angle.
                    Vector3 na0 = Nrm(nr, ny, flat ? aM : a0), na1 = Nrm(nr, ny, flat ? aM : a1);
                    Vector3 nb0 = na0, nb1 = na1;
                    if (smooth)
                    {
                        // Smoothing replaces the segment normal with joint normals at both rows,
                        // so creases between profile segments blend. It also uses a0 and a1, not
                        // the mid angle, so it overrides faceting.
                        Vector2 vk = VN(k), vk1 = VN(k + 1);   // averaged joint normals
                        na0 = Nrm(vk.x, vk.y, a0); na1 = Nrm(vk.x, vk.y, a1);
                        nb0 = Nrm(vk1.x, vk1.y, a0); nb1 = Nrm(vk1.x, vk1.y, a1);
                    }
                    // p10 is B at a1 and p11 is B at a0, so p00-p01-p10-p11 goes around the quad.
                    Vector3 p00 = W(A.x, A.y, a0), p01 = W(A.x, A.y, a1), p10 = W(B.x, B.y, a1), p11 = W(B.x, B.y, a0);
                    // V is the profile length so far, scaled by sy, so texture density along the
                    // profile matches world height.
                    Vector2 q00 = U2(p, u0, acc), q01 = U2(p, u1, acc), q10 = U2(p, u1, acc + ln * sy), q11 = U2(p, u0, acc + ln * sy);
                    // When a ring sits on the axis, two of the quad's corners coincide, so one
                    // triangle is emitted instead. Face still corrects the winding from its
                    // normals.
                    if (A.x < 1e-5f) // apex fan fix: CCW a0 -> far -> near
                        d.Face(p, new[] { p00, p10, p11 }, new[] { na0, nb1, nb0 }, new[] { q00, q10, q11 });
                    else if (B.x < 1e-5f) // top apex fan: CCW a0 -> near -> far
                        d.Face(p, new[] { p00, p01, p11 }, new[] { na0, na1, nb0 }, new[] { q00, q01, q11 });
                    else
                        d.Face(p, new[] { p00, p01, p10, p11 }, new[] { na0, na1, nb1, nb0 },
                               new[] { q00, q01, q10, q11 });
                }
                acc += ln * sy;
            }
            // Caps go at the first profile point (facing -Y) and the last (facing +Y). They use
            // the same flatH offset as the walls so their rims line up, and Face sets the winding
            // from the up vector.
            foreach ((Vector2 pr, float up) in new[] { (p.Profile[0], -1f), (p.Profile[^1], 1f) })
            {
                // A profile end with radius near zero already closes at the axis, so it needs no
                // cap.
                if (pr.x < 1e-5f) continue; // closed at top or bottom
                Vector3[] L = new Vector3[seg]; Vector3[] N = new Vector3[seg]; Vector2[] U = new Vector2[seg];
                for (int j = 0; j < seg; j++)
                {
                    float a = flatH + j * 2 * Mathf.PI / seg;
                    L[j] = W(pr.x, pr.y, a);
                    N[j] = new Vector3(0, up, 0);
                    // Cap UVs come from the world-scaled x and z of each rim point.
                    U[j] = U2(p, L[j].x, L[j].z);
                }
                d.Face(p, L, N, U);
            }
        }

        /// <summary>
        /// Shoelace signed area, positive for counter-clockwise outlines. The unit square
        /// (0,0),(1,0),(1,1),(0,1) sums to 2 and returns 1.
        /// </summary>
        private static float Area(IList<Vector2> P)
        {
            float A = 0;
            for (int i = 0; i < P.Count; i++)
            {
                Vector2 a = P[i], b = P[(i + 1) % P.Count];
                A += a.x * b.y - b.x * a.y;
            }
            return A * 0.5f;
        }

        // Signed triangle area (><0): every triangle index run below is CCW in outline space.
        private static float Cross2(Vector2 a, Vector2 b, Vector2 c) { return (b.x - a.x) * (c.y - a.y) - (b.y - a.y) * (c.x - a.x); }

        /// <summary>
        /// Strict interior test for a CCW triangle. Points on an edge or at a corner count as
        /// outside, so shared or colinear points do not block an ear.
        /// </summary>
        private static bool InTri(Vector2 q, Vector2 a, Vector2 b, Vector2 c)
        {
            return Cross2(a, b, q) > 1e-9f && Cross2(b, c, q) > 1e-9f && Cross2(c, a, q) > 1e-9f;
        }

        /// <summary>Ear-clip a planar (possibly concave) outline; returns CCW index triples.
        /// Degenerate colinear runs and bridge seams (ear covering zero area) are dropped.</summary>
        public static List<int> Triangulate(IList<Vector2> P)
        {
            // Works on the index ring idx and clips one ear per pass. It expects a CCW outline: in
            // a clockwise one no corner passes the convexity test, so nothing is clipped. Fewer
            // than three points give an empty list.
            List<int> idx = new List<int>();
            for (int i = 0; i < P.Count; i++) idx.Add(i);
            List<int> tris = new List<int>();
            int guard = 0;
            // The guard allows at most 4096 clips; each pass that succeeds removes one index.
            while (idx.Count > 3 && guard++ < 4096)
            {
                bool clipped = false;
                for (int i = 0; i < idx.Count; i++)
                {
                    // Previous, current and next points on the remaining ring, wrapping at both
                    // ends.
                    int ia = idx[(i + idx.Count - 1) % idx.Count], ib = idx[i], ic = idx[(i + 1) % idx.Count];
                    if (Cross2(P[ia], P[ib], P[ic]) <= 1e-9f) continue; // reflex / degenerate: not an ear
                    bool clean = true;
                    // The candidate ear is rejected if any other remaining point lies strictly
                    // inside it.
                    foreach (int k in idx)
                    {
                        if (k == ia || k == ib || k == ic) continue;
                        if (InTri(P[k], P[ia], P[ib], P[ic])) { clean = false; break; }
                    }
                    if (!clean) continue;
                    tris.Add(ia); tris.Add(ib); tris.Add(ic);
                    // After a clip, scanning starts again from the beginning of the shortened
                    // ring.
                    idx.RemoveAt(i); clipped = true; break;
                }
                if (!clipped) break; // pathological/self-intersecting outline: stop safely
            }
            // The last three indices are added without the ear test. An input of exactly three
            // points is returned as one triangle.
            if (idx.Count == 3) { tris.Add(idx[0]); tris.Add(idx[1]); tris.Add(idx[2]); }
            return tris;
        }

        // Creased lids/bands/plates: 2-D outline extruded along local +Z, inset bevel rim.
        private static void Prism(Data d, StoreArt.Part p)
        {
            // Extrudes the outline over Size.z along local Z; Size.x and Size.y are not read.
            // Fewer than three points add nothing.
            if (p.Profile == null || p.Profile.Length < 3) return;
            List<Vector2> P = new List<Vector2>(p.Profile);
            // The outline is forced to CCW because both the inward offset and Triangulate depend
            // on that orientation.
            if (Area(P) < 0) P.Reverse();
            int n = P.Count;
            float h = p.Size.z * 0.5f;
            // Bevel is limited to 90% of the half-thickness so the straight side band keeps some
            // height.
            float B = Mathf.Clamp(p.Bevel, 0f, h * 0.9f);
            Vector2[] I = new Vector2[n];
            List<int> tris = null;
            // Each pass insets the outline, triangulates it, and accepts the result if the
            // triangles cover at least 98.5% of a positive inset area. The passes try B, B/2, B/4,
            // B/8 and B/16, then 0, so a too-large bevel that folds the inset outline gets smaller
            // until it works.
            for (int pass = 0; pass < 6; pass++)
            {
                InsetOutline(P, B, I);
                tris = Triangulate(I);
                float covered = 0f;
                for (int t = 0; t + 2 < tris.Count; t += 3)
                    covered += Mathf.Abs(Cross2(I[tris[t]], I[tris[t + 1]], I[tris[t + 2]])) * 0.5f;
                // An inset that has turned inside out has zero or negative area, so it is rejected
                // even if the coverage test passes.
                if (covered >= Area(I) * 0.985f && Area(I) > 0f) break;
                B = pass < 4 ? B * 0.5f : 0f;
            }
            BuildPrism(d, p, P, I, tris, h, B);
        }

        /// <summary>
        /// Offsets every corner along its miter by bev. For a CCW outline the left normals (-e.y,
        /// e.x) point inward.
        /// </summary>
        private static void InsetOutline(List<Vector2> P, float bev, Vector2[] I)
        {
            int n = P.Count;
            for (int i = 0; i < n; i++)
            {
                Vector2 pr = P[(i + n - 1) % n], c = P[i], nx = P[(i + 1) % n];
                Vector2 e0 = (c - pr).normalized, e1 = (nx - c).normalized;
                Vector2 n0 = new Vector2(-e0.y, e0.x), n1 = new Vector2(-e1.y, e1.x);
                float den = 1f + Vector2.Dot(n0, n1);
                // (n0+n1)/(1+n0·n1) is the miter that moves both adjacent edges inward by exactly
                // bev. A straight run gives n0, and a right angle gives a length of √2. For
                // example, bev 0.01 moves a square corner about 0.014 along its diagonal.
                Vector2 m = den > 0.15f ? (n0 + n1) / den : (n0 + n1).normalized * 2.5f;
                // The miter length is capped at 2.5 times bev, both for near-reversing corners and
                // in general, so spikes cannot shoot far past the outline.
                if (m.magnitude > 2.5f) m = m.normalized * 2.5f;
                I[i] = c + m * bev;
            }
        }

        /// <summary>
        /// Builds the two caps from the inset outline and triangulation at z = ±h. It builds the
        /// side walls from the original outline between ±(h - bev), and, when bev &gt; 0, slanted
        /// strips joining each wall edge to the inset cap edge.
        /// </summary>
        private static void BuildPrism(Data d, StoreArt.Part p, List<Vector2> P, Vector2[] I, List<int> tris, float h, float bev)
        {
            int n = P.Count;
            for (int zi = 0; zi < 2; zi++)
            {
                float sz = zi == 0 ? -1f : 1f;
                // Cap points use the inset outline, so the cap meets the top edge of the bevel
                // strips.
                Vector3 V3(int x) => new Vector3(I[x].x, I[x].y, sz * h);
                Vector3 cap = new Vector3(0, 0, sz);
                for (int t = 0; t + 2 < tris.Count; t += 3)
                    d.Tri(p, V3(tris[t]), V3(tris[t + 1]), V3(tris[t + 2]), cap,
                          U2(p, I[tris[t]].x, I[tris[t]].y), U2(p, I[tris[t + 1]].x, I[tris[t + 1]].y), U2(p, I[tris[t + 2]].x, I[tris[t + 2]].y));
            }
            // Running perimeter length, used as U along the walls so the texture flows around the
            // outline.
            float s = 0f;
            for (int i = 0; i < n; i++)
            {
                Vector2 a = P[i], b = P[(i + 1) % n]; Vector2 w = b - a; float len = w.magnitude;
                // Zero-length edges are skipped and do not advance s.
                if (len < 1e-6f) continue;
                // For a CCW outline, (w.y, -w.x) is the outward right-hand normal of the edge.
                Vector3 nr = new Vector3(w.y, -w.x, 0) / len;
                float z1w = h - bev;
                d.Face(p, new[] { new Vector3(a.x, a.y, -z1w), new Vector3(b.x, b.y, -z1w), new Vector3(b.x, b.y, z1w), new Vector3(a.x, a.y, z1w) },
                       new[] { nr, nr, nr, nr }, new[] { U2(p, s, -z1w), U2(p, s + len, -z1w), U2(p, s + len, z1w), U2(p, s, z1w) });
                if (bev > 0)
                    foreach (float sz in new[] { -1f, 1f })
                    {
                        // The bevel normal is halfway between the wall normal and the cap normal.
                        Vector3 nb = (nr + new Vector3(0, 0, sz)).normalized;
                        Vector2 A = I[i], B = I[(i + 1) % n];
                        d.Face(p, new[] { new Vector3(a.x, a.y, sz * z1w), new Vector3(b.x, b.y, sz * z1w), new Vector3(B.x, B.y, sz * h), new Vector3(A.x, A.y, sz * h) },
                               new[] { nb, nb, nb, nb }, new[] { U2(p, s, sz * z1w), U2(p, s + len, sz * z1w), U2(p, s + len, sz * h), U2(p, s, sz * h) });
                    }
                s += len;
            }
        }

        // Deterministic integer hash mapped to [0, 1].
        private static float Hash(int a, int b, int c)
        {
            // Large odd multipliers with XOR spread the three inputs, and the shifts and multiply
            // below mix the bits further.
            uint x = (uint)(a * 73856093 ^ b * 19349663 ^ c * 83492791);
            x = (x ^ (x >> 13)) * 1540483477u;
            // Keeps the low 16 bits and divides by 65535, giving values from 0 to 1 inclusive in
            // 65536 steps.
            return ((x ^ (x >> 15)) & 65535u) / 65535f;
        }

        // Faceted boulder: seeded ring blob around Size/2, slight radial jitter.
        private static void Rock(Data d, StoreArt.Part p)
        {
            // Builds a latitude-longitude shell of 7 rows by 9 columns, scales each point by a
            // seeded factor, and emits flat triangles. Size gives the full extents, and Seg is
            // used as the seed.
            Vector3 rad = p.Size * 0.5f;
            int seed = p.Seg;
            const int rings = 6, cols = 9;
            Vector3[,] P = new Vector3[rings + 1, cols];
            // The factor is 1 + 0.38 × (hash - 0.5), so each point's radius scale falls between
            // 0.81 and 1.19.
            const float safeLo = 1f, safeHi = 0.38f;
            // Flat-shaded outward triangle, UVs projected along its dominant axis.
            void Tri(Vector3 v0, Vector3 v1, Vector3 v2)
            {
                Vector3 n = Vector3.Cross(v1 - v0, v2 - v0);
                // Degenerate triangles, such as those at the collapsed pole rows, are dropped.
                if (n.sqrMagnitude < 1e-14f) return;
                n.Normalize();
                // The normal is pointed away from the origin through the centroid. Face then
                // reorders the vertices to match, so the input order does not matter.
                if (Vector3.Dot(n, (v0 + v1 + v2) / 3f) < 0f) n = -n;
                Vector3 an = new Vector3(Mathf.Abs(n.x), Mathf.Abs(n.y), Mathf.Abs(n.z));
                Vector2 Map(Vector3 v) =>
                    an.x >= an.y && an.x >= an.z ? U2(p, v.z, v.y) : an.y >= an.z ? U2(p, v.x, v.z) : U2(p, v.x, v.y);
                d.Tri(p, v0, v1, v2, n, Map(v0), Map(v1), Map(v2));
            }
            for (int r = 0; r <= rings; r++)
                for (int c = 0; c < cols; c++)
                {
                    // phi runs from +Y (row 0) to -Y (the last row). Odd rows shift half a column,
                    // which staggers the mesh into triangles.
                    float phi = Mathf.PI * r / rings, theta = 2 * Mathf.PI * (c + (r % 2) * 0.5f) / cols;
                    // The pole rows hash with column 0, so every point in a pole row gets the same
                    // factor and they collapse to one point.
                    int col = r == 0 || r == rings ? 0 : c;
                    float fac = safeLo + safeHi * (Hash(col, r, seed) - 0.5f);
                    P[r, c] = new Vector3(Mathf.Sin(phi) * Mathf.Cos(theta) * rad.x * fac,
                        Mathf.Cos(phi) * rad.y * fac, Mathf.Sin(phi) * Mathf.Sin(theta) * rad.z * fac);
                }
            for (int r = 0; r < rings; r++)
                for (int c = 0; c < cols; c++)
                {
                    int cn = (c + 1) % cols;
                    // At the top pole P[0,c] and P[0,cn] coincide, so this triangle is skipped
                    // there.
                    if (r > 0)
                        Tri(P[r, c], P[r, cn], P[r + 1, c]);
                    // The second triangle is added on every row. On the last row its two bottom
                    // corners are the same pole point, so Tri drops it, and the first triangle
                    // closes the bottom.
                    if (r < rings - 1)
                        Tri(P[r, cn], P[r + 1, cn], P[r + 1, c]);
                    else
                        Tri(P[r, cn], P[r + 1, cn], P[r + 1, c]);
                }
        }

        // Low irregular mound: a lobed dome of height Size.y over radii Size.x / Size.z whose
        // outer ring dips slightly below the base; Seg seeds the lobes and the height noise.
        private static void Mound(Data d, StoreArt.Part p)
        {
            // 9 rings of 44 spokes. Size.x and Size.z are used as full radii and Size.y as the
            // peak height; Seg seeds the phases and the noise.
            const int RM = 9, S = 44;
            int seed = p.Seg;
            float rx = p.Size.x, h = p.Size.y, rz = p.Size.z;
            // Three seeded phases in [0, 2π) for the lobe sines.
            float Ph1 = Hash(seed, 1, 7) * 6.283f, Ph2 = Hash(seed, 2, 7) * 6.283f, Ph3 = Hash(seed, 3, 7) * 6.283f;
            // Three seeded sine lobes vary the footprint radius around the azimuth; inner rings
            // get a little height noise.
            Vector3 P(int ri, int si)
            {
                // t runs from 0 at the pole to 1 at the outer ring.
                float t = (float)ri / RM, azim = 2f * Mathf.PI * si / S;
                // The lobe factor stays within 1 ± 0.19, so the footprint radius varies by at most
                // about 19% around the mound.
                float lobeI = 1f + 0.09f * Mathf.Sin(2f * azim + Ph1) + 0.06f * Mathf.Sin(3f * azim + Ph2) + 0.04f * Mathf.Sin(5f * azim + Ph3);
                // The last ring reaches 1.12 times the radius, past the dome's footprint of 1.
                float rU = t * 1.12f;
                // Inside the footprint, the height is h(1 - rU²)^1.6: h at the pole, and about
                // 0.63h at rU 0.5. Beyond it the height falls linearly to -0.25h at the outer
                // ring, where rU is 1.12.
                float y = rU <= 1f ? h * Mathf.Pow(1f - rU * rU, 1.6f) : -h * 0.25f * (rU - 1f) / (0.12f);
                // Noise of ±0.035h is added to inner rings only. It fades towards the pole by
                // min(1, 2rU), and the pole and outer ring stay exact.
                if (ri > 0 && ri < RM) y += h * 0.07f * (Hash(ri, si, seed) - 0.5f) * Mathf.Min(1f, rU * 2f);
                return new Vector3(Mathf.Cos(azim) * rx * lobeI * rU, y, Mathf.Sin(azim) * rz * lobeI * rU);
            }
            // Planar projection of world x and z at 0.5 per unit.
            Vector2 Uv(Vector3 v) { return new Vector2(v.x * 0.5f + p.UvOff.x, v.z * 0.5f + p.UvOff.y); }

            // Ring grid from the pole outwards.
            Vector3[,] grid = new Vector3[RM + 1, S];
            // At ring 0, rU is 0, so all 44 entries are the same pole point (0, h, 0).
            for (int ri = 0; ri <= RM; ri++)
                for (int s = 0; s < S; s++)
                    grid[ri, s] = P(ri, s);
            // Per-vertex normals from the ring and azimuth tangents, kept pointing up; the pole
            // normal is straight up.
            Vector3[,] nog = new Vector3[RM + 1, S];
            for (int ri = 0; ri <= RM; ri++)
                for (int s = 0; s < S; s++)
                {
                    // Central differences: around the ring, and along the spoke. The outer ring
                    // uses a backward difference along the spoke.
                    Vector3 tAz = grid[ri, (s + 1) % S] - grid[ri, (s + S - 1) % S];
                    Vector3 tR = ri == RM ? grid[ri, s] - grid[ri - 1, s]
                                 : ri == 0 ? Vector3.zero : grid[ri + 1, s] - grid[ri - 1, s];
                    Vector3 nn = ri == 0 ? Vector3.up : Vector3.Cross(tAz, tR).normalized;
                    // Normals are flipped to face upward, whatever the order of the cross product.
                    if (nn.y < 0f) nn = -nn;
                    nog[ri, s] = nn;
                }
            // Fan around the pole, then quads between rings.
            for (int ri = 0; ri < RM; ri++)
                for (int s = 0; s < S; s++)
                {
                    int s1 = (s + 1) % S;
                    // The pole fan uses grid[0,0] as its apex, since every ring-0 entry is the
                    // same point.
                    if (ri == 0)
                        d.Face(p, new[] { grid[0, 0], grid[1, s1], grid[1, s] }, new[] { Vector3.up, nog[1, s1], nog[1, s] }, new[] { Uv(grid[0, 0]), Uv(grid[1, s1]), Uv(grid[1, s]) });
                    else
                        d.Quad(p, grid[ri, s], grid[ri, s1], grid[ri + 1, s1], grid[ri + 1, s],
                               nog[ri, s], nog[ri, s1], nog[ri + 1, s1], nog[ri + 1, s],
                               Uv(grid[ri, s]), Uv(grid[ri, s1]), Uv(grid[ri + 1, s1]), Uv(grid[ri + 1, s]));
                }
        }

        // Curved cloth wrap: each profile row (X = radius, Y = height) is swept over an arc
        // about -Z; the last Seg rows narrow towards the end. An outer shell and an underside
        // give the cloth its thickness, and thin edge bands close its borders.
        private static void Drape(Data d, StoreArt.Part p)
        {
            // A profile with fewer than two rows adds nothing; two rows are also the minimum for
            // the border normals below.
            if (p.Profile == null || p.Profile.Length < 2) return;
            float sx = p.Size.x > 0 ? p.Size.x : 1, sy = p.Size.y > 0 ? p.Size.y : 1, sz = p.Size.z > 0 ? p.Size.z : 1;
            // Rows come from the profile, and there are always 24 columns across the arc. Seg,
            // clamped to the last row index, sets how many end rows taper.
            int R = p.Profile.Length, C = 24, flip = Mathf.Clamp(p.Seg, 0, R - 1);
            // Half-angle of the row's arc so that its half-chord equals Bevel; tapered over the
            // last flip rows.
            float Half(int k) { float a = Mathf.Asin(Mathf.Min(0.985f, p.Bevel / Mathf.Max(1e-4f, p.Profile[k].x * sx))); if (flip > 0 && k > R - 1 - flip) { float m = (float)(k - (R - 1 - flip)) / flip; a *= Mathf.Sqrt(Mathf.Max(0.04f, 1f - m * m)); } return a; }
            // Spreads columns evenly over ±Half(k); at angle 0 the point lies on -Z. off adds to
            // the radius before scaling, and the taper multiplies the half-angle by √(max(0.04, 1
            // - m²)). For example, Bevel 0.05 at radius 0.1 gives 30°, and with Seg 2 over 5 rows
            // the last two rows take about 87% and 20% of it.
            Vector3 At(int k, int c, float off)
            {
                float aH = Half(k), a = -aH + (2f * aH) * c / (C - 1), r = p.Profile[k].x + off;
                return new Vector3(Mathf.Sin(a) * r * sx, p.Profile[k].y * sy, -Mathf.Cos(a) * r * sz);
            }
            // Grid-normalised UVs scaled to 0.3.
            Vector2 Uv(int k, int c) { return new Vector2((float)c / (C - 1) * 0.3f + p.UvOff.x, (float)k / (R - 1) * 0.3f + p.UvOff.y); }
            // Thin edge band between the outer shell and the underside, one flat normal.
            void Edge(Vector3 a, Vector3 a1, Vector3 b0, Vector3 b1, Vector3 n)
            {
                // The corners go outer a, outer a1, under b1, under b0. The UVs cover a tiny fixed
                // patch, so the band samples nearly one texel.
                d.Quad(p, a, a1, b1, b0, n, n, n, n,
                       new Vector2(0, 0), new Vector2(0.02f, 0), new Vector2(0.02f, 0.003f), new Vector2(0, 0.003f));
            }
            // The outer shell lies 0.006 outside the profile radius and the underside on it.
            // Despite its name, inner holds the normals, not positions.
            Vector3[,] outer = new Vector3[R, C], under = new Vector3[R, C], inner = new Vector3[R, C];
            for (int k = 0; k < R; k++)
                for (int c = 0; c < C; c++)
                { outer[k, c] = At(k, c, 0.006f); under[k, c] = At(k, c, 0f); }
            for (int k = 0; k < R; k++)       // smooth per-vertex band normals, root to rim
                for (int c = 0; c < C; c++)
                {
                    // Central differences, clamped at the grid borders to one-sided differences.
                    Vector3 t1 = outer[Mathf.Min(R - 1, k + 1), c] - outer[Mathf.Max(0, k - 1), c];
                    Vector3 t2 = outer[k, Mathf.Min(C - 1, c + 1)] - outer[k, Mathf.Max(0, c - 1)];
                    Vector3 nn = Vector3.Cross(t1, t2).normalized;
                    Vector3 ro = new Vector3(outer[k, c].x, 0, outer[k, c].z);
                    // Each normal is flipped so its horizontal part points away from the Y axis.
                    if (Vector3.Dot(nn, ro) < 0) nn = -nn;
                    inner[k, c] = nn;
                }
            for (int k = 0; k + 1 < R; k++)
                for (int c = 0; c + 1 < C; c++)
                {
                    d.Quad(p, outer[k, c], outer[k, c + 1], outer[k + 1, c + 1], outer[k + 1, c],
                        inner[k, c], inner[k, c + 1], inner[k + 1, c + 1], inner[k + 1, c],
                        Uv(k, c), Uv(k, c + 1), Uv(k + 1, c + 1), Uv(k + 1, c));
                    // The underside reuses the shell's normals negated, so Quad winds it facing
                    // inward.
                    d.Quad(p, under[k, c], under[k, c + 1], under[k + 1, c + 1], under[k + 1, c],
                        -inner[k, c], -inner[k, c + 1], -inner[k + 1, c + 1], -inner[k + 1, c],
                        Uv(k, c), Uv(k, c + 1), Uv(k + 1, c + 1), Uv(k + 1, c));
                }
            // Edge bands along the first and last rows, then along both arc ends.
            for (int c = 0; c + 1 < C; c++)
            {
                // Each border band's normal points outward from the edge, along the difference
                // from its neighbouring row or column.
                Vector3 to = (outer[0, c] - outer[1, c]).normalized;
                Edge(outer[0, c], outer[0, c + 1], under[0, c], under[0, c + 1], to);
                Vector3 bo = (outer[R - 1, c] - outer[R - 2, c]).normalized;
                Edge(outer[R - 1, c], outer[R - 1, c + 1], under[R - 1, c], under[R - 1, c + 1], bo);
            }
            for (int k = 0; k + 1 < R; k++)
            {
                Vector3 lo = (outer[k, 0] - outer[k, 1]).normalized;
                Edge(outer[k, 0], outer[k + 1, 0], under[k, 0], under[k + 1, 0], lo);
                Vector3 hi = (outer[k, C - 1] - outer[k, C - 2]).normalized;
                Edge(outer[k, C - 1], outer[k + 1, C - 1], under[k, C - 1], under[k + 1, C - 1], hi);
            }
        }

        // Quad grid of Seg columns from explicit positions (Grid), normals (GridN) and UVs (Profile).
        private static void Sheet(Data d, StoreArt.Part p)
        {
            // Needs the Grid and at least two columns. rows is Grid.Length / Seg with integer
            // division, so extra trailing entries are ignored; for example 12 points with Seg 4
            // give 3 rows and 6 quads. GridN and Profile are indexed the same way as Grid.
            if (p.Grid == null || p.Seg < 2) return;
            int cols = p.Seg, rows = p.Grid.Length / cols;
            for (int r = 0; r + 1 < rows; r++)
                for (int c = 0; c + 1 < cols; c++)
                {
                    // i0 is the top-left corner, i1 the next column, i2 the diagonal in the next
                    // row and i3 the point below i0.
                    int i0 = r * cols + c, i1 = i0 + 1, i2 = i0 + cols + 1, i3 = i0 + cols;
                    d.Quad(p, p.Grid[i0], p.Grid[i1], p.Grid[i2], p.Grid[i3],
                           p.GridN[i0], p.GridN[i1], p.GridN[i2], p.GridN[i3],
                           p.Profile[i0], p.Profile[i1], p.Profile[i2], p.Profile[i3]);
                }
        }

        // Lofted bar along X: the closed profile (X = depth scaled by Size.z, Y = height) is
        // swept over Size.x in Seg steps, its height bowed by Bevel towards the ends; profile
        // corners sharper than 35 degrees keep a hard crease. Both ends are capped.
        private static void Loft(Data d, StoreArt.Part p)
        {
            // A closed profile needs at least three points; otherwise nothing is added.
            Vector2[] pr = p.Profile;
            if (pr == null || pr.Length < 3) return;
            // An explicit Seg above 2 sets the number of steps along X; otherwise 24 are used.
            int S = p.Seg > 2 ? p.Seg : 24, K = pr.Length;
            float L = p.Size.x, H = p.Size.y, W = p.Size.z, bow = p.Bevel;
            const float crease = 0.61086524f;   // 35 degrees
            // At normalised position t in [-1, 1], the height scale is H(1 - bow·t²): full H in
            // the middle and H(1 - bow) at the ends. Bow 0.2 gives 0.8H at the ends.
            float Ys(float t) => H * (1f - bow * t * t);
            // Slope of Ys per unit of world X, because t changes by 2/L per unit.
            float dYs(float t) => H * (-2f * bow * t) * 2f / L;
            Vector3 P(int i, int k)
            {
                float x = -1f + 2f * i / S;
                return new Vector3(x * L * 0.5f, Ys(x) * pr[k].y, W * pr[k].x);
            }
            // A corner is sharp when its direction turns by more than 35°, that is when the dot
            // product of its unit edges is below about 0.819.
            bool Sharp(int k)
            {
                Vector2 e0 = (pr[k] - pr[(k + K - 1) % K]).normalized, e1 = (pr[(k + 1) % K] - pr[k]).normalized;
                return Vector2.Dot(e0, e1) < Mathf.Cos(crease);
            }
            // At a sharp corner, the tangent of the given profile edge is used, so the two faces
            // meeting there get separate normals. Elsewhere a central difference smooths across
            // the corner. The normal is the sweep tangent (with the bow slope) crossed with the
            // scaled profile tangent.
            Vector3 Nrm(int i, int k, int edge)
            {
                float x = -1f + 2f * i / S, y = Ys(x);
                Vector2 tg = Sharp(k) ? pr[(edge + 1) % K] - pr[edge] : pr[(k + 1) % K] - pr[(k + K - 1) % K];
                Vector3 n = Vector3.Cross(new Vector3(1f, dYs(x) * pr[k].y, 0f), new Vector3(0f, y * tg.y, W * tg.x)).normalized;
                Vector3 o = P(i, k) - new Vector3(x * L * 0.5f, y * 0.5f, 0f);
                o.x = 0f;
                // The normal is flipped to point away from the point at half the local height on
                // the Z = 0 line.
                if (Vector3.Dot(n, o) < 0f) n = -n;
                return n;
            }
            // U is world x at 0.5 per unit; the callers pass v as the accumulated profile length.
            Vector2 U(int i, float v) { return new Vector2((-1f + 2f * i / S) * L * 0.25f + p.UvOff.x, v * 0.5f + p.UvOff.y); }
            float acc = 0f;
            for (int k = 0; k < K; k++)
            {
                int k1 = (k + 1) % K;
                // Profile edges are in normalised units, so their length is scaled by the larger
                // of W and H to estimate world length for V.
                float len = (pr[k1] - pr[k]).magnitude * Mathf.Max(W, H);
                for (int i = 0; i < S; i++)
                    d.Quad(p, P(i, k), P(i + 1, k), P(i + 1, k1), P(i, k1),
                           Nrm(i, k, k), Nrm(i + 1, k, k), Nrm(i + 1, k1, k), Nrm(i, k1, k),
                           U(i, acc), U(i + 1, acc), U(i + 1, acc + len), U(i, acc + len));
                acc += len;
            }
            // End caps at i = 0 (-X) and i = S (+X). Each is one polygon that Face fans from the
            // first profile point.
            foreach (int i in new[] { 0, S })
            {
                Vector3[] Lp = new Vector3[K]; Vector3[] N = new Vector3[K]; Vector2[] Up = new Vector2[K];
                Vector3 n = new Vector3(i == 0 ? -1f : 1f, 0f, 0f);
                for (int k = 0; k < K; k++)
                {
                    Lp[k] = P(i, k);
                    N[k] = n;
                    Up[k] = new Vector2(Lp[k].z * 0.5f + p.UvOff.x, Lp[k].y * 0.5f + p.UvOff.y);
                }
                d.Face(p, Lp, N, Up);
            }
        }

        // Ribbon along a 2-D path (Profile) with per-point lift (H), width Size.x and crown
        // height Size.y. A positive Bevel wraps it round a cylinder of that radius and resamples
        // the path finely; a negative Size.z makes a flat, open groove strip.
        private static void Ribbon(Data d, StoreArt.Part p)
        {
            // Fewer than two path points add nothing.
            Vector2[] prof = p.Profile;
            int np = prof == null ? 0 : prof.Length;
            if (np < 2) return;
            float half = p.Size.x * 0.5f, thick = p.Size.y, R = p.Bevel;
            bool groove = p.Size.z < 0f;
            // Per-point lifts may be missing or shorter than the path; positions without a value
            // use 0.
            float[] yoff = p.H;
            if (R > 0f)
            {
                List<Vector2> P = new List<Vector2>();
                List<float> Y = new List<float>();
                // Resampling step: at least 0.0015, or 6% of the radius. For example, R 0.05 gives
                // 0.003, so a path segment of 0.01 splits into 4.
                float pitch = Mathf.Max(0.0015f, R * 0.06f);
                for (int k = 0; k + 1 < np; k++)
                {
                    float ya = yoff != null && k < yoff.Length ? yoff[k] : 0f;
                    float yb = yoff != null && k + 1 < yoff.Length ? yoff[k + 1] : 0f;
                    int s = Mathf.Max(1, Mathf.CeilToInt((prof[k + 1] - prof[k]).magnitude / pitch));
                    // Each segment adds its start and interior samples. The final path point is
                    // added once, after the loop.
                    for (int i = 0; i < s; i++)
                    {
                        float t = (float)i / s;
                        P.Add(Vector2.Lerp(prof[k], prof[k + 1], t));
                        Y.Add(Mathf.Lerp(ya, yb, t));
                    }
                }
                P.Add(prof[np - 1]);
                Y.Add(yoff != null && np - 1 < yoff.Length ? yoff[np - 1] : 0f);
                prof = P.ToArray(); yoff = Y.ToArray(); np = prof.Length;
            }
            // Across-width columns (-1 to 1) and their heights. The ribbon has a seven-column
            // crown that dips slightly in the centre (0.84 against 0.97). The groove has four flat
            // columns, with the centre repeated so each half can carry its own normals.
            float[] t0 = groove ? new[] { -1f, 0f, 0f, 1f } : new[] { -1f, -0.72f, -0.3f, 0f, 0.3f, 0.72f, 1f };
            float[] hs = groove ? new[] { 0f, 0f, 0f, 0f } : new[] { 0f, 0.7f, 0.97f, 0.84f, 0.97f, 0.7f, 0f };
            int K = t0.Length;
            Vector3[,] v = new Vector3[np, K]; Vector2[,] w = new Vector2[np, K];
            Vector2[] side = new Vector2[np];
            float[] arc = new float[np];
            // Flat ribbons lie in Z = 0 and lift towards -Z; round ones wrap about the Y axis at
            // radius R.
            Vector3 M(float zz, float yy, float lift) =>
                R > 0f ? new Vector3((R + lift) * Mathf.Sin(zz / R), yy, -(R + lift) * Mathf.Cos(zz / R))
                       : new Vector3(zz, yy, -lift);
            // Unit radial normal of the wrapped surface, or -Z for a flat ribbon, matching the
            // direction M lifts towards.
            Vector3 Nf(float zz) => R > 0f ? new Vector3(Mathf.Sin(zz / R), 0, -Mathf.Cos(zz / R)) : new Vector3(0, 0, -1);
            Vector3 Nrm(int i, int k)
            {
                Vector3 ru = Nf(w[i, k].x);
                if (groove)
                {
                    // Groove: the radial normal tilted along the side direction, one way on the
                    // first two columns and the other way on the rest.
                    Vector3 du = M(w[i, k].x + side[i].x * 1e-3f, w[i, k].y + side[i].y * 1e-3f, 0) - M(w[i, k].x, w[i, k].y, 0);
                    // The tilt gives the two halves of the groove opposite shading, although all
                    // its columns share one height.
                    return (ru + du.normalized * (k < 2 ? 1.1f : -1.1f)).normalized;
                }
                // Differences along the path and across the width, clamped at the ends to
                // one-sided ones.
                Vector3 t = v[Mathf.Min(np - 1, i + 1), k] - v[Mathf.Max(0, i - 1), k];
                Vector3 u = v[i, Mathf.Min(K - 1, k + 1)] - v[i, Mathf.Max(0, k - 1)];
                Vector3 nn = Vector3.Cross(t, u).normalized;
                if (Vector3.Dot(nn, ru) < 0) nn = -nn;
                return (nn + ru * 0.15f).normalized;   // slight blend towards the radial normal
            }
            // U is arc length along the path at 0.5 per unit, and V is the signed offset across
            // the width.
            Vector2 U(int ii, int kk) { return new Vector2(arc[ii] * 0.5f + p.UvOff.x, t0[kk] * half * 0.5f + p.UvOff.y); }
            for (int i = 0; i < np; i++)
            {
                // The path tangent is a central difference, one-sided at the ends. side is its
                // left perpendicular.
                Vector2 tg = (prof[Mathf.Min(np - 1, i + 1)] - prof[Mathf.Max(0, i - 1)]).normalized;
                side[i] = new Vector2(-tg.y, tg.x);
                // Arc length is measured on the resampled path, so it grows smoothly when the
                // ribbon is wrapped.
                if (i > 0) arc[i] = arc[i - 1] + (prof[i] - prof[i - 1]).magnitude;
                float gz = (yoff != null && i < yoff.Length ? yoff[i] : 0f) + (groove ? 3e-4f : 0f); // grooves sit slightly higher
                for (int k = 0; k < K; k++)
                {
                    // The point is offset sideways by its column's fraction of the half-width, in
                    // unwrapped path coordinates.
                    Vector2 q = prof[i] + side[i] * (t0[k] * half);
                    w[i, k] = q;             // position on the unwrapped surface
                    v[i, k] = M(q.x, q.y, gz + hs[k] * thick);
                }
            }
            for (int i = 0; i + 1 < np; i++)
                for (int k = 0; k + 1 < K; k++)
                {
                    if (groove && k == 1) continue;  // groove mouth left open
                    // Quad sets the winding of each strip quad from the computed normals.
                    d.Quad(p, v[i, k], v[i + 1, k], v[i + 1, k + 1], v[i, k + 1],
                           Nrm(i, k), Nrm(i + 1, k), Nrm(i + 1, k + 1), Nrm(i, k + 1),
                           U(i, k), U(i + 1, k), U(i + 1, k + 1), U(i, k + 1));
                }
        }
    }
}
