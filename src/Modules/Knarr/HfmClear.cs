using System;
using System.Collections.Generic;
using System.Linq;

namespace Ixrilio.Modules.Knarr;

/// <summary>
/// "Clear a ship out": cut the cargo props out of the body meshes, drop the cargo colliders,
/// cut the hearth's chimney stack down below the deck, and patch the deck's flue hole.
/// </summary>
public static class HfmClear
{
    /// <summary>Keep-out boxes for cargo, in body space, as
    /// xmin, xmax, ymin, ymax, zmin, zmax.</summary>
    public static readonly float[][] HoldCargo =
    {
        new[] { -3.5f,  -0.42f, 0.19f, 2.30f, 8.55f, 9.95f },
        new[] {  0.42f,  3.50f, 0.19f, 2.30f, 8.55f, 9.95f },
        new[] { -3.5f,  -1.33f, 0.19f, 2.30f, -9.95f, -8.55f },
        new[] {  1.32f,  3.50f, 0.19f, 2.30f, -9.95f, -8.55f },
    };
    /// <summary>
    /// Same layout as HoldCargo.
    /// </summary>
    public static readonly float[][] DeckCargo =
    {
        new[] { -5.40f, -4.00f, 3.75f, 4.85f, -9.7f, -7.7f },
        new[] {  3.50f,  5.10f, 3.75f, 4.85f,  8.6f, 11.3f },
        new[] { -5.10f, -3.70f, 3.75f, 4.85f,  8.7f, 11.0f },
    };

    public sealed class Result
    {
        public int HoldTris, DeckTris, Colliders, ChimneyTris, Patched;
        public string Why = "";
    }

    /// <summary>
    /// Clear <paramref name="m"/> out IN PLACE and report what was removed.
    /// </summary>
    public static Result Apply(HfmModel m, float deckTop, float deckUnder)
    {
        var res = new Result();
        // RemoveAll returns how many colliders it dropped.
        res.Colliders = m.Colliders.RemoveAll(c => c.Name.StartsWith("collider_cargo_"));
        foreach (var node in m.Nodes.Where(n => n.Group == "body" && n.Mesh >= 0 && n.Name.StartsWith("body_LOD") && !n.Name.Contains("cutout")))
        {
            var me = m.Meshes[node.Mesh];
            // Hold boxes are cut first, so a unit lying inside both kinds of box is counted as
            // hold cargo.
            res.HoldTris += CutProps(me, HoldCargo);
            res.DeckTris += CutProps(me, DeckCargo);
        }
        // the chimney stack: whatever lies wholly above the deck goes, and the stone left below
        // is pulled down under the deck
        foreach (var node in m.Nodes.Where(n => n.Group == "fireplace" && n.Mesh >= 0))
        {
            var me = m.Meshes[node.Mesh];
            float baseY = node.Pos[1];
            // Positions are relative to the node's height. With deckTop 4.0 and node Y 1.5,
            // triangles at or above 2.49 go.
            float cutY = deckTop - 0.01f - baseY;
            // With deckUnder 3.6 and node Y 1.5, stone is pulled down to 2.08.
            float clampY = deckUnder - 0.02f - baseY;
            var stone = new HashSet<int>();
            for (int s = 0; s < me.SubIndices.Count; s++)
            {
                var ix = me.SubIndices[s];
                var keep = new List<int>(ix.Length);
                int mi = me.SubMaterial[s];
                string matName = mi >= 0 && mi < m.Materials.Count ? m.Materials[mi].Name : "";
                for (int t = 0; t + 2 < ix.Length; t += 3)
                {
                    // A triangle goes only when all three corners are at or above cutY. Triangles
                    // that straddle the cut stay and have their stone corners lowered below.
                    if (me.Pos[ix[t] * 3 + 1] >= cutY && me.Pos[ix[t + 1] * 3 + 1] >= cutY && me.Pos[ix[t + 2] * 3 + 1] >= cutY)
                        res.ChimneyTris++;
                    else
                    {
                        keep.Add(ix[t]); keep.Add(ix[t + 1]); keep.Add(ix[t + 2]);
                        if (matName == "M_Knarr_Stone") { stone.Add(ix[t]); stone.Add(ix[t + 1]); stone.Add(ix[t + 2]); }
                    }
                }
                // The index array is replaced only when something was dropped.
                if (keep.Count != ix.Length) me.SubIndices[s] = keep.ToArray();
            }
            // The clamp runs after every submesh is filtered and moves shared vertices wherever
            // they are used.
            foreach (int v in stone)
                if (me.Pos[v * 3 + 1] > clampY) me.Pos[v * 3 + 1] = clampY;
        }
        // the chimney's solid box stops under the deck
        var chimney = m.Colliders.FirstOrDefault(c => c.Name.StartsWith("collider_chimney") && !c.Trigger && c.Kind == 0);
        // Only the first solid box collider with this prefix is trimmed.
        if (chimney != null)
        {
            float bottom = chimney.Center[1] - chimney.Size[1] / 2f;
            float top = Math.Min(chimney.Center[1] + chimney.Size[1] / 2f, deckUnder);
            // When the box lies wholly above deckUnder, top falls below bottom and the box is left
            // as it is.
            if (top > bottom)
            {
                chimney.Center[1] = (bottom + top) / 2f;
                chimney.Size[1] = top - bottom;
            }
        }
        var lod0 = m.Node("body_LOD0");
        // Only LOD0 gets the patch.
        if (lod0 != null && lod0.Mesh >= 0)
            res.Patched = PatchFlueHole(m, m.Meshes[lod0.Mesh], deckTop);
        // SeatAnchor and HfmFit.Apply run while this string is built, so they change the model
        // too; dropping Why would drop them.
        res.Why = $"hold cargo {res.HoldTris} tris + {res.Colliders} collider(s), deck cargo {res.DeckTris} tris, chimney stack {res.ChimneyTris} tris, deck flue hole patched {res.Patched} tris, stowed anchor {SeatAnchor(m)}; fittings: {HfmFit.Apply(m).Why}";
        return res;
    }

