/*
 * Apply edits one mesh in place. It finds the node and its Trim submesh, picks the cushion
 * triangles and deletes the back-cut ones from the whole index buffer. It gives the rest their own
 * vertex copies, grouped by a quantized world position. Edge use counts over those groups give the
 * outline. Each group is moved once, its normals are rebuilt, and the fringe triangles are
 * appended to the same submesh. Hs and Noise are pure functions of position, so the same input
 * mesh always gives the same pelt. Every early return happens before the mesh is touched.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Ixrilio.Modules.Knarr
{
    /// <summary>
    /// Gives the knarr's seat cushion a fur pelt on body_LOD0. It picks the cushion triangles of the Trim submesh
    /// by UV band and position and cuts away those behind the back cut. It then lofts the cushion with noise and
    /// pulls its outline inward, with the front hanging over the lip. Finally it hangs irregular two-sided hair
    /// locks, with a few longer guard hairs, along every outline edge.
    /// </summary>
    public static class HfmSeat
    {
        /// <summary>
        /// X bounds |x| in world space. Y0–Y1 and Z0–Z1 are open world ranges, U1 caps u above 0,
        /// and Va–Vb is the open v band; the triangle test reads all of them.
        /// </summary>
        public const float X = 0.42f;
        public const float Y0 = 6f;
        public const float Y1 = 7.2f;
        public const float Z0 = -16.3f;
        public const float Z1 = -15.5f;
        public const float U1 = 0.12f;
        public const float Va = 0.47f;
        public const float Vb = 0.59f;
        /// <summary>
        /// Loft is the largest push along the normal at the cushion's middle. Roll sinks the
        /// outline and also lowers each lock tip.
        /// </summary>
        public const float Loft = 0.035f;
        public const float Roll = 0.006f;
        /// <summary>
        /// In is the largest inward pull on outline points. Droop scales lock length and the u
        /// offset of each lock's texture strip.
        /// </summary>
        public const float In = 0.035f;
        public const float Droop = 0.06f;
        /// <summary>
        /// EdgeBand is the distance from the outline over which the loft ramps from -Roll up to
        /// full height.
        /// </summary>
        public const float EdgeBand = 0.07f;
        /// <summary>
        /// Base lock count per outline edge; a noise test can add one, giving 3 or 4.
        /// </summary>
        public const int PerEdge = 3;
        public const float TuftMin = 0.02f;
        public const float TuftMax = 0.075f;
        public const float TuftW = 0.026f;
        /// <summary>
        /// World y above which a cushion corner puts its triangle on the back cut.
        /// </summary>
        public const float BackCut = 6.3f;

        /// <summary>
        /// Hash of a point: sine of a fixed dot product times a large factor, keeping only the
        /// fractional part, so the result lies between 0 and 1 and repeats exactly for the same
        /// inputs.
        /// </summary>
        private static float Hs(float x, float y, float z)
        {
            double v = Math.Sin(x * 12.9898 + y * 78.233 + z * 37.719) * 43758.5453;
            return (float)(v - Math.Floor(v));
        }

        /// <summary>
        /// Value noise. It scales the point by f, finds its lattice cell and blends the Hs values
        /// of the cell's 8 corners trilinearly. Because the weights sum to 1, the result stays
        /// between 0 and 1. At a lattice point it equals that corner's hash.
        /// </summary>
        public static float Noise(float px, float py, float pz, float f)
        {
            float sx = px * f;
            float sy = py * f;
            float sz = pz * f;
            float cx = (float)Math.Floor(sx);
            float cy = (float)Math.Floor(sy);
            float cz = (float)Math.Floor(sz);
            float tx = sx - cx;
            float ty = sy - cy;
            float tz = sz - cz;
            // Smoothstep 3t²−2t³ flattens the blend at cell faces; for example t=0.25 gives
            // 0.15625 and t=0.5 stays 0.5.
            tx = tx * tx * (3f - 2f * tx);
            ty = ty * ty * (3f - 2f * ty);
            tz = tz * tz * (3f - 2f * tz);
            float sum = 0f;
            for (int ix = 0; ix < 2; ix++)
            {
                for (int iy = 0; iy < 2; iy++)
                {
                    for (int iz = 0; iz < 2; iz++)
                    {
                        float weight = (ix == 1 ? tx : 1f - tx) * (iy == 1 ? ty : 1f - ty) * (iz == 1 ? tz : 1f - tz);
                        sum += weight * Hs(cx + ix, cy + iy, cz + iz);
                    }
                }
            }
            return sum;
        }

        public static Result Apply(HfmModel m)
        {
            var result = new Result();
            // Takes the first node with this name that has a mesh index of 0 or more.
            HfmNode body = m.Nodes.FirstOrDefault(n => n.Name == "body_LOD0" && !(n.Mesh < 0));
            if (body == null)
            {
                result.Why = "no body_LOD0";
                return result;
            }

            HfmMesh mesh = m.Meshes[body.Mesh];
            // Only the node's translation is added to reach world space; no rotation or scale is
            // applied.
            float[] origin = body.Pos;

            int trim = -1;
            // If several submeshes use the Trim material, the last one wins.
            for (int sub = 0; sub < mesh.SubMaterial.Count; sub++)
            {
                if (m.Materials[mesh.SubMaterial[sub]].Name == "M_Knarr_Trim")
                    trim = sub;
            }
            // UVs and normals are needed because cushion vertices copy them and locks append to
            // them.
            if (trim < 0 || mesh.Uv == null || mesh.Nrm == null)
            {
                result.Why = "no Trim submesh";
                return result;
            }

            int[] idx = mesh.SubIndices[trim];
            // Reads mesh.Pos, the untouched array, so it always returns pre-loft positions, unlike
            // pointAt.
            Func<int, int, float> world = (v, k) => mesh.Pos[v * 3 + k] + origin[k];

            // Cushion triangles: every corner inside the UV band and the seat box.
            var furTris = new List<int>();
            // t is a triangle's offset into idx, always a multiple of 3; a trailing partial
            // triangle is ignored.
            for (int t = 0; t + 2 < idx.Length; t += 3)
            {
                bool inside = true;
                for (int k = 0; k < 3 && inside; k++)
                {
                    int v = idx[t + k];
                    float u = mesh.Uv[v * 2];
                    float w = mesh.Uv[v * 2 + 1];
                    float x = world(v, 0);
                    float y = world(v, 1);
                    float z = world(v, 2);
                    // Example: a corner at u 0.05, v 0.5, x 0.1, y 6.5, z −16 passes; the same
                    // corner at y 7.3 fails and excludes the triangle.
                    inside = u >= 0f && u < U1 && w > Va && w < Vb && Math.Abs(x) < X && y > Y0 && y < Y1 && z > Z0 && z < Z1;
                }
                if (inside)
                    furTris.Add(t);
            }

            result.FurTris = furTris.Count;
            // A count outside 150–400 aborts with FurTris set and the mesh unchanged.
            if (furTris.Count < 150 || furTris.Count > 400)
            {
                result.Why = string.Format("pelt not found ({0} tris; expected Orla's 224)", furTris.Count);
                return result;
            }

            // Back cut: drop every cushion triangle with a corner above the cut height.
            var drop = new HashSet<int>(furTris.Where(t => Enumerable.Range(0, 3).Any(j => world(idx[t + j], 1) > BackCut)));
            result.BackCut = drop.Count;
            furTris = furTris.Where(t => !drop.Contains(t)).ToList();
            if (drop.Count > 0)
            {
                var kept = new List<int>(idx.Length);
                for (int t = 0; t + 2 < idx.Length; t += 3)
                {
                    if (drop.Contains(t))
                        continue;
                    kept.Add(idx[t]);
                    kept.Add(idx[t + 1]);
                    kept.Add(idx[t + 2]);
                }
                // Maps each surviving triangle's old offset to its new one; if the triangle at
                // offset 3 is dropped, the one at 6 becomes 3.
                var remap = new Dictionary<int, int>();
                int next = 0;
                for (int t = 0; t + 2 < idx.Length; t += 3)
                {
                    if (drop.Contains(t))
                        continue;
                    remap[t] = next;
                    next += 3;
                }
                furTris = furTris.Select(t => remap[t]).ToList();
                idx = kept.ToArray();
            }

            // Give the cushion its own vertices, grouped by welded position.
            List<float> positions = mesh.Pos.ToList();
            List<float> normals = mesh.Nrm.ToList();
            List<float> uvs = mesh.Uv.ToList();
            // copyOf maps an original vertex to its single copy, keyOf maps a copy to its position
            // key, and byKey lists all copies sharing a key, such as those split by UV seams.
            var copyOf = new Dictionary<int, int>();
            var keyOf = new Dictionary<int, long>();
            var byKey = new Dictionary<long, List<int>>();
            // Rounds each world coordinate to steps of 1/2000 and keeps the low 21 bits of each,
            // packed into 63 bits. Negative values wrap through two's complement, and coordinates
            // whose step counts differ by a multiple of 2^21 (about 1048.6 units) share a key.
            Func<float, float, float, long> quantize = (x, y, z) =>
                ((long)Math.Round(x * 2000f) & 2097151L)
                | (((long)Math.Round(y * 2000f) & 2097151L) << 21)
                | (((long)Math.Round(z * 2000f) & 2097151L) << 42);

            foreach (int t in furTris)
            {
                for (int k = 0; k < 3; k++)
                {
                    int src = idx[t + k];
                    int copy;
                    if (!copyOf.TryGetValue(src, out copy))
                    {
                        copy = positions.Count / 3;
                        positions.Add(mesh.Pos[src * 3]);
                        positions.Add(mesh.Pos[src * 3 + 1]);
                        positions.Add(mesh.Pos[src * 3 + 2]);
                        normals.Add(mesh.Nrm[src * 3]);
                        normals.Add(mesh.Nrm[src * 3 + 1]);
                        normals.Add(mesh.Nrm[src * 3 + 2]);
                        uvs.Add(mesh.Uv[src * 2]);
                        uvs.Add(mesh.Uv[src * 2 + 1]);
                        copyOf[src] = copy;
                        // The key comes from the original position, before any move.
                        long key = quantize(world(src, 0), world(src, 1), world(src, 2));
                        keyOf[copy] = key;
                        List<int> group;
                        if (!byKey.TryGetValue(key, out group))
                            byKey[key] = group = new List<int>();
                        group.Add(copy);
                    }
                    // Cushion triangles are rewired to the copies in place. The rest of the
                    // submesh keeps the original vertices, which are never moved.
                    idx[t + k] = copy;
                }
            }

            // Reads the working positions list, so after the move loop it returns moved points.
            Func<int, float[]> pointAt = c => new[]
            {
                positions[c * 3] + origin[0],
                positions[c * 3 + 1] + origin[1],
                positions[c * 3 + 2] + origin[2]
            };

            // Edge use counts and summed face normals per welded position.
            var edges = new Dictionary<(long, long), (int, int, int)>();
            var faceSum = new Dictionary<long, float[]>();
            foreach (int t in furTris)
            {
                float[] p0 = pointAt(idx[t]);
                float[] p1 = pointAt(idx[t + 1]);
                float[] p2 = pointAt(idx[t + 2]);
                // The unnormalised cross product weights each face's contribution by its area.
                float[] faceNormal = Cross(Sub(p1, p0), Sub(p2, p0));
                for (int k = 0; k < 3; k++)
                {
                    int va = idx[t + k];
                    int vb = idx[t + (k + 1) % 3];
                    long ka = keyOf[va];
                    long kb = keyOf[vb];
                    var edgeKey = ka < kb ? (ka, kb) : (kb, ka);
                    (int, int, int) seen;
                    edges[edgeKey] = edges.TryGetValue(edgeKey, out seen)
                        ? (seen.Item1, seen.Item2, seen.Item3 + 1)
                        : (va, vb, 1);
                    float[] sum;
                    if (!faceSum.TryGetValue(keyOf[va], out sum))
                        faceSum[keyOf[va]] = sum = new float[3];
                    sum[0] += faceNormal[0];
                    sum[1] += faceNormal[1];
                    sum[2] += faceNormal[2];
                }
            }

            var rim = new HashSet<long>();
            var rimEdges = new List<(int, int)>();
            foreach (var edge in edges)
            {
                // An edge used by exactly one triangle lies on the outline.
                if (edge.Value.Item3 == 1)
                {
                    rim.Add(edge.Key.Item1);
                    rim.Add(edge.Key.Item2);
                    rimEdges.Add((edge.Value.Item1, edge.Value.Item2));
                }
            }
            result.Boundary = rimEdges.Count;
            // FurVerts counts distinct welded positions, not vertex copies.
            result.FurVerts = byKey.Count;

            List<float[]> rimPoints = rim.Select(k => pointAt(byKey[k][0])).ToList();
            float[] centre = new float[3];
            // Centre is the mean of the welded positions, each divided by the count as it is
            // added.
            foreach (long key in byKey.Keys)
            {
                float[] p = pointAt(byKey[key][0]);
                for (int c = 0; c < 3; c++)
                    centre[c] += p[c] / byKey.Count;
            }

            // Normalised summed pre-loft normal, flipped so y+z is not negative. Norm returns +Y
            // when the sum vanishes.
            Func<long, float[]> outward = k =>
            {
                float[] n = Norm(faceSum[k]);
                if (n[1] + n[2] < 0f)
                    n = Scale(n, -1f);
                return n;
            };

            // Loft the cushion, pull the outline in and hang the front over the lip.
            var moved = new Dictionary<long, float[]>();
            foreach (long key in byKey.Keys)
            {
                float[] p = pointAt(byKey[key][0]);
                float[] n = outward(key);
                // Distance to the nearest outline point, 0 for outline points themselves; this
                // scans all outline points for every position.
                float toRim = rimPoints.Min(b => Len(Sub(b, p)));
                // Example: toRim 0.035 gives 0.5, smoothstep keeps 0.5, and with puff 1 the offset
                // is 0.035·0.5 − 0.006·0.5 = 0.0145. At the outline the offset is −Roll.
                float edge = Math.Min(1f, toRim / EdgeBand);
                edge = edge * edge * (3f - 2f * edge);
                float puff = 0.75f + 0.5f * Noise(p[0], p[1], p[2], 9f);
                float[] target = Add(p, Scale(n, Loft * edge * puff - Roll * (1f - edge)));
                if (rim.Contains(key))
                {
                    // Points toward the centre with the normal component removed, so the pull runs
                    // along the surface.
                    float[] inward = Sub(centre, p);
                    inward = Sub(inward, Scale(n, Dot(inward, n)));
                    inward = Norm(inward);
                    // Outline points with |x| above 0.33 at the high or low y ends count as
                    // corners and get a quarter of the pull.
                    bool corner = Math.Abs(p[0]) > 0.33f && (p[1] > 7.05f || p[1] < 6.135f);
                    // The pull ranges from 0.35·In to In, that is 0.01225 to 0.035, before any
                    // corner reduction.
                    target = Add(target, Scale(inward, In * (0.35f + 0.65f * Noise(p[0], p[1], p[2], 11f)) * (corner ? 0.25f : 1f)));
                    // Low front outline points drop by 0.036 to 0.06 and move 0.015 along +z to
                    // hang over the lip.
                    if (p[1] < 6.135f && p[2] > -15.6f)
                        target = Add(target, new[] { 0f, -0.06f * (0.6f + 0.4f * Noise(p[0], p[1], p[2], 7f)), 0.015f });
                }
                // Moves are stored per position key, so every copy at a seam gets the same target
                // and the seam stays closed.
                moved[key] = target;
            }

            foreach (var group in byKey)
            {
                foreach (int v in group.Value)
                {
                    float[] target = moved[group.Key];
                    // Converted back to local space by removing the node offset.
                    positions[v * 3] = target[0] - origin[0];
                    positions[v * 3 + 1] = target[1] - origin[1];
                    positions[v * 3 + 2] = target[2] - origin[2];
                }
            }

            // Recompute smooth normals on the lofted surface, keeping the old facing.
            var newFaceSum = new Dictionary<long, float[]>();
            foreach (int t in furTris)
            {
                float[] p0 = pointAt(idx[t]);
                float[] p1 = pointAt(idx[t + 1]);
                float[] p2 = pointAt(idx[t + 2]);
                float[] faceNormal = Cross(Sub(p1, p0), Sub(p2, p0));
                for (int k = 0; k < 3; k++)
                {
                    long key = keyOf[idx[t + k]];
                    float[] sum;
                    if (!newFaceSum.TryGetValue(key, out sum))
                        newFaceSum[key] = sum = new float[3];
                    sum[0] += faceNormal[0];
                    sum[1] += faceNormal[1];
                    sum[2] += faceNormal[2];
                }
            }

            foreach (var group in byKey)
            {
                foreach (int v in group.Value)
                {
                    float[] n = Norm(newFaceSum[group.Key]);
                    // Each copy keeps the side its own old normal faced.
                    if (n[0] * normals[v * 3] + n[1] * normals[v * 3 + 1] + n[2] * normals[v * 3 + 2] < 0f)
                        n = Scale(n, -1f);
                    normals[v * 3] = n[0];
                    normals[v * 3 + 1] = n[1];
                    normals[v * 3 + 2] = n[2];
                }
            }

            // Mean of the moved positions; the lock direction below measures from it.
            float[] loftedCentre = new float[3];
            foreach (long key in byKey.Keys)
            {
                float[] p = moved[key];
                for (int c = 0; c < 3; c++)
                    loftedCentre[c] += p[c] / byKey.Count;
            }

            // Hair locks along every outline edge, two-sided.
            var fringe = new List<int>();
            int tufts = 0;
            int guards = 0;
            foreach (var (from, to) in rimEdges)
            {
                float[] a0 = pointAt(from);
                float[] a1 = pointAt(to);
                // Uses the pre-loft summed normals through outward, averaged over the edge's two
                // ends.
                float[] up = Norm(Add(outward(keyOf[from]), outward(keyOf[to])));
                float[] along = Sub(a1, a0);
                float length = Len(along);
                // Edges of near-zero length get no locks, which also keeps Tufts below Boundary·3.
                if (length < 1e-05f)
                    continue;
                along = Scale(along, 1f / length);
                float[] mid = Scale(Add(a0, a1), 0.5f);
                // Horizontal offset from the lofted centre to the edge midpoint, with its up and
                // along-edge parts removed. This leaves the outward direction across the edge.
                float[] away = Sub(mid, loftedCentre);
                away = Sub(away, Scale(up, Dot(away, up)));
                away = Sub(away, Scale(along, Dot(away, along)));
                away = Norm(away);

                int count = PerEdge + (Noise(mid[0] + 5.3f, mid[1], mid[2], 17f) > 0.5f ? 1 : 0);
                for (int n = 0; n < count; n++)
                {
                    float jitter = Hs(mid[0] * 91f + n, mid[1] * 57f + n * 3, mid[2] * 33f) - 0.5f;
                    // Spreads locks evenly with jitter of up to ±0.35 slot, clamped to 0.05–0.95;
                    // count 3, n 1, jitter 0 gives 1.5/3 = 0.5.
                    float at = Math.Max(0.05f, Math.Min(0.95f, (n + 0.5f + 0.7f * jitter) / count));
                    float[] root = Add(a0, Scale(Sub(a1, a0), at));
                    // Three hashes taken from differently scaled root coordinates drive length,
                    // width, angles and the guard test.
                    float h1 = Hs(root[0] * 173f, root[1] * 211f, root[2] * 97f);
                    float h2 = Hs(root[0] * 61f + 2f, root[1] * 43f, root[2] * 89f + 1f);
                    float h3 = Hs(root[0] * 29f, root[1] * 131f + 7f, root[2] * 17f);
                    float clump = Noise(root[0], root[1], root[2], 6.5f);
                    clump = clump * clump * (3f - 2f * clump);
                    // Length ranges from 0.02·0.5 = 0.01 (h1 0, clump 0) to 0.08·1.5 = 0.12 (h1 1,
                    // clump 1).
                    float len = (TuftMin + Droop * (float)Math.Pow(h1, 1.3)) * (0.5f + 1f * clump);
                    float width = 0.012f + 0.01f * h2;
                    // Guard hairs, picked when h3 is above 0.94, grow to 1.6 times the length plus
                    // 0.035 and shrink to 0.45 times the width.
                    bool guard = h3 > 0.94f;
                    if (guard)
                    {
                        len = len * 1.6f + 0.035f;
                        width *= 0.45f;
                        guards++;
                    }

                    // Yaw of ±0.55 rad swings the lock along the edge; tilt of ±0.7 rad rolls its
                    // width axis toward up.
                    float yaw = (h2 - 0.5f) * 1.1f;
                    float tilt = (h3 - 0.5f) * 1.4f;
                    float[] dir = Norm(Add(Scale(away, (float)Math.Cos(yaw)), Scale(along, (float)Math.Sin(yaw))));
                    float[] side = Norm(Cross(up, dir));
                    side = Norm(Add(Scale(side, (float)Math.Cos(tilt)), Scale(up, (float)Math.Sin(tilt))));
                    float[] down = { 0f, -1f, 0f };

                    // The knee sits halfway out and drops 10–20% of len. The tip drops 32–57% of
                    // len, plus 0.01 for a guard, and is then sunk below the surface by 0.004 +
                    // Roll·h2.
                    float[] knee = Add(Add(root, Scale(dir, len * 0.5f)), Scale(down, len * (0.1f + 0.1f * h1)));
                    float[] tip = Add(Add(root, Scale(dir, len)), Scale(down, len * (0.32f + 0.25f * h1) + (guard ? 0.01f : 0f)));
                    tip = Add(tip, Scale(up, -0.004f - Roll * h2));
                    // The base is lifted 0.003 along up and spans the full width; the knee spans
                    // 0.6 of it.
                    float[] baseL = Add(Add(root, Scale(side, -width / 2f)), Scale(up, 0.003f));
                    float[] baseR = Add(Add(root, Scale(side, width / 2f)), Scale(up, 0.003f));
                    float[] kneeL = Add(knee, Scale(side, -width * 0.3f));
                    float[] kneeR = Add(knee, Scale(side, width * 0.3f));
                    // The u offset cycles through seven strips by lock count: 0.03 + 0.06·k/7.
                    float strip = 0.03f + Droop * (tufts % 7) / 7f;

                    // Each lock is emitted twice: the second copy has a flipped normal and
                    // reversed winding, which makes it two-sided.
                    foreach (int facing in new[] { 1, -1 })
                    {
                        // One flat normal from the base edge and the base-to-tip vector serves all
                        // five corners.
                        float[] normal = Norm(Cross(Sub(baseR, baseL), Sub(tip, baseL)));
                        if (facing < 0)
                            normal = Scale(normal, -1f);
                        int first = positions.Count / 3;
                        var corners = new (float[] P, float U, float V)[]
                        {
                            (baseL, 0f, 0.49f),
                            (baseR, 0.01f, 0.5f),
                            (kneeR, 0.01f, 0.535f),
                            (kneeL, 0f, 0.53f),
                            (tip, 0f, 0.58f)
                        };
                        foreach (var corner in corners)
                        {
                            positions.Add(corner.P[0] - origin[0]);
                            positions.Add(corner.P[1] - origin[1]);
                            positions.Add(corner.P[2] - origin[2]);
                            normals.Add(normal[0]);
                            normals.Add(normal[1]);
                            normals.Add(normal[2]);
                            uvs.Add(strip + corner.U);
                            uvs.Add(corner.V);
                        }
                        // Two triangles cover base to knee and one closes the knee to the tip.
                        // Swapping the first two indices reverses the winding for the back copy.
                        foreach (int[] tri in new[] { new[] { 0, 1, 2 }, new[] { 0, 2, 3 }, new[] { 3, 2, 4 } })
                        {
                            if (facing > 0)
                            {
                                fringe.Add(first + tri[0]);
                                fringe.Add(first + tri[1]);
                            }
                            else
                            {
                                fringe.Add(first + tri[1]);
                                fringe.Add(first + tri[0]);
                            }
                            fringe.Add(first + tri[2]);
                        }
                    }
                    tufts++;
                }
            }

            result.Tufts = tufts;
            result.Guard = guards;
            mesh.Pos = positions.ToArray();
            mesh.Nrm = normals.ToArray();
            mesh.Uv = uvs.ToArray();
            // Fringe triangles follow the surviving triangles in the same submesh, so they share
            // the Trim material.
            mesh.SubIndices[trim] = idx.Concat(fringe).ToArray();
            // Each lock adds 6 triangles: 3 per side.
            result.Added = fringe.Count / 3;
            // Computed after the mesh is written, so a false Ok leaves all changes in place.
            result.Ok = result.FurVerts > 50 && result.BackCut > 0 && result.Boundary > 30
                && result.Added == result.Tufts * 6 && result.Tufts >= result.Boundary * 3 && result.Guard > 0;
            // 3.5, 3.5 and 6 are fixed literals that equal Loft, In and the 0.06 front drop
            // multiplied by 100, not values measured from the mesh.
            result.Why = string.Format(
                "seat pelt: {0} tris ({1} on the back cut, c35g) / {2} verts lofted <= {3:F1} cm, outline pulled in <= {4:F1} cm, front hung {5:F0} cm over the lip, {6} irregular locks ({7} guard hairs), {8} fringe tris on {9} outline edges (LOD0)",
                new object[] { result.FurTris, result.BackCut, result.FurVerts, 3.5f, 3.5f, 6f, result.Tufts, result.Guard, result.Added, result.Boundary });
            return result;
        }

        private static float[] Sub(float[] a, float[] b)
        {
            return new[] { a[0] - b[0], a[1] - b[1], a[2] - b[2] };
        }

        private static float[] Add(float[] a, float[] b)
        {
            return new[] { a[0] + b[0], a[1] + b[1], a[2] + b[2] };
        }

        private static float[] Scale(float[] a, float s)
        {
            return new[] { a[0] * s, a[1] * s, a[2] * s };
        }

        private static float Dot(float[] a, float[] b)
        {
            return a[0] * b[0] + a[1] * b[1] + a[2] * b[2];
        }

        private static float Len(float[] a)
        {
            return (float)Math.Sqrt(Dot(a, a));
        }

        private static float[] Norm(float[] a)
        {
            float len = Len(a);
            // The negated comparison also catches NaN; such vectors and near-zero ones become +Y.
            if (!(len > 1e-09f))
                return new[] { 0f, 1f, 0f };
            return Scale(a, 1f / len);
        }

        /// <summary>
        /// Right-handed cross product.
        /// </summary>
        private static float[] Cross(float[] a, float[] b)
        {
            return new[] { a[1] * b[2] - a[2] * b[1], a[2] * b[0] - a[0] * b[2], a[0] * b[1] - a[1] * b[0] };
        }

        /// <summary>
        /// Counts are filled in as Apply goes, so an early return leaves the later ones at 0. Why
        /// holds either the failure reason or the summary.
        /// </summary>
        public sealed class Result
        {
            public bool Ok;
            /// <summary>
            /// Cushion triangles found before the back cut.
            /// </summary>
            public int FurTris;
            public int FurVerts;
            /// <summary>
            /// Number of outline edges.
            /// </summary>
            public int Boundary;
            public int Added;
            public int Tufts;
            public int Guard;
            public int BackCut;
            public string Why = "";
        }
    }
}
