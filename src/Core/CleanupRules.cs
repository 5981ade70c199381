using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Ixrilio.Core;

// pure: what the cleanup scanner calls broken / unknown / an abandoned loose
// item. Only clearly wrecked things are flagged.
public static class CleanupRules
{
    // categories: flags combine
    [Flags]
    public enum Cat
    {
        None = 0,
        Unknown = 1,   // bad GUID, not a loaded game prefab
        Broken = 2,    // no prefab, not-a-number position, outside the world
        Items = 4,     // lying filler: items nobody built
    }

    // world-space bounds a normal save never exceeds
    public const float WorldEdge = 12000f;
    public const float MaxHeight = 20000f;
    public const float DungeonY = 1000f;   // lying items below this are dungeon loot: keep

    // a loose item any nearby build piece clears
    public const float ItemBuildRange = 48f;

    // range around an online player
    public const float PlayerRange = 200f;

    // a scan older than this cannot be confirmed (the world moved on)
    public const float ScanFreshSeconds = 600f;

    // a lying item counts as loose only once it is at least this old
    public const double ItemAgeSeconds = 3600d;

    // the scanner's view of one world object
    public struct ZIn
    {
        public int Prefab;          // prefab GUID (0 = none: broken)
        public bool Known;          // GetPrefab(Prefab) found something
        public bool IsItem;         // prefab has an ItemDrop
        public bool IsPiece;        // a build piece (Piece component / "piece..." prefab)
        public float X, Y, Z;
        public bool NearBuild;      // a build piece sits within ItemBuildRange
        public double AgeSec;       // seconds since the object was placed/last persisted
        public bool Placed;         // carries a persisted build owner / stack
    }

    /// <summary>
    /// Checks run in order and one category is returned: a zero prefab or bad position is Broken
    /// even when the prefab is also unknown, and only a known, valid object can be Items.
    /// </summary>
    public static Cat Classify(in ZIn z)
    {
        // broken: coordinates that cannot be real, or far outside the world
        if (z.Prefab == 0 || Bad(z.X) || Bad(z.Y) || Bad(z.Z)
            || Math.Abs(z.X) > WorldEdge || Math.Abs(z.Z) > WorldEdge
            || Math.Abs(z.Y) > MaxHeight)
            return Cat.Broken;

        // Unknown is reached only with a nonzero prefab and a finite position inside the world
        // bounds.
        if (!z.Known) return Cat.Unknown;

        // a lying item only: no build nearby, not placed, and old.
        if (z.IsItem && !z.IsPiece && !z.Placed && z.AgeSec >= ItemAgeSeconds
            && z.Y < DungeonY && !z.NearBuild)
            return Cat.Items;

        return Cat.None;
    }

    static bool Bad(float v) => float.IsNaN(v) || float.IsInfinity(v);

    // the spatial cell of a point (buckets shared with the set-check index)
    public static long Cell(float x, float z) => SettledRules.CellOf(x, z);

    // settled: any build piece within ItemBuildRange of the point, using the
    // caller's piece-cell index (the same buckets and distance the checks use)
    public static bool NearBuild(HashSet<long> pieceCells, float x, float z)
    {
        // The number of cells to scan on each side of the point's cell so that every cell within
        // ItemBuildRange is visited.
        float r = (float)Math.Ceiling(ItemBuildRange / SettledRules.Cell);
        long k = SettledRules.CellOf(x, z);
        // Reads the key as x in the high 32 bits and z in the low 32, the same packing used to
        // build neighbour keys below.
        int kx = (int)(k >> 32), kz = (int)(uint)(k & 0xFFFFFFFFL);
        for (int dx = -(int)r; dx <= (int)r; dx++)
            for (int dz = -(int)r; dz <= (int)r; dz++)
            {
                // The uint cast keeps a negative z from sign-extending over the x half of the key.
                long key = ((long)(kx + dx) << 32) | (uint)(kz + dz);
                if (!pieceCells.Contains(key)) continue;
                SettledRules.CellMin(key, out float ox, out float oz);
                // Distance to the nearest edge of the piece cell, zero when the point lies inside
                // it. It measures to the cell, not to the piece, so a piece up to one cell farther
                // than ItemBuildRange can still count as near.
                float ddx = Math.Max(0f, Math.Max(ox - x, x - (ox + SettledRules.Cell)));
                float ddz = Math.Max(0f, Math.Max(oz - z, z - (oz + SettledRules.Cell)));
                if (ddx * ddx + ddz * ddz <= ItemBuildRange * ItemBuildRange) return true;
            }
        return false;
    }

