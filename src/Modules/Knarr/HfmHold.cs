using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Ixrilio.Modules.Knarr;

/// <summary>
/// The hold interior judged in 3D from collider geometry alone:
/// 1. HEADROOM  - how tall the clear column is across the floor, from the floor top to the deck
///    underside or any lower collider.
/// 2. FLOOR     - is the hold floor a flat plane, and how many square metres of it are clear for
///    a player to stand on.
/// 3. PIECES    - could a bed, a workbench, the portal and other pieces sit anywhere on the floor,
///    alone and all together. Headroom over a candidate spot counts too.
/// Only solid colliders that occupy the column count: triggers, the floor itself and "float"
/// colliders are left out.
/// </summary>
public static class HfmHold
{
    public const float Cell = 0.1f;       // grid resolution, m
    public const float PlayerH = 1.85f;   // standing column a player needs above the floor
    public const float FlatTol = 0.02f;   // floor plane tilt accepted as flat, m per m

    /// <summary>The furniture to try to place: name, width, depth and height in metres.</summary>
    public static readonly (string Name, float W, float D, float H)[] Pieces =
    {
        ("portal (2.5 m clear)", 3.0f, 1.0f, 2.5f),
        ("bed", 1.2f, 2.4f, 0.8f),
        ("workbench", 2.0f, 1.0f, 1.2f),
        ("chest", 1.0f, 0.6f, 0.8f),
        ("bench", 2.0f, 0.6f, 0.7f),
    };

    public sealed class Report
    {
        public bool HaveFloor;
        public float FloorTop;
        public float DeckUnder;         // underside of the deck above the hold floor
        public float Headroom;          // DeckUnder - FloorTop
        public float MaxClear;          // tallest clear column over the hold floor
        public float FloorArea;         // floor where a player column fits, m2
        public float Z0, Z1, FloorHalf; // hold footprint along the keel (from HfmSeal.HoldFrame)
        public bool FloorFlat;
        public List<Fit> Alone = new();     // each piece on the empty floor
        public List<Fit> Together = new();  // biggest first, each new one avoids taken cells
        public bool AllTogether;
        public string Why = "";
    }

    public sealed class Fit
    {
        public string Name;
        public bool Ok;
        public float X, Z;      // centre, ship frame, m
        public float W, D, H;
        public int Spots;       // free placements of this size found on the floor
    }

