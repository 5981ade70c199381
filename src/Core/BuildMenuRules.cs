/*
 * Pure helpers for the build menu. A usage counter is stored as "name:count" pairs and cut down to
 * the most used names. The menu is a 15-column grid showing six rows, with scroll and arrow-key
 * navigation. Category tabs are listed in a fixed order with fallback labels. An item scale factor
 * is clamped, stored as "w,h" text and changed by dragging. Name localizes through
 * Localization.instance when it exists and otherwise returns the token.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Ixrilio.Core
{
    // Pure rules for the build tab grid.
    public static class BuildMenuRules
    {
        public const int Cols = 15, VisibleRows = 6;

        public const float MinSize = 0.6f, MaxSize = 1.8f;

        /// <summary>
        /// Stale only while open; MustBuild gives the same test without the open condition.
        /// </summary>
        public static bool StaleSession(bool open, bool sameHud, bool gridAlive) =>
            open && (!sameHud || !gridAlive);

        public static bool MustBuild(bool gridAlive, bool sameHud) => !gridAlive || !sameHud;

        // Counter format: "A:1;B:2".

        public static Dictionary<string, int> Parse(string s)
        {
            // Each pair splits on its last colon. Pairs without a name, with a non-number or with
            // a count of zero or less are skipped, and a later duplicate overwrites an earlier
            // one. "A:1;;B:x;C:3" gives A=1, C=3.
            var counts = new Dictionary<string, int>();
            if (string.IsNullOrEmpty(s)) return counts;
            foreach (string pair in s.Split(';'))
            {
                int colon = pair.LastIndexOf(':');
                if (colon <= 0 || !int.TryParse(pair.Substring(colon + 1), out int n) || n <= 0) continue;
                counts[pair.Substring(0, colon)] = n;
            }
            return counts;
        }

        // Rejects ';' and ':' so piece names cannot forge pairs.
        public static void Count(Dictionary<string, int> d, string name)
        {
            if (string.IsNullOrEmpty(name) || name.IndexOf(';') >= 0 || name.IndexOf(':') >= 0) return;
            d.TryGetValue(name, out int prev);
            // The count saturates at int.MaxValue instead of wrapping.
            d[name] = prev < int.MaxValue ? prev + 1 : prev;
        }

        // Descending count, ordinal tie-break: the same count set yields the same keys on every
        // peer and across restarts.
        public static List<string> Top(Dictionary<string, int> d, int max) =>
            d.OrderByDescending(k => k.Value).ThenBy(k => k.Key, StringComparer.Ordinal).Take(max).Select(k => k.Key).ToList();

        /// <summary>
        /// Only the keep most-used names are written, in Top order.
        /// </summary>
        public static string Write(Dictionary<string, int> d, int keep) =>
            string.Join(";", Top(d, keep).Select(k => k + ":" + d[k]));

        public static string Name(string token)
        {
            if (string.IsNullOrEmpty(token)) return "";
            try { var l = Localization.instance; return l != null ? l.Localize(token) : token; }
            catch (Exception error) { Diag.Quiet("BuildMenuRules.Name", error); return token; }
        }

        /// <summary>
        /// Ceiling division: 16 items in 15 columns need 2 rows.
        /// </summary>
        public static int Rows(int n, int cols = Cols) => n <= 0 || cols <= 0 ? 0 : (n + cols - 1) / cols;

        /// <summary>
        /// Keeps top between 0 and the last row that still leaves a full visible page. With 40
        /// items there are 3 rows, so top is always 0.
        /// </summary>
        public static int ClampTop(int top, int n, int cols = Cols, int visible = VisibleRows) =>
            Math.Max(0, Math.Min(top, Math.Max(0, Rows(n, cols) - visible)));

        /// <summary>
        /// Scrolls the least needed to show the row holding index. Example: n 120, top 0, index 100
        /// is row 6, so top becomes 1.
        /// </summary>
        public static int KeepVisible(int top, int index, int n, int cols = Cols, int visible = VisibleRows)
        {
            if (index < 0) return ClampTop(top, n, cols, visible);
            int row = index / cols;
            if (row < top) top = row;
            else if (row >= top + visible) top = row - visible + 1;
            return ClampTop(top, n, cols, visible);
        }

        public static int GridX(int i) => i % Cols;
        public static int GridY(int i) => i / Cols;

        // Grid arrow-key move with wrap. Left/right wrap within the row's own width;
        // up/down wrap the column.
        public static int Move(int index, int dx, int dy, int n, int cols = Cols)
        {
            // An empty grid gives -1, and an out-of-range index restarts at 0.
            if (n <= 0) return -1;
            if (index < 0 || index >= n) return 0;
            // Here row holds the row number and lane the column.
            int row = index / cols, lane = index % cols;
            if (dx != 0)
            {
                // The width of this row is shorter on a partial last row. With n 20, row 1 has 5
                // items, so moving right from lane 4 wraps to 0.
                int w = Math.Min(cols, n - row * cols);
                lane = ((lane + dx) % w + w) % w;
            }
            if (dy != 0)
            {
                // Counts the items from this lane onward. With n 20, lane 3 has 2 rows (indexes 3
                // and 18), while lane 7 has 1, so up and down stay put.
                int rows = Rows(n - lane, cols); // column height in this lane
                if (rows <= 0) rows = 1;
                row = ((row + dy) % rows + rows) % rows;
            }
            return Math.Min(n - 1, row * cols + lane);
        }

        // ── tabs ─────────────────────────────────────────────────────

        // List order: tool categories first, then populated ones.
        public static List<int> Tabs(IList<int> toolCats, IList<int> counts, int selected)
        {
            var r = new List<int>();
            Tabs(toolCats, counts, selected, r);
            return r;
        }

        /// <summary>
        /// Nulls compare as empty strings; comparison is ordinal and ignores case.
        /// </summary>
        public static int CompareAZ(string a, string b) =>
            StringComparer.OrdinalIgnoreCase.Compare(a ?? "", b ?? "");

        public static void Tabs(IList<int> toolCats, IList<int> counts, int selected, List<int> r)
        {
            r.Clear();
            TabsInto(toolCats, counts, selected, r);
        }

        static List<int> TabsInto(IList<int> toolCats, IList<int> counts, int selected, List<int> r)
        {
            // With no tool categories only the selected tab is returned, even when counts list
            // populated ones.
            if (toolCats == null || toolCats.Count == 0) { r.Add(selected); return r; }
            // Only categories 0..8 are taken. Tool categories keep their given order, and a
            // category already listed is skipped.
            foreach (int c in toolCats)
                if (c >= 0 && c < 9 && !r.Contains(c)) r.Add(c);
            if (counts != null)
                for (int c = 0; c < counts.Count && c < 9; c++)
                    if (counts[c] > 0 && !r.Contains(c)) r.Add(c);
            return r;
        }

        public static string TabLabel(int cat, string localized)
        {
            // The localized text is used unless it is blank, still contains '$', or reads
            // DEEPNORTH without spaces for category 5. In those cases the fixed table gives the
            // label, and an out-of-range category gets "Misc".
            if (!(string.IsNullOrWhiteSpace(localized) || localized.IndexOf('$') >= 0 ||
                (localized.Trim().Replace(" ", "").Equals("DEEPNORTH", StringComparison.OrdinalIgnoreCase) && cat == 5)))
                return localized;
            return cat >= 0 && cat < Fallback.Length ? Fallback[cat] : "Misc";
        }
        static readonly string[] Fallback = { "Misc", "Crafting", "Building", "Heavy build", "Furniture", "Deep North", "Feasts", "Food", "Meads" };

        // ── item scale ───────────────────────────────────────────────
        public static float ClampSize(float f) => float.IsNaN(f) || float.IsInfinity(f) ? 1f : Math.Max(MinSize, Math.Min(MaxSize, f));

        /// <summary>
        /// Anything other than exactly two numbers parsed with the invariant culture leaves both at
        /// 1. Both must parse, or neither is applied.
        /// </summary>
        public static void ParseSize(string s, out float w, out float h) {
            w = h = 1f;
            if (string.IsNullOrEmpty(s)) return;
            string[] parts = s.Split(',');
            if (parts.Length != 2) return;
            var inv = CultureInfo.InvariantCulture;
            const NumberStyles nums = NumberStyles.Float;
            if (float.TryParse(parts[0], nums, inv, out float pw) && float.TryParse(parts[1], nums, inv, out float ph)) {
                w = ClampSize(pw); h = ClampSize(ph);
            }
        }

        /// <summary>
        /// Writes both clamped values with up to three decimals in the invariant culture, in the
        /// form ParseSize reads.
        /// </summary>
        public static string WriteSize(float w, float h) =>
            ClampSize(w).ToString("0.###", CultureInfo.InvariantCulture) + "," +
            ClampSize(h).ToString("0.###", CultureInfo.InvariantCulture);

        // Drag to size: the delta is scaled by the grid extent times its share.
        public static float Drag(float startFactor, float delta, float baseExtent, float share)
        {
            // A tiny extent or share returns the clamped start, which avoids dividing by near
            // zero. Example: start 1, delta 60, extent 200, share 0.5 gives 1 + 60/100 = 1.6.
            if (baseExtent <= 1f || share <= 0.01f) return ClampSize(startFactor);
            return ClampSize(startFactor + delta / (baseExtent * share));
        }
    }
}
