/*
 * Checks whether a standing column of radius Radius and height Height, placed on the model's
 * walkable colliders, can touch any rope strand. Load reads strands from text, and Drawn checks
 * each one against the "body" vertex group. Sweep steps a Grid-spaced lattice over each walk
 * collider and drops spots with too little headroom or whose column runs into a solid collider. It
 * then measures the capsule-to-capsule gap from each remaining spot to every nearby strand,
 * gathering counts, the smallest gap and negative-gap hits into a Report.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Ixrilio.Modules.Knarr;

public static class HfmRopeSweep
{
    /// <summary>
    /// Radius and Height size the standing column; Grid spaces both the footprint lattice and the
    /// vertical samples in Blocked.
    /// </summary>
    public const float Radius = 0.4f, Height = 2.2f, Grid = 0.1f;

    /// <summary>
    /// A rope piece: segment A to B with radius R, plus Verts, the number of body vertices that
    /// must lie around it for Drawn to count it.
    /// </summary>
    public sealed class Strand
    {
        public int Id;
        public float[] A, B;
        public float R;
        public int Verts;
    }
    public sealed class Hit
    {
        public string Surface;
        public int Strand;
        public float X, Y, Z, Gap;
    }
    /// <summary>
    /// MinGap stays float.MaxValue and MinStrand -1 when no strand passed the pre-filter at any
    /// reachable spot.
    /// </summary>
    public sealed class Report
    {
        public int Spots, Reachable, Strands, Drawn;
        public List<Hit> Hits = new List<Hit>();
        public float MinGap = float.MaxValue;
        public int MinStrand = -1;
        public string MinWhere = "";
        public Dictionary<string, int> PerSurface = new Dictionary<string, int>();
    }

    public static List<Strand> Load(string text)
    {
        var strands = new List<Strand>();
        foreach (var line in text.Split('\n'))
        {
            var d = line.Trim();
            if (d.Length == 0 || d[0] == '#') continue;
            // Each remaining line needs at least nine numbers (id, A xyz, B xyz, radius, vertex
            // count), parsed culture-invariantly; a short or non-numeric line throws.
            var f = d.Split(new[] {' ', '\t'}, StringSplitOptions.RemoveEmptyEntries)
                     .Select(s => float.Parse(s, System.Globalization.CultureInfo.InvariantCulture)).ToArray();
            strands.Add(new Strand { Id = (int)f[0], A = new[] {f[1], f[2], f[3]}, B = new[] {f[4], f[5], f[6]},
                                     R = f[7], Verts = (int)f[8] });
        }
        return strands;
    }

    // the strand's vertices must be in the body's drawn geometry
    public static bool Drawn(Strand s, List<float[]> body)
    {
        // Stops as soon as Verts points lie within R + 0.02; with Verts of 0 or less one nearby
        // point is enough, and an empty list gives false.
        int n = 0;
        foreach (var p in body)
            if (SegDist(p, s.A, s.B) <= s.R + 0.02f)
                if (++n >= s.Verts) return true;
        return false;
    }

    static float SegDist(float[] p, float[] a, float[] b)
    {
        float dx = b[0] - a[0], dy = b[1] - a[1], dz = b[2] - a[2];
        float l = dx * dx + dy * dy + dz * dz;
        // A segment shorter than about 3e-5 is treated as its start point.
        float t = l < 1e-9f ? 0 : Math.Max(0, Math.Min(1, ((p[0] - a[0]) * dx + (p[1] - a[1]) * dy + (p[2] - a[2]) * dz) / l));
        float ex = a[0] + dx * t - p[0], ey = a[1] + dy * t - p[1], ez = a[2] + dz * t - p[2];
        return (float)Math.Sqrt(ex * ex + ey * ey + ez * ez);
    }

    // segment-to-segment, sampled along the first segment every centimetre
    public static float SegSeg(float[] a0, float[] a1, float[] b0, float[] b1)
    {
        float la = (float)Math.Sqrt(Math.Pow(a1[0]-a0[0], 2) + Math.Pow(a1[1]-a0[1], 2) + Math.Pow(a1[2]-a0[2], 2));
        // At least two steps, otherwise one per centimetre; a 0.5 long segment gives 50 steps and
        // 51 samples, and the result exceeds the exact minimum by at most half a step, 0.005.
        int n = Math.Max(2, (int)Math.Ceiling(la / 0.01f));
        float best = float.MaxValue;
        var q = new float[3];
        for (int i = 0; i <= n; i++)
        {
            float t = (float)i / n;
            q[0] = a0[0] + (a1[0]-a0[0]) * t; q[1] = a0[1] + (a1[1]-a0[1]) * t; q[2] = a0[2] + (a1[2]-a0[2]) * t;
            best = Math.Min(best, SegDist(q, b0, b1));
        }
        return best;
    }

    static bool Inside(HfmCollider c, List<float[]> pl, float x, float y, float z)
    {
        // Kind 0 is tested as a box by signed distance; other kinds by their face planes, where an
        // empty plane list counts as inside.
        if (c.Kind == 0) return HfmHatch.BoxDist(c, x, y, z) <= 0;
        // convex: every outward face has the point inside it
        return pl.All(q => q[0] * x + q[1] * y + q[2] * z - q[3] <= 0);
    }

    static bool Blocked(List<(HfmCollider c, List<float[]> pl, float[] box)> solids,
                        float x, float top, float z)
    {
        foreach (var (c, pl, box) in solids)
        {
            // The column's reach, widened by Radius in x and z and spanning top to top+Height, is
            // checked against the solid's extent before any sampling.
            if (x + Radius < box[0] || x - Radius > box[1]) continue;
            if (top + Height < box[2] || top > box[3]) continue;
            if (z + Radius < box[4] || z - Radius > box[5]) continue;
            // up the column from just above the step, and around it in rings out to the radius
            for (float y = top + .15f; y <= top + Height - .05f; y += Grid)
            {
                // About 21 levels from 0.15 above the floor to 0.05 below the top; the lowest 0.15
                // of the column is never tested.
                if (Inside(c, pl, x, y, z)) return true;
                for (float rr = .05f; rr <= Radius + .0001f; rr += .05f)
                {
                    // Roughly one sample per 0.05 of circumference, at least eight: the 0.05 ring
                    // gets 8 points and the 0.4 ring 51.
                    int k = Math.Max(8, (int)Math.Ceiling(2 * Math.PI * rr / .05f));
                    for (int t = 0; t < k; t++)
                    {
                        double a = t * 2 * Math.PI / k;
                        if (Inside(c, pl, x + rr * (float)Math.Cos(a), y, z + rr * (float)Math.Sin(a)))
                            return true;
                    }
                }
            }
        }
        return false;
    }

    // the axis-aligned extent of a collider's corners, used for the reach test
    static float[] Aabb(HfmCollider c)
    {
        var corners = HfmSeal.BoxCorners(c);
        // Laid out as min x, max x, min y, max y, min z, max z; with no corners it stays inverted
        // and Blocked's range checks skip that solid.
        var b = new float[] {float.MaxValue, float.MinValue, float.MaxValue, float.MinValue, float.MaxValue, float.MinValue};
        for (int i = 0; i + 2 < corners.Length; i += 3)
            for (int n = 0; n < 3; n++)
            {
                b[n*2] = Math.Min(b[n*2], corners[i+n]);
                b[n*2+1] = Math.Max(b[n*2+1], corners[i+n]);
            }
        return b;
    }

    public static Report Sweep(HfmModel m, List<Strand> strands)
    {
        var rep = new Report { Strands = strands.Count };
        // These vertices serve only the Drawn count; the sweep measures against strand segments.
        var body = HfmSeal.GroupVerts(m, "body");
        foreach (var s in strands) if (Drawn(s, body)) rep.Drawn++;
        // the walkable surfaces the sweep stands on
        var ledges = m.Colliders.Where(c => !c.Trigger && c.Role == "walk").ToList();
        // solids the body must not cross: everything not walked on, floating or onboard
        var solids = m.Colliders.Where(c => !c.Trigger && c.Role != "walk"
                     && c.Role != "float" && c.Role != "onboard")
                     .Select(c => (c, HfmHatch.Planes(c), Aabb(c))).ToList();
        // Each walk collider is swept separately, so a point under two overlapping ledges is
        // visited once per ledge.
        foreach (var col in ledges)
        {
            // the column's footprint, from the collider's corners
            var corners = HfmSeal.BoxCorners(col);
            float n0 = float.MaxValue, n1 = float.MinValue, n2 = float.MaxValue, n3 = float.MinValue;
            for (int i = 0; i + 2 < corners.Length; i += 3)
            {
                n0 = Math.Min(n0, corners[i]);     n1 = Math.Max(n1, corners[i]);
                n2 = Math.Min(n2, corners[i+2]);   n3 = Math.Max(n3, corners[i+2]);
            }
            int here = 0;
            // Lattice points sit at cell centres, half a Grid in from the minimum edge, stopping
            // before the maximum.
            for (float x = n0 + Grid/2; x < n1; x += Grid)
            for (float z = n2 + Grid/2; z < n3; z += Grid)
            {
                // the floor comes from this collider alone, the overhead from all walkable ones
                float bot = HfmSeal.WalkTopAt(new[] {col}, x, z, null);
                // NaN marks a point where this collider has no walk top; it is skipped uncounted.
                if (float.IsNaN(bot)) continue;
                float top = HfmSeal.WalkTopAt(ledges, x, z, null);
                // A walk top between 0.3 and Height above the floor leaves too little headroom:
                // with floor 1.0, a top at 2.5 drops the point, one at 1.2 or 3.5 keeps it.
                if (!float.IsNaN(top) && top > bot + .3f && top < bot + Height) continue;
                rep.Spots++;
                // Spots with headroom count even when blocked; only unblocked ones become
                // reachable and are measured.
                if (Blocked(solids, x, bot, z)) continue;
                rep.Reachable++;
                here++;
                // a vertical segment stands in for the body's column
                var pa = new[] {x, bot + Radius, z};
                // Ending the segment Radius in from each end makes the capsule span exactly bot to
                // bot + Height.
                var pb = new[] {x, bot + Height - Radius, z};
                foreach (var s in strands)
                {
                    // a negative gap means the strand passes through the body's column
                    float sep = Radius + s.R + .5f;
                    // Strands more than the summed radii plus 0.5 away on any axis are skipped, so
                    // gaps above 0.5 are never recorded.
                    if (x < Math.Min(s.A[0], s.B[0]) - sep || x > Math.Max(s.A[0], s.B[0]) + sep) continue;
                    if (z < Math.Min(s.A[2], s.B[2]) - sep || z > Math.Max(s.A[2], s.B[2]) + sep) continue;
                    if (bot + Height < Math.Min(s.A[1], s.B[1]) - sep || bot > Math.Max(s.A[1], s.B[1]) + sep) continue;
                    // Gap between capsule surfaces: axes 0.5 apart with strand radius 0.05 give
                    // 0.5 - 0.4 - 0.05 = 0.05.
                    float gap = SegSeg(s.A, s.B, pa, pb) - Radius - s.R;
                    // Strictly smaller only, so on a tie the first spot found is kept.
                    if (gap < rep.MinGap)
                    {
                        rep.MinGap = gap; rep.MinStrand = s.Id;
                        rep.MinWhere = $"{col.Name.Replace("collider_", "")} ({x:F2}, {bot:F2}, {z:F2})";
                    }
                    if (gap < 0) rep.Hits.Add(new Hit { Surface = col.Name, Strand = s.Id, X = x, Y = bot, Z = z, Gap = gap });
                }
            }
            // Keyed by the name without its prefix, so colliders sharing that name keep only the
            // later count.
            rep.PerSurface[col.Name.Replace("collider_", "")] = here;
        }
        return rep;
    }
}