    public static Report Check(HfmModel m)
    {
        var r = new Report();
        HfmSeal.Frame hf = HfmSeal.HoldFrame(m.Colliders);
        r.HaveFloor = hf.HaveFloor;
        if (!hf.HaveFloor) { r.Why = "no collider_hold_floor"; return r; }
        r.FloorTop = hf.FloorTop;
        r.DeckUnder = hf.DeckUnder;
        r.Headroom = hf.DeckUnder - hf.FloorTop;
        r.Z0 = hf.Z0; r.Z1 = hf.Z1; r.FloorHalf = hf.FloorHalf;

        HfmCollider floor = m.Colliders.First(c => !c.Trigger && c.Name.StartsWith("collider_hold_floor"));
        // Flat means both slope terms of the top plane are under 1e-3.
        r.FloorFlat = HfmSeal.WalkTop(floor, out HfmSeal.TopPlane fp, false)
            && Math.Abs(fp.A) < 1e-3f && Math.Abs(fp.B) < 1e-3f;

        float y0 = hf.FloorTop;
        // The grid is at least 2.6 m tall even under a lower deck, enough for the 2.5 m portal.
        float yTop = Math.Max(hf.DeckUnder, hf.FloorTop + 2.6f);
        // x runs across the keel from -FloorHalf to +FloorHalf, so FloorHalf 1.0 gives 20 cells.
        int nx = (int)Math.Ceiling(2f * hf.FloorHalf / Cell);
        int nz = (int)Math.Ceiling((hf.Z1 - hf.Z0) / Cell);
        int ny = (int)Math.Ceiling((yTop - y0) / Cell);

        // Cells some collider occupies within the column band. A cell is blocked if its centre
        // is inside a box, a rotated box, or the convex plane region. The grid is x -> y
        // (bottom up) -> z.
        var col = new bool[nx, ny, nz];
        foreach (HfmCollider c in m.Colliders.Where(eib).ToList())
        {
            HfmCollider b = HfmSeal.AsBox(c);
            var lo = new float[3]; var hi = new float[3];
            if (c.Kind == 0)
            {
                float[] corn = HfmSeal.BoxCorners(c);
                for (int a = 0; a < 3; a++) { lo[a] = 1e9f; hi[a] = -1e9f; }
                // Corners are flat x, y, z triples. Their extremes bound the scan of the rotated
                // box.
                for (int i = 0; i < corn.Length; i++) { int a = i % 3; lo[a] = Math.Min(lo[a], corn[i]); hi[a] = Math.Max(hi[a], corn[i]); }
            }
            else
            {
                for (int a = 0; a < 3; a++) { lo[a] = b.Center[a] - b.Size[a] / 2f; hi[a] = b.Center[a] + b.Size[a] / 2f; }
            }
            List<float[]>? planes = c.Kind == 0 ? null : HfmHatch.Planes(c);
            // Clamping keeps colliders that reach past the hold to their overlapping cells. One
            // wholly outside gives an empty range and is skipped.
            int i0 = Math.Max(0, (int)Math.Floor((lo[0] + hf.FloorHalf) / Cell));
            int i1 = Math.Min(nx - 1, (int)Math.Floor((hi[0] + hf.FloorHalf) / Cell));
            int j0 = Math.Max(0, (int)Math.Floor((lo[1] - y0) / Cell));
            int j1 = Math.Min(ny - 1, (int)Math.Floor((hi[1] - y0) / Cell));
            int k0 = Math.Max(0, (int)Math.Floor((lo[2] - hf.Z0) / Cell));
            int k1 = Math.Min(nz - 1, (int)Math.Floor((hi[2] - hf.Z0) / Cell));
            for (int i = i0; i <= i1; i++)
            for (int j = j0; j <= j1; j++)
            for (int k = k0; k <= k1; k++)
            {
                // Cells are only ever set true, so a blocked cell needs no further test and
                // collider order does not matter.
                if (col[i, j, k]) continue;
                float x = cell_x(i), y = cell_y(j), z = cell_z(k);
                bool inside;
                if (planes == null) inside = HfmHatch.BoxDist(c, x, y, z) <= 0f;
                else { inside = true; foreach (float[] p in planes) if (p[0] * x + p[1] * y + p[2] * z - p[3] > 0f) { inside = false; break; } }
                if (inside) col[i, j, k] = true;
            }
        }

        // Clear column = free cells from the top of the floor up to the first blocked cell,
        // capped at the deck underside.
        int jMax = (int)Math.Floor((hf.DeckUnder - y0) / Cell);
        var free = new int[nx, nz];
        float maxClear = 0f;
        for (int i = 0; i < nx; i++)
        for (int k = 0; k < nz; k++)
        {
            int f = 0;
            while (f < ny && f < jMax && !col[i, f, k]) f++;
            free[i, k] = f;
            maxClear = Math.Max(maxClear, f);
        }
        r.MaxClear = maxClear * Cell;

        // 1.85 / 0.1 = 18.5, rounded up to 19 cells, so a column must be clear for 1.9 m.
        int needCells = (int)Math.Ceiling(PlayerH / Cell);
        int cells = 0;
        for (int i = 0; i < nx; i++) for (int k = 0; k < nz; k++) if (free[i, k] >= needCells) cells++;
        r.FloorArea = cells * Cell * Cell;

        // One fit per piece on the empty hold, then every piece on the same grid with the taken
        // cells marked - "all at once" is the portal first, placed and then avoided.
        var taken = new bool[nx, nz];
        // Alone runs with mark false, so taken stays all clear for it; it must come before
        // Together, which fills the same taken grid.
        foreach ((string name, float w, float d, float h) in Pieces)
            r.Alone.Add(fit(name, w, d, h, false));
        // Largest volume first: portal 7.5, workbench 2.4, bed 2.304, bench 0.84, chest 0.48 m3.
        foreach ((string name, float w, float d, float h) in Pieces.OrderByDescending(q => q.W * q.D * q.H))
            r.Together.Add(fit(name, w, d, h, true));
        r.AllTogether = r.Together.All(f => f.Ok);
        r.Why = $"floor top y {r.FloorTop:F2} ({(r.FloorFlat ? "flat" : "NOT flat")}), deck underside " +
                $"{r.DeckUnder:F2} (headroom {r.Headroom:F2} m, max clear column {r.MaxClear:F2} m), " +
                $"hold z {r.Z0:F2}..{r.Z1:F2}, floor half-width {r.FloorHalf:F2}; clear floor " +
                $"(1.85 m column) {r.FloorArea:F2} m2";
        return r;

        float cell_x(int i) => -hf.FloorHalf + (i + 0.5f) * Cell;
        float cell_z(int k) => hf.Z0 + (k + 0.5f) * Cell;
        float cell_y(int j) => y0 + (j + 0.5f) * Cell;
        // The floor is left out so it does not block the bottom cell of every column. Convex
        // colliders need Verts for their planes.
        bool eib(HfmCollider c) => !c.Trigger && c != floor && c.Role != "float"
            && (c.Kind == 0 || c.Verts != null);
        Fit fit(string name, float w, float d, float h, bool mark)
        {
            var f = new Fit { Name = name, W = w, D = d, H = h };
            int nh = (int)Math.Ceiling(h / Cell);
            // Both orientations are tried, and the first spot found fixes W and D.
            var dims = new[] { (W: w, D: d), (W: d, D: w) };
            foreach ((float fw, float fd) in dims)
            {
                int nw = (int)Math.Ceiling(fw / Cell), nd = (int)Math.Ceiling(fd / Cell);
                for (int i = 0; i + nw <= nx; i++)
                for (int k = 0; k + nd <= nz; k++)
                {
                    bool ok = true;
                    for (int a = 0; a < nw && ok; a++)
                        for (int b = 0; b < nd && ok; b++)
                            if (free[i + a, k + b] < nh || taken[i + a, k + b]) ok = false;
                    if (!ok) continue;
                    // Spots counts both orientations, so a square footprint counts each spot
                    // twice. With mark set the search returns at the first spot, so Together
                    // entries hold at most 1.
                    f.Spots++;
                    if (f.Ok) continue;
                    f.Ok = true;
                    // Centre of the spot: the lower edge of its first cell plus half the piece.
                    f.X = cell_x(i) - Cell / 2f + fw / 2f;
                    f.Z = cell_z(k) - Cell / 2f + fd / 2f;
                    f.W = fw; f.D = fd;
                    if (mark)
                    {
                        for (int a = 0; a < nw; a++) for (int b = 0; b < nd; b++) taken[i + a, k + b] = true;
                        return f;
                    }
                }
            }
            return f;
        }
    }

    public static string Line(Fit f) => Line(f, true);
    public static string Line(Fit f, bool spots)
    {
        // With no spot, W and D stay as requested.
        if (!f.Ok) return $"{f.Name} {f.W:F1}x{f.D:F1}x{f.H:F1}: NO SPOT";
        return $"{f.Name} {f.W:F1}x{f.D:F1}x{f.H:F1} at x {f.X:F2} z {f.Z:F2}" + (spots ? $" ({f.Spots} spots)" : "");
    }
}
