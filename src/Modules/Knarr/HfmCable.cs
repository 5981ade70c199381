using System;
using System.Collections.Generic;

namespace Ixrilio.Modules.Knarr;

/// <summary>
/// Anchor cable build step. The model's chain node is replaced by a rope mesh that coils
/// the winch drum, leads to the hawse and passes through the bulwark. A worn lip is added
/// on both faces of the hawse. The hang from the hawse down to the anchor is computed by
/// <see cref="Hang"/> and <see cref="AnchorRing"/>.
/// </summary>
public static class HfmCable
{
    // ---------------- parameters ----------------
    public const float R = 0.025f;      // tube radius
    public const int Sides = 5, HangSides = 8;
    public const float DrumR = 0.24f, DrumFlat = 0.222f;
    public const float CoilX0 = 0.405f;
    public const float Turns = 2.25f;
    public const float CoilPitch = 0.052f;
    public const float HawseY = 4.55f, HawseZ = 15.4f;
    public const int CoilSeg = 8;
    private const int ROPE0 = 641, ROPE1 = 664;   // atlas rows of the rope texture
    private const int IRON0 = 522, IRON1 = 628;   // atlas rows of the iron texture
    public const float ULay = 0.35f;     // u advance per metre of cable
    public const float TwistU = -0.07265625f;
    public const float RingIn = 0.07f;
    public const float RingSpan = 0.42f;
    public const float LeadK = 0.5f, LeadMin = 1f, LeadMax = 12f;
    public const float Out = 1.2f;       // chain's metal end past the bulwark
    public const float Bury = 0.08f;     // the crown sits this far under the ground
    public const float LeanDeg = 25f;
    public const float MaxDepth = 38f;

    /// <summary>Drum axis point (x, y, z).</summary>
    public static readonly float[] DrumC = { 0f, 4.42f, 14.3f };

    // Lip profile: radius, height along the axis, atlas row when new and when worn.
    private static readonly float[] LipR = { 0.031f, 0.037f, 0.052f, 0.072f, 0.084f };
    private static readonly float[] LipH = { -0.03f, 0.006f, 0.017f, 0.011f, -0.008f };
    private static readonly float[] LipRow = { 526f, 528f, 532f, 536f, 539f };
    private static readonly float[] LipWorn = { 526f, 521f, 519f, 530f, 539f };

    public sealed class Result
    {
        public int Tris;
        public float[] HawseIn;
        public float[] HawseOut;
        public float[] OutN;
        public float[] StubEnd;
        public float[] StubDir;
        public float[] TubeStart;
        public string Why = "";
        public List<float[]> Path = new List<float[]>();
    }

    /// <summary>V coordinate between two atlas rows (3072 px atlas), t clamped to 0..1.</summary>
    private static float AtlasV(int row0, int row1, float t)
    {
        float v0 = 1f - row0 / 3072f;
        float v1 = 1f - row1 / 3072f;
        t = Math.Max(0f, Math.Min(1f, t));
        // Keeps t within 3%..97% of the row span so sampling stays off the neighbouring rows. v is
        // flipped because atlas rows count down from the top.
        return v1 + (v0 - v1) * (0.03f + 0.94f * t);
    }

    private static float[] Vv(float x, float y, float z) => new[] { x, y, z };
    private static float[] Add(float[] a, float[] b) => Vv(a[0] + b[0], a[1] + b[1], a[2] + b[2]);
    private static float[] Sub(float[] a, float[] b) => Vv(a[0] - b[0], a[1] - b[1], a[2] - b[2]);
    private static float[] Mul(float[] a, float s) => Vv(a[0] * s, a[1] * s, a[2] * s);
    private static float Dot(float[] a, float[] b) => a[0] * b[0] + a[1] * b[1] + a[2] * b[2];
    private static float[] Cross(float[] a, float[] b) =>
        Vv(a[1] * b[2] - a[2] * b[1], a[2] * b[0] - a[0] * b[2], a[0] * b[1] - a[1] * b[0]);
    public static float Len(float[] a) => (float)Math.Sqrt(Dot(a, a));