    // parse "unknown,broken" style category lists
    public static bool ParseCats(string s, out Cat cats, out string err)
    {
        cats = Cat.None; err = null;
        if (string.IsNullOrWhiteSpace(s))
        {
            err = "name what to delete: unknown, broken, items (for example: hf_cleanup delete unknown,broken CODE)";
            return false;
        }
        // Commas, spaces and '+' all separate kinds. Repeats are harmless because flags are OR-ed.
        // Input made only of separators yields None with no error text.
        foreach (var tok in s.Split(new[] { ',', ' ', '+' }, StringSplitOptions.RemoveEmptyEntries))
        {
            switch (tok.Trim().ToLowerInvariant())
            {
                case "unknown": cats |= Cat.Unknown; break;
                case "broken": cats |= Cat.Broken; break;
                case "items": cats |= Cat.Items; break;
                default:
                    // One bad token rejects the whole list, so a partial set is never returned.
                    err = "unknown kind '" + tok + "' (use unknown, broken, items)";
                    cats = Cat.None;
                    return false;
            }
        }
        return cats != Cat.None;
    }

    // the confirmation code for a scan result: deterministic, so a report
    // viewed twice hands out the same code; depends on the report's numbers,
    // so a world change between scan and delete invalidates it. FNV-1a 64
    // over the scan id and the four counts, 0/O/1/I skipped.
    const string CodeAlphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";

    /// <summary>
    /// Ints widen to long with their sign, so a negative count still mixes in. Each round
    /// multiplies by the FNV-1a prime and then folds the high bits down.
    /// </summary>
    public static string Code(long scanId, int unknown, int broken, int items, int total)
    {
        ulong h = 14695981039346656037UL;
        foreach (long v in new[] { scanId, unknown, broken, items, total })
        {
            h = (h ^ (ulong)v) * 1099511628211UL;
            h ^= h >> 31;
        }
        var sb = new StringBuilder();
        for (int i = 0; i < 6; i++)
        {
            // Six base-32 digits use only the low 30 bits of the hash, giving about 1.07 billion
            // distinct codes.
            sb.Append(CodeAlphabet[(int)(h % (ulong)CodeAlphabet.Length)]);
            h /= (ulong)CodeAlphabet.Length;
        }
        return sb.ToString();
    }

    // pure delete precondition (every reason hf_cleanup answers); null = ok
    public struct DelIn
    {
        public bool ToolOn, DeleteOn, IsAdmin, HaveScan, Busy, LocalFiles;
        public float ScanAge;
        public string Code, Typed;
        public Cat Asked;
    }

    /// <summary>
    /// The check order decides which reason is shown. The backup check comes last, so every other
    /// failure is reported first.
    /// </summary>
    public static string MayDelete(in DelIn d)
    {
        if (!d.ToolOn) return "the cleanup tool is off (F7 > Admin > Net > WorldCleanup)";
        if (!d.IsAdmin) return "admins only";
        if (!d.DeleteOn) return "deleting is off; this tool only reports (turn on WorldCleanupAllowDelete on the server to delete)";
        if (d.Busy) return "a scan or delete is already running";
        if (!d.HaveScan) return "run hf_cleanup scan first";
        // ScanFreshSeconds is 600, which matches the "10 minutes" in this message.
        if (d.ScanAge > ScanFreshSeconds) return "the last scan is more than 10 minutes old; run hf_cleanup scan again";
        if (d.Asked == Cat.None) return "name what to delete: unknown, broken, items";
        // Compared trimmed and case-insensitively, so " abc234 " matches "ABC234".
        if (string.IsNullOrEmpty(d.Typed) || !string.Equals(d.Typed.Trim(), d.Code, StringComparison.OrdinalIgnoreCase))
            return "the confirm code does not match the last scan (it is shown at the end of the scan report)";
        if (!d.LocalFiles) return "the world is not saved in local files here (cloud save); no backup can be made, nothing deleted";
        return null;
    }

