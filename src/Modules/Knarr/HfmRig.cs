/*
 * Runs five sub-step reworks on a boat model, then moves the two backstay fittings and the lower
 * ends of their stays out to the hull's quarter at z NewZ. Each sub-step is isolated, so a throw
 * only leaves that part as shipped and adds a note. Fitting vertices in the body_LOD0 mesh are
 * found by matching fixed boat-space tables to within 2e-3 per axis. They are then shifted in
 * place by a per-side delta measured from the hull, while stay vertices take a share that fades to
 * nothing at the masthead. body_LOD1 gets the same delta on the triangles lying along each
 * fitting, the backstay rope nodes are re-placed, and the Result keeps the deltas and heights so
 * Map can move marker points the same way.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Ixrilio.Modules.Knarr;

public static class HfmRig
{
    /// <summary>
    /// Boat-space z shared by the quarter search, the moved fittings and the rope nodes; each
    /// side's delta z is NewZ minus the strap centre's z.
    /// </summary>
    public const float NewZ = -12.9f;
    /// <summary>
    /// Outward push along x, scaled by the side sign and by each vertex's f weight, added on top of
    /// the delta in Apply, in Map and in the LOD1 move.
    /// </summary>
    public const float Outboard = 0.0f;

    /// <summary>
    /// Mean of the xyz triples in a flat array; n counts whole points, and an empty array returns
    /// all zeros because the loop never runs.
    /// </summary>
    static float[] Centre(float[] P) { var c = new float[3]; int n = P.Length / 3; for (int i = 0; i < n; i++) for (int k = 0; k < 3; k++) c[k] += P[i*3+k] / n; return c; }
    /// <summary>
    /// Lowest y among the triples (index 1, stride 3); an empty array gives float.MaxValue, and
    /// MaxY likewise gives float.MinValue.
    /// </summary>
    static float MinY(float[] P) { float m = float.MaxValue; for (int i = 1; i < P.Length; i += 3) m = Math.Min(m, P[i]); return m; }
    static float MaxY(float[] P) { float m = float.MinValue; for (int i = 1; i < P.Length; i += 3) m = Math.Max(m, P[i]); return m; }
    /// <summary>
    /// True if any table point lies within 2e-3 of (x, y, z) on every axis, which lets the float
    /// tables find vertices once the node offset is added.
    /// </summary>
    static bool Match(float[] P, float x, float y, float z)
    { for (int i = 0; i + 2 < P.Length; i += 3) if (Math.Abs(P[i]-x) < 2e-3f && Math.Abs(P[i+1]-y) < 2e-3f && Math.Abs(P[i+2]-z) < 2e-3f) return true; return false; }

    public static Result Apply(HfmModel m)
    {
        var R = new Result();
        var body = m.Nodes.FirstOrDefault(n => n.Name == "body_LOD0" && n.Mesh >= 0);
        // Nothing runs, sub-steps included, without a body_LOD0 node that has a mesh.
        if (body == null) { R.Why = "no body_LOD0"; return R; }
        // Each sub-step has its own try, so a throw nulls only that part of the Result; the first
        // note assigns Why, later ones append, and each note ends with "; ".
        try { R.Fore = HfmForestay.Apply(m); } catch (Exception e) { R.Fore = null; R.Why = "forestay left as shipped: " + e.Message + "; "; }
        try { R.Lan = HfmLantern.Apply(m); } catch (Exception e) { R.Lan = null; R.Why = R.Why + "lanterns left as shipped: " + e.Message + "; "; }
        try { R.Stern = HfmStern.Apply(m); } catch (Exception e) { R.Stern = null; R.Why = R.Why + "stern left as shipped: " + e.Message + "; "; }
        try { R.Seat = HfmSeat.Apply(m); } catch (Exception e) { R.Seat = null; R.Why = R.Why + "seat pelt left as shipped: " + e.Message + "; "; }
        try { R.Carve = HfmCarve.Apply(m); } catch (Exception e) { R.Carve = null; R.Why = R.Why + "helm carving left as shipped: " + e.Message + "; "; }
        // Mesh positions are local; adding the node's Pos gives the boat space the tables are
        // written in, and all comparisons use that space while edits go back to the local array.
        var mesh = m.Meshes[body.Mesh];
        float nx = body.Pos[0], ny = body.Pos[1], nz = body.Pos[2];
        int seen = 0;
        for (int i = 0; i < mesh.VertexCount; i++)
            if (Match(PortFit, mesh.Pos[i*3] + nx, mesh.Pos[i*3+1] + ny, mesh.Pos[i*3+2] + nz)) seen++;
        // Every vertex at a port fitting point counts, so the test needs at least as many hits as
        // the table has points, and the assignment replaces any sub-step notes. After a run has
        // moved the fittings they no longer sit at these points, so a later call stops here once
        // the sub-steps have run again.
        if (seen < PortFit.Length / 3) { R.Why = "backstay fittings not found (another model)"; return R; }

        // Port runs first, then starboard; multiplying x by side below mirrors port onto positive
        // x, so one outward test serves both.
        foreach (int side in new[] {-1, 1})
        {
            bool port = side < 0;
            var fit = port ? PortFit : StbFit;
            var downL = port ? PortStay : StbStay;
            var strap = port ? PortStrap : StbStrap;
            // the quarter's outer run at z NewZ, then the highest point just inside it
            float xOut = 0f, yRail = float.MinValue;
            for (int i = 0; i < mesh.VertexCount; i++)
            {
                float x = (mesh.Pos[i*3] + nx) * side, y = mesh.Pos[i*3+1] + ny;
                // Outermost mirrored x within 0.2 of NewZ with y between 5.2 and 6.6; xOut starts
                // at 0, so a side with no such vertex keeps 0 and fails the check below.
                if (Math.Abs(mesh.Pos[i*3+2] + nz - NewZ) < .2f && y > 5.2f && y < 6.6f && x > xOut) xOut = x;
            }
            for (int i = 0; i < mesh.VertexCount; i++)
            {
                float x = (mesh.Pos[i*3] + nx) * side, y = mesh.Pos[i*3+1] + ny;
                // Highest y in a band from 0.35 inboard to 0.05 outboard of xOut, within 0.3 of
                // NewZ; this rail height sets the vertical part of the delta.
                if (Math.Abs(mesh.Pos[i*3+2] + nz - NewZ) < .3f && x > xOut - .35f && x < xOut + .05f && y > yRail) yRail = y;
            }
            // The side is noted and skipped, its delta stays null, and Map then refuses that
            // side's ids.
            if (xOut < 2.5f || yRail < 5.5f) { R.Why += (port ? "port" : "stb") + ": quarter hull not found; "; continue; }
            var cc = Centre(strap);
            float rail = 7.25f;
            // The delta carries the strap centre to 0.05 outside the hull at NewZ and shifts
            // everything by the rail's distance below 7.25. With xOut 2.8, yRail 6.0 and a port
            // strap centre near (-1.69, 6.36, -15.50), d is about (-2.85 + 1.69, 6.0 - 7.25, -12.9
            // + 15.50) = (-1.16, -1.25, 2.60).
            float[] d = { side * (xOut + .05f) - cc[0], yRail - rail, NewZ - cc[2] };
            // upperY is the strap's top (about 6.42) and downY the lowest of the fitting's first
            // eight points (about 6.88); f ramps from 0 at the strap top to 1 at downY.
            float upperY = MaxY(strap), downY = MinY(fit.Take(24).ToArray());
            // The stay's own lowest and highest y: about 7.22 at the fitting and 21.53 at the
            // masthead in both tables.
            float loTop = MinY(downL), hiTop = MaxY(downL);
            if (port) R.PortDelta = d; else R.StbDelta = d;
            // Each side writes these four in turn, so the last side processed leaves its values
            // for Map; a skipped starboard leaves port's.
            R.StayLow = loTop; R.StayHigh = hiTop; R.StrapTop = upperY; R.DeadLow = downY;

            // the fittings take the whole delta, the stay a share falling with its height
            for (int i = 0; i < mesh.VertexCount; i++)
            {
                float x = mesh.Pos[i*3] + nx, y = mesh.Pos[i*3+1] + ny, z = mesh.Pos[i*3+2] + nz;
                // w scales the delta and f the outboard push; for stays w falls linearly with
                // height, so a vertex at y 14.37 gets 1 - (14.37 - 7.22) / 14.31, about 0.5, and a
                // masthead vertex about 0.
                float w, f;
                // Fitting points are tested before stay points, so a vertex in both tables gets
                // fitting weights; a fitting vertex at y 6.65 gets f = (6.65 - 6.42) / 0.46, about
                // 0.5, clamped to [0, 1].
                if (Match(fit, x, y, z)) { w = 1f; f = Math.Max(0f, Math.Min(1f, (y - upperY) / Math.Max(.01f, downY - upperY))); }
                else if (Match(downL, x, y, z)) { w = 1f - (y - loTop) / Math.Max(.01f, hiTop - loTop); f = w; }
                else continue;
                // The side sign makes the outboard push point away from the centreline on both
                // sides.
                mesh.Pos[i*3]   += d[0]*w + side*Outboard*f;
                mesh.Pos[i*3+1] += d[1]*w;
                mesh.Pos[i*3+2] += d[2]*w;
                // Counts edited LOD0 vertices for both sides together.
                R.Moved++;
            }
            // the lower model carries the same fittings coarse
            var lod1 = m.Nodes.FirstOrDefault(n => n.Name == "body_LOD1" && n.Mesh >= 0);
            // A missing body_LOD1 node is skipped without a note.
            if (lod1 != null)
            {
                var m1 = m.Meshes[lod1.Mesh];
                // A two-point segment along each side's fitting in the coarse model, mirrored in
                // x, with the starboard ends listed in the opposite order.
                float[] s1 = port ? new float[] {-1.6238f, 6.9272f, -15.3147f, -2.1557f, 6.9268f, -15.6864f}
                                  : new float[] {2.1557f, 6.9268f, -15.6864f, 1.6238f, 6.9272f, -15.3147f};
                var inRun = new HashSet<int>();
                // A triangle counts only when all three corners lie within 0.2693 of the segment,
                // measured in boat space with the LOD1 node offset. Its corners go into a set, so
                // a vertex shared by several such triangles moves once.
                foreach (var idx2 in m1.SubIndices)
                    for (int t = 0; t + 2 < idx2.Length; t += 3)
                    {
                        bool all = true;
                        for (int c = 0; c < 3 && all; c++) { int v = idx2[t+c] * 3; all = SegDist(s1, m1.Pos[v] + lod1.Pos[0], m1.Pos[v+1] + lod1.Pos[1], m1.Pos[v+2] + lod1.Pos[2]) <= 0.26929998f; }
                        if (all) for (int c = 0; c < 3; c++) inRun.Add(idx2[t+c]);
                    }
                // Coarse vertices take the full delta and full outboard push, with no stay
                // weighting.
                foreach (int vi in inRun)
                {
                    m1.Pos[vi*3]   += d[0] + side*Outboard;
                    m1.Pos[vi*3+1] += d[1];
                    m1.Pos[vi*3+2] += d[2];
                    R.Lod1Moved++;
                }
            }
            // the rope under the strap rides with the cleat
            var rp = m.Node(port ? "rope_backstay_port" : "rope_backstay_stb");
            // cc + d gives exactly (side*(xOut+.05), cc[1]+d[1], NewZ), so the rope node lands on
            // the moved strap centre; its Pos is set outright, not shifted.
            if (rp != null) { rp.Pos[0] = side*(xOut + .05f); rp.Pos[1] = cc[1] + d[1]; rp.Pos[2] = NewZ; }
        }
        // The summary is placed before the notes gathered so far, followed by the forestay,
        // lantern and stern notes when those steps returned a Result; a skipped side's delta
        // prints as "-".
        R.Why = $"backstay fittings moved to the quarter (z {NewZ}): {R.Moved} LOD0 + {R.Lod1Moved} LOD1 vertices; port d ({F(R.PortDelta)}), stb d ({F(R.StbDelta)}); {R.Why}{(R.Fore != null ? R.Fore.Why : "")}{(R.Lan != null ? " " + R.Lan.Why : "")}{(R.Stern != null ? " " + R.Stern.Why : "")}";
        return R;
    }

    /// <summary>
    /// Outcome of Apply: vertex counts, per-side deltas (null for a skipped side), the stay and
    /// strap heights Map reuses, each sub-step's Result or null if it threw, and the combined
    /// notes.
    /// </summary>
    public sealed class Result { public int Moved, Lod1Moved; public float[] PortDelta, StbDelta; public float StayLow, StayHigh, StrapTop, DeadLow; public HfmForestay.Result Fore; public HfmLantern.Result Lan; public HfmStern.Result Stern; public HfmSeat.Result Seat; public HfmCarve.Result Carve; public string Why = ""; }

    // moves a point by id the way Apply moved its vertices: 30/31 go to the forestay,
    // 8-11 and 26 are port, 20-23 and 29 starboard; 26/29 take the stay's height weight
    public static bool Map(Result r, int id, float[] p)
    {
        // Forestay ids are handed on with r.Fore as it stands.
        if (id == 30 || id == 31) return HfmForestay.Map(r.Fore, id, p);
        bool port = id >= 8 && id <= 11 || id == 26, stb = id >= 20 && id <= 23 || id == 29;
        if (!port && !stb) return false;
        float[] d = port ? r.PortDelta : r.StbDelta;
        // False when that side was skipped in Apply.
        if (d == null) return false;
        int side = port ? -1 : 1;
        float w, f;
        // Stay ids use Apply's height weight, here clamped to [0, 1], so a point outside the
        // stay's height range is not over- or under-shifted; p[1] at 7.22 gives w near 1.
        if (id == 26 || id == 29) { w = 1f - (p[1] - r.StayLow) / Math.Max(.01f, r.StayHigh - r.StayLow); w = Math.Max(0f, Math.Min(1f, w)); f = w; }
        else { w = 1f; f = Math.Max(0f, Math.Min(1f, (p[1] - r.StrapTop) / Math.Max(.01f, r.DeadLow - r.StrapTop))); }
        // p is changed in place with the same formula Apply used on the vertices.
        p[0] += d[0]*w + side*Outboard*f; p[1] += d[1]*w; p[2] += d[2]*w;
        return true;
    }

    /// <summary>
    /// Point-to-segment distance for a segment given as six floats (start xyz, end xyz); the
    /// projection is clamped to the segment, and a zero-length segment measures from its start.
    /// </summary>
    static float SegDist(float[] a, float x, float y, float z)
    {
        float dx = a[3]-a[0], dy = a[4]-a[1], dz = a[5]-a[2], l = dx*dx+dy*dy+dz*dz;
        float t = l > 0 ? Math.Max(0, Math.Min(1, ((x-a[0])*dx+(y-a[1])*dy+(z-a[2])*dz)/l)) : 0;
        float ex = x - a[0] - dx*t, ey = y - a[1] - dy*t, ez = z - a[2] - dz*t;
        return (float)Math.Sqrt(ex*ex+ey*ey+ez*ez);
    }
    /// <summary>
    /// Two decimals per axis for the summary, or "-" when the delta is missing.
    /// </summary>
    static string F(float[] d) => d == null ? "-" : $"{d[0]:F2}, {d[1]:F2}, {d[2]:F2}";

    // the backstay fittings' vertices in boat space, port and starboard
    static readonly float[] PortFit = {
        -1.50506f, 6.876994f, -15.520475f, -1.9927924f, 6.876994f, -15.880943f, -1.9900723f, 6.976994f, -15.880943f,
        -2.2971907f, 6.976994f, -15.479521f, -1.7605988f, 6.976994f, -15.119056f, -2.3002954f, 6.876994f, -15.479521f,
        -1.764125f, 6.876994f, -15.119056f, -1.50198817f, 6.976994f, -15.520475f, -2.11031866f, 7.22081184f, -15.544998f,
        -2.00810146f, 7.2439785f, -15.544998f, -1.9286604f, 7.17905855f, -15.544998f, -1.93182051f, 7.07491827f, -15.544998f,
        -2.01521254f, 7.0099988f, -15.544998f, -2.11601853f, 7.03316832f, -15.544998f, -2.04877877f, 7.03316832f, -15.4550018f,
        -2.09101844f, 7.126986f, -15.4550018f, -1.94798875f, 7.0099988f, -15.4550018f, -1.86453784f, 7.07491875f, -15.4550018f,
        -1.86126769f, 7.17905855f, -15.4550018f, -1.94064701f, 7.24397802f, -15.4550018f, -2.04290175f, 7.22081137f, -15.4550018f,
        -2.158349f, 7.126986f, -15.544998f, -2.0519123f, 6.84391165f, -15.515f,
        -1.73608851f, 6.34048843f, -15.515f, -1.71388626f, 6.34048843f, -15.485f,
        -1.66275632f, 6.37348843f, -15.485f, -1.9747374f, 6.87007141f, -15.485f,
        -1.96655953f, 7.036987f, -15.485f, -2.02656436f, 7.036987f, -15.485f,
        -1.98897839f, 7.036987f, -15.515f, -1.68497062f, 6.37348843f, -15.515f,
        -2.0295496f, 6.84391117f, -15.485f, -2.04897547f, 7.036987f, -15.515f,
        -1.99710655f, 6.87007093f, -15.515f, -1.65534854f, 6.29698706f, -15.5245819f,
        -1.68341923f, 6.29698706f, -15.5442419f, -1.67977047f, 6.41698694f, -15.5442419f,
        -1.72733724f, 6.41698694f, -15.4754181f, -1.69879961f, 6.41698694f, -15.4557581f,
        -1.73108053f, 6.29698706f, -15.4754181f, -1.70257354f, 6.29698706f, -15.4557581f,
        -1.65168262f, 6.41698694f, -15.5245819f
    };
    /// <summary>
    /// The port fittings mirrored in x, in a different point order, which Match ignores.
    /// </summary>
    static readonly float[] StbFit = {
        1.99279237f, 6.876994f, -15.880943f, 1.50506306f, 6.876994f, -15.520475f, 1.50198817f, 6.976994f, -15.520475f,
        1.7606f, 6.976994f, -15.119056f, 2.29719543f, 6.976994f, -15.479521f, 1.76412487f, 6.876994f, -15.119056f,
        2.30029535f, 6.876994f, -15.479521f, 1.9900732f, 6.976994f, -15.880943f, 1.85101879f, 7.12698555f, -15.4550018f,
        1.89914763f, 7.03316832f, -15.4550018f, 2.00139284f, 7.0099988f, -15.4550018f, 2.08077216f, 7.07491875f, -15.4550018f,
        2.07750702f, 7.17905855f, -15.4550018f, 2.14488673f, 7.17905855f, -15.544998f, 2.06149578f, 7.24397802f, -15.544998f,
        1.96067655f, 7.22081137f, -15.544998f, 1.99405646f, 7.24397802f, -15.4550018f, 2.14804649f, 7.07491827f, -15.544998f,
        2.06860781f, 7.0099988f, -15.544998f, 1.96638501f, 7.03316832f, -15.544998f, 1.9183464f, 7.12698555f, -15.544998f,
        1.89325821f, 7.22081184f, -15.4550018f, 2.02955437f, 6.84391117f, -15.485f,
        1.7138927f, 6.34048843f, -15.485f, 1.73609447f, 6.34048843f, -15.515f,
        1.68496609f, 6.37348843f, -15.515f, 1.99710655f, 6.87007093f, -15.515f,
        1.98897648f, 7.036987f, -15.515f, 2.04897618f, 7.036987f, -15.515f,
        1.96655655f, 7.036987f, -15.485f, 1.66276014f, 6.37348843f, -15.485f,
        2.0519123f, 6.84391165f, -15.515f, 2.02656341f, 7.036987f, -15.485f,
        1.97473478f, 6.87007141f, -15.485f, 1.73108101f, 6.29698706f, -15.4754181f,
        1.70257246f, 6.29698706f, -15.4557581f, 1.65534878f, 6.29698706f, -15.5245819f,
        1.65167916f, 6.41698694f, -15.5245819f, 1.67977166f, 6.41698694f, -15.5442419f,
        1.69879854f, 6.41698694f, -15.4557581f, 1.68341827f, 6.29698706f, -15.5442419f,
        1.72733927f, 6.41698694f, -15.4754181f
    };
    // the backstays' vertices, from the fitting up to the masthead
    static readonly float[] PortStay = {
        -2.014484f, 7.27597761f, -15.5268993f, -2.04101586f, 7.26490784f, -15.5068893f, -2.01250672f, 7.22906828f, -15.4773598f, -1.96850979f, 7.21800423f, -15.4791193f, -0.03909993f, 21.47100639f, 0.79336977f, -0.01828051f, 21.5f, 0.762750268f, -0.0847599f, 21.48207855f, 0.795130134f, -0.09217072f, 21.51791954f, 0.765599966f, -0.05108976f, 21.5289917f, 0.745589972f, -1.96980977f, 7.24699116f, -15.5097303f
    };
    /// <summary>
    /// The port stay mirrored in x and reordered; MinY and MaxY ignore the order.
    /// </summary>
    static readonly float[] StbStay = {
        2.03400254f, 7.275978f, -15.5208797f, 1.98997617f, 7.26490831f, -15.5226393f, 0.02940035f, 21.51791954f, 0.749849975f, 0.02199006f, 21.48207855f, 0.779379964f, 0.0630799532f, 21.47100639f, 0.79938f, 1.98793566f, 7.21800423f, -15.4730997f, 0.0958805f, 21.5f, 0.782219827f, 1.96161008f, 7.22906828f, -15.4931097f, 2.0328052f, 7.24699116f, -15.4902697f, 0.07506049f, 21.5289917f, 0.751600325f
    };
    /// <summary>
    /// These points also end PortFit, so strap vertices move with the fittings at full weight;
    /// Apply uses this table only for the strap's centre and top.
    /// </summary>
    static readonly float[] PortStrap = {
        -1.65534854f, 6.29698706f, -15.5245819f, -1.68341923f, 6.29698706f, -15.5442419f, -1.67977047f, 6.41698694f, -15.5442419f,
        -1.72733724f, 6.41698694f, -15.4754181f, -1.69879961f, 6.41698694f, -15.4557581f, -1.73108053f, 6.29698706f, -15.4754181f,
        -1.70257354f, 6.29698706f, -15.4557581f, -1.65168262f, 6.41698694f, -15.5245819f
    };
    /// <summary>
    /// Likewise the last points of StbFit.
    /// </summary>
    static readonly float[] StbStrap = {
        1.73108101f, 6.29698706f, -15.4754181f, 1.70257246f, 6.29698706f, -15.4557581f, 1.65534878f, 6.29698706f, -15.5245819f,
        1.65167916f, 6.41698694f, -15.5245819f, 1.67977166f, 6.41698694f, -15.5442419f, 1.69879854f, 6.41698694f, -15.4557581f,
        1.68341827f, 6.29698706f, -15.5442419f, 1.72733927f, 6.41698694f, -15.4754181f
    };
}