    private static float[] Nrm(float[] a)
    {
        float len = Len(a);
        // A zero-length vector yields +y rather than NaN, so repeated points still give a usable
        // frame.
        if (len < 1e-9f) return Vv(0f, 1f, 0f);
        return Mul(a, 1f / len);
    }

    /// <summary>
    /// Casts a ray along x (direction sign <paramref name="dir"/>) from x0 at (y, z) against the
    /// named node's triangles and returns the nearest hit x (NaN if none) and the hit normal.
    /// </summary>
    public static float RayX(HfmModel m, string node, float x0, float dir, float y, float z, out float[] n)
    {
        n = null;
        float hitX = float.NaN;
        float best = float.MaxValue;
        foreach (var nd in m.Nodes)
        {
            if (nd.Name != node || nd.Mesh < 0) continue;
            HfmMesh mesh = m.Meshes[nd.Mesh];
            float[] p = mesh.Pos;
            foreach (int[] idx in mesh.SubIndices)
            {
                for (int t = 0; t + 2 < idx.Length; t += 3)
                {
                    // The node position is applied as a translation only.
                    float[] a = Vv(p[idx[t] * 3] + nd.Pos[0], p[idx[t] * 3 + 1] + nd.Pos[1], p[idx[t] * 3 + 2] + nd.Pos[2]);
                    float[] b = Vv(p[idx[t + 1] * 3] + nd.Pos[0], p[idx[t + 1] * 3 + 1] + nd.Pos[1], p[idx[t + 1] * 3 + 2] + nd.Pos[2]);
                    float[] c = Vv(p[idx[t + 2] * 3] + nd.Pos[0], p[idx[t + 2] * 3 + 1] + nd.Pos[1], p[idx[t + 2] * 3 + 2] + nd.Pos[2]);
                    // Twice the signed area of the triangle projected onto yz. Near zero means the
                    // triangle is edge-on to a ray along x.
                    float det = (b[1] - a[1]) * (c[2] - a[2]) - (c[1] - a[1]) * (b[2] - a[2]);
                    if (Math.Abs(det) < 1e-9f) continue;
                    // s and w are the barycentric weights of b and c at (y, z), and the hit x is
                    // interpolated from them.
                    float s = ((y - a[1]) * (c[2] - a[2]) - (c[1] - a[1]) * (z - a[2])) / det;
                    float w = ((b[1] - a[1]) * (z - a[2]) - (y - a[1]) * (b[2] - a[2])) / det;
                    if (s < 0f || w < 0f || s + w > 1f) continue;
                    float x = a[0] + s * (b[0] - a[0]) + w * (c[0] - a[0]);
                    float dist = (x - x0) * dir;
                    // Hits behind x0 are rejected. On equal distance the first triangle found is
                    // kept.
                    if (dist < 0f || dist >= best) continue;
                    best = dist;
                    hitX = x;
                    // The normal follows the triangle winding and may face either way along x, so
                    // callers orient it.
                    n = Nrm(Cross(Sub(b, a), Sub(c, a)));
                }
            }
        }
        return hitX;
    }

    /// <summary>Distance from point p to triangle (a, b, c).</summary>
    public static float PointTri(float[] p, float[] a, float[] b, float[] c)
    {
        float[] ab = Sub(b, a);
        float[] ac = Sub(c, a);
        float[] ap = Sub(p, a);
        float d1 = Dot(ab, ap);
        float d2 = Dot(ac, ap);
        if (d1 <= 0f && d2 <= 0f) return Len(ap);

        float[] bp = Sub(p, b);
        float d3 = Dot(ab, bp);
        float d4 = Dot(ac, bp);
        if (d3 >= 0f && d4 <= d3) return Len(bp);

        float vc = d1 * d4 - d3 * d2;
        if (vc <= 0f && d1 >= 0f && d3 <= 0f)
            return Len(Sub(p, Add(a, Mul(ab, d1 / (d1 - d3)))));

        float[] cp = Sub(p, c);
        float d5 = Dot(ab, cp);
        float d6 = Dot(ac, cp);
        if (d6 >= 0f && d5 <= d6) return Len(cp);

        float vb = d5 * d2 - d1 * d6;
        if (vb <= 0f && d2 >= 0f && d6 <= 0f)
            return Len(Sub(p, Add(a, Mul(ac, d2 / (d2 - d6)))));

        float va = d3 * d6 - d5 * d4;
        if (va <= 0f && d4 - d3 >= 0f && d5 - d6 >= 0f)
            return Len(Sub(p, Add(b, Mul(Sub(c, b), (d4 - d3) / (d4 - d3 + (d5 - d6))))));

        float denom = 1f / (va + vb + vc);
        float v = vb * denom;
        float w = vc * denom;
        return Len(Sub(p, Add(a, Add(Mul(ab, v), Mul(ac, w)))));
    }