    /// <summary>
    /// Union-find root lookup with path halving.
    /// </summary>
    private static int Find(int[] p, int x) { while (p[x] != x) { p[x] = p[p[x]]; x = p[x]; } return x; }

    /// <summary>
    /// Remove disconnected objects that sit wholly in a keep-out box.  The cut is a disconnected
    /// low-poly object, so it is found the way a viewer would see it: the mesh is united by shared
    /// POSITION (material-split verts of one object stay one unit), and a unit is cargo when EVERY
    /// one of its vertices is inside a box and the unit is small.
    /// </summary>
    public static int CutProps(HfmMesh me, float[][] boxes)
    {
        // Vertex arrays are never shrunk here; vertices of removed triangles simply become
        // unreferenced.
        int nv = me.VertexCount;
        var quant = new Dictionary<(long, long, long), int>();
        var vid = new int[nv];
        for (int i = 0; i < nv; i++)
        {
            // Positions are rounded to whole millimetres, so 1.0001 and 1.0004 share a key and
            // count as one point.
            var key = ((long)System.Math.Round(me.Pos[i * 3] * 1000f),
                       (long)System.Math.Round(me.Pos[i * 3 + 1] * 1000f),
                       (long)System.Math.Round(me.Pos[i * 3 + 2] * 1000f));
            if (!quant.TryGetValue(key, out int v)) quant[key] = v = quant.Count;
            vid[i] = v;
        }
        int nu = quant.Count;
        var par = new int[nu];
        for (int i = 0; i < nu; i++) par[i] = i;
        foreach (var ix in me.SubIndices)
            for (int t = 0; t + 2 < ix.Length; t += 3)
            {
                int a = Find(par, vid[ix[t]]), b = Find(par, vid[ix[t + 1]]), c = Find(par, vid[ix[t + 2]]);
                // Links the roots of all three corners under a.
                par[b] = a; par[Find(par, c)] = a;
            }

        // The per-unit bounds use the same xmin, xmax, ymin, ymax, zmin, zmax layout as the boxes.
        var lo = new Dictionary<int, float[]>(); var ntri = new Dictionary<int, int>();
        foreach (var ix in me.SubIndices)
            for (int t = 0; t + 2 < ix.Length; t += 3)
            {
                int u = Find(par, vid[ix[t]]);
                // Each triangle is counted once, under its first corner's unit; all three corners
                // share that unit after the union.
                ntri[u] = ntri.TryGetValue(u, out int q) ? q + 1 : 1;
                if (!lo.TryGetValue(u, out var b))
                    lo[u] = b = new float[] { float.MaxValue, float.MinValue, float.MaxValue, float.MinValue, float.MaxValue, float.MinValue };
                for (int k = 0; k < 3; k++)
                    for (int d = 0; d < 3; d++)
                    {
                        float v = me.Pos[ix[t + k] * 3 + d];
                        if (v < b[d * 2]) b[d * 2] = v;
                        if (v > b[d * 2 + 1]) b[d * 2 + 1] = v;
                    }
            }
        var dead = new HashSet<int>();
        foreach (var kv in lo)
        {
            // the small pieces only
            if (ntri[kv.Key] > MaxPropTris) continue;
            // A unit over MaxPropTris is kept even inside a box. Containment is inclusive, and a
            // unit must fit wholly inside one box, not across two.
            foreach (var bx in boxes)
                if (kv.Value[0] >= bx[0] && kv.Value[1] <= bx[1] && kv.Value[2] >= bx[2] && kv.Value[3] <= bx[3] && kv.Value[4] >= bx[4] && kv.Value[5] <= bx[5])
                { dead.Add(kv.Key); break; }
        }

        int n = 0;
        for (int s = 0; s < me.SubIndices.Count; s++)
        {
            var ix = me.SubIndices[s];
            var keep = new List<int>(ix.Length);
            // A triangle is dropped by its first corner's unit, which is also the unit of its
            // other two corners.
            for (int t = 0; t + 2 < ix.Length; t += 3)
                if (dead.Contains(Find(par, vid[ix[t]]))) n++;
                else { keep.Add(ix[t]); keep.Add(ix[t + 1]); keep.Add(ix[t + 2]); }
            if (keep.Count != ix.Length) me.SubIndices[s] = keep.ToArray();
        }
        return n;
    }
    /// <summary>The most triangles a unit may have and still be cut as a prop.</summary>
    public const int MaxPropTris = 600;

