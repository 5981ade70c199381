/*
 * Geometry checks and fitting helpers for a ship model's cargo hold: whether the watermask mesh
 * seals the hold against the hull's inner skin and its window openings, whether the side colliders
 * leave gaps, whether the sea can flood in at given heights, and whether the shell and cap meshes
 * close properly. Further helpers fit walkable deck planes, place snap points, pick rope and
 * anchor positions, and size a tapered caustic box. Every check reads an HfmModel, selecting nodes
 * by their Group string and colliders by name prefix, and reports pass/fail Items or a Report.
 * Mesh positions are taken as node-local vertices plus the node's Pos translation; only
 * CausticTaperFit also applies node rotation. WithSimpleMask edits the model for the length of one
 * callback and puts it back afterwards, and the mutable static fields are shared by every caller.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Ixrilio.Core;

namespace Ixrilio.Modules.Knarr
{
    /// <summary>
    /// Stateless apart from the public mutable statics (default sill band, SimpleMaskStations,
    /// LastStowGap), which every caller reads and writes.
    /// </summary>
    public static class HfmSeal
    {
        public const float HoldInset = 0.25f;
        public const float HoldStep = 0.25f;
        public const int ColliderCap = 118;
        /// <summary>
        /// Largest gap in metres allowed between the mask's outer edge and the hull inner skin in
        /// Check and SafeSill; the opening walk uses it as slack too.
        /// </summary>
        const float GapTol = 0.15f;
        /// <summary>
        /// Check requires the mask top to lie between this and MaskBelowSillMax metres under each
        /// window sill, or under DefaultSillLow for a bathtub mask, each with 0.1 mm slack.
        /// </summary>
        public const float MaskBelowSillMin = 0.01f;
        public const float MaskBelowSillMax = 0.05f;
        /// <summary>
        /// Used in three ways: it widens the window band in Check, insets the first and last
        /// SafeSill stations from the hold ends, and keeps Flood's skin samples this far from the
        /// hull's top and bottom at the keel line.
        /// </summary>
        public const float Margin = 0.3f;
        /// <summary>
        /// SimpleMask pushes its box this far into the bulkheads and past each side collider's
        /// entry point so that the mask faces overlap solid geometry and leave no slit.
        /// </summary>
        public const float SimpleMaskInto = 0.08f;
        /// <summary>
        /// Returned by SimpleMaskTop when the model has no info_window markers; it equals a 1.50
        /// sill minus the same 0.02 clearance that is used when markers exist.
        /// </summary>
        public const float SimpleMaskTopDefault = 1.48f;
        /// <summary>
        /// FlatTopOk compares against the literal values 2.001 degrees and 0.0101 m, which are
        /// these two constants plus a small tolerance.
        /// </summary>
        public const float FlatTopMaxDeg = 2f;
        public const float FlatTopPlanar = 0.01f;
        /// <summary>
        /// Smallest fraction of a top's up-facing area that must lie within 2 degrees of level for
        /// FlatTopOk.
        /// </summary>
        public const float FlatShareMin = 0.98f;
        /// <summary>
        /// Snap grid spacing in metres; SnapGrid centres the grid on each deck's plan bounding box.
        /// </summary>
        public const float SnapStep = 2f;
        /// <summary>
        /// A snap point must lie at least this far inside the deck's convex plan outline, measured
        /// by InsideConvex.
        /// </summary>
        public const float SnapEdge = 0.05f;
        /// <summary>
        /// Decks narrower than this in x or z get no snap points.
        /// </summary>
        public const float SnapMinTop = 1f;
        /// <summary>
        /// Default cap on the number of snap points SnapGrid returns across all decks.
        /// </summary>
        public const int SnapMax = 160;
        public const float RopeTol = 0.05f;
        /// <summary>
        /// HelmSeatTop raises the helm deck point by SeatRise and moves it SeatBack toward -z;
        /// CatheadShift also uses SeatBack as the outboard offset from the gunwale.
        /// </summary>
        public const float SeatRise = 0.48f;
        public const float SeatBack = 0.12f;
        /// <summary>
        /// Clearance the caustic box must keep from the inner hull width; Check also samples the
        /// mask's top row this far under its top.
        /// </summary>
        public const float CausticMargin = 0.03f;
        /// <summary>
        /// Spacing of the caustic z stations; CausticStep and CausticYStep set the grid that
        /// CausticRays fills.
        /// </summary>
        public const float CausticStep = 0.05f;
        public const float CausticYStep = 0.05f;
        /// <summary>
        /// CausticTaperFit divides |z| by this to get the normalised station position u; stations
        /// with u &gt; 1 are left out of the taper fit.
        /// </summary>
        public const float CausticBoxHalfZ = 12.91f;
        /// <summary>
        /// A render-skin hit counts toward the caustic width only when it lies no more than this
        /// outboard of the collider wall hit in the same row.
        /// </summary>
        public const float CausticRenderSlack = 0.15f;

        /// <summary>
        /// One check line; any Item with Ok false makes Report.Seals false, and Text is written
        /// either way.
        /// </summary>
        public sealed class Item
        {
            public bool Ok;
            public string Text;
            public Item(bool ok, string t) { Ok = ok; Text = t; }
        }

        /// <summary>
        /// Accumulates the items and measured values from Check; fields that Check never reaches
        /// keep the defaults shown here.
        /// </summary>
        public sealed class Report
        {
            public readonly List<Item> Items = new List<Item>();
            /// <summary>
            /// FloorTop stays 0 when there is no hold floor collider; DeckUnder falls back to 4.8
            /// in Check.
            /// </summary>
            public float FloorTop, DeckUnder;
            /// <summary>
            /// The y band, in metres, over which Check samples the mask against the hull when no
            /// mask-top rule applies.
            /// </summary>
            public float BandLo, BandHi;
            public int Windows;
            /// <summary>
            /// World-space bounds of all watermask vertices, index 0..2 = x, y, z; Check replaces
            /// both arrays outright.
            /// </summary>
            public float[] MaskMin = new float[3], MaskMax = new float[3];
            /// <summary>
            /// True when the mask top was checked against sills (window markers, or bathtub mode);
            /// it switches Check to sampling heights under the mask top.
            /// </summary>
            public bool MaskTopRule;
            /// <summary>
            /// Hold end z values; Check overwrites them with the floor span and then with the
            /// bulkhead inner faces when those colliders exist.
            /// </summary>
            public float HoldZ0 = -13f, HoldZ1 = 13f;
            /// <summary>
            /// All over an empty list is true, but Check always adds the mask-present item first,
            /// so a Report from Check is never empty.
            /// </summary>
            public bool Seals => Items.All(i => i.Ok);
            /// <summary>
            /// Reads the static default sill values when the property is read, so changing those
            /// statics later changes the text of an existing Report.
            /// </summary>
            public string Summary =>
                $"watermask x {MaskMin[0]:F2}..{MaskMax[0]:F2} y {MaskMin[1]:F2}..{MaskMax[1]:F2} z {MaskMin[2]:F2}..{MaskMax[2]:F2} " +
                $"vs hold floor top {FloorTop:F2}, deck underside {DeckUnder:F2}, z {HoldZ0:F2}..{HoldZ1:F2}; " +
                $"{(Windows > 0 ? Windows + " named windows" : $"no named windows (default band: sills {DefaultSillLow:F2}-{DefaultSillHigh:F2}, opening {DefaultOpeningHeight:F2})")} " +
                $"y {BandLo:F2}..{BandHi:F2} -> " +
                (Seals ? "seals the hold" : "DOES NOT SEAL: " + string.Join("; ", Items.Where(i => !i.Ok).Select(i => i.Text)));
            /// <summary>
            /// Private so that outside code builds items only through A.
            /// </summary>
            void Add(bool ok, string t) => Items.Add(new Item(ok, t));
            /// <summary>
            /// Internal hook that lets the enclosing static class append items while Add stays
            /// private.
            /// </summary>
            internal void A(bool ok, string t) => Add(ok, t);
        }

        /// <summary>
        /// Hold-facing face of a side collider as the plane Nx*x + Ny*y + Nz*z = D, with plan
        /// endpoints A and B ordered so that Az &lt;= Bz, and a y range Y0..Y1. Side is +1 for
        /// starboard (centre x &gt;= 0) and -1 for port.
        /// </summary>
        public struct SideFace
        {
            public int Side;
            /// <summary>
            /// Convex is true for a Kind 1 collider; Steep marks a face more than 30 degrees off
            /// the z axis in plan, which EntryX and HoldStations skip.
            /// </summary>
            public bool Convex;
            public bool Steep;
            public string Name;
            public float Ax, Az, Bx, Bz;
            public float Y0, Y1;
            public float Nx, Ny, Nz, D;
            /// <summary>
            /// Solves the face plane for x; InnerFace only returns true when Nx is non-zero (at
            /// least 0.0001 for boxes, at least 0.5 for convex pieces), so the division is defined
            /// for faces it accepts.
            /// </summary>
            public float XAt(float y, float z) => (D - Ny * y - Nz * z) / Nx;
            public float Z0 => Math.Min(Az, Bz);
            public float Z1 => Math.Max(Az, Bz);
        }

        /// <summary>
        /// Walkable plane y = A*x + B*z + C fitted by WalkTop, with MaxDeg the steepest up-facing
        /// triangle, Planar the largest perpendicular distance of a top vertex from the plane,
        /// Above the most any vertex rises above it, FlatShare the area fraction within 2 degrees,
        /// and Poly the convex plan outline as x,z pairs.
        /// </summary>
        public struct TopPlane
        {
            public float A, B, C;
            public float MaxDeg;
            public float Planar;
            public float Above;
            public float FlatShare;
            public float[] Poly;
            /// <summary>
            /// Example: A = 0, B = 0.01, C = 1 gives y = 1.1 at z = 10.
            /// </summary>
            public float YAt(float x, float z) => A * x + B * z + C;
        }

        /// <summary>
        /// Hold measurements from HoldFrame; the defaults stand when the matching collider is
        /// missing.
        /// </summary>
        public sealed class Frame
        {
            public bool HaveFloor;
            /// <summary>
            /// Top of the hold floor at its box centre, from the walk plane when WalkTop succeeds.
            /// </summary>
            public float FloorTop;
            /// <summary>
            /// DeckUnder and DeckTop stay 0 when no collider_deck exists; callers substitute their
            /// own fallback.
            /// </summary>
            public float DeckUnder;
            public float DeckTop;
            public bool HaveBow;
            public bool HaveStern;
            public float FloorHalf = 5f;
            /// <summary>
            /// Z0/Z1 are the bulkhead inner faces when the bulkheads exist, otherwise the floor
            /// ends.
            /// </summary>
            public float Z0 = -13f, Z1 = 13f;
            public float FloorZ0 = -13f, FloorZ1 = 13f;
        }

        /// <summary>
        /// Result of CausticTaperFit. The box half-width is HalfX at the centre and scales linearly
        /// down to HalfX * EndScale between |z|/CausticBoxHalfZ = ZStart and 1.
        /// </summary>
        public sealed class CausticTaper
        {
            public bool Ok;
            /// <summary>
            /// ZStart is on the normalised |z| scale (0 at midships, 1 at CausticBoxHalfZ);
            /// InvRange is 1 / (1 - ZStart), so (u - ZStart) * InvRange runs from 0 to 1 over the
            /// taper.
            /// </summary>
            public float ZStart;
            public float InvRange;
            /// <summary>
            /// Largest required inner half-width over the fitted stations, and the z where it
            /// occurs.
            /// </summary>
            public float MaxInner;
            public float MaxInnerZ;
            public float MaxSkin;
            public float MaxWall;
            public float MaxRender;
            /// <summary>
            /// Smallest clearance between the fitted box and the inner width over all fitted
            /// stations; Ok needs it to be at least CausticMargin.
            /// </summary>
            public float Worst;
            public float WorstZ;
            public int Stations;
            public int WallLines;
            public int RenderLines;
            /// <summary>
            /// W holds the inner half-width for every station from Z0 in steps of Step, including
            /// stations beyond CausticBoxHalfZ that the fit skips.
            /// </summary>
            public float Z0;
            public float Step;
            public float[] W;
            /// <summary>
            /// HalfX and EndScale keep these defaults when the fit returns early.
            /// </summary>
            public float HalfX = 6.71f;
            public float EndScale = 1f;
        }

        public struct SnapPoint
        {
            public float X, Y, Z;
            public string Piece;
        }

        public static readonly float[] DetachOffset = { 0.95f, 0.10f, -0.05f };

        /// <summary>
        /// Window band used when the model has no info_window markers; BriefBandLo/Hi and Check's
        /// bathtub rule read these values when they run.
        /// </summary>
        public static float DefaultSillLow = 1.5f;
        public static float DefaultSillHigh = 1.5f;
        public static float DefaultOpeningHeight = 1.0f;
        /// <summary>
        /// Station count along z for SimpleMask; values below 2 are raised to 2.
        /// </summary>
        public static int SimpleMaskStations = 14;
        /// <summary>
        /// Set by CatheadShift whenever it measures a stow gap; it keeps its previous value
        /// (initially -1) when a call finds no covering hull triangle.
        /// </summary>
        public static float LastStowGap = -1f;
        /// <summary>
        /// Twelve triangles over the eight box corners, numbered as BoxCorners numbers them: bit 4
        /// = +x, bit 2 = +y, bit 1 = +z.
        /// </summary>
        public static readonly int[] CubeTris = { 0, 1, 3, 0, 3, 2, 4, 6, 7, 4, 7, 5, 0, 4, 5, 0, 5, 1, 2, 3, 7, 2, 7, 6, 0, 2, 6, 0, 6, 4, 1, 5, 7, 1, 7, 3 };
        /// <summary>
        /// The same index list, paired in CausticTaperFit with corners numbered bit 1 = +x, bit 4 =
        /// +z; CausticRays only slices triangles at z stations, so winding does not affect its
        /// result.
        /// </summary>
        static readonly int[] BoxTris = { 0, 1, 3, 0, 3, 2, 4, 6, 7, 4, 7, 5, 0, 4, 5, 0, 5, 1, 2, 3, 7, 2, 7, 6, 0, 2, 6, 0, 6, 4, 1, 5, 7, 1, 7, 3 };

        /// <summary>
        /// Name-prefix classes of convex colliders; ConvexWhitelisted is true for either class.
        /// </summary>
        public static bool ConvexHullFitted(string n) =>
            n.StartsWith("collider_side") || n.StartsWith("collider_deck") || n.StartsWith("collider_helm") || n.StartsWith("collider_hold_floor") || n.StartsWith("collider_bulkhead");
        public static bool ConvexWedge(string n) =>
            n.StartsWith("collider_hull_bilge") || n.StartsWith("collider_end_") || n.StartsWith("collider_cargo_");
        public static bool ConvexWhitelisted(string n) => ConvexHullFitted(n) || ConvexWedge(n);

        /// <summary>
        /// With the defaults 1.5, 1.5, 1.0 and Margin 0.3 the band is 1.2..2.8.
        /// </summary>
        public static float BriefBandLo => DefaultSillLow - Margin;
        public static float BriefBandHi => DefaultSillHigh + DefaultOpeningHeight + Margin;

        /// <summary>
        /// Runs the watermask checks in order: mask presence, closed edges, single volume, bottom
        /// against the floor, top against the sills or band, z coverage, then the cross-section gap
        /// against the hull skin. A model without a watermask mesh returns after the first item.
        /// bathtub only matters when there are no window markers.
        /// </summary>
        public static Report Check(HfmModel m, bool bathtub = false)
        {
            var r = new Report { BandLo = BriefBandLo, BandHi = BriefBandHi };
            // Hold z ends: the floor's z span, then the bulkhead inner faces where the pack has them.
            // Defaults +-13 stay for a pack without collider_hold_floor.
            var hold = HoldFrame(m.Colliders);
            // The floor sets the floor top and the hold z span; the bulkhead lines below then
            // replace either end where a bulkhead exists.
            if (hold.HaveFloor) { r.FloorTop = hold.FloorTop; r.HoldZ0 = hold.FloorZ0; r.HoldZ1 = hold.FloorZ1; }
            // HoldFrame reports 0 when no deck collider exists, so 4.8 m stands in for the deck
            // underside.
            r.DeckUnder = hold.DeckUnder != 0 ? hold.DeckUnder : 4.8f;
            if (hold.HaveStern) r.HoldZ0 = hold.Z0;
            if (hold.HaveBow) r.HoldZ1 = hold.Z1;
            // Window markers store the opening centre in Pos and its half extents in Rot[0..2].
            var wins = m.Nodes.Where(n => n.Group == "info_window").ToList();
            r.Windows = wins.Count;
            if (wins.Count > 0)
            {
                // Example: one marker at y 2.0 with half-height Rot[1] 0.5 gives sill 1.5 and top
                // 2.5, so the band is 1.2..2.8.
                r.BandLo = wins.Min(w => w.Pos[1] - w.Rot[1]) - Margin;
                r.BandHi = wins.Max(w => w.Pos[1] + w.Rot[1]) + Margin;
            }

            var masks = m.Nodes.Where(n => n.Group == "watermask" && n.Mesh >= 0).ToList();
            r.A(masks.Count > 0, "watermask mesh present");
            // Without a mask the remaining fields keep their defaults and only the single failing
            // item is reported.
            if (masks.Count == 0) return r;

            var mn = new[] { 1e9f, 1e9f, 1e9f };
            var mx = new[] { -1e9f, -1e9f, -1e9f };
            var weld = new Dictionary<(long, long), int>();
            // ids maps a rounded position to a welded vertex id, and weld counts how many
            // triangles use each welded edge, keyed by the smaller id first.
            var ids = new Dictionary<(long, long, long), long>();
            // Welded vertex id: positions rounded to 1 mm.
            long VertexId(float x, float y, float z)
            {
                // Example: x 1.2344 and 1.2341 both round to 1234 mm and share an id, so seams
                // between separate mask nodes weld together.
                var k = ((long)Math.Round(x * 1000f), (long)Math.Round(y * 1000f), (long)Math.Round(z * 1000f));
                // Ids are handed out in first-seen order, so ids.Count is the next free id.
                if (!ids.TryGetValue(k, out var id)) ids[k] = id = ids.Count;
                return id;
            }
            foreach (var mk in masks)
            {
                var mesh = m.Meshes[mk.Mesh];
                // Bounds cover every vertex in the mesh, including any not used by a triangle;
                // only the node translation is applied, not its rotation.
                for (int v = 0; v < mesh.VertexCount; v++)
                    for (int a = 0; a < 3; a++)
                    {
                        float c = mesh.Pos[v * 3 + a] + mk.Pos[a];
                        mn[a] = Math.Min(mn[a], c);
                        mx[a] = Math.Max(mx[a], c);
                    }
                foreach (var sub in mesh.SubIndices)
                    for (int t = 0; t < sub.Length; t += 3)
                        for (int e = 0; e < 3; e++)
                        {
                            // Each triangle contributes its three edges; a count of 1 marks a
                            // border edge and more than 2 marks a non-manifold edge.
                            int a = sub[t + e], b = sub[t + (e + 1) % 3];
                            long ka = VertexId(mesh.Pos[a * 3] + mk.Pos[0], mesh.Pos[a * 3 + 1] + mk.Pos[1], mesh.Pos[a * 3 + 2] + mk.Pos[2]);
                            long kb = VertexId(mesh.Pos[b * 3] + mk.Pos[0], mesh.Pos[b * 3 + 1] + mk.Pos[1], mesh.Pos[b * 3 + 2] + mk.Pos[2]);
                            // An edge whose ends weld to the same point has collapsed to zero
                            // length and is not counted.
                            if (ka == kb) continue;
                            var key = ka < kb ? (ka, kb) : (kb, ka);
                            weld[key] = weld.TryGetValue(key, out var c) ? c + 1 : 1;
                        }
            }
            r.MaskMin = mn; r.MaskMax = mx;
            // A closed manifold has every welded edge shared by exactly two triangles.
            int open = weld.Values.Count(c => c != 2);
            r.A(open == 0, $"watermask closed ({weld.Count} edges, {open} open/non-manifold)");
            // One volume: union the welded edges into connected pieces.
            {
                var par = new Dictionary<long, long>();
                // Union-find root lookup with path halving: each step points x at its grandparent
                // before moving on.
                long Find(long x)
                {
                    while (par.TryGetValue(x, out var p) && p != x)
                        x = par[x] = par.TryGetValue(p, out var pp) ? pp : p;
                    return x;
                }
                foreach (var k2 in weld.Keys)
                {
                    if (!par.ContainsKey(k2.Item1)) par[k2.Item1] = k2.Item1;
                    if (!par.ContainsKey(k2.Item2)) par[k2.Item2] = k2.Item2;
                    long ra = Find(k2.Item1), rb = Find(k2.Item2);
                    if (ra != rb) par[ra] = rb;
                }
                // Counts distinct roots over vertices that appear on some edge; vertices used by
                // no triangle are not counted.
                int pieces = par.Keys.ToList().Select(Find).Distinct().Count();
                r.A(pieces == 1, $"watermask is a single volume ({pieces} connected piece{(pieces == 1 ? "" : "s")})");
            }
            // One millimetre of slack; when there is no floor collider FloorTop is 0, so the mask
            // bottom must reach y 0.
            r.A(mn[1] <= r.FloorTop + 0.001f, $"watermask bottom {mn[1]:F2} at or below the hold floor top {r.FloorTop:F2} (Orrin plan: floor - 0.05)");
            if (wins.Count > 0)
            {
                // Mask top sits 0.01..0.05 m under every window sill.
                foreach (var w in wins)
                {
                    // Example: sill 1.500 with mask top 1.470 gives clear 0.030, inside
                    // 0.01..0.05; a mask top of 1.500 gives 0 and fails.
                    float sill = w.Pos[1] - w.Rot[1];
                    float clear = sill - mx[1];
                    r.A(clear >= MaskBelowSillMin - 0.0001f && clear <= MaskBelowSillMax + 0.0001f,
                        $"window {w.Name}: mask top {mx[1]:F3} is {clear:F3} m under the sill {sill:F3} " +
                        $"(rule {MaskBelowSillMin:F2}..{MaskBelowSillMax:F2} m)");
                }
                // With this set, the cross-section samples heights under the mask top and the
                // opening walk gets an empty list.
                r.MaskTopRule = true;
            }
            else
            {
                // No info_window markers: a bathtub mask is held against the default sill.
                if (bathtub)
                {
                    // Same 0.01..0.05 m rule as for window markers, measured from DefaultSillLow.
                    float clear = DefaultSillLow - mx[1];
                    r.A(clear >= MaskBelowSillMin - 0.0001f && clear <= MaskBelowSillMax + 0.0001f,
                        $"bathtub mask top {mx[1]:F3} is {clear:F3} m under the default sill {DefaultSillLow:F3} " +
                        $"(no window_* markers; rule {MaskBelowSillMin:F2}..{MaskBelowSillMax:F2} m)");
                    r.MaskTopRule = true;
                }
                else
                    r.A(mx[1] >= r.BandHi + 0.1f, $"watermask top {mx[1]:F2} above the default window band top {r.BandHi:F2} + 0.1 (no window_* markers)");
            }
            // The mask must reach within 0.2 m of each hold end.
            r.A(mn[2] <= r.HoldZ0 + 0.2f && mx[2] >= r.HoldZ1 - 0.2f, $"watermask z {mn[2]:F2}..{mx[2]:F2} covers the hold {r.HoldZ0:F2}..{r.HoldZ1:F2}");

            // --- Cross-section seal: mask inner edge vs hull inner skin, all z, tops + bottoms ------
            var hull = m.Nodes.Where(n => n.Group == "body" && (n.LodMask & 1) != 0 && n.Mesh >= 0).ToList();
            // Stations are each distinct window z; without markers, 13 stations from HoldZ0 + 0.5
            // to HoldZ1 - 0.5, which is every 25/12 (about 2.08) m for a hold of -13..13.
            var zs = (wins.Count > 0 ? wins.Select(w => w.Pos[2]).Distinct().OrderBy(z => z).ToList()
                                     : Enumerable.Range(0, 13).Select(i => r.HoldZ0 + 0.5f + i * (r.HoldZ1 - r.HoldZ0 - 1f) / 12f).ToList());
            // Under the sill rule: 0.1 m over the floor, midway to the mask top, and CausticMargin
            // under the mask top; otherwise the band's low, middle and high.
            var ys = r.MaskTopRule ? new[] { r.FloorTop + 0.1f, (r.FloorTop + mx[1]) / 2, mx[1] - CausticMargin }
                                   : new[] { r.BandLo, (r.BandLo + r.BandHi) / 2, r.BandHi };
            // Any measured gap replaces the -1e9 start; if no sample finds a hull wall, worst
            // stays at -1e9 and the item below passes with an empty location.
            float worst = -1e9f; string where = "";
            foreach (float z in zs)
            {
                var seg = Slice(m, masks, z);
                var wall = Slice(m, hull, z);
                foreach (float y in ys)
                {
                    // The farthest outward mask crossing on each side at this height.
                    float xs = Cross(seg, y, +1, farthest: true), xp = Cross(seg, y, -1, farthest: true);
                    float wallS = Wall(wall, y, +1), wallP = Wall(wall, y, -1);
                    foreach (var (x, w, side) in new[] { (xs, wallS, "stb"), (xp, wallP, "port") })
                    {
                        // Wall returns 1e9 when there is no hull segment at |x| >= 4.5 at this
                        // height, so the sample is skipped.
                        if (w > 1e8f) continue; // no hull segment at this height
                        // A positive gap means the hull skin lies outboard of the mask edge; a
                        // negative gap means the mask pokes through the skin, which passes.
                        float gap = x < -1e8f ? 99f : w - x; // no mask = 99: visible gap, fails naturally
                        if (gap > worst) { worst = gap; where = $"{side} z {z:F2} y {y:F2} (mask {(x < -1e8f ? "none" : x.ToString("F2"))}, inner skin {w:F2})"; }
                    }
                }
            }
            r.A(worst <= GapTol, $"watermask reaches the inner hull skin {(r.MaskTopRule ? "below the sills" : "at window height")}: worst gap {worst:F2} m at {where} (<= {GapTol:F2})");

            // Opening walk: at each window the mask must reach the opening's inner face.
            foreach (var w in r.MaskTopRule ? new List<HfmNode>() : wins)
            {
                // Inner face of the opening: the marker's |x| minus its half-depth Rot[0].
                float facey = Math.Abs(w.Pos[0]) - Math.Abs(w.Rot[0]);
                int side = w.Pos[0] >= 0 ? +1 : -1;
                var seg = Slice(m, masks, w.Pos[2]);
                // Reach is sampled 0.02 m inside both the sill and the top, and the smaller of the
                // two is used; Max(..., 0) turns a missing crossing at the sill into 0 instead of
                // -1e9.
                float cross = Math.Max(Cross(seg, w.Pos[1] - w.Rot[1] + 0.02f, side, true), 0);
                cross = Math.Min(cross, Cross(seg, w.Pos[1] + w.Rot[1] - 0.02f, side, true));
                r.A(cross >= facey - GapTol, $"window {w.Name}: watermask reaches {cross:F2} vs opening inner face {facey:F2} (sill {w.Pos[1] - w.Rot[1]:F2}, top {w.Pos[1] + w.Rot[1]:F2})");
            }
            return r;
        }

        // --- Hull-side colliders: solid, readable, and no gap behind any window --------------------
        public static List<Item> Colliders(HfmModel m, float bandLo, float bandHi, float z0, float z1)
        {
            var o = new List<Item>();
            // Name match is case-insensitive: ToLowerInvariant before Contains.
            o.Add(new Item(!m.Colliders.Any(c => c.Name.ToLowerInvariant().Contains("window")), "no window colliders (windows are view-only)"));
            var sides = m.Colliders.Where(c => c.Name.StartsWith("collider_side")).ToList();
            // Kind 1 is a convex piece and Kind 0 a box, so the box count is the rest.
            int convex = sides.Count(c => c.Kind == 1);
            int faced = sides.Count(c => IsSide(c) && InnerFace(c, out _));
            // Passes only when there is at least one side collider, all are solid per IsSide, and
            // each has an inner face.
            o.Add(new Item(sides.Count > 0 && sides.All(IsSide) && faced == sides.Count,
                $"{sides.Count} hull-side colliders, all solid ({sides.Count - convex} boxes + {convex} convex pieces, no triggers), {faced} with a readable inner face"));
            // Only solid side colliders take part in the coverage walk below.
            sides = sides.Where(IsSide).ToList();
            var wins = m.Nodes.Where(n => n.Group == "info_window").ToList();
            foreach (int s in new[] { 1, -1 })
            {
                var spans = new List<(float z0, float z1, float y0, float y1)>();
                foreach (var c in sides)
                {
                    var sp = Span(c);
                    // Span returns (side, z0, z1, y0, y1); only spans on side s are kept.
                    if (sp.Item1 == s) spans.Add((sp.Item2, sp.Item3, sp.Item4, sp.Item5));
                }
                string sideName = s > 0 ? "starboard" : "port";
                // Each opening is grown by 0.1 m in every direction before coverage is tested.
                var openings = wins.Where(w => Math.Sign(w.Pos[0]) == s)
                    .Select(w => (z0: w.Pos[2] - w.Rot[2] - 0.1f, z1: w.Pos[2] + w.Rot[2] + 0.1f, y0: w.Pos[1] - w.Rot[1] - 0.1f, y1: w.Pos[1] + w.Rot[1] + 0.1f, name: w.Name))
                    .ToList();
                foreach (var win in openings)
                {
                    // Walks z across the opening. At each z the colliders present must cover the y
                    // band; z then jumps to the farthest end of a collider that covers the band
                    // alone, or else to the nearest end among those present.
                    float z = win.z0, gapAt = float.NaN;
                    // Caps the walk at 200 steps so that colliders with no z length cannot loop
                    // forever.
                    int guard = 0;
                    while (z < win.z1 - 0.01f && guard++ < 200)
                    {
                        // The +0.01 probe looks just past z, so a collider ending exactly at z
                        // counts as gone.
                        var here = spans.Where(v => v.z0 <= z + 0.01f && v.z1 > z + 0.01f).ToList();
                        // With no collider present CoversY returns false, so the Min below is
                        // never taken over an empty list.
                        if (!CoversY(here.Select(v => (v.y0, v.y1)), win.y0, win.y1)) { gapAt = z; break; }
                        float reach = here.Where(v => v.y0 <= win.y0 && v.y1 >= win.y1).Select(v => v.z1).DefaultIfEmpty(float.MinValue).Max();
                        // Example: opening z 1.0..3.0 with one box z 0..2 and another z 1.9..4,
                        // both spanning y: z jumps to 2, then to 4, and the walk ends with no gap.
                        z = reach > z + 0.01f ? reach : here.Min(v => v.z1);
                    }
                    bool named = wins.Count > 0;
                    o.Add(new Item(float.IsNaN(gapAt) || !named,
                        float.IsNaN(gapAt) ? $"{sideName} side boxes solid behind {win.name}: z {win.z0:F2}..{win.z1:F2}, y {win.y0:F2}..{win.y1:F2}, no gaps"
                        : named ? $"{sideName} side boxes leave a GAP behind {win.name} at z {gapAt:F2} (y {win.y0:F2}..{win.y1:F2}); windows are view-only, colliders must stay solid"
                        : $"{sideName} side boxes: brief band open from z {z:F2} at the hold end (below the steep end walls are closed by the bulkheads + bilge hull; checked per window once v2 names them)"));
                }
            }
            return o;
        }

        /// <summary>Scans sill heights from the hold floor up: for each sill, the stations where the mask reaches
        /// the hull skin and the side colliders cover the opening band. Reports the lowest sill safe everywhere
        /// and the lowest safe anywhere.</summary>
        public static string SafeSill(HfmModel m, float opening, out float lowestAll, out float lowestMid)
        {
            var sb = new StringBuilder();
            lowestAll = float.NaN;
            lowestMid = float.NaN;
            // Check is run only for the hold frame and mask bounds; its items are not used here.
            var r0 = Check(m, false);
            var maskNodes = m.Nodes.Where(n => n.Group == "watermask" && n.Mesh >= 0).ToList();
            var hull = m.Nodes.Where(n => n.Group == "body" && (n.LodMask & 1) != 0 && n.Mesh >= 0).ToList();
            var spans = m.Colliders.Where(IsSide).Select(Span).ToList();
            // 27 stations from HoldZ0 + 0.3 to HoldZ1 - 0.3; for a hold of -13..13 that is
            // -12.7..12.7 every 25.4/26 (about 0.98) m.
            var zs = Enumerable.Range(0, 27).Select(i => r0.HoldZ0 + Margin + i * (r0.HoldZ1 - r0.HoldZ0 - 0.6f) / 26f).ToList();
            // Each station's mask and hull sections are cut once and reused for every sill.
            var cuts = zs.ToDictionary(z => z, z => (mask: Slice(m, maskNodes, z), hull: Slice(m, hull, z)));
            // The first sill is floor top + 0.3 rounded up to a tenth (floor 0.2 gives 0.5); the
            // loop ends when sill + opening no longer fits under the deck underside.
            for (float sill = (float)Math.Ceiling((r0.FloorTop + Margin) * 10f) / 10f; sill <= r0.DeckUnder - opening + 0.001f; sill += 0.1f)
            {
                // The tested band runs from 0.1 m under the sill to 0.1 m over the opening top.
                float lo = sill - 0.1f, hi = sill + opening + 0.1f;
                int good = 0;
                float first = float.NaN, last = float.NaN;
                // The mask must reach down to within 0.05 m of the floor and up to the band top,
                // or no station passes for this sill.
                bool tall = r0.MaskMin[1] <= r0.FloorTop + 0.05f && r0.MaskMax[1] >= hi;
                foreach (float z in zs)
                {
                    bool ok = tall;
                    // Samples every 0.2 m up the band; the non-short-circuit & still stops the
                    // loop once ok is false.
                    for (float y = lo; y <= hi + 0.001f & ok; y += 0.2f)
                        foreach (int s in new[] { 1, -1 })
                        {
                            float wall = Wall(cuts[z].hull, y, s);
                            float mask = Cross(cuts[z].mask, y, s, true);
                            // Fails when a hull wall exists at this height and the mask is missing
                            // or lies more than GapTol inside it.
                            if (wall < 1e8f && (mask < -1e8f || wall - mask > GapTol)) ok = false;
                        }
                    // The side collider spans present at this z must cover the band on both sides.
                    foreach (int s in new[] { 1, -1 })
                        if (!CoversY(spans.Where(t => t.Item1 == s && t.Item2 <= z && t.Item3 >= z).Select(t => (t.Item4, t.Item5)), lo, hi))
                            ok = false;
                    if (ok)
                    {
                        good++;
                        if (float.IsNaN(first)) first = z;
                        last = z;
                    }
                }
                // Sills are visited in ascending order, so the first sill that passes everywhere
                // (or anywhere) is kept as the lowest.
                if (good == zs.Count && float.IsNaN(lowestAll)) lowestAll = sill;
                if (good > 0 && float.IsNaN(lowestMid)) lowestMid = sill;
                // Only sills under 3.05 are printed, each as sill:all, sill:zFirst..zLast, or
                // sill:none.
                if (sill < 3.05f)
                    sb.Append($" {sill:F1}:{(good == zs.Count ? "all" : good > 0 ? $"z{first:F0}..{last:F0}" : "none")}");
            }
            return sb.ToString().Trim();
        }

        // --- Side gaps: outward rays from the hold on a 0.1 m grid; a player capsule must not fit through ---
        public static List<Item> SideGaps(HfmModel m, float capsuleRadius = 0.5f)
        {
            var o = new List<Item>();
            var floor = Struct(m, "collider_hold_floor");
            // Falls back to a floor top of 0.2 and a hold of -13..13 when there is no hold floor
            // collider.
            float y0 = floor != null ? floor.Center[1] + floor.Size[1] / 2f : 0.2f;
            float z0 = floor != null ? floor.Center[2] - floor.Size[2] / 2f : -13f;
            float z1 = floor != null ? floor.Center[2] + floor.Size[2] / 2f : 13f;
            var decks = Structs(m, "collider_deck");
            // Lowest underside over all deck colliders, or 4.8 when there is none.
            float y1 = decks.Count > 0 ? decks.Min(c => c.Center[1] - c.Size[1] / 2f) : 4.8f;
            // Triggers and the named fittings do not block rays.
            var solids = m.Colliders.Where(c => !c.Trigger && !c.Name.StartsWith("collider_chest") && !c.Name.StartsWith("collider_fireplace")
                && !c.Name.StartsWith("collider_chimney") && !c.Name.StartsWith("collider_stair")).ToList();
            // nz includes both ends: -13..13 gives 261 columns.
            int nz = (int)Math.Round((z1 - z0) / 0.1f) + 1;
            // Rows start 0.05 over the floor top; floor 0.2 and deck 4.8 give 45 rows, y
            // 0.25..4.65.
            int ny = (int)Math.Round((y1 - y0 - 0.1f) / 0.1f);
            // Number of grid cells the capsule needs across: r 0.5 gives ceil(10) = 10.
            int need = (int)Math.Ceiling(2f * capsuleRadius / 0.1f);
            foreach (int side in new[] { 1, -1 })
            {
                var free = new bool[nz, Math.Max(ny, 1)];
                int escapes = 0;
                for (int iz = 0; iz < nz; iz++)
                    for (int iy = 0; iy < ny; iy++)
                    {
                        float z = z0 + iz * 0.1f;
                        float y = y0 + 0.05f + iy * 0.1f;
                        bool hit = false;
                        foreach (var c in solids)
                            if (RayHits(c, y, z, side)) { hit = true; break; }
                        if (!hit) { free[iz, iy] = true; escapes++; }
                    }
                // Largest open square of escaping rays.
                int best = 0, bestZ = 0, bestY = 0;
                var sq = new int[nz, Math.Max(ny, 1)];
                for (int iz = 0; iz < nz; iz++)
                    for (int iy = 0; iy < ny; iy++)
                    {
                        if (!free[iz, iy]) continue;
                        // Largest-square scan: a free cell holds the side of the largest all-free
                        // square whose bottom-right corner it is, one more than the smallest of
                        // its three upper and left neighbours.
                        sq[iz, iy] = iz == 0 || iy == 0 ? 1 : 1 + Math.Min(sq[iz - 1, iy], Math.Min(sq[iz, iy - 1], sq[iz - 1, iy - 1]));
                        // Example: a free 3x3 block gives 3 at its far corner, so best = 3 and a
                        // 0.3 m hole.
                        if (sq[iz, iy] > best) { best = sq[iz, iy]; bestZ = iz; bestY = iy; }
                    }
                string sideName = side > 0 ? "starboard" : "port";
                if (best >= need)
                {
                    // Converts the winning square back to world bounds; it ends at cell (bestZ,
                    // bestY) and spans best cells.
                    float gz0 = z0 + (bestZ - best + 1) * 0.1f, gz1 = z0 + bestZ * 0.1f;
                    float gy0 = y0 + 0.05f + (bestY - best + 1) * 0.1f, gy1 = y0 + 0.05f + bestY * 0.1f;
                    // Bounding box of every escaping cell, reported for context next to the
                    // square.
                    float ez0 = 1e9f, ez1 = -1e9f, ey0 = 1e9f, ey1 = -1e9f;
                    for (int iz = 0; iz < nz; iz++)
                        for (int iy = 0; iy < ny; iy++)
                        {
                            if (!free[iz, iy]) continue;
                            float z = z0 + iz * 0.1f, y = y0 + 0.05f + iy * 0.1f;
                            ez0 = Math.Min(ez0, z); ez1 = Math.Max(ez1, z);
                            ey0 = Math.Min(ey0, y); ey1 = Math.Max(ey1, y);
                        }
                    o.Add(new Item(false, $"{sideName} hull side OPEN: a {2f * capsuleRadius:F1} m player capsule fits through at z {gz0:F2}..{gz1:F2}, y {gy0:F2}..{gy1:F2} (escaping region z {ez0:F2}..{ez1:F2}, y {ey0:F2}..{ey1:F2}, {escapes} cells of 0.1 m)"));
                }
                else
                    o.Add(new Item(escapes == 0 || best < need, escapes == 0
                        ? $"{sideName} hull side closed: every outward ray from the hold (z {z0:F2}..{z1:F2}, y {y0:F2}..{y1:F2}, 0.1 m grid) hits a solid collider"
                        : $"{sideName} hull side: no capsule-size gap (r {capsuleRadius:F1}); {escapes} item-size rays escape (largest open square {best * 0.1f:F1} m)"));
            }
            return o;
        }

        // --- Flood: fill the sea in from the grid border at each level; the hold must stay dry -------
        public static List<Item> Flood(HfmModel m, float radius, float step, float[] levels, string what)
        {
            var o = new List<Item>();
            var solids = m.Colliders.Where(c => !c.Trigger && !c.Name.StartsWith("collider_chest") && !c.Name.StartsWith("collider_fireplace")
                && !c.Name.StartsWith("collider_chimney") && !c.Name.StartsWith("collider_stair")).ToList();
            var hull = m.Nodes.Where(n => n.Group == "body" && (n.LodMask & 1) != 0 && n.Mesh >= 0).ToList();
            // Fixed grid x -10..10, z -21..21; step 0.25 gives 81 by 169 cells.
            int nx = (int)Math.Round(20f / step) + 1;
            int nz = (int)Math.Round(42f / step) + 1;
            // Skin rows are always every 0.25 m over the same z range, whatever step is.
            int rows = (int)Math.Round(42f / 0.25f) + 1;
            // Visual skin half-width per level and 0.25 m row (0 outside the hull's height at the keel line).
            var skin = new float[levels.Length, rows];
            for (int k = 0; k < rows; k++)
            {
                // Hull cross-section at this row; lo/hi are the height span of segments that have
                // an end within 0.5 m of the centre line.
                var seg = Slice(m, hull, -21f + k * 0.25f);
                float lo = 1e9f, hi = -1e9f;
                foreach (var s in seg)
                    if (Math.Min(Math.Abs(s[0]), Math.Abs(s[2])) < 0.5f)
                    {
                        lo = Math.Min(lo, Math.Min(s[1], s[3]));
                        hi = Math.Max(hi, Math.Max(s[1], s[3]));
                    }
                for (int l = 0; l < levels.Length; l++)
                {
                    // The narrower of the two farthest crossings; a side with no crossing yields
                    // -1e9, and Flood skips such rows later because w <= 0.8.
                    float w = Math.Min(Cross(seg, levels[l], 1, true), Cross(seg, levels[l], -1, true));
                    // Heights within Margin of the hull's top or bottom at the keel line get width
                    // 0, so the row is skipped.
                    if (levels[l] < lo + Margin || levels[l] > hi - Margin) w = 0f;
                    skin[l, k] = w;
                }
            }
            var decks = Structs(m, "collider_deck");
            // Decides which probe set is used below.
            float deckUnder = decks.Count > 0 ? decks.Min(c => c.Center[1] - c.Size[1] / 2f) : 4.8f;
            var blocked = new bool[nx * nz];
            var seen = new bool[nx * nz];
            var q = new Queue<int>();
            // Marks a cell seen when it is queued, so each cell enters the queue at most once per
            // level.
            void Seed(int ix, int iz)
            {
                int i = iz * nx + ix;
                if (!blocked[i] && !seen[i]) { seen[i] = true; q.Enqueue(i); }
            }
            for (int li = 0; li < levels.Length; li++)
            {
                float y = levels[li];
                // Cheap height prefilter so that only colliders that can reach this y are tested
                // per cell.
                var here = solids.Where(c => YOverlap(c, y)).ToList();
                // Both grids are cleared so that each level is independent.
                Array.Clear(blocked, 0, blocked.Length);
                Array.Clear(seen, 0, seen.Length);
                for (int iz = 0; iz < nz; iz++)
                    for (int ix = 0; ix < nx; ix++)
                    {
                        float x = -10f + ix * step, z = -21f + iz * step;
                        foreach (var c in here)
                            if (Inside(c, x, y, z, radius)) { blocked[iz * nx + ix] = true; break; }
                    }
                q.Clear();
                // Seeds the whole border, which stands for open sea outside the ship.
                for (int ix = 0; ix < nx; ix++) { Seed(ix, 0); Seed(ix, nz - 1); }
                for (int iz = 0; iz < nz; iz++) { Seed(0, iz); Seed(nx - 1, iz); }
                // Breadth-first fill over the four neighbours; blocked cells are never queued, so
                // the sea stops at solid colliders.
                while (q.Count > 0)
                {
                    int cell = q.Dequeue();
                    int ix = cell % nx, iz = cell / nx;
                    if (ix > 0) Seed(ix - 1, iz);
                    if (ix < nx - 1) Seed(ix + 1, iz);
                    if (iz > 0) Seed(ix, iz - 1);
                    if (iz < nz - 1) Seed(ix, iz + 1);
                }
                int wet = 0;
                float nearZ = 1e9f, nearX = 0f;
                for (int iz = 0; iz < nz; iz++)
                {
                    float z = -21f + iz * step;
                    // Nearest 0.25 m skin row to this z, clamped to the table.
                    float w = skin[li, Math.Min(rows - 1, Math.Max(0, (int)Math.Round((z + 21f) / 0.25f)))];
                    // Rows where the skin is narrow, missing (negative) or implausibly wide are
                    // left out of the wet count.
                    if (w <= 0.8f || w > 50f) continue;
                    for (int ix = 0; ix < nx; ix++)
                    {
                        float x = -10f + ix * step;
                        // Counts reached cells inside min(half the skin width, skin width - 0.35);
                        // e.g. w 4 gives |x| < 2.
                        if (Math.Abs(x) >= Math.Min(w * 0.5f, w - 0.35f) || !seen[iz * nx + ix]) continue;
                        wet++;
                        // Keeps the wet cell closest to z 0 for the info text.
                        if (Math.Abs(z) < Math.Abs(nearZ)) { nearZ = z; nearX = x; }
                    }
                }
                // When the HFM_FLOOD_DUMP environment variable names a directory and some cell is
                // wet, the level's grid is written there as a binary PGM image.
                string dump = Environment.GetEnvironmentVariable("HFM_FLOOD_DUMP");
                if (!string.IsNullOrEmpty(dump) && wet > 0)
                {
                    var pgm = new MemoryStream();
                    var head = Encoding.ASCII.GetBytes($"P5 {nx} {nz} 255\n");
                    pgm.Write(head, 0, head.Length);
                    for (int iz = 0; iz < nz; iz++)
                        for (int ix = 0; ix < nx; ix++)
                        {
                            int i = iz * nx + ix;
                            // Black = blocked, grey = reached by the sea, white = open but dry.
                            pgm.WriteByte((byte)(blocked[i] ? 0 : seen[i] ? 128 : 255));
                        }
                    File.WriteAllBytes(Path.Combine(dump, $"flood_{what.Replace(' ', '_')}_{y:F2}.pgm"), pgm.ToArray());
                }
                // Below the deck underside, probes at z 0 and +-14.5; above it, z 0, +-10 and
                // +-15.
                var probes = y < deckUnder ? new[] { 0f, 14.5f, -14.5f } : new[] { 0f, 10f, -10f, 15f, -15f };
                var leaks = new List<string>();
                foreach (float pz in probes)
                {
                    // Probe row and the x = 0 column; a leak is any open cell within 8 rows of the
                    // probe row that the sea reached.
                    int row = (int)Math.Round((pz + 21f) / step);
                    int mid = (int)Math.Round(10f / step);
                    bool reached = false, open = false;
                    for (int d = -8; d <= 8 && !reached; d++)
                    {
                        int i = (row + d) * nx + mid;
                        if (!blocked[i])
                        {
                            open = true;
                            if (seen[i]) reached = true;
                        }
                    }
                    if (reached) leaks.Add($"z {pz:+0.0;-0.0}");
                    else if (!open) leaks.Add($"z {pz:+0.0;-0.0} (seed inside a collider)");
                }
                bool dry = leaks.Count == 0 || leaks.All(s => s.Contains("seed inside"));
                o.Add(new Item(dry, dry
                    ? $"{what} flood y {y:F2}: every compartment dry ({here.Count} shell colliders){(wet > 0 ? $"; info: {wet} cells between collider ring and visual skin (nearest midships z {nearZ:F2} x {nearX:F2})" : "")}"
                    : $"{what} flood y {y:F2}: LEAK, the sea reaches the compartment at {string.Join(", ", leaks)} ({wet} hull cells wet)"));
            }
            return o;
        }

        // --- Watermask shell (v2c float) ----------------------------------------------------------
        /// <summary>The v2c float wall: one welded manifold (watermask_shell, welded at 0.1 mm), y from the hold
        /// floor top - 0.05 up to the deck underside, boundary = 1 top rim + one sleeve mouth per window marker,
        /// each mouth matching its opening within 0.02 m, and a watermask_cap vertex at every rim vertex.</summary>
        public static List<Item> Shell(HfmModel m)
        {
            var o = new List<Item>();
            var sh = m.Nodes.Where(n => n.Group == "watermask_shell" && n.Mesh >= 0).ToList();
            if (sh.Count == 0) { o.Add(new Item(false, "v2c shell: watermask_shell missing (1.1.147 ships v2c; repack from Brill's v2c blend)")); return o; }
            var floor = Struct(m, "collider_hold_floor");
            // Fallbacks match SideGaps: floor top 0.2 and deck underside 4.8.
            float floorTop = floor != null ? floor.Center[1] + floor.Size[1] / 2f : 0.2f;
            var decks = Structs(m, "collider_deck");
            float deckUnder = decks.Count > 0 ? decks.Min(c => c.Center[1] - c.Size[1] / 2f) : 4.8f;
            var ids = new Dictionary<(long, long, long), int>(); var P = new List<float[]>();
            // Welds at 0.1 mm (positions scaled by 10000) and keeps the first-seen position of
            // each welded vertex in P.
            int Weld(float x, float y, float z)
            {
                var k = ((long)Math.Round(x * 10000d), (long)Math.Round(y * 10000d), (long)Math.Round(z * 10000d));
                if (!ids.TryGetValue(k, out var q)) { ids[k] = q = P.Count; P.Add(new[] { x, y, z }); }
                return q;
            }
            var edges = new Dictionary<(int, int), int>();
            foreach (var mk in sh)
            {
                var mesh = m.Meshes[mk.Mesh];
                foreach (var sub in mesh.SubIndices)
                    for (int t = 0; t < sub.Length; t += 3)
                    {
                        var id = new int[3];
                        for (int e = 0; e < 3; e++)
                        {
                            int v = sub[t + e];
                            id[e] = Weld(mesh.Pos[v * 3] + mk.Pos[0], mesh.Pos[v * 3 + 1] + mk.Pos[1], mesh.Pos[v * 3 + 2] + mk.Pos[2]);
                        }
                        for (int e = 0; e < 3; e++)
                        {
                            // Edges that collapse under welding are skipped; each remaining edge
                            // is counted per triangle under a key with the smaller id first.
                            var a = id[e]; var b = id[(e + 1) % 3]; if (a == b) continue;
                            var key = a < b ? (a, b) : (b, a);
                            edges[key] = edges.TryGetValue(key, out var c) ? c + 1 : 1;
                        }
                    }
            }
            // Edges used by more than two triangles; border edges (count 1) are allowed here
            // because the shell is open at the rim and the sleeves.
            int multi = edges.Values.Count(c => c > 2);
            int pieces = Components(edges.Keys, out _);
            // Border edges grouped into connected vertex sets; each group stands for one boundary
            // loop, but its vertices are unordered.
            int loopCount = Components(edges.Where(kv => kv.Value == 1).Select(kv => kv.Key).ToList(), out var loops);
            float mnY = P.Min(v => v[1]), mxY = P.Max(v => v[1]);
            o.Add(new Item(multi == 0 && pieces == 1, $"v2c shell: one welded manifold ({pieces} piece(s), {multi} edge(s) on >2 faces, {P.Count} verts)"));
            // Bottom must be at least 0.049 m (with 1 mm slack) under the floor top and the top
            // within 0.02 m of the deck underside.
            o.Add(new Item(mnY <= floorTop - 0.049f + 0.001f && Math.Abs(mxY - deckUnder) <= 0.02f,
                $"v2c shell: y {mnY:F2}..{mxY:F2} vs floor top - 0.05 = {floorTop - 0.05f:F2} and deck underside {deckUnder:F2}"));
            var wins = m.Nodes.Where(n => n.Group == "info_window").ToList();
            // boundary loops: the rim lies wholly at the top, every other loop is a sleeve mouth
            bool OnRim(int v) => Math.Abs(P[v][1] - mxY) <= 0.02f;
            var rim = loops.Where(g => g.All(OnRim)).ToList();
            var sleeves = loops.Except(rim).ToList();
            // Passes only with one rim, one sleeve per marker, and exactly eight markers.
            o.Add(new Item(rim.Count == 1 && sleeves.Count == wins.Count && wins.Count == 8, $"v2c shell: boundary = {rim.Count} top rim + {sleeves.Count} sleeve mouth loop(s) (expect 1 + 8; {loopCount} loops, {wins.Count} window_* markers)"));

            // marker <-> sleeve: zy bounds + extents (0.02)
            foreach (var wn in wins)
            {
                // Opening bounds from the marker centre Pos and half extents Rot.
                float z0 = wn.Pos[2] - wn.Rot[2], z1 = wn.Pos[2] + wn.Rot[2], y0 = wn.Pos[1] - wn.Rot[1], y1 = wn.Pos[1] + wn.Rot[1];
                int side = wn.Pos[0] >= 0 ? +1 : -1;
                // The first sleeve loop whose every vertex is on the marker's side and within 0.05
                // m of the opening's z/y box belongs to this marker.
                var g = sleeves.FirstOrDefault(l => l.All(v => Math.Sign(P[v][0]) == side && P[v][2] >= z0 - 0.05f && P[v][2] <= z1 + 0.05f && P[v][1] >= y0 - 0.05f && P[v][1] <= y1 + 0.05f));
                if (g == null) { o.Add(new Item(false, $"v2c sleeve {wn.Name}: no sleeve-mouth loop at the opening z {z0:F2}..{z1:F2} y {y0:F2}..{y1:F2}")); continue; }
                float zm0 = g.Min(v => P[v][2]), zm1 = g.Max(v => P[v][2]), ym0 = g.Min(v => P[v][1]), ym1 = g.Max(v => P[v][1]);
                // Each of the four mouth bounds must match the opening bound within 0.02 m.
                bool fit = Math.Abs(zm0 - z0) <= 0.02f && Math.Abs(zm1 - z1) <= 0.02f && Math.Abs(ym0 - y0) <= 0.02f && Math.Abs(ym1 - y1) <= 0.02f;
                o.Add(new Item(fit, $"v2c sleeve {wn.Name}: mouth z {zm0:F3}..{zm1:F3} y {ym0:F3}..{ym1:F3} vs opening z {z0:F3}..{z1:F3} y {y0:F3}..{y1:F3} (0.02)"));
                // x is info only: the mouth's mean x against the marker x.
                float mx = g.Average(v => P[v][0]);
                // Always passes; reports "flush" within 0.02, otherwise the signed |x| difference,
                // positive when the mouth lies farther from the centre line than the marker.
                o.Add(new Item(true, $"v2c sleeve {wn.Name} (L3, info until Brill confirms the marker convention): mouth x {mx:F3} vs marker x {wn.Pos[0]:F3}, {(Math.Abs(mx - wn.Pos[0]) <= 0.02f ? "flush" : $"{(Math.Abs(mx) - Math.Abs(wn.Pos[0])):+0.000;-0.000} m outboard")} (0.02)"));
            }
            // cap: every rim vertex needs a cap vertex within 0.02 m.
            var cap = m.Nodes.Where(n => n.Group == "watermask_cap" && n.Mesh >= 0).ToList();
            if (cap.Count == 0) o.Add(new Item(false, "v2c cap: watermask_cap missing (outside mask at the deck underside)"));
            else if (rim.Count == 1)
            {
                // Only the first cap node is measured, with its translation applied.
                var cm = m.Meshes[cap[0].Mesh]; float worst = 0;
                // For each rim vertex, the nearest cap vertex by brute force over squared
                // distances, with one square root per rim vertex; worst is the largest of these.
                foreach (int v in rim[0])
                {
                    var p = P[v]; float d = 1e9f;
                    for (int u = 0; u < cm.VertexCount; u++)
                    {
                        float x = cm.Pos[u * 3] + cap[0].Pos[0] - p[0], yy = cm.Pos[u * 3 + 1] + cap[0].Pos[1] - p[1], z2 = cm.Pos[u * 3 + 2] + cap[0].Pos[2] - p[2];
                        d = Math.Min(d, x * x + yy * yy + z2 * z2);
                    }
                    worst = Math.Max(worst, (float)Math.Sqrt(d));
                }
                o.Add(new Item(worst <= 0.02f, $"v2c cap: every shell rim vertex has a cap vertex within {worst:F3} m (<= 0.02): shell + cap closed apart from the 8 sleeves"));
            }
            return o;
        }

        // --- Simple mask: a stationed box hugging the side colliders, swapped in for one evaluation ---
        public static float SimpleMaskTop(HfmModel m)
        {
            // Sets the simple mask top to 0.02 m under the lowest sill, inside Check's 0.01..0.05
            // rule.
            var wins = m.Nodes.Where(n => n.Group == "info_window").ToList();
            if (wins.Count <= 0) return SimpleMaskTopDefault;
            return wins.Min(w => w.Pos[1] - w.Rot[1]) - 0.02f;
        }

        /// <summary>
        /// Builds a closed lofted box from the stern bulkhead to the bow bulkhead: st stations
        /// along z, each a four-vertex ring whose sides sit just past the side colliders at two
        /// heights. Returns false with a note when the floor, either bulkhead or all side colliders
        /// are missing, or when top is not at least 0.2 m over the floor.
        /// </summary>
        public static bool SimpleMask(HfmModel m, float top, out float[] verts, out int[] tris, out string note)
        {
            verts = null;
            tris = null;
            note = "";
            var floor = Struct(m, "collider_hold_floor");
            var stern = Struct(m, "collider_bulkhead_stern");
            var bow = Struct(m, "collider_bulkhead_bow");
            var sides = m.Colliders.Where(IsSide).ToList();
            if (floor == null || stern == null || bow == null || sides.Count == 0)
            {
                note = "no hold floor / bulkheads / side colliders";
                return false;
            }
            float floorTop = floor.Center[1] + floor.Size[1] / 2f;
            // The box bottom sits 0.05 m under the floor top, the depth Check's bottom rule checks
            // for.
            float bottom = floorTop - 0.05f;
            float fHalf = floor.Size[0] / 2f;
            // Nearest side collider entry distance at (y, z) on one side; falls back to the floor
            // half-width when no collider is hit.
            float Inner(float y, float z, int side)
            {
                float x = 1e9f;
                foreach (var c in sides) x = Math.Min(x, EntryX(c, y, z, side));
                return x < 1e8f ? x : fHalf;
            }
            if (top <= floorTop + 0.2f)
            {
                note = $"mask top {top:F2} not above the floor {floorTop:F2}";
                return false;
            }
            // zA lies SimpleMaskInto aft of the stern bulkhead's fore face and zB the same
            // distance fore of the bow bulkhead's aft face, so both ends sink into the bulkheads.
            float zA = stern.Center[2] + stern.Size[2] / 2f - SimpleMaskInto;
            float zB = bow.Center[2] - bow.Size[2] / 2f + SimpleMaskInto;
            int st = Math.Max(2, SimpleMaskStations);
            var vl = new List<float>(st * 12);
            var tl = new List<int>(st * 24 + 12);
            for (int n = 0; n < st; n++)
            {
                float z = zA + (zB - zA) * n / (st - 1);
                // Sides are sampled 0.05 m over the floor and 0.02 m under the top, then pushed
                // SimpleMaskInto outboard of the collider entry.
                float stbLo = Inner(floorTop + 0.05f, z, 1) + SimpleMaskInto;
                float portLo = Inner(floorTop + 0.05f, z, -1) + SimpleMaskInto;
                float stbHi = Inner(top - 0.02f, z, 1) + SimpleMaskInto;
                float portHi = Inner(top - 0.02f, z, -1) + SimpleMaskInto;
                // Ring order per station: port bottom, starboard bottom, starboard top, port top;
                // the ring indices below rely on this order.
                vl.AddRange(new[] { -portLo, bottom, z, stbLo, bottom, z, stbHi, top, z, -portHi, top, z });
            }
            for (int t = 0; t + 1 < st; t++)
                for (int u = 0; u < 4; u++)
                {
                    // Joins ring edge u of station t to the same edge of station t + 1 with two
                    // triangles; (u + 1) % 4 wraps the fourth edge back to vertex 0.
                    int a = t * 4 + u, b = t * 4 + (u + 1) % 4;
                    int c = a + 4, d = b + 4;
                    tl.AddRange(new[] { a, b, d, a, d, c });
                }
            int last = (st - 1) * 4;
            // End caps close the first and last rings, so the mesh has (st - 1) * 8 + 4 triangles:
            // 108 for 14 stations.
            tl.AddRange(new[] { 0, 2, 1, 0, 3, 2 });
            tl.AddRange(new[] { last, last + 1, last + 2, last, last + 2, last + 3 });
            verts = vl.ToArray();
            tris = tl.ToArray();
            note = $"{st} stations z {zA:F2}..{zB:F2}, y {bottom:F2}..{top:F2}, {tris.Length / 3} tris";
            return true;
        }

        /// <summary>
        /// Runs f with a generated simple mask standing in for the model's watermask nodes, then
        /// restores the model even if f throws. Returns default(T) without calling f when
        /// SimpleMask fails.
        /// </summary>
        public static T WithSimpleMask<T>(HfmModel m, Func<T> f, out string note)
        {
            if (!SimpleMask(m, SimpleMaskTop(m), out var verts, out var tris, out note)) return default;
            // Normals and UVs are zero-filled arrays sized to the vertex count.
            var mesh = new HfmMesh { Name = "hf_simple_watermask", Pos = verts, Nrm = new float[verts.Length], Uv = new float[verts.Length / 3 * 2] };
            // Uses the first material with Special 1, or material 0 when there is none.
            int mat = m.Materials.FindIndex(x => x.Special == 1);
            mesh.SubMaterial.Add(Math.Max(0, mat));
            mesh.SubIndices.Add(tris);
            var masks = m.Nodes.Where(n => n.Group == "watermask").ToList();
            // Renaming the existing groups hides them from every Group == "watermask" filter while
            // f runs.
            foreach (var mk in masks) mk.Group = "watermask_off";
            m.Meshes.Add(mesh);
            // LodMask 7 sets the low three bits, including bit 0, which the hull and mesh filters
            // test.
            var node = new HfmNode { Name = "watermask_simple", Group = "watermask", Mesh = m.Meshes.Count - 1, LodMask = 7, Generated = true };
            // Rot[3] is the quaternion w, so this makes the node's rotation the identity.
            node.Rot[3] = 1f;
            m.Nodes.Add(node);
            try
            {
                return f();
            }
            finally
            {
                m.Nodes.Remove(node);
                // Removes the last mesh, which is the one added here only if f appended no meshes
                // of its own.
                m.Meshes.RemoveAt(m.Meshes.Count - 1);
                foreach (var mk in masks) mk.Group = "watermask";
            }
        }

        // Distance from the centre line to where an outward ray at (y, z) enters the collider; 1e9 = miss.
        static float EntryX(HfmCollider c, float y, float z, int side)
        {
            if (c.Kind == 1)
            {
                // A convex piece counts only through a non-steep inner face on the ray's side
                // whose y/z range contains the point, with 1 mm slack.
                if (!InnerFace(c, out var face) || face.Side != side || face.Steep || y < face.Y0 - 0.001f || y > face.Y1 + 0.001f || z < face.Z0 - 0.001f || z > face.Z1 + 0.001f)
                    return 1e9f;
                float fx = face.XAt(y, z);
                // A face plane that crosses x on the other side of the centre line is treated as a
                // miss.
                if (Math.Sign(fx) != side) return 1e9f;
                return Math.Abs(fx);
            }
            float qx = c.Rot[0], qy = c.Rot[1], qz = c.Rot[2], qw = c.Rot[3];
            // Rotates by the conjugate quaternion, which undoes the box rotation when the
            // quaternion has unit length.
            void Inv(float x, float yy, float zz, float[] o)
            {
                float ix = -qx, iy = -qy, iz = -qz, iw = qw;
                float tx = 2f * (iy * zz - iz * yy), ty = 2f * (iz * x - ix * zz), tz = 2f * (ix * yy - iy * x);
                o[0] = x + iw * tx + (iy * tz - iz * ty);
                o[1] = yy + iw * ty + (iz * tx - ix * tz);
                o[2] = zz + iw * tz + (ix * ty - iy * tx);
            }
            // An all-zero quaternion is read as the identity.
            if (qx == 0f && qy == 0f && qz == 0f && qw == 0f) qw = 1f;
            var org = new float[3];
            var dir = new float[3];
            // Ray origin at x = 0 relative to the box centre, moved into box space.
            Inv(-c.Center[0], y - c.Center[1], z - c.Center[2], org);
            // The direction has length 12, so t from 0 to 1 covers 12 m of ray.
            Inv(side * 12f, 0f, 0f, dir);
            float tIn = 0f, tOut = 1f;
            // Slab test: each axis narrows the parameter range [tIn, tOut] to where the ray is
            // between the box's faces, and an empty range is a miss.
            for (int i = 0; i < 3; i++)
            {
                float h = c.Size[i] / 2f;
                if (Math.Abs(dir[i]) < 1e-7f)
                {
                    // A ray parallel to this axis misses unless the origin already lies between
                    // the two faces.
                    if (org[i] < -h || org[i] > h) return 1e9f;
                }
                else
                {
                    float t0 = (-h - org[i]) / dir[i], t1 = (h - org[i]) / dir[i];
                    if (t0 > t1) (t0, t1) = (t1, t0);
                    tIn = Math.Max(tIn, t0);
                    tOut = Math.Min(tOut, t1);
                    if (tIn > tOut) return 1e9f;
                }
            }
            // Example: an unrotated box centred at x 5 with size x 1 gives org x -5, dir 12, t0 =
            // 4.5/12 = 0.375, so the entry is 4.5; a ray starting inside returns 0.
            return tIn * 12f;
        }

        /// <summary>
        /// Rotates (x, y, z) by quaternion q (x, y, z, w) after normalising it, using v' = v + w*t
        /// + q x t with t = 2 * (q x v); a near-zero quaternion acts as the identity.
        /// </summary>
        static void Rotate(float[] q, float x, float y, float z, out float ox, out float oy, out float oz)
        {
            float a = q[0], b = q[1], c = q[2], d = q[3];
            float len = (float)Math.Sqrt(a * a + b * b + c * c + d * d);
            if (len < 1e-9f) { a = b = c = 0f; d = 1f; }
            else { a /= len; b /= len; c /= len; d /= len; }
            float tx = 2f * (b * z - c * y), ty = 2f * (c * x - a * z), tz = 2f * (a * y - b * x);
            ox = x + d * tx + (b * tz - c * ty);
            oy = y + d * ty + (c * tx - a * tz);
            oz = z + d * tz + (a * ty - b * tx);
        }

        /// <summary>
        /// A solid side collider: a box, or a convex piece that carries vertex and triangle data.
        /// </summary>
        public static bool IsSide(HfmCollider c) =>
            c.Name.StartsWith("collider_side") && !c.Trigger && (c.Kind == 0 || (c.Kind == 1 && c.Verts != null && c.Tris != null));

        /// <summary>The hold-facing face of a side collider: the box face toward the centre line, or the
        /// largest inward-facing plane of a convex piece.</summary>
        public static bool InnerFace(HfmCollider c, out SideFace f)
        {
            f = new SideFace { Name = c.Name, Convex = c.Kind == 1 };
            if (c.Kind == 0)
            {
                // A box's side comes from its centre: x >= 0 is starboard.
                int side = c.Center[0] >= 0f ? 1 : -1;
                // The local x face toward the centre line: -half-width on starboard, +half-width
                // on port.
                float fx = -side * c.Size[0] / 2f;
                // Face endpoints at the two local z ends, rotated into the world; their y is not
                // needed.
                Rotate(c.Rot, fx, 0f, -c.Size[2] / 2f, out float ax, out _, out float az);
                Rotate(c.Rot, fx, 0f, c.Size[2] / 2f, out float bx, out _, out float bz);
                // Inward normal: the local -side x axis, rotated.
                Rotate(c.Rot, -side, 0f, 0f, out float nx, out float ny, out float nz);
                ax += c.Center[0]; az += c.Center[2];
                bx += c.Center[0]; bz += c.Center[2];
                f.Side = side;
                // Steep when the face runs more x than tan 30 degrees times its z run; e.g. dx 1
                // over dz 1 gives 1 > 0.577, so steep.
                f.Steep = Math.Abs(bx - ax) > Math.Abs(bz - az) * (float)Math.Tan(Math.PI / 6);
                // Orders the endpoints so Az <= Bz, which HoldStations' interpolation expects.
                if (az > bz) { (ax, bx) = (bx, ax); (az, bz) = (bz, az); }
                f.Ax = ax; f.Az = az; f.Bx = bx; f.Bz = bz;
                // World half extents give the y range even for a rotated box.
                var half = Half(c);
                f.Y0 = c.Center[1] - half[1];
                f.Y1 = c.Center[1] + half[1];
                f.Nx = nx; f.Ny = ny; f.Nz = nz;
                Rotate(c.Rot, fx, 0f, 0f, out float px, out float py, out float pz);
                // Plane offset through the rotated face centre.
                f.D = nx * (px + c.Center[0]) + ny * (py + c.Center[1]) + nz * (pz + c.Center[2]);
                return Math.Abs(nx) > 0.0001f;
            }
            if (c.Verts == null || c.Tris == null || c.Verts.Length < 12) return false;
            var V = c.Verts;
            int nv = V.Length / 3;
            float cx = 0f, cy = 0f, cz = 0f;
            // Centroid of the vertices, used to decide side and which way each triangle faces.
            for (int i = 0; i < nv; i++) { cx += V[i * 3]; cy += V[i * 3 + 1]; cz += V[i * 3 + 2]; }
            cx /= nv; cy /= nv; cz /= nv;
            int s = cx >= 0f ? 1 : -1;
            f.Side = s;
            var planes = new List<(float nx, float ny, float nz, float d, float area)>();
            for (int t = 0; t + 2 < c.Tris.Length; t += 3)
            {
                int a = c.Tris[t] * 3, b = c.Tris[t + 1] * 3, e = c.Tris[t + 2] * 3;
                float ux = V[b] - V[a], uy = V[b + 1] - V[a + 1], uz = V[b + 2] - V[a + 2];
                float vx = V[e] - V[a], vy = V[e + 1] - V[a + 1], vz = V[e + 2] - V[a + 2];
                float nx = uy * vz - uz * vy, ny = uz * vx - ux * vz, nz = ux * vy - uy * vx;
                float len = (float)Math.Sqrt(nx * nx + ny * ny + nz * nz);
                if (len < 1e-9f) continue;
                nx /= len; ny /= len; nz /= len;
                // Flips each normal to point away from the centroid, which gives outward normals
                // for a convex piece.
                if (nx * (cx - V[a]) + ny * (cy - V[a + 1]) + nz * (cz - V[a + 2]) > 0f) { nx = -nx; ny = -ny; nz = -nz; }
                // Keeps triangles whose outward normal is within 60 degrees of pointing at the
                // centre line (-s * nx >= 0.5).
                if (-s * nx < 0.5f) continue;
                float d = nx * V[a] + ny * V[a + 1] + nz * V[a + 2];
                int found = -1;
                for (int k = 0; k < planes.Count; k++)
                    if (planes[k].nx * nx + planes[k].ny * ny + planes[k].nz * nz > 0.999f && Math.Abs(planes[k].d - d) < 0.01f) { found = k; break; }
                if (found < 0) planes.Add((nx, ny, nz, d, len / 2f));
                else
                {
                    var p = planes[found];
                    planes[found] = (p.nx, p.ny, p.nz, p.d, p.area + len / 2f);
                }
            }
            if (planes.Count == 0) return false;
            // The inward plane with the most area is the inner face.
            var best = planes.OrderByDescending(q => q.area).First();
            float z0 = 1e9f, z1 = -1e9f, y0 = 1e9f, y1 = -1e9f;
            for (int i = 0; i < nv; i++)
            {
                float x = V[i * 3], y = V[i * 3 + 1], z = V[i * 3 + 2];
                // Vertices within 0.01 m of that plane give the face's y and z extent.
                if (Math.Abs(best.nx * x + best.ny * y + best.nz * z - best.d) > 0.01f) continue;
                z0 = Math.Min(z0, z); z1 = Math.Max(z1, z);
                y0 = Math.Min(y0, y); y1 = Math.Max(y1, y);
            }
            f.Nx = best.nx; f.Ny = best.ny; f.Nz = best.nz; f.D = best.d;
            f.Y0 = y0; f.Y1 = y1;
            // Plan endpoints are taken on the plane at mid face height.
            float ym = (y0 + y1) / 2f;
            f.Az = z0; f.Bz = z1;
            f.Ax = f.XAt(ym, z0);
            f.Bx = f.XAt(ym, z1);
            f.Steep = Math.Abs(f.Bx - f.Ax) > Math.Abs(f.Bz - f.Az) * (float)Math.Tan(Math.PI / 6);
            return z1 > z0;
        }

        /// <summary>The walkable top plane of a collider (or its underside with <paramref name="bottom"/>):
        /// least-squares plane through the up-facing vertices, with tilt, planarity and plan outline.</summary>
        public static bool WalkTop(HfmCollider c, out TopPlane t, bool bottom = false)
        {
            t = default;
            float[] V; int[] T;
            // A box becomes its eight corners with CubeTris so that both kinds share the code
            // below.
            if (c.Kind == 0) { V = BoxCorners(c); T = CubeTris; }
            else { V = c.Verts; T = c.Tris; }
            if (bottom && V != null)
            {
                // The underside is found by mirroring y, taking the top of the mirrored shape, and
                // negating the plane: y' = A x + B z + C with y = -y' gives y = -A x - B z - C.
                var flip = (float[])V.Clone();
                for (int i = 1; i < flip.Length; i += 3) flip[i] = -flip[i];
                if (!WalkTop(new HfmCollider { Name = c.Name, Kind = 1, Verts = flip, Tris = T }, out t, false)) return false;
                // Only the plane coefficients are negated; MaxDeg, Planar, FlatShare and Poly
                // carry over from the mirrored shape, and Above then measures depth below the
                // underside.
                t.A = -t.A; t.B = -t.B; t.C = -t.C;
                return true;
            }
            // At least four vertices are needed.
            if (V == null || T == null || V.Length < 12) return false;
            int nv = V.Length / 3;
            double cx = 0, cy = 0, cz = 0;
            for (int i = 0; i < nv; i++) { cx += V[i * 3]; cy += V[i * 3 + 1]; cz += V[i * 3 + 2]; }
            cx /= nv; cy /= nv; cz /= nv;
            double snx = 0, sny = 0, snz = 0, sx = 0, sy = 0, sz = 0, area = 0, maxDeg = 0, flat = 0;
            var top = new HashSet<int>();
            for (int w = 0; w + 2 < T.Length; w += 3)
            {
                int a = T[w] * 3, b = T[w + 1] * 3, e = T[w + 2] * 3;
                double ux = V[b] - V[a], uy = V[b + 1] - V[a + 1], uz = V[b + 2] - V[a + 2];
                double vx = V[e] - V[a], vy = V[e + 1] - V[a + 1], vz = V[e + 2] - V[a + 2];
                double nx = uy * vz - uz * vy, ny = uz * vx - ux * vz, nz = ux * vy - uy * vx;
                double len = Math.Sqrt(nx * nx + ny * ny + nz * nz);
                if (len < 1e-12) continue;
                nx /= len; ny /= len; nz /= len;
                // Orients each normal away from the centroid, giving outward normals for convex
                // shapes whatever the triangle winding.
                if (nx * (cx - V[a]) + ny * (cy - V[a + 1]) + nz * (cz - V[a + 2]) > 0d) { nx = -nx; ny = -ny; nz = -nz; }
                // Only triangles whose normal is within 60 degrees of straight up count as top.
                if (ny <= 0.5) continue;
                double ar = len / 2d;
                area += ar;
                // Area-weighted sums of normal and triangle centroid give a first plane through
                // the mean centroid.
                snx += nx * ar; sny += ny * ar; snz += nz * ar;
                sx += (V[a] + V[b] + V[e]) / 3d * ar;
                sy += (V[a + 1] + V[b + 1] + V[e + 1]) / 3d * ar;
                sz += (V[a + 2] + V[b + 2] + V[e + 2]) / 3d * ar;
                double deg = Math.Acos(Math.Min(1d, ny)) * 180d / Math.PI;
                maxDeg = Math.Max(maxDeg, deg);
                // Area within 2.001 degrees of level counts toward FlatShare.
                if (deg <= 2.001) flat += ar;
                top.Add(T[w]); top.Add(T[w + 1]); top.Add(T[w + 2]);
            }
            if (area < 1e-9 || sny <= 1e-9) return false;
            sx /= area; sy /= area; sz /= area;
            // Plane through the mean centroid with the mean normal: n . (p - c) = 0 solved for y.
            t.A = (float)(-snx / sny);
            t.B = (float)(-snz / sny);
            t.C = (float)(sy + snx / sny * sx + snz / sny * sz);
            t.MaxDeg = (float)maxDeg;
            t.FlatShare = (float)(flat / area);
            // With three or more distinct top vertices, a least-squares fit of y over (x, z)
            // replaces that plane; each vertex counts once because top is a set.
            if (top.Count >= 3)
            {
                double xx = 0, xz = 0, xs = 0, zz = 0, zs = 0, cnt = 0, xy = 0, zy = 0, ys = 0;
                foreach (int k in top)
                {
                    double x = V[k * 3], y = V[k * 3 + 1], z = V[k * 3 + 2];
                    xx += x * x; xz += x * z; xs += x;
                    zz += z * z; zs += z; cnt++;
                    xy += x * y; zy += z * y; ys += y;
                }
                // Determinant of the normal-equation matrix [[xx, xz, xs], [xz, zz, zs], [xs, zs,
                // n]]; Cramer's rule gives A, B and C. A zero determinant (e.g. all top vertices
                // on one line) keeps the area-weighted plane.
                double det = xx * (zz * cnt - zs * zs) - xz * (xz * cnt - zs * xs) + xs * (xz * zs - zz * xs);
                if (Math.Abs(det) > 1e-9)
                {
                    double da = xy * (zz * cnt - zs * zs) - xz * (zy * cnt - zs * ys) + xs * (zy * zs - zz * ys);
                    double db = xx * (zy * cnt - zs * ys) - xy * (xz * cnt - zs * xs) + xs * (xz * ys - zy * xs);
                    double dc = xx * (zz * ys - zy * zs) - xz * (xz * ys - zy * xs) + xy * (xz * zs - zz * xs);
                    t.A = (float)(da / det);
                    t.B = (float)(db / det);
                    t.C = (float)(dc / det);
                }
            }
            // Vertical residuals are divided by sqrt(A^2 + B^2 + 1) to give perpendicular
            // distance.
            double norm = Math.Sqrt(t.A * t.A + t.B * t.B + 1f);
            foreach (int k in top)
                t.Planar = Math.Max(t.Planar, (float)(Math.Abs(V[k * 3 + 1] - t.YAt(V[k * 3], V[k * 3 + 2])) / norm));
            // Largest height of any vertex, top or not, above the plane; about 0 for a clean top.
            t.Above = float.MinValue;
            for (int i = 0; i < nv; i++)
                t.Above = Math.Max(t.Above, V[i * 3 + 1] - t.YAt(V[i * 3], V[i * 3 + 2]));
            // Convex plan outline of the top vertices.
            t.Poly = Hull2D(top.Select(k => (V[k * 3], V[k * 3 + 2])).ToList());
            return true;
        }

        /// <summary>
        /// The tilt is read from the plane itself: atan(sqrt(A^2 + B^2)); A = 0.03, B = 0 gives
        /// about 1.72 degrees, which passes.
        /// </summary>
        public static bool FlatTopOk(TopPlane t) =>
            t.FlatShare >= FlatShareMin && Math.Atan(Math.Sqrt(t.A * t.A + t.B * t.B)) * 180d / Math.PI <= 2.001 && t.Planar <= 0.0101f && t.Above <= 0.0101f;

        // Signed distance of (x, z) inside a convex plan polygon; negative outside, -1 for a degenerate polygon.
        public static float InsideConvex(float[] poly, float x, float z)
        {
            int n = poly.Length / 2;
            if (n < 3) return -1f;
            float d = float.MaxValue;
            for (int i = 0; i < n; i++)
            {
                float ax = poly[i * 2], az = poly[i * 2 + 1], bx = poly[(i + 1) % n * 2], bz = poly[(i + 1) % n * 2 + 1];
                float ex = bx - ax, ez = bz - az, len = (float)Math.Sqrt(ex * ex + ez * ez);
                if (len < 1e-6f) continue;
                d = Math.Min(d, (ex * (z - az) - ez * (x - ax)) / len);
            }
            return d;
        }

        // --- Snap grid: item placement points on the flat walk decks, highest deck first -----------
        public static List<SnapPoint> SnapGrid(IEnumerable<HfmCollider> cols, IList<(float x, float y, float z, float r)> keepOut, out int raw, int max = SnapMax)
        {
            var decks = new List<(float top, List<SnapPoint> pts)>();
            List<(float[], int[], float[])> solids = null;
            foreach (var c in cols)
            {
                // Only non-trigger colliders with Role "walk" and a deck, hold floor or helm name
                // qualify; the helm deck steps are excluded.
                if (c.Trigger || c.Role != "walk") continue;
                string name = c.Name;
                if (!(name.StartsWith("collider_deck") || name.StartsWith("collider_hold_floor") || name.StartsWith("collider_helm"))) continue;
                if (name.StartsWith("collider_helm_deck_steps") || !WalkTop(c, out var tp, false) || !FlatTopOk(tp) || tp.Poly == null || tp.Poly.Length < 6) continue;
                float x0 = float.MaxValue, x1 = float.MinValue, z0 = float.MaxValue, z1 = float.MinValue;
                for (int i = 0; i < tp.Poly.Length; i += 2)
                {
                    x0 = Math.Min(x0, tp.Poly[i]); x1 = Math.Max(x1, tp.Poly[i]);
                    z0 = Math.Min(z0, tp.Poly[i + 1]); z1 = Math.Max(z1, tp.Poly[i + 1]);
                }
                if (x1 - x0 < SnapMinTop || z1 - z0 < SnapMinTop) continue;
                // Example: a deck 7.0 m wide gives floor(6.9 / 2) = 3 intervals, so four points 2
                // m apart, starting 3 m left of centre.
                int nx = (int)Math.Floor((x1 - x0 - 0.1f) / SnapStep);
                int nz = (int)Math.Floor((z1 - z0 - 0.1f) / SnapStep);
                float sx = (x0 + x1) / 2f - nx * SnapStep / 2f;
                float sz = (z0 + z1) / 2f - nz * SnapStep / 2f;
                var pts = new List<SnapPoint>();
                for (int iz = 0; iz <= nz; iz++)
                    for (int ix = 0; ix <= nx; ix++)
                    {
                        float x = sx + ix * SnapStep, z = sz + iz * SnapStep;
                        // Points closer than SnapEdge to the outline, or outside it, are skipped.
                        if (InsideConvex(tp.Poly, x, z) < SnapEdge) continue;
                        float y = tp.YAt(x, z);
                        bool kept = false;
                        foreach (var k in keepOut)
                            if ((float.IsNaN(k.y) || Math.Abs(y - k.y) < 2.5f) && (x - k.x) * (x - k.x) + (z - k.z) * (z - k.z) < k.r * k.r)
                            {
                                kept = true;
                                break;
                            }
                        if (kept) continue;
                        // The solid list is built once, on the first point that needs it.
                        if (solids == null) solids = SnapSolids(cols);
                        if (!SnapOccupied(solids, x, y, z))
                            pts.Add(new SnapPoint { X = x, Y = tp.YAt(x, z), Z = z, Piece = name });
                    }
                // Each deck is ranked by its plane height at the plan-box centre.
                if (pts.Count > 0) decks.Add((tp.YAt((x0 + x1) / 2f, (z0 + z1) / 2f), pts));
            }
            raw = decks.Sum(d => d.pts.Count);
            var o = new List<SnapPoint>();
            int left = max;
            foreach (var deck in decks.OrderByDescending(d => d.top))
            {
                var pts = deck.pts;
                if (left <= 0) break;
                // A deck fits whole while the budget lasts.
                if (pts.Count <= left)
                {
                    o.AddRange(pts);
                    left -= pts.Count;
                }
                else
                {
                    // Otherwise it is sampled evenly: 10 points with 4 left gives indices 1, 3, 6
                    // and 8.
                    for (int i = 0; i < left; i++) o.Add(pts[(int)((i + 0.5) * pts.Count / left)]);
                    left = 0;
                }
            }
            return o;
        }

        // Solid colliders a snap point may not sit in: everything but beams, float boxes, triggers and walk decks.
        public static List<(float[], int[], float[])> SnapSolids(IEnumerable<HfmCollider> cols)
        {
            var o = new List<(float[], int[], float[])>();
            foreach (var c in cols)
            {
                string n = c.Name.ToLowerInvariant();
                if (c.Trigger || n.Contains("beam") || n.StartsWith("collider_float_box") || n.StartsWith("collider_onboard_trigger") || IsWalkDeck(c)) continue;
                float[] v; int[] tris;
                if (c.Kind == 0) { v = BoxCorners(c); tris = CubeTris; }
                else { v = c.Verts; tris = c.Tris; }
                if (v == null || tris == null || v.Length < 12) continue;
                var mid = new float[3];
                int nv = v.Length / 3;
                // Mean of the vertices, used in SnapOccupied as an interior reference point.
                for (int i = 0; i < v.Length; i++) mid[i % 3] += v[i] / nv;
                o.Add((v, tris, mid));
            }
            return o;
        }

        /// <summary>
        /// Occupied when any of five probes (the point and four offsets of 0.25 m) at 0.3 or 1.0 m
        /// above the deck lies inside any solid. A probe is inside when no triangle plane separates
        /// it from the solid's vertex mean, which holds for convex solids.
        /// </summary>
        public static bool SnapOccupied(List<(float[], int[], float[])> solids, float x, float y, float z)
        {
            var dx = new[] { 0f, 0.25f, -0.25f, 0f, 0f };
            var dz = new[] { 0f, 0f, 0f, 0.25f, -0.25f };
            var heights = new[] { 0.3f, 1f };
            foreach (var (v, tris, mid) in solids)
                foreach (float h in heights)
                    for (int i = 0; i < 5; i++)
                    {
                        float px = x + dx[i], py = y + h, pz = z + dz[i];
                        bool inside = true;
                        for (int t = 0; t + 2 < tris.Length & inside; t += 3)
                        {
                            int a = tris[t] * 3, b = tris[t + 1] * 3, c = tris[t + 2] * 3;
                            float ux = v[b] - v[a], uy = v[b + 1] - v[a + 1], uz = v[b + 2] - v[a + 2];
                            float wx = v[c] - v[a], wy = v[c + 1] - v[a + 1], wz = v[c + 2] - v[a + 2];
                            float nx = uy * wz - uz * wy, ny = uz * wx - ux * wz, nz = ux * wy - uy * wx;
                            if (nx * nx + ny * ny + nz * nz < 1e-12f) continue;
                            float sp = nx * (px - v[a]) + ny * (py - v[a + 1]) + nz * (pz - v[a + 2]);
                            float sm = nx * (mid[0] - v[a]) + ny * (mid[1] - v[a + 1]) + nz * (mid[2] - v[a + 2]);
                            // Opposite signs mean the probe is outside this face; points within
                            // 1e-6 of a face plane still count as inside.
                            if (sp * sm < 0f && Math.Abs(sp) > 1e-6f) inside = false;
                        }
                        if (inside) return true;
                    }
            return false;
        }

        // Keep-out circles (x, y, z, radius; y NaN = every height) around fittings and along the hatch stair.
        public static List<(float, float, float, float)> SnapKeepOut(HfmModel m)
        {
            var o = new List<(float, float, float, float)>();
            void K(string n, float r, bool allY)
            {
                var k = m.Node(n);
                // allY stores NaN as y, which SnapGrid reads as every height.
                if (k != null) o.Add((k.Pos[0], allY ? float.NaN : k.Pos[1], k.Pos[2], r));
            }
            K("attach_mast", 1f, true);
            K("attach_fireplace", 1.8f, false);
            K("attach_chest", 1.4f, false);
            K("attach_helm_stand", 1f, false);
            K("attach_hatch_stair", 1.5f, false);
            K("attach_helm_seat", 1.6f, true);
            var stair = m.Colliders.FirstOrDefault(c => c.Name.StartsWith("collider_stair") && c.Kind == 0);
            if (stair != null)
            {
                // Eleven circles from stair end a to end b at tenth steps, and one more 0.9 m past
                // end a, on the side away from b.
                HfmHatch.StairEnds(stair, out float za, out float ya, out float zb, out float yb, out float sx);
                for (int i = 0; i <= 10; i++)
                {
                    float f = i / 10f;
                    o.Add((sx, ya + (yb - ya) * f, za + (zb - za) * f, 1.45f));
                }
                o.Add((sx, ya, za + Math.Sign(za - zb) * 0.9f, 1.45f));
            }
            return o;
        }

        /// <summary>
        /// Highest walk plane among walk colliders whose plan outline contains (x, z) with 1 mm
        /// slack; NaN when none does. piece limits the search to one name prefix.
        /// </summary>
        public static float WalkTopAt(IEnumerable<HfmCollider> cols, float x, float z, string piece = null)
        {
            float best = float.NaN;
            foreach (var c in cols)
            {
                if (c.Trigger || c.Role != "walk") continue;
                if (piece != null && !c.Name.StartsWith(piece)) continue;
                if (WalkTop(c, out var tp, false) && tp.Poly != null && tp.Poly.Length >= 6 && !(InsideConvex(tp.Poly, x, z) < -0.001f))
                {
                    float y = tp.YAt(x, z);
                    if (float.IsNaN(best) || y > best) best = y;
                }
            }
            return best;
        }

        /// <summary>
        /// Prefers helm_attach and falls back to attach_helm_stand; y is the walk top under the
        /// node, or the node's own y when no deck covers it. Returns null with src "none" when
        /// neither node exists.
        /// </summary>
        public static float[] HelmSeat(HfmModel m, out string src, out float deckTop)
        {
            var a = m.Node("helm_attach");
            src = "helm_attach";
            if (a == null)
            {
                a = m.Node("attach_helm_stand");
                src = "attach_helm_stand";
            }
            deckTop = float.NaN;
            if (a == null)
            {
                src = "none";
                return null;
            }
            deckTop = WalkTopAt(m.Colliders, a.Pos[0], a.Pos[2], null);
            float y = float.IsNaN(deckTop) ? a.Pos[1] : deckTop;
            return new[] { a.Pos[0], y, a.Pos[2] };
        }

        public static bool IsWalkDeck(HfmCollider c) => c != null && !c.Trigger && (c.Name.StartsWith("collider_deck") || c.Name.StartsWith("collider_helm") || c.Name.StartsWith("collider_hold_floor"));

        /// <summary>
        /// Aft/fore z limits over all walk deck corners, and excess, the most any corner's |x|
        /// exceeds KnarrPlanform.TopHalf at that z. Returns false when there are no walk decks.
        /// </summary>
        public static bool WalkDeckExtents(IEnumerable<HfmCollider> cols, out float zAft, out float zFore, out float excess)
        {
            zAft = float.MaxValue;
            zFore = float.MinValue;
            excess = float.MinValue;
            foreach (var c in cols)
            {
                if (!IsWalkDeck(c)) continue;
                var v = BoxCorners(c);
                for (int i = 0; i + 2 < v.Length; i += 3)
                {
                    zAft = Math.Min(zAft, v[i + 2]);
                    zFore = Math.Max(zFore, v[i + 2]);
                    excess = Math.Max(excess, Math.Abs(v[i]) - KnarrPlanform.TopHalf(v[i + 2]));
                }
            }
            return zFore > zAft;
        }

        /// <summary>Hatch free column from collider geometry: x between the aft side strips, z between the
        /// behind-hatch and fore deck pieces.</summary>
        public static bool HatchColumn(IEnumerable<HfmCollider> cols, out float x0, out float x1, out float z0, out float z1)
        {
            x0 = x1 = z0 = z1 = float.NaN;
            var l = XZBounds(cols, "collider_deck_aft_port");
            var rr = XZBounds(cols, "collider_deck_aft_stb");
            var behind = XZBounds(cols, "collider_deck_aft_behind_hatch");
            var fore = XZBounds(cols, "collider_deck_fore");
            if (l == null || rr == null || behind == null || fore == null) return false;
            // x runs from the port strip's inboard edge to the starboard strip's inboard edge, z
            // from the behind-hatch piece's fore edge to the fore deck's aft edge.
            x0 = l.Value.x1; x1 = rr.Value.x0; z0 = behind.Value.z1; z1 = fore.Value.z0;
            return x1 - x0 > 0.5f && z1 - z0 > 0.5f;
        }

        /// <summary>
        /// World vertex positions (node translation only) of every LOD-0 node in the group.
        /// </summary>
        public static List<float[]> GroupVerts(HfmModel m, string group)
        {
            var o = new List<float[]>();
            foreach (var n in m.Nodes)
            {
                if (n.Group != group || n.Mesh < 0 || (n.LodMask & 1) == 0) continue;
                var mesh = m.Meshes[n.Mesh];
                for (int v = 0; v < mesh.VertexCount; v++)
                    o.Add(new[] { mesh.Pos[v * 3] + n.Pos[0], mesh.Pos[v * 3 + 1] + n.Pos[1], mesh.Pos[v * 3 + 2] + n.Pos[2] });
            }
            return o;
        }

        /// <summary>Standing rigging from the mast truck: forestay, backstay, two shrouds a side and the
        /// halyard. Rows are (name, from, to, halyard).</summary>
        public static List<(string, float[], float[], bool)> Rigging(HfmModel m, float[] mastFoot, out string note)
        {
            var rig = new List<(string, float[], float[], bool)>();
            var hull = GroupVerts(m, "body");
            var mast = GroupVerts(m, "mast_rotating");
            if (mastFoot == null || hull.Count == 0 || mast.Count == 0)
            {
                note = "model lacks attach_mast, body or mast_rotating";
                return rig;
            }
            float mx = mastFoot[0], mz = mastFoot[2];
            float truck = float.MinValue;
            foreach (var v in mast)
            {
                float dx = v[0] - mx, dz = v[2] - mz;
                // The truck is the highest mast vertex within 0.6 m of the foot in plan (0.36 =
                // 0.6 squared).
                if (dx * dx + dz * dz < 0.36f && v[1] > truck) truck = v[1];
            }
            if (truck <= mastFoot[1] + 2f)
            {
                note = "no mast top above the foot";
                return rig;
            }
            float stayY = truck - 0.25f;
            var head = new[] { mx, stayY, mz };
            float zMin = float.MaxValue, zMax = float.MinValue;
            foreach (var v in hull) { zMin = Math.Min(zMin, v[2]); zMax = Math.Max(zMax, v[2]); }
            // Targets the stem and stern on the centre line at stay height; RopeAnchor turns each
            // target into an actual hull or node point.
            rig.Add(("forestay", head, RopeAnchor(m, hull, new[] { 0f, stayY, zMax }, out string fore), false));
            rig.Add(("backstay", head, RopeAnchor(m, hull, new[] { 0f, stayY, zMin }, out string back), false));
            // Shrouds start 0.6 m under the stay head and target x +-5 at y 0, at 0.8 m and 2.2 m
            // aft of the mast, giving four shrouds.
            var spreader = new[] { mx, stayY - 0.6f, mz };
            foreach (float s in new[] { 1f, -1f })
                foreach (float aft in new[] { 0.8f, 2.2f })
                    rig.Add(((s > 0f ? "shroud_stb_" : "shroud_port_") + (aft < 1f ? "1" : "2"), spreader, RopeAnchor(m, hull, new[] { s * 5f, 0f, mz - aft }, out _), false));
            // The halyard hangs straight down 0.22 m forward of the mast to 1.2 m above the foot;
            // it is the only row flagged true.
            rig.Add(("halyard", new[] { mx, stayY, mz + 0.22f }, new[] { mx, mastFoot[1] + 1.2f, mz + 0.22f }, true));
            note = $"truck y {truck:F2}, stays from y {stayY:F2}; forestay to {fore}, backstay to {back}";
            return rig;
        }

        /// <summary>
        /// Highest hull vertex within 0.3 m of z at x &gt;= 0.8 * half, which only starboard
        /// vertices meet for positive half; falls back to (half, 0, z).
        /// </summary>
        public static float[] Gunwale(List<float[]> hull, float z, float half)
        {
            float[] best = null;
            foreach (var p in hull)
                if (Math.Abs(p[2] - z) < 0.3f && p[0] >= 0.8f * half && (best == null || p[1] > best[1]))
                    best = p;
            return best ?? new[] { half, 0f, z };
        }

        /// <summary>Smallest x clearance of any shifted anchor vertex outboard of the starboard render hull
        /// triangles that cover it in y/z; float.MaxValue when no triangle covers any vertex.</summary>
        public static float StowGap(HfmModel m, List<float[]> an, float[] sh)
        {
            // The y/z bounds of the shifted anchors pick out the hull triangles that can matter.
            float y0 = float.MaxValue, y1 = float.MinValue, z0 = float.MaxValue, z1 = float.MinValue;
            foreach (var a in an)
            {
                y0 = Math.Min(y0, a[1] + sh[1]); y1 = Math.Max(y1, a[1] + sh[1]);
                z0 = Math.Min(z0, a[2] + sh[2]); z1 = Math.Max(z1, a[2] + sh[2]);
            }
            var tris = new List<float[]>();
            foreach (var n in m.Nodes)
            {
                // Hull meshes whose name contains "cutout" are left out.
                if (n.Group != "body" || n.Mesh < 0 || (n.LodMask & 1) == 0 || m.Meshes[n.Mesh].Name.Contains("cutout")) continue;
                var mesh = m.Meshes[n.Mesh];
                var P = mesh.Pos;
                foreach (var sub in mesh.SubIndices)
                    for (int t = 0; t + 2 < sub.Length; t += 3)
                    {
                        var p = new float[9];
                        float xs = 0f;
                        for (int k = 0; k < 3; k++)
                        {
                            int i = sub[t + k] * 3;
                            p[k * 3] = P[i] + n.Pos[0];
                            p[k * 3 + 1] = P[i + 1] + n.Pos[1];
                            p[k * 3 + 2] = P[i + 2] + n.Pos[2];
                            xs += p[k * 3];
                        }
                        float ty0 = Math.Min(p[1], Math.Min(p[4], p[7])), ty1 = Math.Max(p[1], Math.Max(p[4], p[7]));
                        float tz0 = Math.Min(p[2], Math.Min(p[5], p[8])), tz1 = Math.Max(p[2], Math.Max(p[5], p[8]));
                        // Keeps triangles whose x sum is positive (starboard) and which overlap
                        // the anchor y/z box.
                        if (xs <= 0f || ty1 < y0 || ty0 > y1 || tz1 < z0 || tz0 > z1) continue;
                        tris.Add(p);
                    }
            }
            float gap = float.MaxValue;
            foreach (var a in an)
            {
                float x = a[0] + sh[0], y = a[1] + sh[1], z = a[2] + sh[2];
                float skin = float.MinValue;
                foreach (var p in tris)
                {
                    float oy = p[1], oz = p[2];
                    float uy = p[4] - oy, uz = p[5] - oz, vy = p[7] - oy, vz = p[8] - oz;
                    float qy = y - oy, qz = z - oz;
                    // Barycentric coordinates of the anchor point in the triangle's y/z
                    // projection, with 0.0001 slack at the edges.
                    float det = uy * vz - uz * vy;
                    if (Math.Abs(det) < 1e-9f) continue;
                    float s = (qy * vz - qz * vy) / det, u = (uy * qz - uz * qy) / det;
                    if (s < -0.0001f || u < -0.0001f || s + u > 1.0001f) continue;
                    // x of the triangle at that y/z; the outermost such crossing is the skin.
                    float px = p[0] + s * (p[3] - p[0]) + u * (p[6] - p[0]);
                    if (px > skin) skin = px;
                }
                if (skin > float.MinValue) gap = Math.Min(gap, x - skin);
            }
            return gap;
        }

        /// <summary>Shift that moves the stowed anchors onto a cat-head just outboard of the gunwale at the first
        /// station aft-to-amidships where the hull is 1.8 m wide, pulled back in to 0.01 m off the hull.
        /// Returns null when the model has no body or no anchor_stowed geometry.</summary>
        public static float[] CatheadShift(HfmModel m, out float[] cat, out float[] ring)
        {
            cat = ring = null;
            var hull = GroupVerts(m, "body");
            var an = GroupVerts(m, "anchor_stowed");
            if (hull.Count == 0 || an.Count == 0) return null;
            float zMin = float.MaxValue, zMax = float.MinValue;
            foreach (var h in hull) { zMin = Math.Min(zMin, h[2]); zMax = Math.Max(zMax, h[2]); }
            // Station: scan inward until the hull is wide enough to mean "amidships".
            float z = zMax - 3, half = 0;
            // Scans from 0.5 m inside the max-z end toward the middle in 0.25 m steps; without a
            // station 1.8 m wide, z stays at zMax - 3 and half at 0.
            for (float s = zMax - 0.5f; s > (zMin + zMax) / 2; s -= 0.25f)
            {
                float w = 0; foreach (var h in hull) if (Math.Abs(h[2] - s) < 0.3f) w = Math.Max(w, Math.Abs(h[0]));
                if (w >= 1.8f) { z = s; half = w; break; }
            }
            var g = Gunwale(hull, z, half);
            float maxY = float.MinValue, sx = 0, sz = 0, blockMin = float.MaxValue;
            foreach (var a in an) { maxY = Math.Max(maxY, a[1]); sx += a[0]; sz += a[2]; blockMin = Math.Min(blockMin, a[0]); }
            // The ring point is the anchors' top centre: mean x and z with the highest y.
            ring = new[] { sx / an.Count, maxY, sz / an.Count };
            // Places the anchors' innermost x SeatBack outboard of the gunwale (ring x minus
            // blockMin keeps the block's width), 0.35 m under the gunwale top.
            cat = new[] { Math.Max(half, Math.Abs(g[0])) + SeatBack + (ring[0] - blockMin), g[1] - 0.35f, z };
            float gap = StowGap(m, an, new[] { cat[0] - ring[0], cat[1] - ring[1], cat[2] - ring[2] });
            if (gap < float.MaxValue)
            {
                cat[0] -= gap - 0.01f;
                // Records the gap before the pull-in.
                LastStowGap = gap;
            }
            // Shift that moves the ring point onto the cat-head.
            return new[] { cat[0] - ring[0], cat[1] - ring[1], cat[2] - ring[2] };
        }

        /// <summary>True when the model names at least three rope_* anchor nodes.</summary>
        public static bool ModelRigging(HfmModel m, out int anchors)
        {
            anchors = m.Nodes.Count(n => n.Name.StartsWith("rope_"));
            return anchors >= 3;
        }

        /// <summary>The prop's authored mast as a capsule: center (prop local x,z) and radius from the
        /// mast_rotating vertices near the attach_mast pin, height from the pin to the truck.
        /// False when the model has no attach_mast or no mast geometry above the pin.</summary>
        public static bool MastCapsule(HfmModel m, out float[] center, out float radius, out float height)
        {
            center = null; radius = height = 0;
            var pin = m.Node("attach_mast");
            if (pin == null) return false;
            float px = pin.Pos[0], pz = pin.Pos[2], py = pin.Pos[1];
            float top = float.MinValue, rad = 0;
            foreach (var v in GroupVerts(m, "mast_rotating"))
            {
                float dx = v[0] - px, dz = v[2] - pz;
                float rxz = (float)Math.Sqrt(dx * dx + dz * dz);
                // Only vertices within 0.6 m of the pin in plan count.
                if (rxz >= 0.6f) continue;
                if (v[1] > top) top = v[1];
                // Radius comes from vertices 1..6 m above the pin, then is clamped to 0.12..0.6.
                if (v[1] > py + 1f && v[1] < py + 6f && rxz > rad) rad = rxz;
            }
            if (top < py + 2f || rad <= 0) return false;
            radius = Math.Max(0.12f, Math.Min(0.6f, rad));
            height = top - py;
            center = new[] { px, py + height / 2, pz };
            return true;
        }

        /// <summary>
        /// Returns the distance to the nearest vertex, float.MaxValue for an empty list.
        /// </summary>
        public static float Nearest(List<float[]> vs, float[] p, out float[] best)
        {
            best = null; float d = float.MaxValue;
            foreach (var v in vs)
            {
                float a = v[0] - p[0], b = v[1] - p[1], c = v[2] - p[2], q = a * a + b * b + c * c;
                if (q < d) { d = q; best = v; }
            }
            return best != null ? (float)Math.Sqrt(d) : float.MaxValue;
        }

        /// <summary>Where a rope ends: the nearest rope_* / attach_rope* node when the model names one;
        /// otherwise the stem or stern post head near the ends, else the highest gunwale point on the
        /// span point's side at its own station.</summary>
        public static float[] RopeAnchor(HfmModel m, List<float[]> hull, float[] p, out string src)
            => RopeAnchor(m, hull, p, out src, named: true);

        /// <summary>
        /// named false skips node lookup and goes straight to hull geometry.
        /// </summary>
        public static float[] RopeAnchor(HfmModel m, List<float[]> hull, float[] p, out string src, bool named)
        {
            float[] best = null; float bd = float.MaxValue; string bn = null;
            if (named)
                foreach (var n in m.Nodes)
                    if (n.Name.StartsWith("rope_") || n.Name.StartsWith("attach_rope"))
                    {
                        float dx = n.Pos[0] - p[0], dy = n.Pos[1] - p[1], dz = n.Pos[2] - p[2], d = dx * dx + dy * dy + dz * dz;
                        if (d < bd) { bd = d; best = n.Pos; bn = n.Name; }
                    }
            // Returns a copy so that callers cannot move the node by editing the result.
            if (best != null) { src = bn; return (float[])best.Clone(); }

            // No names: within 15% of the length from an end, the highest point at that end;
            // otherwise the highest point near the widest x on the span point's side.
            float zMin = float.MaxValue, zMax = float.MinValue, half = 0;
            foreach (var c in hull) { zMin = Math.Min(zMin, c[2]); zMax = Math.Max(zMax, c[2]); half = Math.Max(half, Math.Abs(c[0])); }
            float span = zMax - zMin;
            float[] g = null;
            // Example: a hull 20 m long counts a point within 3 m of either end as an end point.
            if (p[2] > zMax - 0.15f * span || p[2] < zMin + 0.15f * span)
            {
                bool fore = p[2] > (zMin + zMax) / 2;
                src = fore ? "stem head" : "stern post head";
                // The highest hull vertex within 0.4 m of that end.
                foreach (var c in hull)
                    if ((fore ? c[2] >= zMax - 0.4f : c[2] <= zMin + 0.4f) && (g == null || c[1] > g[1]))
                        g = c;
            }
            else
            {
                float side = p[0] >= 0 ? 1 : -1;
                // The station is clamped into the middle 70% of the length.
                float zr = Math.Max(zMin + 0.15f * span, Math.Min(zMax - 0.15f * span, p[2]));
                src = $"{(side > 0 ? "starboard" : "port")} gunwale at z {zr:F2}";
                // The search width doubles 0.3, 0.6, 1.2, 2.4 until some vertex is found; at each
                // width, the highest vertex at 80% or more of the widest |x| on that side.
                for (float r = 0.3f; g == null && r < 3; r *= 2)
                {
                    float wide = 0;
                    foreach (var c in hull) if (Math.Abs(c[2] - zr) < r && c[0] * side > 0) wide = Math.Max(wide, Math.Abs(c[0]));
                    foreach (var c in hull) if (Math.Abs(c[2] - zr) < r && c[0] * side >= 0.8f * wide && wide > 0) if (g == null || c[1] > g[1]) g = c;
                }
            }
            if (g == null) { src = "nearest hull vertex"; Nearest(hull, p, out g); }
            // With an empty hull the target point itself is returned as a copy.
            return g != null ? (float[])g.Clone() : (float[])p.Clone();
        }

        /// <summary>The helm seat: the attach_helm_seat node, else the helm deck point raised by the seat rise
        /// and set back.</summary>
        public static float[] HelmSeatTop(HfmModel m, out string src)
        {
            var s = m.Node("attach_helm_seat");
            if (s != null) { src = "attach_helm_seat"; return (float[])s.Pos.Clone(); }
            float[] deckTop = HelmSeat(m, out string src0, out _);
            src = src0 + " + seat rise";
            // SeatRise is added to y and SeatBack taken off z.
            return deckTop == null ? null : new[] { deckTop[0], deckTop[1] + SeatRise, deckTop[2] - SeatBack };
        }

        // Convex hull of plan points (monotone chain), flattened x,z pairs.
        public static float[] Hull2D(List<(float, float)> p)
        {
            p = p.Distinct().OrderBy(q => q.Item1).ThenBy(q => q.Item2).ToList();
            // Fewer than three distinct points come back unchanged as a flat list.
            if (p.Count < 3) return p.SelectMany(q => new[] { q.Item1, q.Item2 }).ToArray();
            var h = new List<(float, float)>();
            for (int pass = 0; pass < 2; pass++)
            {
                int start = h.Count;
                IEnumerable<(float, float)> seq = pass == 0 ? p : Enumerable.Reverse(p);
                foreach (var pt in seq)
                {
                    while (h.Count >= start + 2 && Turn(h[h.Count - 2], h[h.Count - 1], pt) <= 1e-9)
                        h.RemoveAt(h.Count - 1);
                    h.Add(pt);
                }
                // Drops each pass's last point because it starts the other pass.
                h.RemoveAt(h.Count - 1);
            }
            return h.SelectMany(q => new[] { q.Item1, q.Item2 }).ToArray();
        }

        public static float[] BoxCorners(HfmCollider c)
        {
            // A convex collider returns its own Verts array, not a copy; WalkTop clones before
            // flipping it.
            if (c.Kind == 1) return c.Verts;
            var o = new float[24];
            for (int i = 0; i < 8; i++)
            {
                // Corner index bits: 4 = +x, 2 = +y, 1 = +z, matching CubeTris.
                float x = ((i & 4) != 0 ? 0.5f : -0.5f) * c.Size[0];
                float y = ((i & 2) != 0 ? 0.5f : -0.5f) * c.Size[1];
                float z = ((i & 1) != 0 ? 0.5f : -0.5f) * c.Size[2];
                Rotate(c.Rot, x, y, z, out float rx, out float ry, out float rz);
                o[i * 3] = c.Center[0] + rx;
                o[i * 3 + 1] = c.Center[1] + ry;
                o[i * 3 + 2] = c.Center[2] + rz;
            }
            return o;
        }

        /// <summary>z of a bulkhead's hold-facing face at height <paramref name="yRef"/> (largest face looking
        /// toward the hold centre).</summary>
        public static bool BulkheadInner(HfmCollider c, float yRef, out float zInner)
        {
            zInner = 0f;
            var V = BoxCorners(c);
            var T = c.Kind == 0 ? CubeTris : c.Tris;
            if (V == null || T == null) return false;
            int nv = V.Length / 3;
            float cx = 0f, cy = 0f, cz = 0f;
            for (int i = 0; i < nv; i++) { cx += V[i * 3]; cy += V[i * 3 + 1]; cz += V[i * 3 + 2]; }
            cx /= nv; cy /= nv; cz /= nv;
            // A bulkhead centred at z > 0 faces -z toward the hold, otherwise +z.
            int toward = cz > 0f ? -1 : 1;
            var planes = new List<(float nx, float ny, float nz, float d, float area)>();
            for (int t = 0; t + 2 < T.Length; t += 3)
            {
                int a = T[t] * 3, b = T[t + 1] * 3, e = T[t + 2] * 3;
                float ux = V[b] - V[a], uy = V[b + 1] - V[a + 1], uz = V[b + 2] - V[a + 2];
                float vx = V[e] - V[a], vy = V[e + 1] - V[a + 1], vz = V[e + 2] - V[a + 2];
                float nx = uy * vz - uz * vy, ny = uz * vx - ux * vz, nz = ux * vy - uy * vx;
                float len = (float)Math.Sqrt(nx * nx + ny * ny + nz * nz);
                if (len < 1e-9f) continue;
                nx /= len; ny /= len; nz /= len;
                if (nx * (cx - V[a]) + ny * (cy - V[a + 1]) + nz * (cz - V[a + 2]) > 0f) { nx = -nx; ny = -ny; nz = -nz; }
                // Keeps faces whose outward normal is within 30 degrees of pointing at the hold
                // (cos 30 = 0.866).
                if (toward * nz < 0.866f) continue;
                float d = nx * V[a] + ny * V[a + 1] + nz * V[a + 2];
                int found = -1;
                for (int k = 0; k < planes.Count; k++)
                    if (planes[k].nx * nx + planes[k].ny * ny + planes[k].nz * nz > 0.999f && Math.Abs(planes[k].d - d) < 0.01f) { found = k; break; }
                if (found < 0) planes.Add((nx, ny, nz, d, len / 2f));
                else
                {
                    var p = planes[found];
                    planes[found] = (p.nx, p.ny, p.nz, p.d, p.area + len / 2f);
                }
            }
            if (planes.Count == 0) return false;
            var best = planes.OrderByDescending(q => q.area).First();
            if (Math.Abs(best.nz) < 0.0001f) return false;
            // Solves the chosen plane for z at x = 0 and y = yRef.
            zInner = (best.d - best.ny * yRef) / best.nz;
            return true;
        }

        /// <summary>Hold frame from the colliders: floor top and z span, deck underside/top, and the bulkhead
        /// inner faces (stern = Z0, bow = Z1) measured at mid-hold height.</summary>
        public static Frame HoldFrame(IEnumerable<HfmCollider> cols)
        {
            var fr = new Frame();
            float under = float.MaxValue, top = float.MinValue;
            // Solid means non-trigger and either a box or a piece with vertices.
            var solid = cols.Where(c => !c.Trigger && (c.Kind == 0 || c.Verts != null)).ToList();
            foreach (var col in solid)
            {
                if (col.Name.StartsWith("collider_hold_floor"))
                {
                    // A later floor collider overwrites an earlier one, so the last match in the
                    // list wins.
                    var b = AsBox(col);
                    fr.HaveFloor = true;
                    fr.FloorHalf = b.Size[0] / 2f;
                    fr.FloorZ0 = b.Center[2] - b.Size[2] / 2f;
                    fr.FloorZ1 = b.Center[2] + b.Size[2] / 2f;
                    // Floor top from its walk plane at the box centre, else the box top.
                    fr.FloorTop = WalkTop(col, out var tp, false) ? tp.YAt(b.Center[0], b.Center[2]) : b.Center[1] + b.Size[1] / 2f;
                }
                if (col.Name.StartsWith("collider_deck"))
                {
                    var b = AsBox(col);
                    // The lowest underside and the highest top over all deck pieces.
                    under = Math.Min(under, WalkTop(col, out var bp, true) ? bp.YAt(b.Center[0], b.Center[2]) : b.Center[1] - b.Size[1] / 2f);
                    top = Math.Max(top, WalkTop(col, out var tp, false) ? tp.YAt(b.Center[0], b.Center[2]) : b.Center[1] + b.Size[1] / 2f);
                }
            }
            fr.DeckUnder = under < float.MaxValue ? under : 0f;
            fr.DeckTop = top > float.MinValue ? top : 0f;
            // Bulkhead faces are measured at mid-hold height when floor and deck give one.
            float yRef = fr.HaveFloor && fr.DeckUnder > fr.FloorTop ? (fr.FloorTop + fr.DeckUnder) / 2f : 2.5f;
            fr.Z0 = fr.FloorZ0;
            fr.Z1 = fr.FloorZ1;
            var stern = solid.FirstOrDefault(c => c.Name.StartsWith("collider_bulkhead_stern"));
            var bow = solid.FirstOrDefault(c => c.Name.StartsWith("collider_bulkhead_bow"));
            if (stern != null)
            {
                fr.HaveStern = true;
                fr.Z0 = BulkheadInner(stern, yRef, out float zs) ? zs : AsBox(stern).Center[2] + AsBox(stern).Size[2] / 2f;
            }
            if (bow != null)
            {
                fr.HaveBow = true;
                fr.Z1 = BulkheadInner(bow, yRef, out float zb) ? zb : AsBox(bow).Center[2] - AsBox(bow).Size[2] / 2f;
            }
            return fr;
        }

        public static List<SideFace> SideFaces(IEnumerable<HfmCollider> cols)
        {
            var o = new List<SideFace>();
            foreach (var c in cols)
                if (IsSide(c) && InnerFace(c, out var f)) o.Add(f);
            return o;
        }

        // Axis-aligned bounding box of a convex collider; boxes and null pass through.
        public static HfmCollider AsBox(HfmCollider c)
        {
            if (c == null || c.Kind == 0 || c.Verts == null) return c;
            var mn = new[] { 1e9f, 1e9f, 1e9f };
            var mx = new[] { -1e9f, -1e9f, -1e9f };
            for (int i = 0; i < c.Verts.Length; i++)
            {
                int a = i % 3;
                mn[a] = Math.Min(mn[a], c.Verts[i]);
                mx[a] = Math.Max(mx[a], c.Verts[i]);
            }
            return new HfmCollider
            {
                Name = c.Name,
                Role = c.Role,
                Kind = 0,
                Trigger = c.Trigger,
                Center = new[] { (mn[0] + mx[0]) / 2f, (mn[1] + mx[1]) / 2f, (mn[2] + mx[2]) / 2f },
                Rot = new[] { 0f, 0f, 0f, 1f },
                Size = new[] { mx[0] - mn[0], mx[1] - mn[1], mx[2] - mn[2] }
            };
        }

        /// <summary>
        /// First solid collider with the prefix, as a box; null when there is none.
        /// </summary>
        public static HfmCollider Struct(HfmModel m, string prefix) =>
            AsBox(m.Colliders.FirstOrDefault(c => !c.Trigger && c.Name.StartsWith(prefix) && (c.Kind == 0 || c.Verts != null)));

        public static List<HfmCollider> Structs(HfmModel m, string prefix) =>
            m.Colliders.Where(c => !c.Trigger && c.Name.StartsWith(prefix) && (c.Kind == 0 || c.Verts != null)).Select(AsBox).ToList();

        /// <summary>Inner wall x per z station (starboard min, port max) from the non-steep side faces, inset and
        /// clamped to +-hx; stations without a wall fall back to the floor half-width.</summary>
        public static void HoldStations(List<SideFace> faces, float z0, float z1, float hx, float floorHalf, float inset, float step, out float[] stb, out float[] port, out int walls)
        {
            var flat = faces.Where(f => !f.Steep).ToList();
            walls = flat.Count;
            // Example: z -13..13 with step 0.05 gives 521 stations; the last one is clamped to z1.
            int n = (int)Math.Ceiling((z1 - z0) / step) + 1;
            stb = new float[n];
            port = new float[n];
            for (int i = 0; i < n; i++)
            {
                float z = Math.Min(z1, z0 + i * step);
                float s = float.MaxValue, p = float.MinValue;
                foreach (var f in flat)
                {
                    if (z < f.Az - 0.0001f || z > f.Bz + 0.0001f) continue;
                    // Linear interpolation of x along the face between its z endpoints; Max(1e-5)
                    // guards a face with zero z length.
                    float x = f.Ax + (f.Bx - f.Ax) * ((z - f.Az) / Math.Max(1e-5f, f.Bz - f.Az));
                    if (f.Side > 0) s = Math.Min(s, x);
                    else p = Math.Max(p, x);
                }
                // The starboard wall is the innermost face x, inset and capped at hx; port mirrors
                // it with the sign flipped.
                stb[i] = Math.Min(hx, (s == float.MaxValue ? floorHalf : s) - inset);
                port[i] = Math.Max(-hx, (p == float.MinValue ? -floorHalf : p) + inset);
            }
        }

        /// <summary>
        /// Same rotation as Rotate but without normalising q; an all-zero quaternion acts as the
        /// identity.
        /// </summary>
        static void QRot(float[] q, float x, float y, float z, out float ox, out float oy, out float oz)
        {
            float a = q[0], b = q[1], c = q[2], d = q[3];
            if (a == 0f && b == 0f && c == 0f && d == 0f) d = 1f;
            float tx = 2f * (b * z - c * y), ty = 2f * (c * x - a * z), tz = 2f * (a * y - b * x);
            ox = x + d * tx + (b * tz - c * ty);
            oy = y + d * ty + (c * tx - a * tz);
            oz = z + d * tz + (a * ty - b * tx);
        }

        // Per z station and y row, the nearest |x| of any triangle crossing on each side (0 = stb, 1 = port).
        static void CausticRays(float[] P, int[] T, float z0, float step, int n, float y0, float ys, int ny, float[,,] hit)
        {
            var px = new float[3];
            var py = new float[3];
            for (int t = 0; t + 2 < T.Length; t += 3)
            {
                int a = T[t] * 3, b = T[t + 1] * 3, c = T[t + 2] * 3;
                float za = P[a + 2], zb = P[b + 2], zc = P[c + 2];
                float zMin = Math.Min(za, Math.Min(zb, zc)), zMax = Math.Max(za, Math.Max(zb, zc));
                // The station range the triangle's z extent covers, with 0.0001 slack on each end.
                int first = Math.Max(0, (int)Math.Ceiling((zMin - z0) / step - 0.0001));
                int last = Math.Min(n - 1, (int)Math.Floor((zMax - z0) / step + 0.0001));
                for (int iz = first; iz <= last; iz++)
                {
                    float z = z0 + iz * step;
                    int k = 0;
                    void Edge(int u, int v)
                    {
                        float zu = P[u + 2], zv = P[v + 2];
                        // Skips edges not crossing z and edges parallel to the plane; k == 3
                        // happens when the plane passes through a vertex shared by two crossing
                        // edges.
                        if ((zu - z) * (zv - z) > 0f || zu == zv || k == 3) return;
                        float f = (z - zu) / (zv - zu);
                        px[k] = P[u] + (P[v] - P[u]) * f;
                        py[k] = P[u + 1] + (P[v + 1] - P[u + 1]) * f;
                        k++;
                    }
                    Edge(a, b);
                    Edge(b, c);
                    Edge(c, a);
                    if (k < 2) continue;
                    int lo = 0, hi = 1;
                    // With three points the lowest and highest y are used as the segment.
                    if (k == 3)
                    {
                        hi = 0;
                        for (int i = 1; i < 3; i++)
                        {
                            if (py[i] < py[lo]) lo = i;
                            if (py[i] > py[hi]) hi = i;
                        }
                    }
                    float xa = px[lo], ya = py[lo], xb = px[hi], yb = py[hi];
                    if (Math.Abs(yb - ya) < 1e-6f) continue;
                    if (ya > yb) { (xa, xb) = (xb, xa); (ya, yb) = (yb, ya); }
                    int r0 = Math.Max(0, (int)Math.Ceiling((ya - y0) / ys));
                    int r1 = Math.Min(ny - 1, (int)Math.Floor((yb - y0) / ys));
                    for (int iy = r0; iy <= r1; iy++)
                    {
                        float y = y0 + iy * ys;
                        float x = xa + (xb - xa) * ((y - ya) / (yb - ya));
                        // x >= 0 goes to slot 0 (starboard), negative x to slot 1 (port).
                        int s = x >= 0f ? 0 : 1;
                        float ax = Math.Abs(x);
                        if (ax < hit[iz, iy, s]) hit[iz, iy, s] = ax;
                    }
                }
            }
        }

        /// <summary>Fits the tapered caustic box: the inner hull half-width per z station (side faces, wall
        /// colliders and render skin close to them), then the taper start and end scale that keep the box at
        /// least CausticMargin clear of it with the least area.</summary>
        public static void CausticTaperFit(HfmModel m, out CausticTaper r)
        {
            r = new CausticTaper();
            if (m == null) return;
            var hold = HoldFrame(m.Colliders);
            var faces = SideFaces(m.Colliders);
            float z0 = hold.Z0, z1 = hold.Z1;
            if (faces.Count == 0 || z1 - z0 < 2f) return;
            // hx 50 and inset 0 leave the side face x values unclamped.
            HoldStations(faces, z0, z1, 50f, hold.HaveFloor ? hold.FloorHalf : 5f, 0f, CausticStep, out var stb, out var port, out _);
            int n = stb.Length;
            float y0 = (hold.HaveFloor ? hold.FloorTop : 0.2f) + 0.01f;
            // Example: floor 0.2 gives y0 0.21; deck 4.8 gives floor((4.79 - 0.21) / 0.05) + 1 =
            // 92 rows.
            int ny = (int)Math.Floor(((hold.DeckUnder > y0 + 1f ? hold.DeckUnder : 4.8f) - 0.01f - y0) / CausticYStep) + 1;
            var wall = new float[n, ny, 2];
            var render = new float[n, ny, 2];
            for (int i = 0; i < n; i++)
                for (int j = 0; j < ny; j++)
                    wall[i, j, 0] = wall[i, j, 1] = render[i, j, 0] = render[i, j, 1] = float.MaxValue;
            foreach (var c in m.Colliders)
            {
                if (c.Trigger) continue;
                // Only side, end, bilge and bulkhead colliders feed the wall table.
                if (!(c.Name.StartsWith("collider_side") || c.Name.StartsWith("collider_end") || c.Name.StartsWith("collider_hull_bilge") || c.Name.StartsWith("collider_bulkhead"))) continue;
                if (c.Kind == 1)
                {
                    if (c.Verts != null && c.Tris != null)
                        CausticRays(c.Verts, c.Tris, z0, CausticStep, n, y0, CausticYStep, ny, wall);
                }
                else
                {
                    var corners = new float[24];
                    for (int k = 0; k < 8; k++)
                    {
                        QRot(c.Rot, ((k & 1) != 0 ? 0.5f : -0.5f) * c.Size[0], ((k & 2) != 0 ? 0.5f : -0.5f) * c.Size[1], ((k & 4) != 0 ? 0.5f : -0.5f) * c.Size[2],
                            out float x, out float y, out float z);
                        corners[k * 3] = x + c.Center[0];
                        corners[k * 3 + 1] = y + c.Center[1];
                        corners[k * 3 + 2] = z + c.Center[2];
                    }
                    CausticRays(corners, BoxTris, z0, CausticStep, n, y0, CausticYStep, ny, wall);
                }
            }
            foreach (var nd in m.Nodes)
            {
                // Every LOD-0 node with a mesh feeds the render table, with its rotation and
                // translation applied.
                if (nd.Mesh < 0 || nd.Mesh >= m.Meshes.Count || (nd.LodMask & 1) == 0) continue;
                var mesh = m.Meshes[nd.Mesh];
                if (mesh.Pos == null) continue;
                var world = new float[mesh.Pos.Length];
                for (int i = 0; i + 2 < world.Length; i += 3)
                {
                    QRot(nd.Rot, mesh.Pos[i], mesh.Pos[i + 1], mesh.Pos[i + 2], out float x, out float y, out float z);
                    world[i] = x + nd.Pos[0];
                    world[i + 1] = y + nd.Pos[1];
                    world[i + 2] = z + nd.Pos[2];
                }
                for (int s = 0; s < mesh.SubIndices.Count; s++)
                {
                    int mat = s < mesh.SubMaterial.Count ? mesh.SubMaterial[s] : -1;
                    int special = mat >= 0 && mat < m.Materials.Count ? m.Materials[mat].Special : 0;
                    // Submeshes using materials with Special 1 or 2 are left out of the render
                    // skin.
                    if (special != 1 && special != 2)
                        CausticRays(world, mesh.SubIndices[s], z0, CausticStep, n, y0, CausticYStep, ny, render);
                }
            }
            var zs = new float[n];
            var zn = new float[n];
            var inner = new float[n];
            int count = 0;
            float max = float.MinValue;
            r.W = new float[n];
            r.Z0 = z0;
            r.Step = CausticStep;
            for (int i = 0; i < n; i++)
            {
                float z = Math.Min(z1, z0 + i * CausticStep);
                // Starts from the wider of the two side face widths.
                float w = Math.Max(stb[i], -port[i]);
                r.MaxSkin = Math.Max(r.MaxSkin, w);
                for (int j = 0; j < ny; j++)
                    for (int s = 0; s < 2; s++)
                    {
                        float wl = wall[i, j, s];
                        if (wl == float.MaxValue) continue;
                        r.WallLines++;
                        w = Math.Max(w, wl);
                        r.MaxWall = Math.Max(r.MaxWall, wl);
                        float rl = render[i, j, s];
                        // A render crossing counts only when a wall crossing exists in the same
                        // row and side and the render skin is no more than CausticRenderSlack
                        // outboard of it.
                        if (rl != float.MaxValue && !(rl > wl + CausticRenderSlack))
                        {
                            r.RenderLines++;
                            w = Math.Max(w, rl);
                            r.MaxRender = Math.Max(r.MaxRender, rl);
                        }
                    }
                r.W[i] = w;
                float u = Math.Abs(z) / CausticBoxHalfZ;
                // Stations past CausticBoxHalfZ keep W but are left out of the fit.
                if (u > 1f) continue;
                zs[count] = z;
                zn[count] = u;
                inner[count] = w;
                count++;
                if (w > max) { max = w; r.MaxInnerZ = z; }
            }
            if (count == 0) return;
            r.Stations = count;
            r.MaxInner = max;
            r.HalfX = max + CausticMargin;
            double bestArea = double.MaxValue, bestStart = 0d, bestCut = 0d;
            // Tries taper starts 0, 0.0025, ... 0.99. For each start, cut is the largest shrink at
            // u = 1 such that HalfX * (1 - cut * (u - start) / (1 - start)) still clears inner +
            // margin at every station past start.
            for (int k = 0; k < 397; k++)
            {
                double start = k * 0.0025;
                double cut = 1d;
                for (int i = 0; i < count; i++)
                    if (zn[i] > start)
                        cut = Math.Min(cut, (1f - (inner[i] + CausticMargin) / r.HalfX) * (1d - start) / (zn[i] - start));
                // Relative box area: full width up to start, then a linear taper averaging 1 -
                // cut/2.
                double area = start + (1d - start) * (1d - cut / 2d);
                if (area < bestArea - 1e-12) { bestArea = area; bestStart = start; bestCut = cut; }
            }
            // Backs the cut off by 0.0001 so rounding cannot eat the margin, and never lets it go
            // negative.
            bestCut = Math.Max(0d, bestCut - 0.0001);
            r.ZStart = (float)bestStart;
            r.InvRange = (float)(1d / (1d - bestStart));
            r.EndScale = (float)(1d - bestCut);
            r.Worst = float.MaxValue;
            for (int i = 0; i < count; i++)
            {
                // The fitted profile is applied again to find the actual worst clearance.
                float f = Math.Min(1f, Math.Max(0f, (zn[i] - r.ZStart) * r.InvRange));
                float clear = r.HalfX * (1f - f * (1f - r.EndScale)) - inner[i];
                if (clear < r.Worst) { r.Worst = clear; r.WorstZ = zs[i]; }
            }
            r.Ok = r.Worst >= CausticMargin - 0.0001f;
        }

        // (side, z0, z1, y0, y1) of a side collider.
        static (int, float, float, float, float) Span(HfmCollider c)
        {
            if (c.Kind == 1)
            {
                var b = AsBox(c);
                return (b.Center[0] >= 0f ? 1 : -1, b.Center[2] - b.Size[2] / 2f, b.Center[2] + b.Size[2] / 2f, b.Center[1] - b.Size[1] / 2f, b.Center[1] + b.Size[1] / 2f);
            }
            var h = Half(c);
            return (Math.Sign(c.Center[0]), c.Center[2] - h[2], c.Center[2] + h[2], c.Center[1] - h[1], c.Center[1] + h[1]);
        }

        /// <summary>
        /// Sorts the spans by lower end and chains them up from lo, allowing gaps of 0.01; e.g.
        /// (1.0, 2.0) and (2.005, 3.0) cover 1.2..2.8.
        /// </summary>
        static bool CoversY(IEnumerable<(float, float)> spans, float lo, float hi)
        {
            float reach = lo;
            foreach (var s in spans.OrderBy(v => v.Item1))
            {
                if (s.Item1 > reach + 0.01f) break;
                reach = Math.Max(reach, s.Item2);
                if (reach >= hi) return true;
            }
            return reach >= hi;
        }

        /// <summary>
        /// Convex pieces use their vertex y range; boxes use half the diagonal, which bounds any
        /// rotation.
        /// </summary>
        static bool YOverlap(HfmCollider c, float y)
        {
            if (c.Kind == 1 && c.Verts != null)
            {
                float lo = 1e9f, hi = -1e9f;
                for (int i = 1; i < c.Verts.Length; i += 3)
                {
                    lo = Math.Min(lo, c.Verts[i]);
                    hi = Math.Max(hi, c.Verts[i]);
                }
                return y >= lo && y <= hi;
            }
            float reach = (float)Math.Sqrt(c.Size[0] * c.Size[0] + c.Size[1] * c.Size[1] + c.Size[2] * c.Size[2]) / 2f;
            return Math.Abs(y - c.Center[1]) <= reach;
        }

        // Point inside the collider grown by r horizontally (boxes: by r * 0.01 vertically).
        static bool Inside(HfmCollider c, float x, float y, float z, float r)
        {
            if (c.Kind == 0)
            {
                float rx = c.Rot[0], ry = c.Rot[1], rz = c.Rot[2], rw = c.Rot[3];
                if (rx == 0f && ry == 0f && rz == 0f && rw == 0f) rw = 1f;
                float px = x - c.Center[0], py = y - c.Center[1], pz = z - c.Center[2];
                float ix = -rx, iy = -ry, iz = -rz;
                float tx = 2f * (iy * pz - iz * py), ty = 2f * (iz * px - ix * pz), tz = 2f * (ix * py - iy * px);
                float lx = px + rw * tx + (iy * tz - iz * ty);
                float ly = py + rw * ty + (iz * tx - ix * tz);
                float lz = pz + rw * tz + (ix * ty - iy * tx);
                return Math.Abs(lx) <= c.Size[0] / 2f + r && Math.Abs(ly) <= c.Size[1] / 2f + r * 0.01f && Math.Abs(lz) <= c.Size[2] / 2f + r;
            }
            if (c.Verts == null || c.Tris == null) return false;
            var V = c.Verts;
            int nv = V.Length / 3;
            float cx = 0f, cy = 0f, cz = 0f;
            for (int i = 0; i < nv; i++) { cx += V[i * 3]; cy += V[i * 3 + 1]; cz += V[i * 3 + 2]; }
            cx /= nv; cy /= nv; cz /= nv;
            for (int t = 0; t < c.Tris.Length; t += 3)
            {
                int a = c.Tris[t] * 3, b = c.Tris[t + 1] * 3, e = c.Tris[t + 2] * 3;
                float ux = V[b] - V[a], uy = V[b + 1] - V[a + 1], uz = V[b + 2] - V[a + 2];
                float vx = V[e] - V[a], vy = V[e + 1] - V[a + 1], vz = V[e + 2] - V[a + 2];
                float nx = uy * vz - uz * vy, ny = uz * vx - ux * vz, nz = ux * vy - uy * vx;
                float len = (float)Math.Sqrt(nx * nx + ny * ny + nz * nz);
                if (len < 1e-9f) continue;
                nx /= len; ny /= len; nz /= len;
                if (nx * (cx - V[a]) + ny * (cy - V[a + 1]) + nz * (cz - V[a + 2]) > 0f) { nx = -nx; ny = -ny; nz = -nz; }
                if (nx * (x - V[a]) + ny * (y - V[a + 1]) + nz * (z - V[a + 2]) > r) return false;
            }
            return true;
        }

        // Does an outward ray from the centre line at (y, z) hit the collider within 12 m?
        static bool RayHits(HfmCollider c, float y, float z, int side)
        {
            if (c.Kind == 0)
            {
                float qx = c.Rot[0], qy = c.Rot[1], qz = c.Rot[2], qw = c.Rot[3];
                float[] Inv(float x, float yy, float zz)
                {
                    float ix = -qx, iy = -qy, iz = -qz, iw = qw;
                    float tx = 2f * (iy * zz - iz * yy), ty = 2f * (iz * x - ix * zz), tz = 2f * (ix * yy - iy * x);
                    return new[] { x + iw * tx + (iy * tz - iz * ty), yy + iw * ty + (iz * tx - ix * tz), zz + iw * tz + (ix * ty - iy * tx) };
                }
                if (qx == 0f && qy == 0f && qz == 0f && qw == 0f) qw = 1f;
                var org = Inv(0f - c.Center[0], y - c.Center[1], z - c.Center[2]);
                var dir = Inv(side * 12f, 0f, 0f);
                float tIn = 0f, tOut = 1f;
                for (int i = 0; i < 3; i++)
                {
                    float h = c.Size[i] / 2f;
                    if (Math.Abs(dir[i]) < 1e-7f)
                    {
                        if (org[i] < -h || org[i] > h) return false;
                    }
                    else
                    {
                        float t0 = (-h - org[i]) / dir[i], t1 = (h - org[i]) / dir[i];
                        if (t0 > t1) (t0, t1) = (t1, t0);
                        tIn = Math.Max(tIn, t0);
                        tOut = Math.Min(tOut, t1);
                        if (tIn > tOut) return false;
                    }
                }
                return true;
            }
            if (c.Verts == null || c.Tris == null) return false;
            var V = c.Verts;
            for (int t = 0; t < c.Tris.Length; t += 3)
            {
                int a = c.Tris[t] * 3, b = c.Tris[t + 1] * 3, e = c.Tris[t + 2] * 3;
                float ay = V[a + 1], az = V[a + 2], by = V[b + 1], bz = V[b + 2], ey = V[e + 1], ez = V[e + 2];
                float det = (by - ay) * (ez - az) - (bz - az) * (ey - ay);
                if (Math.Abs(det) < 1e-9f) continue;
                float u = ((y - ay) * (ez - az) - (z - az) * (ey - ay)) / det;
                float v = ((by - ay) * (z - az) - (bz - az) * (y - ay)) / det;
                if (u < 0f || v < 0f || u + v > 1f) continue;
                float x = V[a] + u * (V[b] - V[a]) + v * (V[e] - V[a]);
                if (x * side >= 0f && Math.Abs(x) <= 12f) return true;
            }
            return false;
        }

        // World-axis half extents of a (rotated) box collider.
        static float[] Half(HfmCollider c)
        {
            if (c.Kind == 1 && c.Verts != null)
            {
                var b = AsBox(c);
                return new[] { b.Size[0] / 2f, b.Size[1] / 2f, b.Size[2] / 2f };
            }
            float qx = c.Rot[0], qy = c.Rot[1], qz = c.Rot[2], qw = c.Rot[3];
            if (qx == 0f && qy == 0f && qz == 0f && qw == 0f) qw = 1f;
            var R = new float[,]
            {
                { 1f - 2f * (qy * qy + qz * qz), 2f * (qx * qy - qz * qw), 2f * (qx * qz + qy * qw) },
                { 2f * (qx * qy + qz * qw), 1f - 2f * (qx * qx + qz * qz), 2f * (qy * qz - qx * qw) },
                { 2f * (qx * qz - qy * qw), 2f * (qy * qz + qx * qw), 1f - 2f * (qx * qx + qy * qy) }
            };
            var h = new float[3];
            for (int i = 0; i < 3; i++)
                for (int j = 0; j < 3; j++)
                    h[i] += Math.Abs(R[i, j]) * c.Size[j] / 2f;
            return h;
        }

        // Cross-section of the nodes' meshes at z: segments (x0, y0, x1, y1).
        static List<float[]> Slice(HfmModel m, List<HfmNode> nodes, float z)
        {
            var o = new List<float[]>();
            var pts = new List<float>(6);
            foreach (var n in nodes)
            {
                var mesh = m.Meshes[n.Mesh];
                foreach (var sub in mesh.SubIndices)
                    for (int t = 0; t < sub.Length; t += 3)
                    {
                        pts.Clear();
                        for (int e = 0; e < 3; e++)
                        {
                            int a = sub[t + e], b = sub[t + (e + 1) % 3];
                            float za = mesh.Pos[a * 3 + 2] + n.Pos[2], zb = mesh.Pos[b * 3 + 2] + n.Pos[2];
                            // Skips edges that do not cross z and edges parallel to the plane.
                            if ((za - z) * (zb - z) > 0f || za == zb) continue;
                            float f = (z - za) / (zb - za);
                            pts.Add(mesh.Pos[a * 3] + n.Pos[0] + f * (mesh.Pos[b * 3] - mesh.Pos[a * 3]));
                            pts.Add(mesh.Pos[a * 3 + 1] + n.Pos[1] + f * (mesh.Pos[b * 3 + 1] - mesh.Pos[a * 3 + 1]));
                        }
                        if (pts.Count >= 4) o.Add(new[] { pts[0], pts[1], pts[2], pts[3] });
                    }
            }
            return o;
        }

        // Farthest |x| where the section crosses height y on one side; -1e9 when it doesn't.
        static float Cross(List<float[]> seg, float y, int side, bool farthest)
        {
            float best = -1e9f;
            foreach (var s in seg)
            {
                if ((s[1] - y) * (s[3] - y) > 0f || s[1] == s[3]) continue;
                float x = s[0] + (y - s[1]) / (s[3] - s[1]) * (s[2] - s[0]);
                if (Math.Sign(x) == side || Math.Abs(x) <= 0.001f) best = Math.Max(best, Math.Abs(x));
            }
            return best;
        }

        // Nearest hull wall |x| (>= 4.5 m) at height y on one side, crossings plus vertices within 0.25 m; 1e9 when none.
        static float Wall(List<float[]> seg, float y, int side)
        {
            float best = 1e9f;
            foreach (var s in seg)
            {
                if ((s[1] - y) * (s[3] - y) <= 0f && s[1] != s[3])
                {
                    float x = s[0] + (y - s[1]) / (s[3] - s[1]) * (s[2] - s[0]);
                    if (Math.Sign(x) == side && Math.Abs(x) >= 4.5f) best = Math.Min(best, Math.Abs(x));
                }
            }
            foreach (var s in seg)
                for (int e = 0; e < 2; e++)
                {
                    float x = s[e * 2];
                    if (Math.Abs(s[e * 2 + 1] - y) <= 0.25f && Math.Sign(x) == side && Math.Abs(x) >= 4.5f)
                        best = Math.Min(best, Math.Abs(x));
                }
            return best;
        }

        // Union-find over edges: the connected vertex groups and their count.
        internal static int Components(IEnumerable<(int, int)> es, out List<List<int>> groups)
        {
            var par = new Dictionary<int, int>();
            int Root(int x)
            {
                while (par[x] != x) x = par[x] = par[par[x]];
                return x;
            }
            foreach (var (a, b) in es)
            {
                if (!par.ContainsKey(a)) par[a] = a;
                if (!par.ContainsKey(b)) par[b] = b;
                int ra = Root(a), rb = Root(b);
                if (ra != rb) par[ra] = rb;
            }
            groups = par.Keys.ToList().GroupBy(Root).Select(g => g.ToList()).ToList();
            return groups.Count;
        }

        static (float x0, float x1, float z0, float z1)? XZBounds(IEnumerable<HfmCollider> cols, string name)
        {
            var c = cols.FirstOrDefault(k => k.Name.StartsWith(name) && !k.Trigger);
            if (c == null) return null;
            var v = BoxCorners(c);
            if (v == null) return null;
            float x0 = float.MaxValue, x1 = float.MinValue, z0 = float.MaxValue, z1 = float.MinValue;
            for (int i = 0; i + 2 < v.Length; i += 3)
            {
                x0 = Math.Min(x0, v[i]); x1 = Math.Max(x1, v[i]);
                z0 = Math.Min(z0, v[i + 2]); z1 = Math.Max(z1, v[i + 2]);
            }
            return (x0, x1, z0, z1);
        }

        /// <summary>
        /// Cross product of (a - o) and (b - o) in double; positive is a left (counter-clockwise)
        /// turn in (x, z).
        /// </summary>
        internal static double Turn((float, float) o, (float, float) a, (float, float) b) =>
            (double)(a.Item1 - o.Item1) * (b.Item2 - o.Item2) - (double)(a.Item2 - o.Item2) * (b.Item1 - o.Item1);
    }
}