    /// <summary>
    /// Appends a tube of radius r around the polyline to the mesh lists, with rope UVs:
    /// u runs along the cable (ULay per metre, twisted by TwistU around it), v spans the rope rows.
    /// </summary>
    public static void Tube(List<float[]> pts, float r, int sides, List<float> pos, List<float> nrm, List<float> uv, List<int> tri, float u0 = 0f)
    {
        int count = pts.Count;
        if (count < 2) return;
        float[] dir0 = Nrm(Sub(pts[1], pts[0]));
        float[] side = Nrm(Cross(Math.Abs(dir0[1]) < 0.9f ? Vv(0f, 1f, 0f) : Vv(1f, 0f, 0f), dir0));
        float u = u0;
        int baseV = pos.Count / 3;
        for (int i = 0; i < count; i++)
        {
            float[] tan = i == 0 ? dir0
                : i == count - 1 ? Nrm(Sub(pts[i], pts[i - 1]))
                : Nrm(Sub(pts[i + 1], pts[i - 1]));
            // Removes the tangent part at each point, carrying the frame along the path so the
            // rings do not spin.
            side = Nrm(Sub(side, Mul(tan, Dot(side, tan))));
            float[] up = Cross(tan, side);
            if (i > 0) u += Len(Sub(pts[i], pts[i - 1])) * ULay;
            // sides + 1 vertices per ring. The seam is duplicated so the last column can carry the
            // top rope row and the fully twisted u.
            for (int j = 0; j <= sides; j++)
            {
                double ang = 2 * Math.PI * j / sides;
                float[] dir = Add(Mul(side, (float)Math.Cos(ang)), Mul(up, (float)Math.Sin(ang)));
                float[] pt = Add(pts[i], Mul(dir, r));
                pos.Add(pt[0]); pos.Add(pt[1]); pos.Add(pt[2]);
                nrm.Add(dir[0]); nrm.Add(dir[1]); nrm.Add(dir[2]);
                // u shifts by TwistU across one circumference, so the texture spirals around the
                // cable. Along it u grows by ULay per metre: a 2 m segment adds 0.7.
                uv.Add(u + TwistU * j / sides);
                uv.Add(AtlasV(ROPE0, ROPE1, (float)j / sides));
            }
        }
        int ring = sides + 1;
        for (int i = 0; i + 1 < count; i++)
        {
            for (int j = 0; j < sides; j++)
            {
                int a = baseV + i * ring + j;
                int b = a + 1;
                int c = a + ring;
                int d = c + 1;
                tri.Add(a); tri.Add(b); tri.Add(c);
                tri.Add(b); tri.Add(d); tri.Add(c);
            }
        }
    }