    /// <summary>The rows of the patch laid over the flue hole, in order: z, half-width,
    /// u, v.</summary>
    private static readonly float[][] Rows =
    {
        new[] { -13.06f,  0.46f, 0.1729f, 5.0195f },
        new[] { -12.57f,  0.47f, 0.1767f, 4.8490f },
        new[] { -11.60f,  0.49f, 0.1838f, 4.5117f },
    };

    /// <summary>
    /// Turn the stowed anchor a quarter turn about its centre when its stock lies
    /// athwartships, so that it lies fore-and-aft with the ship.
    /// </summary>
    /// <returns>"absent" when there is no stowed anchor in the node list at all.</returns>
    public static string SeatAnchor(HfmModel m)
    {
        // Only the first node's mesh is measured, but every distinct mesh in the group is turned
        // by that measurement.
        var nodes = m.Nodes.Where(n => n.Group == "anchor_stowed" && n.Mesh >= 0).ToList();
        if (nodes.Count == 0) return "absent";
        var me = m.Meshes[nodes[0].Mesh];
        int n = me.Pos.Length / 3;
        float ylo = float.MaxValue, yhi = float.MinValue, cx = 0, cz = 0;
        for (int i = 0; i < n; i++) { ylo = Math.Min(ylo, me.Pos[i * 3 + 1]); yhi = Math.Max(yhi, me.Pos[i * 3 + 1]); cx += me.Pos[i * 3]; cz += me.Pos[i * 3 + 2]; }
        // The centre is the mean of the vertices, not the middle of their bounds.
        cx /= n; cz /= n;
        // the stock is measured over the middle band of the height only
        float xlo = float.MaxValue, xhi = float.MinValue, zlo = float.MaxValue, zhi = float.MinValue;
        for (int i = 0; i < n; i++)
        {
            float y = me.Pos[i * 3 + 1];
            // Only vertices between 30% and 70% of the height count: for heights 0 to 2, that is
            // 0.6 to 1.4.
            if (y < ylo + 0.3f * (yhi - ylo) || y > ylo + 0.7f * (yhi - ylo)) continue;
            xlo = Math.Min(xlo, me.Pos[i * 3]); xhi = Math.Max(xhi, me.Pos[i * 3]);
            zlo = Math.Min(zlo, me.Pos[i * 3 + 2]); zhi = Math.Max(zhi, me.Pos[i * 3 + 2]);
        }
        // A tie counts as fore-and-aft, so the anchor is left alone.
        if (xhi - xlo <= zhi - zlo) return "stock already fore-and-aft";
        // transform each distinct mesh once
        foreach (var mesh in nodes.Select(nn => m.Meshes[nn.Mesh]).Distinct())
        {
            int vc = mesh.Pos.Length / 3;
            for (int i = 0; i < vc; i++)
            {
                float x = mesh.Pos[i * 3] - cx, z = mesh.Pos[i * 3 + 2] - cz;
                // (x, z) becomes (z, -x) about the centre: an offset of (1, 0) ends at (0, -1).
                // Normals get the same turn without the shift.
                mesh.Pos[i * 3] = cx + z;
                mesh.Pos[i * 3 + 2] = cz - x;
                // Normals are turned only when present and long enough for every vertex.
                if (mesh.Nrm is { Length: var nl } && nl >= vc * 3)
                {
                    float nx = mesh.Nrm[i * 3], nz = mesh.Nrm[i * 3 + 2];
                    mesh.Nrm[i * 3] = nz; mesh.Nrm[i * 3 + 2] = -nx;
                }
            }
        }
        return $"turned a quarter turn about the shank (stock was {(xhi - xlo):F2} m athwartships, now fore-and-aft)";
    }

