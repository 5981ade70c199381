using System;
using System.Collections.Generic;
using System.Linq;

namespace Ixrilio.Modules.Knarr;

/// <summary>
/// The hatch fix and the collider solids the hold checks share. Apply reads the deck opening from
/// the deck colliders, lays the hold stair from the hold floor up to the weather deck at the edge of
/// that opening (the old stair is cut out of the body meshes, new treads and stringers are laid in),
/// and runs the rigging fixes. Planes, BoxDist and StairEnds are the solid tests HfmHold,
/// HfmRopeSweep and HfmSeal use.
/// </summary>
public static class HfmHatch
{
    public const float MaxRise = 0.27f;    // highest step, m (as on the cloned hull's stair)
    public const float TreadT = 0.08f;     // tread thickness
    public const float TopBelow = 0.05f;   // the top tread sits this far under the deck surface
    public const float SmokeAbove = 0.1f;  // smoke leaves this far over the deck top

    public sealed class Plan
    {
        public bool Ok;
        public string Why = "";
        public float X0, X1, ZAft, ZFore;  // the deck opening, ship frame
        public float Floor, Deck;          // hold floor top and weather deck top the stair spans
        public int CutTris, AddedTris;     // LOD0 triangles of the old stair cut, of the new stair laid
        public string Rig = "";            // what the rigging fixes did
    }

    /// <summary>Fix <paramref name="m"/> IN PLACE and report the opening and the stair.</summary>
    public static Plan Apply(HfmModel m)
    {
        var p = new Plan();
        // The rigging passes touch other parts of the model and run whatever the hatch finds.
        try { p.Rig = HfmRig.Apply(m).Why; } catch (Exception e) { p.Rig = "left as shipped: " + e.Message; }
        HfmSeal.Frame f = HfmSeal.HoldFrame(m.Colliders);
        p.Floor = f.FloorTop;
        p.Deck = f.DeckTop;
        if (!f.HaveFloor || p.Deck <= p.Floor) { p.Why = "no hold floor under a deck"; return p; }
        if (!HfmSeal.HatchColumn(m.Colliders, out p.X0, out p.X1, out p.ZAft, out p.ZFore))
        { p.Why = "no opening between deck_aft_port/stb/behind_hatch/fore"; return p; }
        HfmCollider stair = m.Colliders.FirstOrDefault(c => c.Name.StartsWith("collider_stair") && c.Kind == 0 && !c.Trigger);
        if (stair == null) { p.Why = "opening found, no collider_stair to lay"; return p; }

        // The old stair's room, taken before the collider moves: its corners widened by 0.1 m.
        float[] old = Aabb(HfmSeal.BoxCorners(stair), 0.1f);
        StairEnds(stair, out float za, out float ya, out float zb, out float yb, out float sx);
        // The stair keeps its heading and slope. It comes down from the edge of the opening it
        // climbs toward, so its whole run lies under the opening. A flat or missing slope takes
        // the cloned hull's run of 1.2 per metre of rise.
        float dir = za > zb ? 1f : -1f;
        float ratio = yb - ya > 0.1f ? Math.Abs(zb - za) / (yb - ya) : 1.2f;
        float rise = p.Deck - p.Floor;
        float zTop = dir > 0f ? p.ZAft : p.ZFore;
        float zBot = zTop + dir * rise * ratio;
        float w = stair.Size[0];
        // Within the opening, on the side the stair stood.
        float x = Math.Max(p.X0 + w / 2f, Math.Min(p.X1 - w / 2f, sx));
        Lay(stair, x, zBot, p.Floor, zTop, p.Deck);

        int steps = Math.Max(6, (int)Math.Ceiling(rise / MaxRise));
        foreach (HfmNode node in m.Nodes.Where(n => n.Group == "body" && n.Mesh >= 0 && n.Name.StartsWith("body_LOD") && !n.Name.Contains("cutout")))
        {
            HfmMesh me = m.Meshes[node.Mesh];
            float[] box = { old[0] - node.Pos[0], old[1] - node.Pos[0], old[2] - node.Pos[1], old[3] - node.Pos[1], old[4] - node.Pos[2], old[5] - node.Pos[2] };
            int cut = HfmClear.CutProps(me, new[] { box });
            int added = Treads(m, me, node.Pos, x, w, zBot, p.Floor, zTop, p.Deck, steps);
            if (node.Name == "body_LOD0") { p.CutTris = cut; p.AddedTris = added; }
        }
        p.Ok = true;
        p.Why = $"stair laid at x {x:F2} from z {zBot:F2} up to {zTop:F2}, {steps} steps";
        return p;
    }