    /// <summary>
    /// Appends a lathed lip around the hawse at c (profile rows from LipR/LipH), worn toward wearDir.
    /// </summary>
    private static void Lip(float[] c, float[] axis, float[] wearDir, int seg, int[] prof, List<float> pos, List<float> nrm, List<float> uv, List<int> tri)
    {
        float[] ax = Nrm(axis);
        float[] e1 = Nrm(Cross(Math.Abs(ax[1]) < 0.9f ? Vv(0f, 1f, 0f) : Vv(1f, 0f, 0f), ax));
        float[] e2 = Cross(ax, e1);
        int baseV = pos.Count / 3;
        // Wear direction is projected into the lip plane. If wearDir lies along the axis, Nrm
        // falls back to +y.
        float[] wear = Nrm(Sub(wearDir, Mul(ax, Dot(wearDir, ax))));
        int rows = prof.Length;
        for (int h = 0; h <= seg; h++)
        {
            double ang = 2 * Math.PI * h / seg;
            float[] dir = Add(Mul(e1, (float)Math.Cos(ang)), Mul(e2, (float)Math.Sin(ang)));
            // Only the side facing wearDir wears, with a cubic falloff: 60° away, the cosine 0.5
            // gives 0.125 wear.
            float worn = Math.Max(0f, Dot(dir, wear));
            worn = worn * worn * worn;
            for (int l = 0; l < rows; l++)
            {
                int k = prof[l];
                float[] pt = Add(c, Add(Mul(dir, LipR[k]), Mul(ax, LipH[k])));
                pos.Add(pt[0]); pos.Add(pt[1]); pos.Add(pt[2]);
                int prev = prof[Math.Max(0, l - 1)];
                int next = prof[Math.Min(rows - 1, l + 1)];
                float dr = LipR[next] - LipR[prev];
                float dh = LipH[next] - LipH[prev];
                // Perpendicular to the profile tangent dr·dir + dh·ax. At the ends the clamped
                // neighbours give one-sided differences.
                float[] nn = Nrm(Add(Mul(dir, -dh), Mul(ax, dr)));
                nrm.Add(nn[0]); nrm.Add(nn[1]); nrm.Add(nn[2]);
                // Blends the atlas row from the new profile toward the worn one.
                float row = LipRow[k] + (LipWorn[k] - LipRow[k]) * worn;
                uv.Add(0.12f + 0.46f * h / seg);
                uv.Add(1f - row / 3072f);
            }
        }
        for (int u = 0; u < seg; u++)
        {
            for (int v = 0; v + 1 < rows; v++)
            {
                int a = baseV + u * rows + v;
                int b = a + 1;
                int cc = a + rows;
                int d = cc + 1;
                tri.Add(a); tri.Add(b); tri.Add(cc);
                tri.Add(b); tri.Add(d); tri.Add(cc);
            }
        }
    }