    /// <summary>
    /// Lay an upward-facing strip of deck over the flue hole when no deck triangle covers it.
    /// Returns the number of triangles added.
    /// </summary>
    private static int PatchFlueHole(HfmModel m, HfmMesh me, float deckTop)
    {
        // Without UVs or normals the new vertices could not be kept in step, so no patch is laid.
        if (me.Uv is null || me.Nrm is null) return 0;
        int deckIx = -1;
        for (int s = 0; s < me.SubIndices.Count; s++)
        {
            int mi = me.SubMaterial[s];
            if (mi >= 0 && mi < m.Materials.Count && m.Materials[mi].Name == "M_Knarr_Deck") { deckIx = s; break; }
        }
        // no hole to seal when a deck triangle already covers the flue
        if (deckIx < 0 || Covered(me, me.SubIndices[deckIx], 0f, -12.2f, deckTop)) return 0;
        var p = new List<float>(me.Pos); var nr = new List<float>(me.Nrm); var uv = new List<float>(me.Uv);
        var idx = new List<int>(me.SubIndices[deckIx]);
        // The new vertices are appended, so existing indices in every submesh stay valid.
        int off = me.VertexCount;
        foreach (var r in Rows)
        {
            // Each row adds a +x then a -x vertex with mirrored u: 3 rows give 6 vertices.
            for (int f = 1; f >= -1; f -= 2)
            {
                p.Add(f * r[1]); p.Add(deckTop); p.Add(r[0]);
                nr.Add(0f); nr.Add(1f); nr.Add(0f);
                uv.Add(-f * r[2]); uv.Add(r[3]);
            }
        }
        // one quad between each pair of neighbouring rows
        for (int f = 0; f < 2; f++)
        {
            // Row vertices come in pairs, so for f = 0 the quad is off..off+3. Two quads make the
            // 4 triangles returned.
            int a = off + f * 2, b = a + 1, c = a + 2, dvx = a + 3;
            idx.AddRange(new[] { c, a, b, dvx, c, b });
        }
        // Pos, Nrm and Uv grow together by 18, 18 and 12 floats, keeping the vertex count
        // consistent.
        me.Pos = p.ToArray(); me.Nrm = nr.ToArray(); me.Uv = uv.ToArray(); me.SubIndices[deckIx] = idx.ToArray();
        return 4;
    }

    /// <summary>Whether a triangle lying at height <paramref name="y"/> contains the point in xz
    /// (either winding).</summary>
    private static bool Covered(HfmMesh me, int[] ix, float px, float pz, float y)
    {
        for (int t = 0; t + 2 < ix.Length; t += 3)
        {
            int a = ix[t] * 3, b = ix[t + 1] * 3, c = ix[t + 2] * 3;
            // Only triangles with all corners within 3 cm of y are tested.
            if (MathF.Abs(me.Pos[a + 1] - y) > 0.03f || MathF.Abs(me.Pos[b + 1] - y) > 0.03f || MathF.Abs(me.Pos[c + 1] - y) > 0.03f) continue;
            float d1 = Cr(me.Pos[a], me.Pos[a + 2], me.Pos[b], me.Pos[b + 2], px, pz);
            float d2 = Cr(me.Pos[b], me.Pos[b + 2], me.Pos[c], me.Pos[c + 2], px, pz);
            float d3 = Cr(me.Pos[c], me.Pos[c + 2], me.Pos[a], me.Pos[a + 2], px, pz);
            // The point is inside when all three edge signs agree, for either winding; a point on
            // an edge counts as covered.
            if ((d1 >= 0 && d2 >= 0 && d3 >= 0) || (d1 <= 0 && d2 <= 0 && d3 <= 0)) return true;
        }
        return false;
    }
    /// <summary>
    /// The 2D cross product of b - a and p - a in the xz plane; its sign tells which side of edge
    /// ab the point lies on.
    /// </summary>
    private static float Cr(float ax, float az, float bx, float bz, float px, float pz) => (bx - ax) * (pz - az) - (bz - az) * (px - ax);
}
