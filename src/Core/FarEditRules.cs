/*
 * Converts local terrain edits into small fixed grids and back. Sample and SamplePaint reduce a
 * per-vertex height and paint record, as read by ParseTc or ParseTcFull, to a 17x17 grid of tenths
 * of a metre and a 9x9 grid of coverage-and-colour bytes. At, PaintAt, ApplyToMesh and ApplyPaint
 * spread those grids bilinearly back over any vertex mesh that overlaps the zone's square. KeyOf
 * packs a rounded 64-unit cell index per axis into a long, and CenterOf unpacks it. Plan, Evict,
 * Forget, Differs and DiffersPaint decide which zones to request, drop or treat as changed, and no
 * method keeps state between calls.
 */
namespace Ixrilio.Core;

public static class FarEditRules
{
    /// <summary>
    /// Side of the height grid: Sample fills and At reads S*S = 289 shorts, row-major with z as the
    /// row.
    /// </summary>
    public const int S = 17;
    /// <summary>
    /// World size of one key cell; KeyOf divides positions by it and CenterOf multiplies back, so
    /// keys name centres spaced 64 apart on each axis.
    /// </summary>
    public const float Zone = 64f;
    /// <summary>
    /// Side of the paint grid, with four bytes per cell, so SamplePaint and PaintAt need at least
    /// 9*9*4 = 324 bytes.
    /// </summary>
    public const int P = 9;
    public const int BytesPerZone = 626;
    public const int PaintBytes = 340;
    /// <summary>
    /// Age at which Forget lets go of a zone that was loaded but never edited.
    /// </summary>
    public const float StaleSeconds = 10f;