    /// <summary>Replaces the model's chain mesh with the anchor cable from the drum out through the hawse.</summary>
    /// <param name="m">The model; its chain node is made into the cable.</param>
    public static Result Apply(HfmModel m)
    {
        var res = new Result();
        HfmNode chain = null;
        foreach (var n in m.Nodes) if (n.Group == "chain" && n.Mesh >= 0) { chain = n; break; }
        if (chain == null) { res.Why = "no chain node"; return null; }
        // Other chain nodes lose their mesh so only the cable draws.
        foreach (var n in m.Nodes) if (n.Group == "chain" && n != chain) n.Mesh = -1;

        // Inner and outer faces of the bulwark at the hawse height.
        float inX = RayX(m, "body_LOD0", 0.3f, 1f, HawseY, HawseZ, out float[] inN);
        float outX = RayX(m, "body_LOD0", 6f, -1f, HawseY, HawseZ, out float[] outN);
        if (float.IsNaN(inX) || float.IsNaN(outX) || outX <= inX) { res.Why = "no bulwark at the hawse"; return null; }
        // Forces the outer normal outboard (+x), since ray normals follow winding.
        if (outN[0] < 0f) outN = Mul(outN, -1f);
        res.HawseIn = Vv(inX - 0.01f, HawseY, HawseZ);
        res.HawseOut = Vv(outX + 0.012f, HawseY, HawseZ);
        res.OutN = outN;

        // Coil on the drum: a ring of octagon corners, leaving at the corner that clears the drum.
        var path = new List<float[]>();
        float drumY = DrumC[1], drumZ = DrumC[2];
        // Circumradius of an octagon whose flats sit 0.249 from the axis: 0.249 / 0.924 ≈ 0.2695.
        float ringR = 0.249f / (float)Math.Cos(Math.PI / 8);
        float dy = HawseY - drumY;
        float dz = HawseZ - drumZ;
        float dist = (float)Math.Sqrt(dy * dy + dz * dz);
        // Angle of the tangent point on the drum from which a straight run reaches the hawse, with
        // sin on y and cos on z. With the default constants dy is 0.13, dz is 1.1 and dist is
        // about 1.108, so leaveAng ≈ 0.118 − 1.325 ≈ −1.207 rad and corner floors to −2.
        float leaveAng = (float)Math.Atan2(dy, dz) - (float)Math.Acos(ringR / dist);
        // π/4, one octagon side per step.
        float step = 0.7853982f;
        int corner = (int)Math.Floor(leaveAng / step);
        // Tries the corner above first, then the floor corner, then the one below. The first
        // corner whose straight run to the hawse stays at least 0.247 from the axis is kept, so
        // the lead does not cut through the drum. If none passes, corner keeps the floor value.
        for (int cand = corner + 1; cand >= corner - 1; cand--)
        {
            float ang = cand * step;
            float py = ringR * (float)Math.Sin(ang);
            float pz = ringR * (float)Math.Cos(ang);
            float ey = dy - py;
            float ez = dz - pz;
            // Parameter of the point on the corner-to-hawse segment nearest the drum axis, clamped
            // to the segment.
            float t = Math.Max(0f, Math.Min(1f, -(py * ey + pz * ez) / (ey * ey + ez * ez)));
            float cy = py + ey * t;
            float cz = pz + ez * t;
            if (Math.Sqrt(cy * cy + cz * cz) >= 0.247f) { corner = cand; break; }
        }
        int steps = (int)Math.Round(Turns * CoilSeg);
        for (int s = 0; s <= steps; s++)
        {
            // Angles count back from the leaving corner, so the coil ends on it. round(2.25 × 8) =
            // 18 steps of 45° make the 2.25 turns.
            float ang = (corner - steps + s) * step;
            // 0.117 equals Turns × CoilPitch (2.25 × 0.052), so the coil runs from x 0.405 to
            // 0.522. Here and in the message below it is written out, not derived from those
            // constants.
            float x = CoilX0 + 0.117f * s / steps;
            path.Add(Vv(x, drumY + ringR * (float)Math.Sin(ang), drumZ + ringR * (float)Math.Cos(ang)));
        }

        // Lead to the hawse and into the bulwark.
        float[] lead = Nrm(Sub(path[path.Count - 1], res.HawseIn));
        // Entry point 5 cm inboard of the inner face, nudged 8 mm back along the lead toward the
        // coil.
        path.Add(Add(Vv(inX - 0.05f, HawseY, HawseZ), Mul(lead, 0.008f)));
        // The tube ends 3 cm inside the bulwark so its cut end is hidden. The outboard run starts
        // at TubeStart, 3 cm inside the outer face.
        path.Add(Vv(inX + 0.03f, HawseY, HawseZ));
        res.TubeStart = Vv(outX - 0.03f, HawseY, HawseZ);
        res.StubEnd = Vv(outX + R, 4.544f, HawseZ);
        res.StubDir = Nrm(Add(outN, Vv(0f, -0.6f, 0f)));
        res.Path = path;

        var pos = new List<float>();
        var nrm = new List<float>();
        var uv = new List<float>();
        var tri = new List<int>();
        Tube(path, R, Sides, pos, nrm, uv, tri);
        // Flips the inner face normal so the inner lip axis points inboard (−x).
        float[] inAxis = Mul(inN, Dot(inN, Vv(-1f, 0f, 0f)) < 0f ? -1f : 1f);
        Lip(Vv(inX, HawseY, HawseZ), inAxis, lead, 10, new[] { 0, 1, 2, 3, 4 }, pos, nrm, uv, tri);
        Lip(Vv(outX, HawseY, HawseZ), outN, Vv(0f, -1f, 0.15f), 12, new[] { 0, 1, 2, 3, 4 }, pos, nrm, uv, tri);

        HfmMesh mesh = m.Meshes[chain.Mesh];
        // Vertices were built in model space. Subtracting the node position makes them node-local,
        // the same translation RayX adds.
        for (int i = 0; i < pos.Count; i += 3)
        {
            pos[i] -= chain.Pos[0];
            pos[i + 1] -= chain.Pos[1];
            pos[i + 2] -= chain.Pos[2];
        }
        // Keep the first material before the submesh lists are cleared.
        int mat = mesh.SubMaterial.Count > 0 ? mesh.SubMaterial[0] : 0;
        mesh.Pos = pos.ToArray();
        mesh.Nrm = nrm.ToArray();
        mesh.Uv = uv.ToArray();
        mesh.SubIndices.Clear();
        mesh.SubMaterial.Clear();
        mesh.SubIndices.Add(tri.ToArray());
        mesh.SubMaterial.Add(mat);
        chain.Name = "anchor_cable_LOD0";
        chain.Group = "anchor_cable";
        chain.LodMask = 1;
        chain.Generated = true;

        res.Tris = tri.Count / 3;
        res.Why = string.Format(
            "hawse x {0:F2}..{1:F2} at y {2:F2} z {3:F2}; {4} turns on the drum (x {5:F3}..{6:F3}, leaving at corner {7} deg); {8} tris (LOD0)",
            inX, outX, HawseY, HawseZ, Turns, CoilX0, 0.522f, corner * 45, res.Tris);
        return res;
    }