    /// <summary>
    /// The hearth smoke comes out at the deck: the clear step cuts the chimney stack down to the
    /// deck, so the smoke node moves from the old stack top to just over the deck at the flue.
    /// </summary>
    public static string MoveSmoke(HfmModel m)
    {
        HfmNode n = m.Node("attach_chimney_smoke");
        if (n == null) return "no attach_chimney_smoke";
        float deck = HfmSeal.HoldFrame(m.Colliders).DeckTop;
        // A deck top of 0 means no deck collider was found.
        if (deck <= 0f) return $"no deck collider; smoke stays at y {n.Pos[1]:F2}";
        float y = deck + SmokeAbove;
        if (n.Pos[1] <= y) return $"already at y {n.Pos[1]:F2} (deck top {deck:F2})";
        float was = n.Pos[1];
        n.Pos[1] = y;
        return $"attach_chimney_smoke from y {was:F2} down to {y:F2} (deck top {deck:F2})";
    }

    /// <summary>
    /// Outward planes (nx, ny, nz, d) of a solid: a point is inside when nx x + ny y + nz z - d is
    /// at most 0 for every plane. Boxes give their six faces; a convex piece gives one plane per
    /// face, turned away from its vertex centroid. A piece without vertices gives none.
    /// </summary>
    public static List<float[]> Planes(HfmCollider c)
    {
        var o = new List<float[]>();
        float[] v = HfmSeal.BoxCorners(c);
        int[] t = c.Kind == 0 ? HfmSeal.CubeTris : c.Tris;
        if (v == null || t == null || v.Length < 3) return o;
        int nv = v.Length / 3;
        float cx = 0f, cy = 0f, cz = 0f;
        for (int i = 0; i < nv; i++) { cx += v[i * 3] / nv; cy += v[i * 3 + 1] / nv; cz += v[i * 3 + 2] / nv; }
        for (int k = 0; k + 2 < t.Length; k += 3)
        {
            int a = t[k] * 3, b = t[k + 1] * 3, e = t[k + 2] * 3;
            float ux = v[b] - v[a], uy = v[b + 1] - v[a + 1], uz = v[b + 2] - v[a + 2];
            float wx = v[e] - v[a], wy = v[e + 1] - v[a + 1], wz = v[e + 2] - v[a + 2];
            float nx = uy * wz - uz * wy, ny = uz * wx - ux * wz, nz = ux * wy - uy * wx;
            float len = (float)Math.Sqrt(nx * nx + ny * ny + nz * nz);
            // Degenerate triangles have no plane.
            if (len < 1e-9f) continue;
            nx /= len; ny /= len; nz /= len;
            float d = nx * v[a] + ny * v[a + 1] + nz * v[a + 2];
            // Faces are turned so the centroid lies behind them.
            if (nx * cx + ny * cy + nz * cz - d > 0f) { nx = -nx; ny = -ny; nz = -nz; d = -d; }
            // The two triangles of one face give one plane.
            bool dup = false;
            foreach (float[] q in o)
                if (q[0] * nx + q[1] * ny + q[2] * nz > 0.9999f && Math.Abs(q[3] - d) < 1e-4f) { dup = true; break; }
            if (!dup) o.Add(new[] { nx, ny, nz, d });
        }
        return o;
    }

    /// <summary>Signed distance from a point to a box collider (centre, rotation, size): negative
    /// inside, 0 on a face, the true distance outside.</summary>
    public static float BoxDist(HfmCollider c, float x, float y, float z)
    {
        // The point is turned into the box's own axes by the inverse (conjugate) rotation.
        Rot(c.Rot, true, x - c.Center[0], y - c.Center[1], z - c.Center[2], out float lx, out float ly, out float lz);
        float qx = Math.Abs(lx) - c.Size[0] / 2f, qy = Math.Abs(ly) - c.Size[1] / 2f, qz = Math.Abs(lz) - c.Size[2] / 2f;
        float ox = Math.Max(qx, 0f), oy = Math.Max(qy, 0f), oz = Math.Max(qz, 0f);
        return (float)Math.Sqrt(ox * ox + oy * oy + oz * oz) + Math.Min(Math.Max(qx, Math.Max(qy, qz)), 0f);
    }

