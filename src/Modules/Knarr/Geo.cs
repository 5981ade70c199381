/*
 * Builds the raised hold of a hull from a calibration outline. The outline's station and
 * half-width points become a closed perimeter, and from it come wall-band strakes with box
 * colliders, a deck with a rectangular hatch cut out, and gold and black rail meshes, all parented
 * under one new child object. Build sets Hatch, FloorHalfWidthMax, PartsRoot and FloorReport, so
 * it must run before anything reads them. HalfWidthAt and FloorHalfWidthAt interpolate the outline
 * at any station and also drive the floor-width survey that Build logs. Sizes given in displayed
 * metres are divided by K.Scale.Value to get model metres.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Ixrilio.Modules.Knarr
{
    internal static class Geo
    {
        // Deck hatch, as a rect on the DECK plane: x across the keel, z = forward.
        internal static Rect Hatch;
        // Max usable half-width across the whole walkable length (footprint clamp).
        internal static float FloorHalfWidthMax;
        /// <summary>
        /// Set by Build to the newest parts root it creates.
        /// </summary>
        internal static Transform PartsRoot;

        // Half the hull width at a given fore-aft station (from the Cal outline).
        internal static float HalfWidthAt(Builder.Cal c, float z)
        {
            // Outline points carry the fore-aft station in x and the half-width in y. Sorting by
            // station lets the loop below find the bracketing pair, and the sort runs again on
            // every call.
            var pts = c.outline.OrderBy(p => p.x).ToList();
            // An empty outline falls back to the calibrated half beam.
            if (pts.Count == 0) return c.halfBeam;
            // Stations beyond either end are clamped to the end half-width rather than
            // extrapolated.
            if (z <= pts[0].x) return pts[0].y;
            if (z >= pts[pts.Count - 1].x) return pts[pts.Count - 1].y;
            // Linear interpolation between the first pair whose upper station reaches z. For
            // example, points (0, 1) and (4, 3) at z = 1 give InverseLerp 0.25 and a half-width of
            // 1.5.
            for (int i = 0; i < pts.Count - 1; i++)
                if (z <= pts[i + 1].x)
                    return Mathf.Lerp(pts[i].y, pts[i + 1].y,
                                      Mathf.InverseLerp(pts[i].x, pts[i + 1].x, z));
            return c.halfBeam;
        }
        // Usable width to the INNER face of the wall band, in MODEL metres
        // (displayed = model * Scale.Value), less a displayed margin and a small gap.
        internal static float FloorHalfWidthAt(Builder.Cal c, float z)
        {
            float s = K.Scale.Value;
            // Subtracts the band thickness, a 0.8 m displayed margin converted to model metres,
            // and a 0.15 model-metre gap. For example, half-width 3 with s = 2 gives 3 - 0.18 -
            // 0.4 - 0.15 = 2.27.
            float y = HalfWidthAt(c, z) - BandT - 0.8f / s - 0.15f;
            // A positive deckHalfWidth caps the result; zero or negative means no cap.
            if (c.deckHalfWidth > 0f) y = Mathf.Min(y, c.deckHalfWidth);
            // Clamped at zero, so narrow stations near the ends report zero width instead of a
            // negative one.
            return Mathf.Max(0f, y);
        }

        /// <summary>
        /// Shared by FloorHalfWidthAt and by Build, where it sets how far the band's inner face
        /// sits inside the outline.
        /// </summary>
        internal static float BandT = 0.18f;    // wall thickness
        /// <summary>
        /// Only the deck mesh's underside uses this; the deck colliders in AddDeckPiece have a
        /// fixed 0.12 thickness.
        /// </summary>
        internal static float DeckThick = 0.12f; // floor slab
        /// <summary>
        /// Filled by Build with a one-line survey of the hold floor; empty until then.
        /// </summary>
        internal static string FloorReport = "";

        /// <summary>
        /// Adds one named child carrying a HoldPart marker and a box collider of the given size,
        /// placed and rotated in the parent's local space.
        /// </summary>
        static void Col(Transform parent, Vector3 center, Vector3 size, Quaternion rot, int layer,
                        string name = "hf_col")
        {
            var t = new GameObject(name) { layer = layer }.transform;
            t.SetParent(parent, false);
            t.gameObject.AddComponent<HoldPart>();
            t.localPosition = center;
            t.localRotation = rot;
            t.gameObject.AddComponent<BoxCollider>().size = size;
        }

        public static void Build(GameObject go, Builder.Cal c, float newDeckY, float bandTop, Mats mats)
        {
            // All generated geometry and colliders hang under this one child, tagged with HoldPart
            // and on the host object's layer.
            var partsGO = new GameObject("hf_knarr_parts");
            partsGO.layer = go.layer;
            partsGO.transform.SetParent(go.transform, false);
            partsGO.AddComponent<HoldPart>();
            PartsRoot = partsGO.transform;
            int layer = go.layer;
            float s = K.Scale.Value;

            var o = c.outline.OrderBy(p => p.x).ToList();   // bow -> stern
            // Polygon in (X=widthSign*halfWidth, Z) winding so normals go up.
            var perim = new List<Vector3>();
            // The port side is laid down in sorted order at negative x, and the starboard side
            // comes back in reverse at positive x. Indexing with modulo below then closes the loop
            // across both ends.
            foreach (var p in o) perim.Add(new Vector3(-p.y, 0, p.x));
            for (int i = o.Count - 1; i >= 0; i--)
                perim.Add(new Vector3(o[i].y, 0, o[i].x));

            // ---------- wall band: strakes + faceted collision ----------
            float bandFoot = c.gunwaleY - 0.15f;
            float bandCol = bandTop;          // band top
            float t = BandT;

            // Point moved inward by the band thickness (the band's inner face).
            Vector3 In(Vector3 p)
            {
                float side = Mathf.Sign(p.x);
                // Keeps at least 0.05 from the centreline, so points near the tips are not pushed
                // across to the other side.
                float inner = Mathf.Max(0.05f, Mathf.Abs(p.x) - t);
                return new Vector3(side * inner, 0f, p.z);
            }

            var strakes = new MeshBuilder();
            {
                // Running distance round the perimeter, so the strake texture flows on from one
                // segment to the next instead of restarting.
                float u0 = 0f;
                for (int i = 0; i < perim.Count; i++)
                {
                    Vector3 a = perim[i], b = perim[(i + 1) % perim.Count];
                    float seg = Vector3.Distance(a, b);
                    // Near-zero segments are skipped, since LookRotation needs a non-zero
                    // direction and their quads would be empty.
                    if (seg < 1e-3f) continue;
                    Vector3 in0 = In(a), in1 = In(b);
                    // outer face
                    strakes.Quad(a + Vector3.up * bandFoot, a + Vector3.up * bandCol,
                                   b + Vector3.up * bandCol, b + Vector3.up * bandFoot,
                                 new Vector2(u0, bandFoot) * 0.5f, new Vector2(u0, bandCol) * 0.5f,
                                 new Vector2(u0 + seg, bandCol) * 0.5f,
                                 new Vector2(u0 + seg, bandFoot) * 0.5f);
                    // inner face
                    strakes.Quad(in1 + Vector3.up * bandFoot, in1 + Vector3.up * bandCol,
                                   in0 + Vector3.up * bandCol, in0 + Vector3.up * bandFoot,
                                 new Vector2(u0 + seg, bandFoot) * 0.5f,
                                 new Vector2(u0 + seg, bandCol) * 0.5f,
                                 new Vector2(u0, bandCol) * 0.5f,
                                 new Vector2(u0, bandFoot) * 0.5f);
                    // Wall segment: tall enough to be solid, longer than the
                    // chord so neighbours overlap into a continuous barrier.
                    Vector3 mid = (a + b) * 0.5f, mid2 = (in0 + in1) * 0.5f;
                    Vector3 wallMid = (mid + mid2) * 0.5f;
                    Vector3 dir = (b - a).normalized;
                    Quaternion rot = Quaternion.LookRotation(dir, Vector3.up);
                    // The box is 0.3 thick and spans from band foot to band top. It runs 0.05
                    // longer than the chord along its local z, which LookRotation aligns with the
                    // segment.
                    Col(partsGO.transform, wallMid + Vector3.up * (bandFoot + bandCol) * 0.5f,
                        new Vector3(0.3f, bandCol - bandFoot, seg + 0.05f), rot, layer);
                    // Slanted wall face from the old deck up to the band foot,
                    // pulled inboard at the top on wide stations.
                    float fs = 0.8f / s * Mathf.Sign(mid.x == 0 ? 1f : mid.x);
                    Vector3 fTop = new Vector3(wallMid.x - (Mathf.Abs(wallMid.x) > 1f ? fs : 0f),
                                               c.deckY, wallMid.z);
                    Vector3 fBot = new Vector3(wallMid.x, bandFoot, wallMid.z);
                    // Passing the slant as LookRotation's up axis stands the box's height along
                    // it. Slants of 0.2 or less get no collider.
                    var fv = fBot - fTop; float fLen = fv.magnitude;
                    if (fLen > 0.2f)
                        Col(partsGO.transform, (fTop + fBot) * 0.5f,
                            new Vector3(0.3f, fLen, seg + 0.05f),
                            Quaternion.LookRotation(dir, fv.normalized), layer);
                    u0 += seg;
                }
                // Emitted once after the loop, so the whole band is one mesh with the ashwood
                // material.
                strakes.Emit(partsGO.transform, "hf_strakes", mats.ashwood, layer);

                // ---------- usable floor: width survey along the hold ----------
                var report = new System.Text.StringBuilder();
                // Reset before the survey, so a repeat Build does not keep a wider value from an
                // earlier hull.
                FloorHalfWidthMax = 0f;
                {
                    // 26 intervals give 27 evenly spaced stations from zMin to zMax.
                    int n = 26;
                    float area = 0f;
                    for (int i = 0; i <= n; i++)
                    {
                        float z = Mathf.Lerp(c.zMin, c.zMax, (float)i / n);
                        float hw = FloorHalfWidthAt(c, z);
                        FloorHalfWidthMax = Mathf.Max(FloorHalfWidthMax, hw);
                        // Trapezoid rule on full width. The sum of two half-widths equals the mean
                        // full width, which is multiplied by the interval length and then by s
                        // squared to get displayed square metres.
                        if (i < n)
                            area += (hw + FloorHalfWidthAt(c, Mathf.Lerp(c.zMin, c.zMax, (i + 1f) / n)))
                                    * (c.zMax - c.zMin) / n
                                    * s * s;   // model m2 -> displayed m2
                        // Reports every fourth station plus the last, as displayed station and
                        // full width.
                        if (i % 4 == 0 || i == n)
                            report.Append(string.Format(" z={0:F1}:{1:F1}m", z * s, 2f * hw * s));
                    }
                    FloorReport = string.Format(
                        "hold {0:F1} m long (z {1:F1}..{2:F1}), floor width{3}, ~{4:F0} m2 gross (minus stair ~{5:F0} m2)",
                        (c.zMax - c.zMin) * s, c.zMin * s, c.zMax * s, report,
                        area, 11.52f);
                    K.Log.LogInfo("[Knarr] usable hold floor: " + FloorReport);
                }

                // ---------- hatch + rails, then the floor that cuts round it ----------
                // Hatch: an opening in the deck, ringed by gold rail.
                {
                    // The hatch starts 3.6 displayed metres from zMin along the hold.
                    float hz0 = c.zMin + 3.6f / s;
                    // The hatch centre sits off the centreline at 3.4 displayed metres, limited to
                    // half the half beam on narrow hulls.
                    float hx0 = Mathf.Min(3.4f / s, c.halfBeam * 0.5f);
                    float rise = newDeckY - c.deckY;
                    float hs = Mathf.Max(4.2f / s, (rise * 1.2f) * (2.1f / s) / rise + 0.4f / s);
                    float hwid = 2.4f / s;
                    // Rect x spans across the keel and Rect y holds the fore-aft z, so yMin and
                    // yMax below are stations.
                    Hatch = Rect.MinMaxRect(hx0 - hwid / 2f, hz0, hx0 + hwid / 2f, hz0 + hs);

                    // Deck stops at the hatch: per z-strip, four plank pieces around it.
                    var deck = new MeshBuilder();
                    for (int i = 0; i < o.Count - 1; i++)
                    {
                    float z0 = o[i].x, z1 = o[i + 1].x;
                    // The INNER face of the wall band.
                    float hw0 = Mathf.Max(0.05f, Mathf.Min(o[i].y, o[i + 1].y) - t);
                    // Strips under 0.2 half-width get no deck.
                    if (hw0 < 0.2f) continue;
                        float yA = Hatch.yMin, yB = Hatch.yMax;
                    // Strips whose stations lie clear of the hatch get one full-width piece.
                    if (z1 <= yA || z0 >= yB)
                    { AddDeckPiece(deck, partsGO.transform, -hw0, hw0, z0, z1, newDeckY, layer); continue; }
                    // za..zb is the part of this strip that overlaps the hatch. Planking goes
                    // before and after it, then beside the hatch on each side where more than 0.05
                    // remains.
                    float za = Mathf.Max(z0, yA), zb = Mathf.Min(z1, yB);
                        if (za - z0 > 0.01f) AddDeckPiece(deck, partsGO.transform, -hw0, hw0, z0, za, newDeckY, layer);
                        if (z1 - zb > 0.01f) AddDeckPiece(deck, partsGO.transform, -hw0, hw0, zb, z1, newDeckY, layer);
                        // The port piece runs from the inner face to the hatch's xMin edge,
                        // clamped so it never inverts.
                        if (Hatch.xMin + hw0 > 0.05f) AddDeckPiece(deck, partsGO.transform, -hw0, Mathf.Max(-hw0, Hatch.xMin), za, zb, newDeckY, layer);
                        if (hw0 - Hatch.xMax > 0.05f) AddDeckPiece(deck, partsGO.transform, Mathf.Min(hw0, Hatch.xMax), hw0, za, zb, newDeckY, layer);
                    }
                    deck.Emit(partsGO.transform, "hf_deck", mats.ashFloor, layer);

                    // ---------- rails: cap + top rail + banded verticals (hull-trimmed) ----------
                    var gold = new MeshBuilder();
                    var black = new MeshBuilder();
                    // Post spacing of 1.3 displayed metres, measured round the whole perimeter.
                    float bspace = 1.3f / s;
                    // Carries leftover distance into the next segment, so post spacing continues
                    // across segment joins.
                    float bankAcc = 0f;
                    for (int i = 0; i < perim.Count; i++)
                    {
                        Vector3 a = perim[i], b = perim[(i + 1) % perim.Count];
                        float seg = Vector3.Distance(a, b);
                        if (seg < 1e-3f) continue;
                        Vector3 dir = (b - a).normalized;
                        Quaternion rot = Quaternion.LookRotation(dir, Vector3.up);
                        Vector3 mid = (a + b) * 0.5f;
                        Vector3 midI = (In(a) + In(b)) * 0.5f; // band INNER face
                        // Gold cap centred on the band, over its full thickness.
                        gold.Box((mid + midI) * 0.5f + Vector3.up * (bandTop + 0.06f),
                                 new Vector3(t + 0.14f, 0.12f, seg + 0.06f), rot);
                        Vector3 postMid = midI;
                        // inboard of the inner face: a gold mid rail and a black kick board
                        Vector3 baluster = postMid + (midI - mid).normalized * 0.06f;
                        // The mid rail sits at 55% of the height from the new deck to the band
                        // top. The kick board below is 0.18 tall with its base on the deck.
                        gold.Box(baluster + Vector3.up * (newDeckY + (bandTop - newDeckY) * 0.55f),
                        new Vector3(0.06f, 0.06f, seg + 0.02f), rot);
                        black.Box(baluster + Vector3.up * (newDeckY + 0.09f),
                                  new Vector3(0.08f, 0.18f, seg + 0.02f), rot);
                        // The seal goes the opposite way, 0.02 outboard of the outer face, just
                        // above the gunwale.
                        black.Box(mid // gunwale seal just outboard of the outer face
                                  + (mid - midI).normalized * 0.02f
                                  + Vector3.up * (c.gunwaleY + 0.05f),
                                  new Vector3(0.06f, 0.16f, seg + 0.02f), rot);
                        bankAcc += seg;
                        // A segment can place several posts or none, depending on the carried
                        // distance.
                        while (bankAcc >= bspace)
                        {
                                bankAcc -= bspace;
                                // posts where they fall AGAINST the wall,
                                // never floating mid-deck
                                float zz = 1f - bankAcc / seg;
                            Vector3 p = Vector3.Lerp(In(a), In(b), Mathf.Clamp01(zz));
                            Vector3 pp = p + (midI - mid).normalized * 0.06f;
                                // The post runs from the new deck to the band top, centred
                                // halfway.
                                black.Box(pp + Vector3.up * (newDeckY + bandTop) * 0.5f,
                                          new Vector3(0.12f, bandTop - newDeckY, 0.12f), rot);
                        }
                    }
                    // Hatch rail height, 0.95 displayed metres.
                    float h = 0.95f / s;

                    // One hatch rail run: gold top and mid rails, black posts about 1 m apart.
                    void RailRun(Vector3 p0, Vector3 p1)
                    {
                        Vector3 span = p1 - p0;
                        float len = span.magnitude;
                        Quaternion rr = Quaternion.LookRotation(span.normalized, Vector3.up);
                        gold.Box((p0 + p1) * 0.5f + Vector3.up * h, new Vector3(0.1f, 0.08f, len + 0.1f), rr);
                        gold.Box((p0 + p1) * 0.5f + Vector3.up * h * 0.5f, new Vector3(0.05f, 0.05f, len), rr);
                        // Posts about 1 displayed metre apart, at least two, with both ends
                        // included. For example, len 4.2 with s = 1 gives ceil(4.2) + 1 = 6 posts,
                        // 0.84 apart.
                        int posts = Mathf.Max(2, Mathf.CeilToInt(len / (1f / s)) + 1);
                        for (int k = 0; k < posts; k++)
                            black.Box(Vector3.Lerp(p0, p1, (float)k / (posts - 1)) + Vector3.up * h * 0.5f,
                                      new Vector3(0.1f, h, 0.1f), rr);
                    }

                    // Runs go along both sides of the hatch and across its yMax end; the yMin end
                    // gets no rail.
                    RailRun(new Vector3(Hatch.xMin, newDeckY, Hatch.yMin), new Vector3(Hatch.xMin, newDeckY, Hatch.yMax));
                    RailRun(new Vector3(Hatch.xMax, newDeckY, Hatch.yMin), new Vector3(Hatch.xMax, newDeckY, Hatch.yMax));
                    RailRun(new Vector3(Hatch.xMin, newDeckY, Hatch.yMax), new Vector3(Hatch.xMax, newDeckY, Hatch.yMax));
                    // Each colour is one mesh emitted after every run has added its boxes, so
                    // RailRun calls must come first.
                    gold.Emit(partsGO.transform, "hf_rails_gold", mats.gold, layer);
                    black.Emit(partsGO.transform, "hf_rails_black", mats.black, layer);

                    // Hatch rail colliders: both sides and the far end, the near end stays open.
                    Col(partsGO.transform, new Vector3(Hatch.xMin, newDeckY + h / 2f, Hatch.center.y), new Vector3(0.1f, h, Hatch.height), Quaternion.identity, layer);
                    // Identity rotation works because the hatch edges are axis-aligned in the
                    // parts root's space. Each box is centred at half the rail height.
                    Col(partsGO.transform, new Vector3(Hatch.xMax, newDeckY + h / 2f, Hatch.center.y), new Vector3(0.1f, h, Hatch.height), Quaternion.identity, layer);
                    Col(partsGO.transform, new Vector3(Hatch.center.x, newDeckY + h / 2f, Hatch.yMax), new Vector3(Hatch.width, h, 0.1f), Quaternion.identity, layer);
                }
            }
        }

        static void AddDeckPiece(MeshBuilder deck, Transform root, float xa, float xb, float za, float zb,
                                 float y, int layer)
        {
            // The top face sits at y, with UVs taken from the plan position at half scale so
            // adjacent pieces line up in texture.
            deck.Quad(new Vector3(xa, y, za), new Vector3(xa, y, zb), new Vector3(xb, y, zb), new Vector3(xb, y, za),
                new Vector2(xa, za) * 0.5f, new Vector2(xa, zb) * 0.5f, new Vector2(xb, zb) * 0.5f, new Vector2(xb, za) * 0.5f);
            float by = y - DeckThick;
            // The underside sits DeckThick lower, with its corners in reverse order so it faces
            // down.
            deck.Quad(new Vector3(xb, by, za), new Vector3(xb, by, zb), new Vector3(xa, by, zb), new Vector3(xa, by, za),
                new Vector2(xb, za) * 0.5f, new Vector2(xb, zb) * 0.5f, new Vector2(xa, zb) * 0.5f, new Vector2(xa, za) * 0.5f);
            var col = new GameObject("hf_deckcol") { layer = layer }.transform;
            col.SetParent(root, false);
            col.gameObject.AddComponent<HoldPart>();
            // The collider is 0.12 thick and centred 0.06 below y, so its top is flush with the
            // walking surface.
            col.localPosition = new Vector3((xa + xb) / 2f, y - 0.06f, (za + zb) / 2f);
            col.gameObject.AddComponent<BoxCollider>().size = new Vector3(xb - xa, 0.12f, zb - za);
        }
    }
}