    /// <summary>Horizontal lead of the anchor from the hawse for a given drop.</summary>
    public static float Lead(float drop) => Math.Max(LeadMin, Math.Min(LeadMax, LeadK * drop));

    /// <summary>Rotates v about unit axis k by angle a (radians).</summary>
    public static float[] Rot(float[] v, float[] k, float a)
    {
        // Rodrigues rotation; k must be unit length.
        float cos = (float)Math.Cos(a);
        float sin = (float)Math.Sin(a);
        float[] kv = Cross(k, v);
        float kd = Dot(k, v);
        return Vv(v[0] * cos + kv[0] * sin + k[0] * kd * (1f - cos),
                  v[1] * cos + kv[1] * sin + k[1] * kd * (1f - cos),
                  v[2] * cos + kv[2] * sin + k[2] * kd * (1f - cos));
    }

    /// <summary>Principal horizontal direction of the vertices within 0.7 m above the crown.</summary>
    public static float[] ArmsDir(List<float[]> verts, float crownY)
    {
        double mx = 0, mz = 0;
        int count = 0;
        foreach (var v in verts)
        {
            // Takes every vertex below crownY + 0.7, including any under the crown.
            if (v[1] < crownY + 0.7f) { mx += v[0]; mz += v[2]; count++; }
        }
        // With fewer than three points there is no stable axis, so +x is used.
        if (count < 3) return Vv(1f, 0f, 0f);
        mx /= count;
        mz /= count;
        double sxx = 0, szz = 0, sxz = 0;
        foreach (var v in verts)
        {
            if (v[1] < crownY + 0.7f)
            {
                double dx = v[0] - mx;
                double dz = v[2] - mz;
                sxx += dx * dx;
                szz += dz * dz;
                sxz += dx * dz;
            }
        }
        // Major axis of the xz covariance, returned as a unit vector turning from +x toward +z.
        double ang = 0.5 * Math.Atan2(2 * sxz, sxx - szz);
        return Vv((float)Math.Cos(ang), 0f, (float)Math.Sin(ang));
    }