    /// <summary>
    /// The two ends of a stair box's centre line, centre ± half its depth along its local forward
    /// as the ship build reads them: end a is the lower one, end b the upper; sx is the stair's
    /// x. Equal heights keep the backward end as a.
    /// </summary>
    public static void StairEnds(HfmCollider c, out float za, out float ya, out float zb, out float yb, out float sx)
    {
        Rot(c.Rot, false, 0f, 0f, c.Size[2] / 2f, out _, out float fy, out float fz);
        za = c.Center[2] - fz; ya = c.Center[1] - fy;
        zb = c.Center[2] + fz; yb = c.Center[1] + fy;
        if (ya > yb) { (za, zb) = (zb, za); (ya, yb) = (yb, ya); }
        sx = c.Center[0];
    }

    // Sets the stair box so its top face runs from (x, yBot, zBot) up to (x, yTop, zTop), keeping its
    // width and thickness; its forward points up the stair.
    private static void Lay(HfmCollider c, float x, float zBot, float yBot, float zTop, float yTop)
    {
        float dy = yTop - yBot, dz = zTop - zBot;
        float len = (float)Math.Sqrt(dy * dy + dz * dz);
        // A turn about x maps forward (0, 0, 1) to (0, -sin a, cos a).
        double a = Math.Atan2(-dy, dz);
        c.Rot = new[] { (float)Math.Sin(a / 2d), 0f, 0f, (float)Math.Cos(a / 2d) };
        float t = c.Size[1];
        // The box's up is (0, cos a, sin a); the centre sits half the thickness under the slope.
        float uy = (float)Math.Cos(a), uz = (float)Math.Sin(a);
        c.Center = new[] { x, (yBot + yTop) / 2f - uy * t / 2f, (zBot + zTop) / 2f - uz * t / 2f };
        c.Size = new[] { c.Size[0], t, len };
    }

    // Treads and two stringers into the deck submesh of one body mesh (node-local), or nothing when
    // the mesh lacks normals or UVs. Returns the triangles laid.
    private static int Treads(HfmModel m, HfmMesh me, float[] off, float x, float w, float zBot, float yBot, float zTop, float yTop, int steps)
    {
        if (me.Uv == null || me.Nrm == null || me.SubIndices.Count == 0) return 0;
        int sub = 0;
        for (int s = 0; s < me.SubMaterial.Count; s++)
        {
            int mi = me.SubMaterial[s];
            if (mi >= 0 && mi < m.Materials.Count && m.Materials[mi].Name == "M_Knarr_Deck") { sub = s; break; }
        }
        var b = new Box { P = me.Pos.ToList(), N = me.Nrm.ToList(), U = me.Uv.ToList(), I = me.SubIndices[sub].ToList() };
        int before = b.I.Count;
        float run = zTop - zBot, rise = yTop - yBot;
        for (int i = 0; i < steps; i++)
        {
            // Step i + 1 of steps, counted from the floor; each tread reaches 0.05 past its share
            // of the run toward the foot, so neighbours overlap.
            float u = (i + 1f) / steps;
            float ty = yBot + rise * u - TopBelow - TreadT / 2f;
            float tz = zBot + run * u - run / steps / 2f;
            b.Add(x - off[0], ty - off[1], tz - off[2], w / 2f, TreadT / 2f, (Math.Abs(run) / steps + 0.05f) / 2f, 0f);
        }
        // The stringers follow the slope on both sides of the treads.
        float len = (float)Math.Sqrt(run * run + rise * rise);
        float pitch = (float)Math.Atan2(-rise, run);
        foreach (float sx in new[] { x - w / 2f - 0.04f, x + w / 2f + 0.04f })
            b.Add(sx - off[0], (yBot + yTop) / 2f - 0.15f - off[1], (zBot + zTop) / 2f - off[2], 0.04f, 0.15f, len / 2f, pitch);
        // Vertices are appended after the existing ones, so other submeshes keep their indices.
        me.Pos = b.P.ToArray(); me.Nrm = b.N.ToArray(); me.Uv = b.U.ToArray(); me.SubIndices[sub] = b.I.ToArray();
        return (b.I.Count - before) / 3;
    }