    // copy every saved-world file into dest; byte totals verified against
    // the copy. Refuses if dest already exists and is not empty.
    public static bool Backup(IEnumerable<string> savePaths, string dest,
                              out long bytes, out int files, out string err)
    {
        bytes = 0; files = 0; err = null;
        try
        {
            // An existing empty folder is reused. A non-empty one is refused, so an older backup
            // is never mixed in.
            if (Directory.Exists(dest) && Directory.EnumerateFileSystemEntries(dest).Any())
            { err = "backup folder already exists: " + dest; return false; }
            Directory.CreateDirectory(dest);

            // gather every (source, target) pair first
            var all = new List<(string src, string rel)>();
            foreach (var raw in savePaths)
            {
                if (string.IsNullOrEmpty(raw)) continue;
                // Trailing separators are trimmed so GetFileName returns the folder's name and not
                // an empty string.
                string p = raw.TrimEnd('/', '\\');
                if (Directory.Exists(p))
                {
                    // Folders land under dest/<folder name> and single files at dest's root. Two
                    // sources with the same name collide, and the non-overwriting copy then
                    // throws.
                    string sub = Path.Combine(dest, Path.GetFileName(p));
                    foreach (var f in Directory.EnumerateFiles(p, "*", SearchOption.AllDirectories))
                        all.Add((f, Path.Combine(sub, f.Substring(p.Length).TrimStart('/', '\\'))));
                }
                else if (File.Exists(p))
                    all.Add((p, Path.Combine(dest, Path.GetFileName(p))));
            }
            // dest has already been created at this point and stays behind, empty.
            if (all.Count == 0) { err = "no saved world files found"; return false; }

            foreach (var (src, target) in all)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                File.Copy(src, target, overwrite: false);
            }
            // verify each copy against its source (a vanished source is an error)
            foreach (var (src, target) in all)
            {
                // Only lengths are compared, not contents. A missing source or target throws and
                // ends in the catch as "backup failed".
                long s = new FileInfo(src).Length, c = new FileInfo(target).Length;
                if (s != c) { err = "backup copy of " + Path.GetFileName(src) + " has the wrong size"; return false; }
                bytes += c; files++;
            }
            return true;
        }
        catch (Exception e) { err = "backup failed: " + e.Message; return false; }
    }

    // did any saved-world file finish being written at or after sinceUtc
    public static bool SavedSince(IEnumerable<string> savePaths, DateTime sinceUtc)
    {
        // Any error reads as "not saved since".
        try
        {
            foreach (var raw in savePaths)
            {
                if (string.IsNullOrEmpty(raw)) continue;
                string p = raw.TrimEnd('/', '\\');
                if (Directory.Exists(p))
                {
                    foreach (var f in Directory.EnumerateFiles(p, "*", SearchOption.AllDirectories))
                        if (File.GetLastWriteTimeUtc(f) >= sinceUtc) return true;
                }
                else if (File.Exists(p) && File.GetLastWriteTimeUtc(p) >= sinceUtc) return true;
            }
        }
        catch (Exception e) { Diag.Quiet("CleanupRules:162", e); }
        return false;
    }

    /// <summary>
    /// Rounds to whole KB below 1 MB and to one decimal above. For example, 3,145,728 bytes is "3.0
    /// MB".
    /// </summary>
    public static string Size(long b) =>
        b < 1024L * 1024 * 1024
            ? (b < 1024 * 1024 ? (b / 1024.0).ToString("0") + " KB" : (b / 1048576.0).ToString("0.0") + " MB")
            : (b / 1073741824.0).ToString("0.0") + " GB";
}