    /// <summary>
    /// Places the anchor on the ground ahead of and outboard of the hawse and returns the ring position.
    /// The anchor is yawed so its arms lie across the pull and leaned by LeanDeg.
    /// Past MaxDepth it hangs straight below the hawse instead.
    /// </summary>
    public static float[] AnchorRing(float[] hawse, float[] fwd, float[] outw, Func<float, float, float> ground, float[] crownToRing, float[] arms, out float[] crown, out float yawDeg, out float[] leanAxis, out float leanDeg)
    {
        yawDeg = 0f;
        leanAxis = null;
        leanDeg = 0f;
        // The drop that sets the lead is taken from the ground Out metres outboard of the hawse,
        // not at the anchor.
        float g0 = ground(hawse[0] + outw[0] * Out, hawse[2] + outw[2] * Out);
        float lead = Lead(hawse[1] - g0);
        float cx = hawse[0] + fwd[0] * lead + outw[0] * Out;
        float cz = hawse[2] + fwd[2] * lead + outw[2] * Out;
        // Caps the ground height so the ring ends at least 0.5 m plus Bury below the hawse,
        // whichever way crownToRing points.
        float gy = Math.Min(ground(cx, cz), hawse[1] - Len(crownToRing) - 0.5f);
        if (hawse[1] - gy > MaxDepth)
        {
            // In deep water the crown hangs MaxDepth below the hawse and 0.6 m outboard, with no
            // yaw or lean. The out values stay 0 and null.
            crown = Vv(hawse[0] + outw[0] * 0.6f, hawse[1] - MaxDepth, hawse[2] + outw[2] * 0.6f);
            return Add(crown, crownToRing);
        }
        crown = Vv(cx, gy - Bury, cz);
        float[] pull = Nrm(Vv(hawse[0] - cx, 0f, hawse[2] - cz));
        float[] across = Cross(Vv(0f, 1f, 0f), pull);
        float armsYaw = (float)Math.Atan2(arms[0], arms[2]);
        // Yaw is measured from +z toward +x, the same sense as Rot about +y, so rotating by it
        // turns the arms onto the across direction.
        float yaw = (float)Math.Atan2(across[0], across[2]) - armsYaw;
        while (yaw > Math.PI / 2) yaw -= (float)Math.PI;
        while (yaw < -Math.PI / 2) yaw += (float)Math.PI;
        yawDeg = yaw * 180f / (float)Math.PI;
        float[] ring = Rot(crownToRing, Vv(0f, 1f, 0f), yaw);
        leanAxis = Nrm(across);
        leanDeg = LeanDeg;
        // Lean is applied after the yaw, about the across axis.
        return Add(crown, Rot(ring, leanAxis, LeanDeg * (float)Math.PI / 180f));
    }

    /// <summary>Hang from a to b, preceded by the tube start point.</summary>
    public static List<float[]> HangTube(float[] tubeStart, float[] a, float[] aDir, float[] b, Func<float, float, float> ground, int seg = 28, float slack = 0.06f)
    {
        List<float[]> pts = Hang(a, aDir, b, ground, seg, slack);
        // The tube start inside the bulwark goes first, so the hang begins hidden in the wall.
        pts.Insert(0, tubeStart);
        return pts;
    }

    /// <summary>
    /// Sagging line from a to b: leaves a along aDir, sags by slack times the span, and is kept
    /// at least R above the ground.
    /// </summary>
    public static List<float[]> Hang(float[] a, float[] aDir, float[] b, Func<float, float, float> ground, int seg = 28, float slack = 0.06f)
    {
        var pts = new List<float[]>();
        float span = Len(Sub(b, a));
        float sag = slack * span;
        float kick = Math.Min(0.6f, 0.15f * span);
        for (int i = 0; i <= seg; i++)
        {
            // The exponent 1.5 packs points toward a: with seg 28, i 14 sits at t ≈ 0.354.
            float t = (float)Math.Pow((float)i / seg, 1.5);
            float[] p = Add(Mul(a, 1f - t), Mul(b, t));
            // Bulge along aDir, zero at both ends, capped at 0.6 m or 15% of the span.
            p = Add(p, Mul(aDir, kick * (float)Math.Sin(Math.PI * t) * (1f - t) * 2f));
            // Parabola peaking at sag when t is 0.5: a 20 m span with slack 0.06 dips 1.2 m.
            p[1] -= sag * 4f * t * (1f - t);
            if (ground != null)
            {
                // Every point, endpoints included, is lifted to R above the ground so the tube
                // rests on it.
                float floor = ground(p[0], p[2]) + R;
                if (p[1] < floor) p[1] = floor;
            }
            pts.Add(p);
        }
        return pts;
    }
}
