using System;
using System.Collections.Generic;

namespace Ixrilio.Modules.Knarr;

/// <summary>
/// The stem and sternpost seam: the hull skin along the keel line beyond the hold's bulkheads is
/// drawn one-sided, so from inside the ship the sea shows through the seam. Each seam face gets an
/// inward twin in LOD0: the same corners wound the other way, with flipped normals.
/// </summary>
public static class HfmStemFill
{
    /// <summary>A seam triangle keeps every corner within this distance of the keel line, m.</summary>
    public const float SeamHalf = 0.25f;

    /// <summary>Seam faces the last Apply found; each should end with one inward twin.</summary>
    public static int Expected { get; private set; }

    /// <summary>Adds the missing twins to body_LOD0 IN PLACE; returns how many were added. A face whose
    /// twin is already there counts in Expected but adds nothing, so a second run adds none.</summary>
    public static int Apply(HfmModel m)
    {
        Expected = 0;
        HfmNode node = m.Node("body_LOD0");
        if (node == null || node.Mesh < 0) return 0;
        HfmMesh me = m.Meshes[node.Mesh];
        // Twins need their own flipped normals; a mesh without normals is left alone.
        if (me.Nrm == null || me.Nrm.Length < me.Pos.Length) return 0;
        HfmSeal.Frame f = HfmSeal.HoldFrame(m.Colliders);
        var pos = new List<float>(me.Pos);
        var nrm = new List<float>(me.Nrm);
        var uv = me.Uv != null ? new List<float>(me.Uv) : null;
        int added = 0;
        for (int s = 0; s < me.SubIndices.Count; s++)
        {
            int[] ix = me.SubIndices[s];
            // Each triangle is keyed by its corners' positions (whole millimetres) from its
            // smallest corner on, so a twin is the same key in the other turning order.
            var have = new HashSet<(long, long, long)>();
            for (int t = 0; t + 2 < ix.Length; t += 3) have.Add(Key(me, ix[t], ix[t + 1], ix[t + 2]));
            var done = new HashSet<(long, long, long)>();
            var more = new List<int>();
            for (int t = 0; t + 2 < ix.Length; t += 3)
            {
                int a = ix[t], b = ix[t + 1], c = ix[t + 2];
                if (!Seam(me, node.Pos, f, a) || !Seam(me, node.Pos, f, b) || !Seam(me, node.Pos, f, c)) continue;
                var k = Key(me, a, b, c);
                var back = Key(me, a, c, b);
                // A face and its twin are one seam face.
                if (!done.Add(k) || !done.Add(back)) continue;
                Expected++;
                if (have.Contains(back)) continue;
                int first = pos.Count / 3;
                foreach (int v in new[] { a, c, b })
                {
                    pos.Add(me.Pos[v * 3]); pos.Add(me.Pos[v * 3 + 1]); pos.Add(me.Pos[v * 3 + 2]);
                    nrm.Add(-me.Nrm[v * 3]); nrm.Add(-me.Nrm[v * 3 + 1]); nrm.Add(-me.Nrm[v * 3 + 2]);
                    if (uv != null) { uv.Add(me.Uv[v * 2]); uv.Add(me.Uv[v * 2 + 1]); }
                }
                more.Add(first); more.Add(first + 1); more.Add(first + 2);
                added++;
            }
            if (more.Count == 0) continue;
            var all = new List<int>(ix); all.AddRange(more);
            me.SubIndices[s] = all.ToArray();
        }
        // The arrays grow together and only at the end, so other submeshes keep their indices.
        if (added > 0) { me.Pos = pos.ToArray(); me.Nrm = nrm.ToArray(); if (uv != null) me.Uv = uv.ToArray(); }
        return added;
    }

    // On the keel line and past a bulkhead: the stem lies beyond the bow one, the sternpost beyond
    // the stern one (the hold frame's own z span when a bulkhead is missing).
    private static bool Seam(HfmMesh me, float[] off, HfmSeal.Frame f, int v)
    {
        float x = me.Pos[v * 3] + off[0], z = me.Pos[v * 3 + 2] + off[2];
        return Math.Abs(x) <= SeamHalf && (z > f.Z1 || z < f.Z0);
    }

    private static (long, long, long) Key(HfmMesh me, int a, int b, int c)
    {
        long Q(int v) => (long)Math.Round(me.Pos[v * 3] * 1000f) * 73856093L ^ (long)Math.Round(me.Pos[v * 3 + 1] * 1000f) * 19349663L
                       ^ (long)Math.Round(me.Pos[v * 3 + 2] * 1000f) * 83492791L;
        long qa = Q(a), qb = Q(b), qc = Q(c);
        // Rotated to start at the smallest corner; the turning order is kept.
        if (qb < qa && qb <= qc) return (qb, qc, qa);
        if (qc < qa && qc < qb) return (qc, qa, qb);
        return (qa, qb, qc);
    }
}
