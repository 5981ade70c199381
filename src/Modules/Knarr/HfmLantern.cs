/*
 * Rebuilds lantern geometry in place on the mesh of the body_LOD0 node. Apply finds the trim and
 * embers submeshes and votes the mesh's winding sense S from the existing trim faces. For each
 * attach node it then picks the nearby pane faces, widens them, claims a column of old trim faces
 * for removal, lifts the rope foot and calls Build to append a new lantern. Build, Box and Quad
 * all feed V, which appends a vertex to the shared pos/nrm/uv lists, and T, which appends a
 * triangle wound by S; T reads the normal of its first vertex, so that vertex must already have
 * gone through V. The stair lantern, its chain, hook and four panes follow, and only at the end
 * are the lists written back and the trim indices replaced by the kept faces plus the new ones.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Ixrilio.Modules.Knarr
{
    // Rebuilds the three standing lanterns on the knarr's body mesh and hangs a
    // fourth one under the deck near the stair. All new faces go into the trim
    // submesh and sample fixed texture rows; the stair lantern's glass panes go
    // into the embers submesh.
    public static class HfmLantern
    {
        // Half-size of the body box.
        public const float H = 0.15f;
        // Post thickness.
        public const float Post = 0.03f;

        // Stand box bottom and top.
        public const float Base0 = 2.25f;
        public const float Base1 = 2.3f;

        // The box's top, the band, the eave and the roof.
        public const float Band = 0.03f;
        /// <summary>
        /// Posts, the upper iron band and the eave all end at this height, and the roof starts from
        /// it.
        /// </summary>
        public const float Top = 2.56f; // body box top
        public const float Eave = 0.18f; // eave half-extent
        /// <summary>
        /// Each roof quad rises from a square of half-extent Eave at Top to a square of half-extent
        /// ApexHalf at this height.
        /// </summary>
        public const float Apex = 2.7f;
        public const float ApexHalf = 0.035f;
        // The cap and ring.
        public const float Cap1 = 2.735f; // cap top
        public const float CapHalf = 0.04f; // cap half-size
        public const float RingR = 0.026f; // loop central radius
        public const float Ringr = 0.006f; // loop tube radius
        public const float PaneHalf = 0.13f; // glass pane half-size
        /// <summary>
        /// 2.79 is the ring centre height 2.764 plus RingR, the top of the loop's centre line, so
        /// lifted rope vertices meet the ring.
        /// </summary>
        public const float RopeFoot = 2.79f;

        /// <summary>
        /// Half-width in X and Z of the square window around an attach point or lantern centre,
        /// used both to pick panes and to carve the column.
        /// </summary>
        public const float Pick = 0.2f;

        // Station of the hanging lantern and its hang below the deck.
        public const float StairX = 3.05f, StairZ = -8.6f;
        public const float StairHang = 0.30f;
        public const float PlankDepth = 0.20f;
        public const float StairLightRange = 4.0f, StairLightIntensity = 0.8f;

        /// <summary>
        /// StairSite shifts the whole hanging lantern so that this height lands StairHang below the
        /// deck underside.
        /// </summary>
        public static float RingTop => 2.793f;

        // The hanging lantern's station; dy is the vertical shift that hangs its
        // ring StairHang below the deck underside. Null when there is no deck
        // underside or it sits less than 2m above the hold floor.
        public static float[] StairSite(HfmModel m, out float dy)
        {
            dy = 0f;
            // && binds tighter than ||, so the 2m test applies only when a floor is known; without
            // one, only DeckUnder <= 0 rejects the site.
            HfmSeal.Frame cur = HfmSeal.HoldFrame(m.Colliders);
            if (cur.DeckUnder <= 0f || cur.HaveFloor && cur.DeckUnder < cur.FloorTop + 2f)
            {
                return null;
            }
            // Example: DeckUnder 5.0 gives dy = 5.0 - 0.30 - 2.793 = 1.907; the returned point has
            // Y 0 and carries the height only through dy.
            dy = cur.DeckUnder - HfmLantern.StairHang - HfmLantern.RingTop;
            return new[] { HfmLantern.StairX, 0f, HfmLantern.StairZ };
        }

        // The hanging lantern's flame point, between its two iron bands; null
        // when there is no stair site.
        public static float[] StairFlamePos(HfmModel m)
        {
            float[] at = HfmLantern.StairSite(m, out float dy);
            // 2.4299998 is the pane-bar height used in Build; with dy 1.907 the flame sits at
            // about 4.337.
            return at == null ? null : new[] { at[0], 2.4299998f + dy, at[2] };
        }

        public static Result Apply(HfmModel m)
        {
            // Ok stays false on every early return, and only Why is filled in.
            Result r = new();
            // Only the first node with this name and a mesh index is used.
            HfmNode body = m.Nodes.FirstOrDefault(n => n.Name == "body_LOD0" && n.Mesh >= 0);
            if (body == null)
            {
                r.Why = "no body_LOD0";
                return r;
            }
            HfmMesh me = m.Meshes[body.Mesh];
            // Mesh positions are local to the node; adding off puts them in the frame of the
            // attach points and height constants, and V subtracts it again for new vertices.
            float[] off = body.Pos;

            // If a material name appears on several slots, the last matching slot wins.
            int trim = -1, embers = -1;
            for (int u = 0; u < me.SubMaterial.Count; u++)
            {
                string nm = m.Materials[me.SubMaterial[u]].Name;
                if (nm == "M_Knarr_Trim") trim = u;
                else if (nm == "M_Knarr_Embers") embers = u;
            }
            if (trim < 0 || embers < 0)
            {
                r.Why = "no trim/embers submesh";
                return r;
            }

            // Reads me.Pos, which is not replaced until the end of Apply, so every pick and
            // measurement below sees the original positions even after pos has been edited.
            Func<int, float[]> V = v => new[]
            {
                me.Pos[v * 3] + off[0], me.Pos[v * 3 + 1] + off[1], me.Pos[v * 3 + 2] + off[2]
            };
            // Outward sense of the faces already there: winding of each trim
            // face voted against its stored normal.
            int field = 0;
            int[] tr = me.SubIndices[trim];
            for (int t = 0; t + 2 < tr.Length; t += 3)
            {
                float[] c = V(tr[t]);
                float[] wc = HfmLantern.Cross(HfmLantern.Sub(V(tr[t + 1]), c), HfmLantern.Sub(V(tr[t + 2]), c));
                float[] nm2 = { me.Nrm[tr[t] * 3], me.Nrm[tr[t] * 3 + 1], me.Nrm[tr[t] * 3 + 2] };
                // A zero dot, as from a degenerate face, votes +1, and only the first vertex's
                // normal is consulted.
                field += HfmLantern.Dot(wc, nm2) >= 0 ? 1 : -1;
            }
            // A tied vote gives S = +1; T winds every new triangle so that its cross product
            // agrees with its normal in the same sense as most old faces.
            int S = field >= 0 ? 1 : -1;

            List<float> pos = me.Pos.ToList();
            List<float> nrm = me.Nrm.ToList();
            List<float> uv = me.Uv.ToList();
            // lt gathers new trim triangles; omit ends up holding the kept old trim faces followed
            // by lt.
            List<int> lt = new();
            List<int> omit = new();
            // Indexed by triangle number t/3 within the trim list and shared across all lanterns,
            // so a face claimed by one lantern is not counted again by another.
            bool[] body_omit = new bool[tr.Length / 3]; // faces the rebuild claims
            // Holds minU, minV, maxU, maxV from the first accepted pane set; the stair panes need
            // it and are skipped while it is null.
            float[] glass = null; // pane UV rectangle
            float stairDy = 0f; // the stair level's world-Y shift
            foreach (string cap in new[] { "attach_lantern", "attach_lantern_aft", "attach_lantern_fwd" })
            {
                HfmNode at = m.Node(cap);
                if (at == null)
                {
                    r.Why += cap + " missing; ";
                    continue;
                }
                int[] panes = me.SubIndices[embers];
                HashSet<int> paneSet = new();
                for (int t = 0; t + 2 < panes.Length; t += 3)
                {
                    bool inPane = true;
                    for (int w = 0; w < 3 && inPane; w++)
                    {
                        float[] vp = V(panes[t + w]);
                        // All three vertices must fall inside the window; the height test uses a
                        // fixed 2.42 rather than the attach node's Y.
                        inPane = Math.Abs(vp[0] - at.Pos[0]) < Pick && Math.Abs(vp[2] - at.Pos[2]) < Pick
                            && Math.Abs(vp[1] - 2.42f) < 0.25f;
                    }
                    // The set collects vertices, so a vertex shared by several pane triangles is
                    // moved only once.
                    if (inPane) for (int w = 0; w < 3; w++) paneSet.Add(panes[t + w]);
                }
                if (paneSet.Count == 0)
                {
                    r.Why += cap + ": no panes; ";
                    continue;
                }
                float minX = paneSet.Min(v => V(v)[0]), maxX = paneSet.Max(v => V(v)[0]);
                float minZ = paneSet.Min(v => V(v)[2]), maxZ = paneSet.Max(v => V(v)[2]);
                // The centre comes from the panes' bounding box, not from the attach node, and its
                // Y is left at 0 because Build uses absolute heights.
                float[] c = { (minX + maxX) / 2f, 0f, (minZ + maxZ) / 2f };
                // Example: panes spanning 0.18 in X and 0.16 in Z give half 0.09.
                float half = Math.Max(maxX - minX, maxZ - minZ) / 2f;
                // A pane set outside 0.05 to 0.12 leaves that lantern untouched: no widening,
                // carving or rebuild.
                if (half < 0.05f || half > 0.12f)
                {
                    r.Why += $"{cap}: panes {half:F3} half - left; ";
                    continue;
                }
                foreach (int v in paneSet)
                {
                    // With half 0.09, f = 0.13 / 0.09, about 1.44; each pane vertex is pushed
                    // radially in X and Z about c until the outline reaches PaneHalf, and Y is
                    // unchanged.
                    var f = PaneHalf / half;
                    pos[v * 3] = c[0] + (V(v)[0] - c[0]) * f - off[0];
                    pos[v * 3 + 2] = c[2] + (V(v)[2] - c[2]) * f - off[2];
                }
                r.Panes += paneSet.Count;
                if (glass == null) glass = new[] { paneSet.Min(v => me.Uv[v * 2]), paneSet.Min(v => me.Uv[v * 2 + 1]),
                    paneSet.Max(v => me.Uv[v * 2]), paneSet.Max(v => me.Uv[v * 2 + 1]) };
                // Carved column: the body faces around the lantern, except the
                // ones on its centre line.
                int colie = 0;
                for (int t = 0; t + 2 < tr.Length; t += 3)
                {
                    bool inCol = true;
                    for (int w = 0; w < 3 && inCol; w++)
                    {
                        float[] vp = V(tr[t + w]);
                        // The height band 2.24 to 2.59 reaches from just below Base0 to just above
                        // Top.
                        inCol = Math.Abs(vp[0] - c[0]) < Pick && Math.Abs(vp[2] - c[2]) < Pick
                            && vp[1] > 2.24f && vp[1] < 2.59f;
                    }
                    bool paneFace = true;
                    for (int w = 0; w < 3 && inCol && paneFace; w++)
                    {
                        float[] vp = V(tr[t + w]);
                        paneFace = Math.Abs(vp[0] - c[0]) < 0.03f && Math.Abs(vp[2] - c[2]) < 0.03f;
                    }
                    // The paneFace test only matters when inCol holds; faces within 0.03 of the
                    // centre line survive and can become the rope column below.
                    if (inCol && !paneFace && !body_omit[t / 3])
                    {
                        body_omit[t / 3] = true;
                        // colie counts only newly claimed faces; Ok expects 168 of them across the
                        // three lanterns.
                        colie++;
                    }
                }
                // The rope foot: the low vertices of the kept rope column move up to RopeFoot.
                HashSet<int> ropeSet = new();
                for (int t = 0; t + 2 < tr.Length; t += 3)
                {
                    bool column = true;
                    if (!body_omit[t / 3])
                    {
                        for (int w = 0; w < 3; w++)
                        {
                            float[] vp = V(tr[t + w]);
                            // Only unclaimed faces lying entirely within CapHalf of the centre and
                            // between 2.54 and 3.3 in height count as rope.
                            column &= Math.Abs(vp[0] - c[0]) < HfmLantern.CapHalf
                                && Math.Abs(vp[2] - c[2]) < HfmLantern.CapHalf && vp[1] > 2.54f && vp[1] < 3.3f;
                        }
                        if (column)
                        {
                            // Only the vertices below 2.6 of such a face are collected; the upper
                            // end of the rope stays where it is.
                            for (int w = 0; w < 3; w++) if (V(tr[t + w])[1] < 2.6f) ropeSet.Add(tr[t + w]);
                        }
                    }
                }
                // Only Y moves; subtracting off[1] returns the height to node-local space.
                foreach (int v in ropeSet) pos[v * 3 + 1] = HfmLantern.RopeFoot - off[1];
                r.Rope += ropeSet.Count;
                int beforeLight = lt.Count;
                HfmLantern.Build(c, S, off, pos, nrm, uv, lt);
                r.Removed += colie;
                // Build only appends, so the growth of lt divided by 3 is this lantern's triangle
                // count.
                r.Added += (lt.Count - beforeLight) / 3;
                r.Lanterns++;
                r.Centres.Add(c);
            }
            // The hanging lantern under the deck by the stair.
            float[] site = HfmLantern.StairSite(m, out stairDy);
            if (site != null && glass != null)
            {
                int before = lt.Count;
                HfmLantern.Build(site, S, off, pos, nrm, uv, lt, stairDy);
                // The chain starts Ringr below the ring's top, so it overlaps the ring tube rather
                // than floating above it.
                float ringDrop = stairDy + HfmLantern.RingTop - HfmLantern.Ringr;
                // This equals DeckUnder, so the chain and its hook end at the deck
                // underside whatever dy is.
                float chainCentre = stairDy + HfmLantern.RingTop + HfmLantern.StairHang;
                // Half-thickness of the chain, giving a 0.018 square section.
                float ch = 0.009f;
                // No top or bottom faces; the final true selects vertical UVs, so the rope rows
                // run across the chain's width.
                HfmLantern.Box(new[] { site[0] - ch, ringDrop, site[2] - ch },
                    new[] { site[0] + ch, chainCentre, site[2] + ch }, HfmLantern.RowsRope, false, false, S, off, pos, nrm, uv, lt, true);
                // An iron hook tops the chain.
                HfmLantern.Box(new[] { site[0] - HfmLantern.ApexHalf, chainCentre - 0.015f, site[2] - 0.02f },
                    new[] { site[0] + HfmLantern.ApexHalf, chainCentre, site[2] + 0.02f },
                    HfmLantern.RowsIron, false, true, S, off, pos, nrm, uv, lt);
                // Counts the hanging lantern, chain and hook triangles together.
                r.StairAdded = (lt.Count - before) / 3;
                // Four glass panes for the hanging lantern in the embers submesh,
                // between its two iron bands and using the existing pane UVs.
                List<int> em = new(me.SubIndices[embers]);
                // These match the lower band's top (2.33) and the upper band's bottom (2.53) in
                // Build, shifted by stairDy.
                float pBot = 2.33f + stairDy, pTop = 2.53f + stairDy;
                float eu = HfmLantern.PaneHalf;
                // pw is 0.12, so each pane spans the gap between the inner faces of the posts.
                float pw = HfmLantern.H - HfmLantern.Post;
                for (int k = 0; k < 4; k++)
                {
                    // Rotates (u, w) by k quarter turns about the site, as R does in Build: k 0 to
                    // 3 give the +Z, +X, -Z and -X sides.
                    Func<float, float, float, float[]> pr = (u, y, w) => k switch
                    {
                        0 => new[] { site[0] + u, y, site[2] + w },
                        1 => new[] { site[0] + w, y, site[2] - u },
                        2 => new[] { site[0] - u, y, site[2] - w },
                        _ => new[] { site[0] - w, y, site[2] + u }
                    };
                    float[] a1 = pr(-pw, pBot, eu), b1 = pr(pw, pBot, eu),
                        c1 = pr(pw, pTop, eu), d1 = pr(-pw, pTop, eu);
                    // For k = 0, b1 - a1 runs along +X and d1 - a1 along +Y, so the cross product
                    // points +Z; the rotation keeps every pane normal facing outward.
                    float[] n1 = HfmLantern.Nrm(HfmLantern.Cross(HfmLantern.Sub(b1, a1), HfmLantern.Sub(d1, a1)));
                    int ia0 = pos.Count / 3;
                    // The whole glass rectangle is stretched over each pane, corner for corner.
                    HfmLantern.V(a1, n1, glass[0], glass[1], off, pos, nrm, uv);
                    HfmLantern.V(b1, n1, glass[2], glass[1], off, pos, nrm, uv);
                    HfmLantern.V(c1, n1, glass[2], glass[3], off, pos, nrm, uv);
                    HfmLantern.V(d1, n1, glass[0], glass[3], off, pos, nrm, uv);
                    // T may reverse the index order to match S, but the outward normal stays as
                    // computed.
                    HfmLantern.T(ia0, ia0 + 1, ia0 + 2, S, pos, nrm, em);
                    HfmLantern.T(ia0, ia0 + 2, ia0 + 3, S, pos, nrm, em);
                }
                me.SubIndices[embers] = em.ToArray();
                // Four vertices per pane times four panes.
                r.Panes += 16;
                r.Stair = new[] { site[0], stairDy + HfmLantern.Base0, site[2] };
                r.StairFlame = new[] { site[0], 2.4299998f + stairDy, site[2] };
                r.Why += $"stair lantern at ({site[0]:F2}, {stairDy + HfmLantern.Base0:F2}..{chainCentre:F2}, {site[2]:F2}) +{r.StairAdded} trim +8 embers tris; ";
            }
            else r.Why += "no stair lantern (" + (site == null ? "no deck underside" : "no pane UVs") + "); ";

            // Kept faces are rewritten in their original order; claimed faces only lose their
            // indices, and their vertices stay in the arrays.
            for (int t = 0; t + 2 < tr.Length; t += 3)
            {
                if (!body_omit[t / 3])
                {
                    omit.Add(tr[t]);
                    omit.Add(tr[t + 1]);
                    omit.Add(tr[t + 2]);
                }
            }
            omit.AddRange(lt);
            me.Pos = pos.ToArray();
            me.Nrm = nrm.ToArray();
            me.Uv = uv.ToArray();
            me.SubIndices[trim] = omit.ToArray();
            // Ok needs exactly three rebuilt lanterns, exactly 168 removed faces, at least one
            // rope vertex and a placed stair lantern.
            r.Ok = r.Lanterns == 3 && r.Removed == 168 && r.Rope > 0 && r.Stair != null;
            // The summary is placed in front of the per-lantern notes gathered during the run.
            r.Why = $"{r.Lanterns} lanterns rebuilt (roof, cap, ring, carved posts, iron bands and pane bars, base): " +
                $"-{r.Removed} +{r.Added} LOD0 tris, {r.Panes} pane vertices widened to the posts, {r.Rope} rope foot vertices to the ring; " + r.Why;
            return r;
        }

        // One lantern around centre c: stand, four posts, two iron bands, pane
        // bars, roof, eave, cap and the iron ring on top; dy shifts it vertically.
        private static void Build(float[] c, int S, float[] o,
            List<float> pos, List<float> nrm, List<float> uv, List<int> tri, float dy = 0f)
        {
            float cx = c[0], cz = c[2];
            // Only c's X and Z are used; every height is absolute and shifted by dy.
            Func<float, float, float, float[]> P = (x, y, z) => new[] { cx + x, y + dy, cz + z };
            // Stand is 0.33 square from Base0 to Base1, with its bottom face and no top.
            Box(P(-0.165f, Base0, -0.165f), P(0.165f, Base1, 0.165f), RowsWood, false, true, S,
                o, pos, nrm, uv, tri);
            foreach (int sx in new[] { -1, 1 })
            {
                foreach (int sz in new[] { -1, 1 })
                {
                    // Each post is Post thick and flush with the body's outer edge H; for sx = -1
                    // it spans X from -0.15 to -0.12, for sx = 1 from 0.12 to 0.15.
                    Box(P(sx < 0 ? -H : H - Post, Base1, sz < 0 ? -H : H - Post),
                        P(sx < 0 ? -H + Post : H, Top, sz < 0 ? -H + Post : H), RowsCarved, false, false, S,
                        o, pos, nrm, uv, tri, vertical: true);
                }
            }
            // Band half-size 0.156 sits just outside the posts at 0.15; it has no top or bottom
            // faces.
            Box(P(-0.156f, Base1, -0.156f), P(0.156f, 2.33f, 0.156f), RowsIron, false, false, S,
                o, pos, nrm, uv, tri);
            Box(P(-0.156f, 2.53f, -0.156f), P(0.156f, Top, 0.156f), RowsIron, false, false, S,
                o, pos, nrm, uv, tri);

            // Pane bars round the middle of the body, then the roof and eave, one
            // side per turn.
            float mid = 2.4299998f, bar = 0.007f, outer = 0.138f;
            float pw = H - Post;
            for (int k = 0; k < 4; k++)
            {
                Func<float, float, float, float[]> R = (u, y, w) => k switch
                {
                    0 => P(u, y, w),
                    1 => P(w, y, -u),
                    2 => P(-u, y, -w),
                    _ => P(-w, y, u)
                };
                Quad(R(-pw, mid - bar, outer), R(pw, mid - bar, outer), R(pw, mid + bar, outer), R(-pw, mid + bar, outer),
                    RowsIron, S, o, pos, nrm, uv, tri);
                Quad(R(-pw, mid + bar, outer), R(pw, mid + bar, outer), R(pw, mid + bar, PaneHalf), R(-pw, mid + bar, PaneHalf),
                    RowsIron, S, o, pos, nrm, uv, tri);
                Quad(R(-pw, mid - bar, PaneHalf), R(pw, mid - bar, PaneHalf), R(pw, mid - bar, outer), R(-pw, mid - bar, outer),
                    RowsIron, S, o, pos, nrm, uv, tri);
                // Sloped roof face from the eave edge at Top up to the apex square.
                Quad(R(-Eave, Top, Eave), R(Eave, Top, Eave), R(ApexHalf, Apex, ApexHalf), R(-ApexHalf, Apex, ApexHalf),
                    RowsWood, S, o, pos, nrm, uv, tri);
                // Flat eave strip at Top from the post edge H out to Eave.
                Quad(R(-H, Top, H), R(H, Top, H), R(Eave, Top, Eave), R(-Eave, Top, Eave),
                    RowsWood, S, o, pos, nrm, uv, tri);
            }
            // The cap starts at 2.69, below Apex at 2.7, so it overlaps the roof tip; only its top
            // face is added.
            Box(P(-CapHalf, 2.69f, -CapHalf), P(CapHalf, Cap1, CapHalf), RowsIron, true, false, S,
                o, pos, nrm, uv, tri);

            // The iron ring: a torus standing in the X/Y plane over the cap.
            float[] rc = P(0f, 2.764f, 0f);
            // A (seg + 1) × (sides + 1) grid gives 36 vertices, with the seam duplicated for UVs,
            // and 8 × 3 × 2 = 48 triangles.
            int seg = 8, sides = 3;
            int first = pos.Count / 3;
            for (int q = 0; q <= seg; q++)
            {
                for (int v = 0; v <= sides; v++)
                {
                    double ang = 2.0 * Math.PI * q / seg;
                    double tube = 2.0 * Math.PI * v / sides;
                    float[] rad = { (float)Math.Cos(ang), (float)Math.Sin(ang), 0f };
                    // rad is a unit vector and cos² + sin² = 1, so n is already unit length.
                    float[] n = { rad[0] * (float)Math.Cos(tube), rad[1] * (float)Math.Cos(tube), (float)Math.Sin(tube) };
                    V(new[] { rc[0] + rad[0] * RingR + n[0] * Ringr, rc[1] + rad[1] * RingR + n[1] * Ringr, rc[2] + n[2] * Ringr },
                        n, (float)q / seg * 0.3f,
                        1f - (RowsIron[0] + (RowsIron[1] - RowsIron[0]) * (float)v / sides) / 3072f,
                        o, pos, nrm, uv);
                }
            }
            for (int q = 0; q < seg; q++)
            {
                for (int v = 0; v < sides; v++)
                {
                    // Column q holds sides + 1 vertices, so i1 is the same tube position on the
                    // next column.
                    int i0 = first + q * (sides + 1) + v;
                    int i1 = i0 + sides + 1;
                    T(i0, i1, i1 + 1, S, pos, nrm, tri);
                    T(i0, i1 + 1, i0 + 1, S, pos, nrm, tri);
                }
            }
        }

        // Texture rows (in a 3072-pixel-tall image) each part samples.
        public static readonly int[] RowsWood = { 262, 378 }; // stand, roof and eave
        public static readonly int[] RowsCarved = { 140, 244 }; // posts
        public static readonly int[] RowsIron = { 522, 630 }; // bands, pane bars, cap, ring and hook
        public static readonly int[] RowsRope = { 641, 664 }; // hanging chain

        // An axis-aligned box: four side faces, optionally its top and bottom.
        private static void Box(float[] lo, float[] hi, int[] rows, bool top, bool bottom,
            int S, float[] o,
            List<float> pos, List<float> nrm, List<float> uv, List<int> tri, bool vertical = false)
        {
            float x0 = lo[0], y0 = lo[1], z0 = lo[2], x1 = hi[0], y1 = hi[1], z1 = hi[2];
            Func<float, float, float, float[]> P = (x, y, z) => new[] { x, y, z };
            // The four sides are +Z, -Z, +X and -X; each corner order makes cross(b - a, d - a)
            // point outward, and top and bottom give +Y and -Y.
            Quad(P(x0, y0, z1), P(x1, y0, z1), P(x1, y1, z1), P(x0, y1, z1), rows, S,
                o, pos, nrm, uv, tri, vertical: vertical);
            Quad(P(x1, y0, z0), P(x0, y0, z0), P(x0, y1, z0), P(x1, y1, z0), rows, S,
                o, pos, nrm, uv, tri, vertical: vertical);
            Quad(P(x1, y0, z1), P(x1, y0, z0), P(x1, y1, z0), P(x1, y1, z1), rows, S,
                o, pos, nrm, uv, tri, vertical: vertical);
            Quad(P(x0, y0, z0), P(x0, y0, z1), P(x0, y1, z1), P(x0, y1, z0), rows, S,
                o, pos, nrm, uv, tri, vertical: vertical);
            if (top) Quad(P(x0, y1, z1), P(x1, y1, z1), P(x1, y1, z0), P(x0, y1, z0), rows, S,
                o, pos, nrm, uv, tri);
            if (bottom) Quad(P(x0, y0, z0), P(x1, y0, z0), P(x1, y0, z1), P(x0, y0, z1), rows, S,
                o, pos, nrm, uv, tri);
        }

        private static void Quad(float[] a, float[] b, float[] c, float[] d,
            int[] rows, int S, float[] o,
            List<float> pos, List<float> nrm, List<float> uv, List<int> tri, bool down = false,
            bool vertical = false)
        {
            // The normal is taken from edges a→b and a→d, so callers order corners to aim it
            // outward.
            float[] n = Nrm(Cross(Sub(b, a), Sub(d, a)));
            // When down is set, the normal is negated and the index order given to T is reversed.
            if (down) n = Mul(n, -1f);
            float ab = Len(Sub(b, a)), ad = Len(Sub(d, a));
            // rows[1] is lower in the image, so v1 goes on edge a-b and v0 on edge d-c.
            float v1 = 1f - rows[1] / 3072f, v0 = 1f - rows[0] / 3072f;
            int i0 = pos.Count / 3;
            if (!vertical)
            {
                // U spans the edge width times texture rows per unit height, over 1024; for the
                // stand side, 0.33 × (116 / 0.05) / 1024 ≈ 0.748. The 0.02 floor keeps thin quads
                // from stretching U.
                float su = ab * ((rows[1] - rows[0]) / Math.Max(ad, 0.02f)) / 1024f;
                V(a, n, 0f, v1, o, pos, nrm, uv);
                V(b, n, su, v1, o, pos, nrm, uv);
                V(c, n, su, v0, o, pos, nrm, uv);
                V(d, n, 0f, v0, o, pos, nrm, uv);
            }
            else
            {
                // Here the rows run across ab and U along ad; for a post, 0.26 × (104 / 0.03) /
                // 1024 ≈ 0.880.
                float su = ad * ((rows[1] - rows[0]) / Math.Max(ab, 0.02f)) / 1024f;
                V(a, n, 0f, v1, o, pos, nrm, uv);
                V(b, n, 0f, v0, o, pos, nrm, uv);
                V(c, n, su, v0, o, pos, nrm, uv);
                V(d, n, su, v1, o, pos, nrm, uv);
            }
            if (down)
            {
                T(i0, i0 + 2, i0 + 1, S, pos, nrm, tri);
                T(i0, i0 + 3, i0 + 2, S, pos, nrm, tri);
            }
            else
            {
                T(i0, i0 + 1, i0 + 2, S, pos, nrm, tri);
                T(i0, i0 + 2, i0 + 3, S, pos, nrm, tri);
            }
        }

        private static void V(float[] p, float[] n, float u, float v, float[] o,
            List<float> pos, List<float> nrm, List<float> uv)
        {
            // Positions are stored relative to o, and normals are kept unchanged; pos, nrm and uv
            // grow together, so a vertex's index is pos.Count / 3 taken before the call.
            pos.Add(p[0] - o[0]);
            pos.Add(p[1] - o[1]);
            pos.Add(p[2] - o[2]);
            nrm.Add(n[0]);
            nrm.Add(n[1]);
            nrm.Add(n[2]);
            uv.Add(u);
            uv.Add(v);
        }

        // Adds a triangle, flipping its winding when its sense against the first
        // vertex's normal disagrees with the mesh's outward sense S.
        private static void T(int a, int b, int c, int S,
            List<float> pos, List<float> nrm, List<int> tri)
        {
            Func<int, float[]> P = i => new[] { pos[i * 3], pos[i * 3 + 1], pos[i * 3 + 2] };
            // The normal at a must already be in nrm, so the vertices go through V first.
            float[] fw = Cross(Sub(P(b), P(a)), Sub(P(c), P(a)));
            float[] vn = { nrm[a * 3], nrm[a * 3 + 1], nrm[a * 3 + 2] };
            int sng = Dot(fw, vn) >= 0f ? 1 : -1;
            if (sng == S)
            {
                tri.Add(a);
                tri.Add(b);
                tri.Add(c);
            }
            else
            {
                tri.Add(a);
                tri.Add(c);
                tri.Add(b);
            }
        }

        private static float[] Sub(float[] a, float[] b) => new[] { a[0] - b[0], a[1] - b[1], a[2] - b[2] };
        private static float[] Mul(float[] a, float s) => new[] { a[0] * s, a[1] * s, a[2] * s };
        private static float Dot(float[] a, float[] b) => a[0] * b[0] + a[1] * b[1] + a[2] * b[2];
        private static float[] Cross(float[] a, float[] b) =>
            new[] { a[1] * b[2] - a[2] * b[1], a[2] * b[0] - a[0] * b[2], a[0] * b[1] - a[1] * b[0] };
        private static float Len(float[] a) => (float)Math.Sqrt(Dot(a, a));
        /// <summary>
        /// A zero-length vector gives non-finite components, since 1f / 0 is infinity.
        /// </summary>
        private static float[] Nrm(float[] a) => Mul(a, 1f / Len(a));

        public sealed class Result
        {
            public bool Ok;
            /// <summary>
            /// Removed, Added and StairAdded count triangles; Panes and Rope count vertices.
            /// </summary>
            public int Lanterns, Removed, Added, Panes, Rope, StairAdded;
            public float[] Stair; // base point of the hanging lantern
            public float[] StairFlame; // the hanging lantern's flame point
            public string Why = "";
            /// <summary>
            /// Lantern centres in Apply's frame, with Y left at 0.
            /// </summary>
            public List<float[]> Centres = new();
        }
    }
}