    // Growing vertex and index lists; each box gets four vertices per face for flat shading.
    private sealed class Box
    {
        public List<float> P, N, U;
        public List<int> I;

        // A box at (cx, cy, cz) with half sizes (hx, hy, hz), turned by 'pitch' radians about x.
        public void Add(float cx, float cy, float cz, float hx, float hy, float hz, float pitch)
        {
            float c = (float)Math.Cos(pitch), s = (float)Math.Sin(pitch);
            // (y, z) turned about x as in Lay: forward (0, 0, 1) goes to (0, -s, c).
            (float, float) T(float y, float z) => (y * c - z * s, y * s + z * c);
            float[][] axes = { new[] { 1f, 0f, 0f }, new[] { 0f, 1f, 0f }, new[] { 0f, 0f, 1f } };
            float[] half = { hx, hy, hz };
            for (int a = 0; a < 3; a++)
                for (int sg = -1; sg <= 1; sg += 2)
                {
                    int b1 = (a + 1) % 3, b2 = (a + 2) % 3;
                    var n = new float[3]; n[a] = sg;
                    (float ny, float nz) = T(n[1], n[2]);
                    int first = P.Count / 3;
                    for (int k = 0; k < 4; k++)
                    {
                        var l = new float[3];
                        l[a] = sg * half[a];
                        l[b1] = (k == 1 || k == 2 ? 1 : -1) * half[b1];
                        l[b2] = (k >= 2 ? 1 : -1) * half[b2];
                        (float ly, float lz) = T(l[1], l[2]);
                        float px = cx + l[0], py = cy + ly, pz = cz + lz;
                        P.Add(px); P.Add(py); P.Add(pz);
                        N.Add(n[0]); N.Add(ny); N.Add(nz);
                        // Planar UVs from the face's axis, one tile per 2 m.
                        U.Add((a == 0 ? pz : px) * 0.5f); U.Add((a == 1 ? pz : py) * 0.5f);
                    }
                    // Corners run (-,-) (+,-) (+,+) (-,+) in the face's two other axes, which winds
                    // toward +axis; the far face is wound the other way, so each faces along n.
                    if (sg < 0) { I.Add(first); I.Add(first + 2); I.Add(first + 1); I.Add(first); I.Add(first + 3); I.Add(first + 2); }
                    else { I.Add(first); I.Add(first + 1); I.Add(first + 2); I.Add(first); I.Add(first + 2); I.Add(first + 3); }
                }
        }
    }

    // Axis-aligned extent of flat x, y, z triples, widened by g: xmin, xmax, ymin, ymax, zmin, zmax.
    private static float[] Aabb(float[] v, float g)
    {
        var b = new[] { float.MaxValue, float.MinValue, float.MaxValue, float.MinValue, float.MaxValue, float.MinValue };
        for (int i = 0; i + 2 < v.Length; i += 3)
            for (int k = 0; k < 3; k++) { b[k * 2] = Math.Min(b[k * 2], v[i + k] - g); b[k * 2 + 1] = Math.Max(b[k * 2 + 1], v[i + k] + g); }
        return b;
    }

    // v turned by the quaternion q (x, y, z, w), or by its inverse; a zero quaternion is identity.
    private static void Rot(float[] q, bool inverse, float x, float y, float z, out float ox, out float oy, out float oz)
    {
        float a = q[0], b = q[1], c = q[2], d = q[3];
        float len = (float)Math.Sqrt(a * a + b * b + c * c + d * d);
        if (len < 1e-9f) { ox = x; oy = y; oz = z; return; }
        a /= len; b /= len; c /= len; d /= len;
        if (inverse) { a = -a; b = -b; c = -c; }
        // v' = v + w t + q × t, with t = 2 (q × v).
        float tx = 2f * (b * z - c * y), ty = 2f * (c * x - a * z), tz = 2f * (a * y - b * x);
        ox = x + d * tx + (b * tz - c * ty);
        oy = y + d * ty + (c * tx - a * tz);
        oz = z + d * tz + (a * ty - b * tx);
    }
}
