/*
 * Moves the lower end of a forestay on a model's hull meshes from a fixed old position to a point
 * just past a new attachment, and lays its eye ring flat against the bow. Apply looks in the nodes
 * named body_LOD0 and body_LOD1 for foot vertices near the old end and swings them rigidly about
 * the stay's top. For LOD0 it also finds the ring's triangles, then centres, turns and halves them
 * onto the attachment. The transforms are kept in a Result, which Map replays on points welded in
 * later. Distances are measured in world space by adding each node's Pos, and results are written
 * back in mesh space.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Ixrilio.Modules.Knarr
{
    /// <summary>
    /// The forestay in a procession.
    /// The Viking Knarr carries one - the foot of <c>rope_forestay</c>
    /// on the hull. Moving the stem head means the end moves too, onto
    /// the new attachment point, turned with the stay, and the eye ring
    /// is laid flush on the bow as a plate.
    /// </summary>
    public static class HfmForestay
    {
        /// <summary>
        /// Outcome of Apply: foot vertex counts per LOD, the ring vertex count, the ring transform
        /// Map needs, and a diagnostic text.
        /// </summary>
        public sealed class Result
        {
            public bool Ok;
            public int StayLod0, StayLod1, Ring;
            public float[] NewEnd;
            public float[] RingFrom, RingAxis, RingTo;
            public string Why = "";
        }

        /// <summary>The top of the stay.</summary>
        public static readonly float[] Top     = { 0f, 21.4992f, 1.2312f };
        /// <summary>
        /// World-space spots where the foot and the ring are looked for before the move, within
        /// Pick and RingPick.
        /// </summary>
        public static readonly float[] OldEnd  = { -0.0004f, 5.8653f, 18.3798f };
        public static readonly float[] OldRing = { 0.0131f, 7.3303f, 16.7925f };

        /// <summary>
        /// New stem head: the rope node is moved here, and the ring is centred just off it.
        /// </summary>
        public static readonly float[] Attach  = { 0f, 8.508f, 18.1f };
        /// <summary>How far past the attachment, along the stay, the end lands.</summary>
        public const float Bury   = 0.06f;
        /// <summary>Scale of the eye ring as it is laid flush against the bow.</summary>
        public const float RingScale = 0.5f;
        /// <summary>
        /// Distance the ring centre is pushed off Attach along FaceOut, so the plate sits just
        /// proud of the bow.
        /// </summary>
        public const float RingLift = 0.012f;
        /// <summary>
        /// Search radii: Pick around Top and OldEnd for the foot, RingPick around OldRing for the
        /// ring.
        /// </summary>
        public const float Pick = 0.10f, RingPick = 0.30f;

        /// <summary>Where the end is to land.</summary>
        public static float[] NewEnd()
        {
            // Attach minus Top is (0, -12.9912, 16.8688), about 21.29 long, so the end lands 0.06
            // along that unit line past Attach, near (0, 8.4714, 18.1475).
            var axis = Nrm(Sub(Attach, Top));
            return Add(Attach, Mul(axis, Bury));
        }

        public static Result Apply(HfmModel m)
        {
            var r = new Result { NewEnd = NewEnd() };
            // Unit directions from Top to the old and new ends; the rotation taking oldA onto newA
            // swings the foot.
            var oldA = Nrm(Sub(OldEnd, Top));
            var newA = Nrm(Sub(r.NewEnd, Top));

            foreach (var name in new[] { "body_LOD0", "body_LOD1" })
            {
                var n = m.Nodes.FirstOrDefault(x => x.Name == name && x.Mesh >= 0);
                if (n is null) continue;
                var me = m.Meshes[n.Mesh];
                var off = n.Pos;
                var v = me.VertexCount;
                // World position of vertex i: mesh position plus node offset, as a fresh array on
                // each call.
                Func<int, float[]> P = i => new[]
                    { me.Pos[i * 3] + off[0], me.Pos[i * 3 + 1] + off[1], me.Pos[i * 3 + 2] + off[2] };

                // The foot: vertices at the old end, in triangles that reach the top.
                var foot = new HashSet<int>();
                foreach (var sub in me.SubIndices)
                    for (int p = 0; p + 2 < sub.Length; p += 3)
                    {
                        // A triangle counts if any corner lies within Pick of Top, so only
                        // geometry running up to the top qualifies; within it, only corners near
                        // OldEnd join the foot.
                        bool intri = false;
                        for (int k = 0; k < 3; k++) intri |= Dist(P(sub[p + k]), Top) < Pick;
                        if (!intri) continue;
                        for (int k = 0; k < 3; k++)
                            if (Dist(P(sub[p + k]), OldEnd) < Pick) foot.Add(sub[p + k]);
                    }
                // StayLod stays 0 here, which makes Ok false when this happens on LOD0.
                if (foot.Count == 0) { r.Why += name + ": no forestay foot; "; continue; }

                // Take along vertices that coincide with the foot, so split seams move together.
                var pinned = foot.Select(P).ToList();
                // Vertices near OldEnd that sit within 1e-4 of a foot vertex but belong to no
                // qualifying triangle are added too.
                for (int i = 0; i < v; i++)
                {
                    if (foot.Contains(i)) continue;
                    var p = P(i);
                    if (Dist(p, OldEnd) < Pick && pinned.Any(q => Dist(p, q) < 1.0e-4f)) foot.Add(i);
                }

                foreach (var i in foot)
                {
                    // Each foot vertex keeps its offset from OldEnd, turned from oldA to newA and
                    // re-based on NewEnd, so the foot moves as one piece. Normals get the same
                    // turn but no shift.
                    var d = Rot(oldA, newA, Sub(P(i), OldEnd));
                    var to = Add(r.NewEnd, d);
                    me.Pos[i * 3 + 0] = to[0] - off[0];
                    me.Pos[i * 3 + 1] = to[1] - off[1];
                    me.Pos[i * 3 + 2] = to[2] - off[2];
                    if (me.Nrm != null)
                    {
                        var dn = Rot(oldA, newA, new[] { me.Nrm[i * 3], me.Nrm[i * 3 + 1], me.Nrm[i * 3 + 2] });
                        me.Nrm[i * 3] = dn[0]; me.Nrm[i * 3 + 1] = dn[1]; me.Nrm[i * 3 + 2] = dn[2];
                    }
                }
                if (name == "body_LOD0") r.StayLod0 = foot.Count; else r.StayLod1 = foot.Count;

                // The eye ring - LOD0 only.
                if (name == "body_LOD0")
                {
                    var ring = new HashSet<int>();
                    foreach (var sub in me.SubIndices)
                        for (int p = 0; p + 2 < sub.Length; p += 3)
                        {
                            // Unlike the foot test, all three corners must lie within RingPick of
                            // OldRing.
                            bool intri = true;
                            for (int k = 0; k < 3 && intri; k++) intri = Dist(P(sub[p + k]), OldRing) < RingPick;
                            if (!intri) continue;
                            for (int k = 0; k < 3; k++) ring.Add(sub[p + k]);
                        }
                    // Any other count leaves the ring untouched with Ring at 0, so Ok turns false;
                    // continue goes on to the next LOD name.
                    if (ring.Count != 72) { r.Why += $"ring: {ring.Count} vertices, not Sage's 72 - left as shipped; "; continue; }

                    var from = new float[3];
                    // Centroid of the ring: the mean of its world positions.
                    foreach (var i in ring) { var q = P(i); for (int k = 0; k < 3; k++) from[k] += q[k] / ring.Count; }

                    // The ring's facing is taken to be the old stay direction, and it is turned
                    // onto FaceOut so the ring lies flush.
                    var axis = oldA;
                    var to = Add(Attach, Mul(FaceOut, RingLift));
                    foreach (var i in ring)
                    {
                        // Offset from the centroid, turned and scaled by RingScale: a vertex 0.04
                        // from the centre ends 0.02 from to.
                        var e = Rot(axis, FaceOut, Sub(P(i), from));
                        var p = Add(to, Mul(e, RingScale));
                        me.Pos[i * 3 + 0] = p[0] - off[0];
                        me.Pos[i * 3 + 1] = p[1] - off[1];
                        me.Pos[i * 3 + 2] = p[2] - off[2];
                        if (me.Nrm != null)
                        {
                            var dn = Rot(axis, FaceOut, new[] { me.Nrm[i * 3], me.Nrm[i * 3 + 1], me.Nrm[i * 3 + 2] });
                            me.Nrm[i * 3] = dn[0]; me.Nrm[i * 3 + 1] = dn[1]; me.Nrm[i * 3 + 2] = dn[2];
                        }
                    }
                    r.Ring = ring.Count;
                    r.RingFrom = from; r.RingAxis = axis; r.RingTo = to;
                }
            }

            // The rope node moves only if it is still within 0.2 of OldEnd, so a second call
            // leaves it at Attach.
            var rope = m.Node("rope_forestay");
            if (rope != null && Dist(rope.Pos, OldEnd) < 0.2f)
            { rope.Pos[0] = Attach[0]; rope.Pos[1] = Attach[1]; rope.Pos[2] = Attach[2]; }

            // Needs the LOD0 foot and the ring moved; the LOD1 foot is optional.
            r.Ok = r.StayLod0 > 0 && r.Ring == 72;
            // Notes gathered above are appended after the summary.
            r.Why = $"forestay re-led to the stem head ({F(Attach)}): {r.StayLod0} LOD0 + {r.StayLod1} LOD1 foot vertices, " +
                    $"ring {r.Ring} vertices as a flush eye plate x{RingScale}; {r.Why}";
            return r;
        }

        /// <summary>Point moves for geometry welded in later (ids 30 and 31).</summary>
        public static bool Map(Result r, int id, float[] p)
        {
            // p is changed in place; true means the id was handled.
            if (r is null || !r.Ok) return false;
            // Id 30 points within 0.2 of OldEnd snap to NewEnd; other points under id 30 stay put,
            // yet still return true.
            if (id == 30)
            { if (Dist(p, OldEnd) < 0.2f) Array.Copy(r.NewEnd, p, 3); return true; }
            if (id == 31)
            {
                // Transform mapped to the transformed ring, matching its mesh move.
                var d = Add(r.RingTo, Mul(Rot(r.RingAxis, FaceOut, Sub(p, r.RingFrom)), RingScale));
                Array.Copy(d, p, 3); return true;
            }
            return false;
        }

        /// <summary>
        /// Unit direction the ring plate faces, roughly (0, 0.159, -0.987).
        /// </summary>
        public static readonly float[] FaceOut = Nrm(new[] { 0f, 0.16f, -0.99f });

        /// <summary>
        /// Turns v by the rotation that takes unit a onto unit b (Rodrigues' formula), with sine
        /// from the length of a x b and cosine from a.b; a and b should be unit length.
        /// </summary>
        public static float[] Rot(float[] a, float[] b, float[] v)
        {
            var c = Cross(a, b); var len = Len(c); var cs = Dot(a, b);
            // When a and b are parallel v is copied; when they are opposite it is negated.
            if (len < 1e-6f) return cs > 0 ? (float[])v.Clone() : Mul(v, -1);
            c = Mul(c, 1f / len);
            var rr = Cross(c, v); var z = Dot(c, v);
            return new[] { v[0] * cs + rr[0] * len + c[0] * z * (1 - cs),
                           v[1] * cs + rr[1] * len + c[1] * z * (1 - cs),
                           v[2] * cs + rr[2] * len + c[2] * z * (1 - cs) };
        }
        private static float[] Sub(float[] a, float[] b) => new[] { a[0] - b[0], a[1] - b[1], a[2] - b[2] };
        private static float[] Add(float[] a, float[] b) => new[] { a[0] + b[0], a[1] + b[1], a[2] + b[2] };
        private static float[] Mul(float[] a, float s) => new[] { a[0] * s, a[1] * s, a[2] * s };
        private static float Dot(float[] a, float[] b) => a[0] * b[0] + a[1] * b[1] + a[2] * b[2];
        private static float[] Cross(float[] a, float[] b) => new[]
            { a[1] * b[2] - a[2] * b[1], a[2] * b[0] - a[0] * b[2], a[0] * b[1] - a[1] * b[0] };
        private static float Len(float[] a) => (float)Math.Sqrt(Dot(a, a));
        private static float[] Nrm(float[] a) => Mul(a, 1f / Len(a));
        private static float Dist(float[] a, float[] b) => Len(Sub(a, b));
        private static string F(float[] d) => $"{d[0]:F2}, {d[1]:F2}, {d[2]:F2}";
    }
}