    /// <summary>
    /// Reduces a (wdt+1)-square vertex record to the 17x17 height grid in outD, each cell the mean
    /// of a box of vertices around its source vertex, stored as tenths of a metre; returns true
    /// only when some cell is non-zero, and false with outD untouched on bad input.
    /// </summary>
    public static bool Sample(bool[] mod, float[] lv, float[] sm, int wdt, short[] outD)
    {
        int row = wdt + 1;
        bool any = false;
        if (mod == null || lv == null || sm == null || wdt < 2
            || mod.Length < row * row || lv.Length < row * row
            || sm.Length < row * row || outD.Length < 289) return false;
        float step = wdt / 16f;               // vertices per grid cell
        // With wdt = 64, step is 4 and reach is 2, so cell (3, 5) averages the 5x5 box around
        // vertex (12, 20); neighbouring boxes share one column or row.
        int reach = System.Math.Max(0, (int)System.Math.Floor(step * 0.5f));
        for (int gz = 0; gz < S; gz++)
        for (int gx = 0; gx < S; gx++)
        {
            int cx = Clamp((int)System.Math.Round(gx * step), 0, wdt);
            int cz = Clamp((int)System.Math.Round(gz * step), 0, wdt);
            // Unmodified vertices still count in n but add nothing, so a partly edited box is
            // diluted toward zero.
            double acc = 0; int n = 0;
            for (int z = System.Math.Max(0, cz - reach); z <= System.Math.Min(wdt, cz + reach); z++)
            for (int x = System.Math.Max(0, cx - reach); x <= System.Math.Min(wdt, cx + reach); x++)
            {
                int i = z * row + x;
                n++;
                if (mod[i])
                {
                    float h = lv[i] + sm[i];
                    // Each vertex's combined height is limited to plus or minus 8 before
                    // averaging.
                    if (h > 8f) h = 8f; else if (h < -8f) h = -8f;
                    acc += h;
                }
            }
            // Mean times ten, rounded and held to -80..80 tenths; for example 10 of 25 vertices at
            // +2 give 20 / 25 * 10 = 8, which At later reads back as 0.8.
            int v = n == 0 ? 0 : Clamp((int)System.Math.Round(acc / n * 10), -80, 80);
            outD[gz * S + gx] = (short)v;
            if (v != 0) any = true;
        }
        return any;
    }
    /// <summary>
    /// Returns the height delta in metres that grid d adds at world point (wx, wz) for a zone of
    /// side ext centred at (cx, cz), by bilinear interpolation of the four surrounding cells;
    /// points outside the square give 0.
    /// </summary>
    public static float At(short[] d, float cx, float cz, float ext, float wx, float wz)
    {
        float u = (wx - cx) / ext + 0.5f;
        float v = (wz - cz) / ext + 0.5f;
        if (u < 0f || u > 1f || v < 0f || v > 1f) return 0f;
        float fx = u * (S - 1), fz = v * (S - 1);
        // Capping the cell index at 15 keeps the high edges (u or v = 1) inside the grid: fx = 16
        // becomes x0 = 15 with ax = 1, reading the last column exactly.
        int x0 = System.Math.Min((int)fx, S - 2), z0 = System.Math.Min((int)fz, S - 2);
        float ax = fx - x0, az = fz - z0;
        float a = d[z0 * S + x0] + (d[z0 * S + x0 + 1] - d[z0 * S + x0]) * ax;
        float b = d[(z0 + 1) * S + x0] + (d[(z0 + 1) * S + x0 + 1] - d[(z0 + 1) * S + x0]) * ax;
        return (a + (b - a) * az) * 0.1f;
    }
    /// <summary>
    /// True when two axis-aligned squares given by centre and half-side overlap; touching edges
    /// count as overlapping.
    /// </summary>
    public static bool Overlaps(float hx, float hz, float hh, float zx, float zz, float zh)
        => System.Math.Abs(hx - zx) <= hh + zh && System.Math.Abs(hz - zz) <= hh + zh;
    /// <summary>
    /// Adds every zone's At delta to a (w+1)-square vertex height list whose vertex (x, z) lies at
    /// (ox + x*scale, oz + z*scale), and returns how many vertex updates were non-zero; overlapping
    /// zones stack additively, and a null or short list or a non-positive scale changes nothing.
    /// </summary>
    public static int ApplyToMesh(System.Collections.Generic.IList<float> heights, int w, float scale, float ox, float oz,
        System.Collections.Generic.IEnumerable<(float cx, float cz, float ext, short[] d)> zones)
    {
        int row = w + 1, n = 0;
        if (heights == null || heights.Count < row * row || scale <= 0f) return 0;
        foreach (var (cx, cz, ext, d) in zones)
        {
            float half = ext * 0.5f;
            // Ceiling finds the first vertex at or past the low edge, and Ceiling minus one the
            // last vertex strictly before the high edge, so a vertex exactly on the high edge is
            // skipped. With ox = 0, scale = 2, cx = 64 and ext = 64 this gives x0 = 16 and x1 =
            // 47.
            int x0 = (int)System.Math.Ceiling((cx - half - ox) / scale), x1 = (int)System.Math.Ceiling((cx + half - ox) / scale) - 1;
            int z0 = (int)System.Math.Ceiling((cz - half - oz) / scale), z1 = (int)System.Math.Ceiling((cz + half - oz) / scale) - 1;
            // Zones wholly off the mesh are skipped before clamping, which would otherwise pull
            // them onto the border row.
            if (x1 < 0 || z1 < 0 || x0 > w || z0 > w) continue;
            x0 = Clamp(x0, 0, w); x1 = Clamp(x1, 0, w); z0 = Clamp(z0, 0, w); z1 = Clamp(z1, 0, w);
            for (int z = z0; z <= z1; z++)
                for (int x = x0; x <= x1; x++)
                {
                    float wx = ox + x * scale, wz = oz + z * scale;
                    float dh = At(d, cx, cz, ext, wx, wz);
                    if (dh == 0f) continue;
                    heights[z * row + x] += dh;
                    n++;
                }
        }
        return n;
    }
    /// <summary>
    /// Returns the keys to drop so that at most cap zones remain, farthest from (px, pz) first by
    /// squared distance; the list is empty when the count already fits, and a negative cap evicts
    /// every zone.
    /// </summary>
    public static System.Collections.Generic.List<long> Evict(System.Collections.Generic.IEnumerable<(long key, float x, float z)> zones, float px, float pz, int cap)
    {
        var all = new System.Collections.Generic.List<(long key, double d)>();
        foreach (var (key, x, z) in zones) { double dx = x - px, dz = z - pz; all.Add((key, dx * dx + dz * dz)); }
        var evict = new System.Collections.Generic.List<long>();
        if (all.Count <= cap) return evict;
        all.Sort((a, b) => b.d.CompareTo(a.d));            // farthest first
        for (int i = 0; i < all.Count - System.Math.Max(0, cap); i++) evict.Add(all[i].key);
        return evict;
    }
    /// <summary>
    /// True once a zone that carries no edit has been loaded for StaleSeconds or longer; an edited
    /// zone is never forgotten here.
    /// </summary>
    public static bool Forget(bool loadedWithoutEdit, float loadedSecs)
        => loadedWithoutEdit && loadedSecs >= StaleSeconds;
    /// <summary>
    /// Two height grids differ when either is null, their lengths differ, or any cell moved by more
    /// than two tenths.
    /// </summary>
    public static bool Differs(short[] a, short[] b)
    {
        if (a == null || b == null || a.Length != b.Length) return true;
        const int Tol = 2;                  // 0.2 m — float round trip noise below this
        for (int i = 0; i < a.Length; i++)
            if (System.Math.Abs(a[i] - b[i]) > Tol) return true;
        return false;
    }
    /// <summary>
    /// Reads a terrain record: a 28-byte header of two ints, four floats and the sample count, then
    /// per vertex a bool and, only when it is set, two floats. The count must be a perfect square
    /// from 3x3 to 129x129, and wdt is its side minus one. A stream that ends early throws inside
    /// the try and comes back as false with every output cleared.
    /// </summary>
    public static bool ParseTc(byte[] raw, out bool[] mod, out float[] lv, out float[] sm, out int wdt)
    {
        mod = null; lv = null; sm = null; wdt = 0;
        if (raw == null || raw.Length < 28) return false;
        try
        {
            using var r = new System.IO.BinaryReader(new System.IO.MemoryStream(raw, false));
            // Header fields before the count are read only to advance the stream.
            r.ReadInt32(); r.ReadInt32(); r.ReadSingle(); r.ReadSingle(); r.ReadSingle(); r.ReadSingle();
            int len = r.ReadInt32();
            int side = (int)System.Math.Round(System.Math.Sqrt(System.Math.Max(0, len)));
            if (len <= 0 || len > 129 * 129 || side * side != len || side < 3) return false;
            mod = new bool[len]; lv = new float[len]; sm = new float[len];
            for (int i = 0; i < len; i++)
            {
                mod[i] = r.ReadBoolean();
                if (mod[i])
                {
                    // A NaN sample rejects the whole record rather than being patched.
                    lv[i] = r.ReadSingle();
                    sm[i] = r.ReadSingle();
                    if (float.IsNaN(lv[i]) || float.IsNaN(sm[i])) return false;
                }
            }
            wdt = side - 1;
            return true;
        }
        catch (System.Exception ex)
        {
            Diag.Quiet("FarEditRules:134", ex);
            mod = null; lv = null; sm = null; wdt = 0;
            return false;
        }
    }
    /// <summary>
    /// Fills send with up to max keys, nearest first, that the server lists within radius and that
    /// known lacks or holds at another version. Fills remove with keys known holds that the server
    /// no longer lists inside that radius. Both lists are appended to, and max counts entries
    /// already in send; more is set when some candidate was left out.
    /// </summary>
    public static void Plan(System.Collections.Generic.IDictionary<long, uint> known,
        System.Collections.Generic.IEnumerable<(long key, float x, float z, uint ver)> server,
        float px, float pz, float radius, int max,
        System.Collections.Generic.List<long> send, System.Collections.Generic.List<long> remove, out bool more)
    {
        more = false;
        var inRange = new System.Collections.Generic.HashSet<long>();
        float r2 = radius * radius;
        var order = new System.Collections.Generic.List<(long key, float d)>();
        foreach (var (key, x, z, ver) in server)
        {
            float dx = x - px, dz = z - pz, d = dx * dx + dz * dz;
            if (d > r2) continue;
            inRange.Add(key);
            // A key counts as up to date only with an exact version match; a null known map sends
            // every key in range.
            if (!(known != null && known.TryGetValue(key, out uint knownVer) && knownVer == ver))
                order.Add((key, d));
        }
        order.Sort((a, b) => a.d.CompareTo(b.d));
        for (int i = 0; i < order.Count; i++)
        {
            if (send.Count >= max) { more = true; break; }
            send.Add(order[i].key);
        }
        if (known != null)
            foreach (var kv in known)
            {
                if (kv.Value == 0) continue;                        // reserved — not received yet
                if (inRange.Contains(kv.Key)) continue;
                // Position comes from the key itself, since these zones are absent from the server
                // list; a known key beyond the radius is kept even if the server dropped it.
                CenterOf(kv.Key, out float x, out float z);
                float dx = x - px, dz = z - pz;
                if (dx * dx + dz * dz <= r2) remove.Add(kv.Key);    // later record superseded ours
            }
    }
    /// <summary>
    /// Reduces per-vertex paint to the 9x9 grid as four bytes per cell: coverage, then red, green
    /// and blue. Coverage is the painted share of the box around the cell's vertex, and colour is
    /// the mean over painted vertices only, each channel held to 0..1; the fourth float per vertex
    /// is not read, and lengths must match exactly.
    /// </summary>
    public static bool SamplePaint(bool[] pmod, float[] rgba, int wdt, byte[] outP)
    {
        int row = wdt + 1;
        bool any = false;
        if (pmod == null || rgba == null || outP == null || wdt < 2
            || pmod.Length != row * row || rgba.Length != row * row * 4 || outP.Length < P * P * 4) return false;
        float step = wdt / (P - 1f);          // vertices per cell
        // With wdt = 64, step is 8 and reach is 4, giving a 9x9 box of 81 vertices; 27 painted
        // ones yield coverage round(255 * 27 / 81) = 85.
        int reach = System.Math.Max(0, (int)System.Math.Floor(step * 0.5f));
        for (int gz = 0; gz < P; gz++)
        for (int gx = 0; gx < P; gx++)
        {
            int cx = Clamp((int)System.Math.Round(gx * step), 0, wdt);
            int cz = Clamp((int)System.Math.Round(gz * step), 0, wdt);
            int total = 0, paint = 0;
            double r = 0, g = 0, b = 0;
            for (int z = System.Math.Max(0, cz - reach); z <= System.Math.Min(wdt, cz + reach); z++)
            for (int x = System.Math.Max(0, cx - reach); x <= System.Math.Min(wdt, cx + reach); x++)
            {
                int i = z * row + x;
                total++;
                if (!pmod[i]) continue;                              // terrain-only vertices are not paint
                paint++;
                r += Clamp01(rgba[i * 4]); g += Clamp01(rgba[i * 4 + 1]); b += Clamp01(rgba[i * 4 + 2]);
            }
            int o = (gz * P + gx) * 4;
            if (paint == 0) { outP[o] = outP[o + 1] = outP[o + 2] = outP[o + 3] = 0; continue; }
            // Coverage is raised to at least 1 so any painted cell stays distinct from the
            // all-zero unpainted cell that PaintAt ignores.
            outP[o] = (byte)Clamp((int)System.Math.Round(255.0 * paint / total), 1, 255);
            outP[o + 1] = (byte)Clamp((int)System.Math.Round(255.0 * r / paint), 0, 255);
            outP[o + 2] = (byte)Clamp((int)System.Math.Round(255.0 * g / paint), 0, 255);
            outP[o + 3] = (byte)Clamp((int)System.Math.Round(255.0 * b / paint), 0, 255);
            any = true;
        }
        return any;
    }
    // Same bilinear footprint as At, over the 9x9 grid. Partial coverage is kept (it is the
    // grid's own edge feather); weight-0 corners contribute neither coverage nor colour so they
    // cannot drag the result toward black. Returns false when the zone paints nothing here.
    public static bool PaintAt(byte[] p, float cx, float cz, float ext, float wx, float wz,
        out float cov, out float r, out float g, out float b)
    {
        cov = r = g = b = 0;
        if (p == null || p.Length < P * P * 4) return false;
        float u = (wx - cx) / ext + 0.5f;
        float v = (wz - cz) / ext + 0.5f;
        if (u < 0f || u > 1f || v < 0f || v > 1f) return false;
        float fx = u * (P - 1), fz = v * (P - 1);
        int x0 = System.Math.Min((int)fx, P - 2), z0 = System.Math.Min((int)fz, P - 2);
        float ax = fx - x0, az = fz - z0;
        float tc = 0, tr = 0, tg = 0, tb = 0;
        // Each corner adds its coverage times bilinear weight, and its colour weighted by that
        // same amount, so colour ends up a coverage-weighted mean.
        void Add(int x, int z, float wt)
        {
            int o = (z * P + x) * 4;
            float c = p[o] / 255f * wt;
            tc += c; tr += c * p[o + 1] / 255f; tg += c * p[o + 2] / 255f; tb += c * p[o + 3] / 255f;
        }
        Add(x0, z0, (1 - ax) * (1 - az)); Add(x0 + 1, z0, ax * (1 - az));
        Add(x0, z0 + 1, (1 - ax) * az); Add(x0 + 1, z0 + 1, ax * az);
        if (tc <= 0.0001f) return false;
        // Coverage is capped at 1 for blending, but colour divides by the uncapped sum; two
        // corners of equal weight, one red at coverage 1 and one at coverage 0, give coverage 0.5
        // and pure red.
        cov = System.Math.Min(1f, tc);
        r = tr / tc; g = tg / tc; b = tb / tc;
        return true;
    }
    /// <summary>
    /// Blends each zone's paint into a four-float-per-vertex mask over the same vertex range as
    /// ApplyToMesh, moving the first three floats toward the zone colour by the coverage; the
    /// fourth float is never changed. Zones apply in enumeration order, so a later zone partly
    /// covers an earlier one, and the result counts blended vertices.
    /// </summary>
    public static int ApplyPaint(float[] mask, int w, float scale, float ox, float oz,
        System.Collections.Generic.IEnumerable<(float cx, float cz, float ext, byte[] p)> zones)
    {
        int row = w + 1, n = 0;
        if (mask == null || mask.Length < row * row * 4 || scale <= 0f) return 0;
        foreach (var (cx, cz, ext, p) in zones)
        {
            if (p == null) continue;
            float half = ext * 0.5f;
            int x0 = (int)System.Math.Ceiling((cx - half - ox) / scale), x1 = (int)System.Math.Ceiling((cx + half - ox) / scale) - 1;
            int z0 = (int)System.Math.Ceiling((cz - half - oz) / scale), z1 = (int)System.Math.Ceiling((cz + half - oz) / scale) - 1;
            if (x1 < 0 || z1 < 0 || x0 > w || z0 > w) continue;
            x0 = Clamp(x0, 0, w); x1 = Clamp(x1, 0, w); z0 = Clamp(z0, 0, w); z1 = Clamp(z1, 0, w);
            for (int z = z0; z <= z1; z++)
                for (int x = x0; x <= x1; x++)
                {
                    if (!PaintAt(p, cx, cz, ext, ox + x * scale, oz + z * scale, out float cov, out float r, out float g, out float b))
                        continue;
                    int o = (z * row + x) * 4;
                    // A linear step toward r: coverage 1 replaces the value, 0.25 moves it a
                    // quarter of the way.
                    mask[o] += (r - mask[o]) * cov;
                    mask[o + 1] += (g - mask[o + 1]) * cov;
                    mask[o + 2] += (b - mask[o + 2]) * cov;
                    n++;
                }
        }
        return n;
    }
    /// <summary>
    /// Two missing grids count as equal; otherwise one missing grid, a length mismatch or any byte
    /// off by more than 8 counts as a change.
    /// </summary>
    public static bool DiffersPaint(byte[] a, byte[] b)
    {
        if (a == null && b == null) return false;
        if (a == null || b == null || a.Length != b.Length) return true;
        for (int i = 0; i < a.Length; i++)
            if (System.Math.Abs(a[i] - b[i]) > 8) return true;   // ~3% — inside the float round trip
        return false;
    }
    /// <summary>
    /// Reads the same terrain record as ParseTc, then an optional paint trailer: a count, and per
    /// sample a bool followed by four floats when set. Terrain failures return false with every
    /// output cleared; any trailer problem still returns true with the terrain outputs and leaves
    /// pmod and prgba null.
    /// </summary>
    public static bool ParseTcFull(byte[] raw, out bool[] mod, out float[] lv, out float[] sm, out int wdt, out bool[] pmod, out float[] prgba)
    {
        mod = null; lv = null; sm = null; wdt = 0; pmod = null; prgba = null;
        if (raw == null || raw.Length < 28) return false;
        try
        {
            using var r = new System.IO.BinaryReader(new System.IO.MemoryStream(raw, false));
            r.ReadInt32(); r.ReadInt32(); r.ReadSingle(); r.ReadSingle(); r.ReadSingle(); r.ReadSingle();
            int len = r.ReadInt32();
            int side = (int)System.Math.Round(System.Math.Sqrt(System.Math.Max(0, len)));
            if (len <= 0 || len > 129 * 129 || side * side != len || side < 3) return false;
            mod = new bool[len]; lv = new float[len]; sm = new float[len];
            for (int i = 0; i < len; i++)
            {
                mod[i] = r.ReadBoolean();
                if (mod[i])
                {
                    lv[i] = r.ReadSingle();
                    sm[i] = r.ReadSingle();
                    if (float.IsNaN(lv[i]) || float.IsNaN(sm[i]))
                    {
                        mod = null; lv = null; sm = null;
                        return false;
                    }
                }
            }
            wdt = side - 1;
            // Paint trailer: written after the terrain arrays, so a file without one simply
            // ends here. Any malformation below leaves prgba null.
            try
            {
                if (r.BaseStream.Length - r.BaseStream.Position < 4) return true;
                int plen = r.ReadInt32();
                // The trailer is accepted only at the full vertex count or at wdt*wdt samples; any
                // other count is ignored without failing the record.
                if (plen != len && plen != wdt * wdt) return true;
                var pm = new bool[len];
                var pc = new float[len * 4];
                // Arrays are sized for the full count, so with a wdt*wdt trailer the entries past
                // plen stay unpainted until the remap below.
                for (int i = 0; i < plen; i++)
                {
                    pm[i] = r.ReadBoolean();
                    if (!pm[i]) continue;
                    for (int k = 0; k < 4; k++)
                    {
                        float f = r.ReadSingle();
                        if (float.IsNaN(f)) return true;
                        pc[i * 4 + k] = f;
                    }
                }
                if (plen == wdt * wdt)
                {
                    // Older trailer with WDT*WDT samples: remap it onto the current stride.
                    var am = new bool[len];
                    var ac = new float[len * 4];
                    for (int i = 0; i < len; i++)
                    {
                        // Each output index i takes source index qz, which starts as i minus its
                        // row number and is adjusted on the last row and where both row-boundary
                        // tests hold; sources outside the array leave that vertex unpainted.
                        int outZ = i / side, inZ = (i + 1) / side;
                        int qz = i - outZ;
                        if (outZ == wdt) qz -= wdt;
                        if (i > 0 && (i - outZ) % wdt == 0 && (i + 1 - inZ) % wdt == 0) qz--;
                        if (qz < 0 || qz >= len) continue;
                        am[i] = pm[qz];
                        System.Array.Copy(pc, qz * 4, ac, i * 4, 4);
                    }
                    pm = am; pc = ac;
                }
                pmod = pm; prgba = pc;
            }
            catch (System.Exception pex) { Diag.Quiet("FarEditRules:284", pex); pmod = null; prgba = null; }
            return true;
        }
        catch (System.Exception ex)
        {
            Diag.Quiet("FarEditRules:288", ex);
            mod = null; lv = null; sm = null; wdt = 0; pmod = null; prgba = null;
            return false;
        }
    }
    /// <summary>
    /// Packs the rounded cell index of x into the high 32 bits and of z into the low 32; z passes
    /// through uint so a negative index cannot spread sign bits into x. Math.Round rounds halves to
    /// even, so x = 32 (0.5 cells) maps to 0 and x = 96 (1.5) to 2, and x = -100, z = 70 give
    /// indices -2 and 1.
    /// </summary>
    public static long KeyOf(float x, float z)
        => ((long)(int)System.Math.Round(x / Zone) << 32) | (uint)(int)System.Math.Round(z / Zone);
    /// <summary>
    /// Reverses KeyOf's packing: the arithmetic shift restores a negative x index, the low word is
    /// reread as a signed int, and both are scaled back, so the key for (-100, 70) yields (-128,
    /// 64).
    /// </summary>
    public static void CenterOf(long k, out float x, out float z)
    {
        x = (int)(k >> 32) * Zone;
        z = (int)(uint)(k & 0xFFFFFFFFL) * Zone;
    }
    static int Clamp(int v, int lo, int hi) => v < lo ? lo : v > hi ? hi : v;
    static float Clamp01(float v) => v < 0f ? 0f : v > 1f ? 1f : v;
}
