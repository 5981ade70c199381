/*
 * Provides pure math and decision helpers for drawing a portal as a window into a far location,
 * and for timing the trip through it. PortalRules mirrors the eye for viewers on the front side,
 * builds an off-axis frustum and window UVs, and decides between a live view, a snapshot or
 * nothing, granting one live slot per frame through LiveTurns. It also checks captured pixels for
 * error colour and darkness and packs HDR faces into bytes. It reads the portal opening from a
 * grid of covered cells, or takes a preset arch, as rows of left and right edges that Mesh, Bounds
 * and Inside consume. PortalTripRules paces prefetching and linking, names what a trip is waiting
 * for, and formats summaries and map labels.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Ixrilio.Core
{
    public static class PortalRules
    {
        /// <summary>
        /// One horizontal slice of an opening at height Y, spanning L to R; row lists are built
        /// bottom to top, which Inside and Mesh rely on.
        /// </summary>
        public struct Row
        {
            public float Y, L, R;
            public Row(float y, float l, float r)
            { Y = y; L = l; R = r; }
        }

        public const float LiveCharRangeFull = 120f;
        public const float HdrScale = 2f;
        public const float MaxErrorFraction = 0.002f;
        public const float RelightFloor = 0.2f;

        public static void MapEye(float x, float y, float z, out float mx, out float my, out float mz)
        {
            // An eye with positive z is mirrored through the vertical axis (x and z negated), so
            // both sides of the portal are handled as if seen from negative z, which Frustum
            // requires.
            var front = z > 0f;
            mx = front ? -x : x; my = y; mz = front ? -z : z;
        }

        public static void MapRect(float x0, float x1, bool front, out float mx0, out float mx1)
        {
            // Mirroring negates x, so the interval's ends swap to keep mx0 <= mx1.
            if (front) { mx0 = -x1; mx1 = -x0; }
            else { mx0 = x0; mx1 = x1; }
        }

        public static bool Frustum(float ex, float ey, float ez, float x0, float x1, float y0,
                                   float y1, float n, out float l, out float r, out float b,
                                   out float t)
        {
            // d is the eye's distance in front of the window plane; it must be at least 0.02, so
            // an eye on or behind the plane gives false and zeroed outputs.
            var d = -ez;
            l = r = b = t = 0f;
            if (d < 0.02f || n <= 0f || x1 <= x0 || y1 <= y0) return false;
            // Window edges relative to the eye are scaled by n/d onto the near plane, giving an
            // off-axis frustum; e.g. eye (0.5, 0, -2), n = 0.1, window x 0..1 gives k = 0.05, l =
            // -0.025, r = 0.025.
            var k = n / d;
            l = (x0 - ex) * k; r = (x1 - ex) * k;
            b = (y0 - ey) * k; t = (y1 - ey) * k;
            return true;
        }

        public static void WindowUV(float px, float py, bool front, float x0, float x1, float y0,
                                    float y1, out float u, out float v)
        {
            // The point and the rectangle go through the same mirror as MapEye and MapRect, so u
            // runs left to right in the viewer's mirrored frame; the 1e-5 floor keeps zero-width
            // windows from dividing by zero.
            var mx = front ? -px : px;
            float mx0, mx1;
            MapRect(x0, x1, front, out mx0, out mx1);
            u = (mx - mx0) / Math.Max(1e-5f, mx1 - mx0);
            v = (py - y0) / Math.Max(1e-5f, y1 - y0);
        }

        public static float GrazingAlpha(float cos, float lo = 0.12f, float hi = 0.35f)
        {
            // Smoothstep of |cos| between lo and hi, so the alpha is 0 at grazing angles and 1
            // past hi; e.g. |cos| = 0.235 gives s = 0.5 and alpha 0.5.
            var s = Clamp01((Math.Abs(cos) - lo) / Math.Max(1e-4f, hi - lo));
            return s * s * (3f - 2f * s);
        }

        public static bool FxHidden(bool portalViewOn) { return portalViewOn; }

        public static bool PictureReady(bool inRange, bool linked, bool shown, bool haveSnapshot,
                                        bool frameDrawn, bool last)
        {
            // Unlinked portals never show a picture; out of range only the last picture counts; in
            // range the portal must be shown and have a snapshot, a drawn frame or a last picture.
            return linked ? inRange ? shown && (haveSnapshot || frameDrawn || last) : last
                          : false;
        }

        public static Mode Choose(bool liveOn, bool farLoaded, bool haveSnapshot)
        {
            // Live needs both the setting and a loaded far side; otherwise a snapshot is used if
            // one exists.
            if (liveOn && farLoaded) return Mode.Live;
            return haveSnapshot ? Mode.Snapshot : Mode.None;
        }

        public static bool LiveSlotFree(int frame, int lastLiveFrame)
        {
            return frame != lastLiveFrame;
        }

        public static bool LiveDue(float now, float last, int fps)
        {
            // fps is clamped to 1..60 and the interval is shortened by 1 ms to absorb timer
            // jitter; e.g. fps 30 is due after 0.0323 s, and fps <= 0 means every call is due.
            return fps <= 0 || now - last >= 1f / Math.Max(1, Math.Min(60, fps)) - 0.001f;
        }

        // Roll settles the previous frame's bids before the slot is granted:
        // every requester that misses the slot bids, and the next frame's slot
        // goes to the requester that has waited longest.
        public sealed class LiveTurns
        {
            int bidFrame = -1, bestId, liveFrame = -1, winnerId;
            bool haveWinner;
            float bestWait = -1f;
            void Roll(int frame)
            {
                // Only the first Ask of a frame rolls; later asks in the same frame keep the
                // winner chosen then.
                if (bidFrame == frame) return;
                // A winner is carried over only when the bids came from the frame directly before
                // and at least one requester bid; bids from an older frame are dropped.
                haveWinner = bidFrame == frame - 1 && bestWait >= 0f;
                winnerId = bestId;
                bidFrame = frame; bestWait = -1f;
            }
            public bool Ask(int frame, int id, float waited)
            {
                Roll(frame);
                // The slot is granted at most once per frame; while a winner is pending, only that
                // id may take it, so if the winner does not ask, the slot stays unused that frame.
                if (LiveSlotFree(frame, liveFrame) && (!haveWinner || winnerId == id))
                { liveFrame = frame; return true; }
                // The negated test also admits a NaN wait; stored waits are clamped to at least 0,
                // and equal waits keep the earlier bidder.
                if (!(waited <= bestWait)) { bestWait = waited > 0f ? waited : 0f; bestId = id; }
                return false;
            }
        }

        public static float LiveZoneProbe(float liveRange)
        {
            // A non-positive range falls back to 60, so the probe is 36.
            return liveRange > 0f ? liveRange * 0.6f : 60f * 0.6f;
        }

        public static bool IsError(float r, float g, float b)
        {
            const float a = 0.10f;
            // An error pixel has red and blue between 0.84 and 1.20, green at most 0.18, and red
            // and blue within 0.10 of each other.
            return r >= 0.84f && r <= 1.20f && b >= 0.84f && b <= 1.20f && g <= 0.18f
                && Math.Abs(r - b) <= a;
        }

        public static float ErrorFraction(float[] px, int stride)
        {
            // Each stride-sized group is one pixel whose first three values are read as red, green
            // and blue; e.g. 10 pixels at stride 4 with 2 matches give 0.2.
            if (px == null || stride < 3 || px.Length < stride) return 0f;
            var bad = 0; var n = px.Length / stride;
            for (int i = 0; i + 2 < px.Length; i += stride)
                if (IsError(px[i], px[i + 1], px[i + 2])) bad++;
            return n > 0 ? (float)bad / n : 0f;
        }

        public static float HalfToFloat(int h)
        {
            // Decodes an IEEE 754 half: 1 sign bit, 5 exponent bits with bias 15, 10 mantissa
            // bits.
            var sign = (h >> 15) & 1;
            var exp = (h >> 10) & 31;
            var man = h & 1023;
            float f;
            // Exponent 0 is zero or a subnormal, scaled by 2^-24; exponent 31 is infinity or NaN.
            if (exp == 0) f = man * 5.9604645e-8f;
            else f = exp == 31 ? (man == 0 ? float.PositiveInfinity : float.NaN)
                               : (1f + man / 1024f) * (float)Math.Pow(2, exp - 15);
            return sign == 1 ? -f : f;
        }

        public static void FaceChunk(byte[] src, bool half, float scale, bool linear,
                                     byte[] dst, int from, int to, ref int bad, ref double lumSum)
        {
            // Handles pixels from to to-1 only, so several disjoint ranges can cover one face; bad
            // and lumSum are added to, never reset.
            for (int p = from; p < to; p++)
            {
                float rr, gg, bb;
                if (half)
                {
                    // Half input is 8 bytes per pixel with little-endian channels, and the fourth
                    // channel is skipped; byte input is 4 bytes per pixel.
                    int s = p * 8;
                    rr = HalfToFloat(src[s] | (src[s + 1] << 8));
                    gg = HalfToFloat(src[s + 2] | (src[s + 3] << 8));
                    bb = HalfToFloat(src[s + 4] | (src[s + 5] << 8));
                }
                else
                {
                    int s = p * 4;
                    rr = src[s] / 255f; gg = src[s + 1] / 255f; bb = src[s + 2] / 255f;
                }
                if (IsError(rr, gg, bb)) bad++;
                var lum = Luma(rr, gg, bb);
                // Non-finite luma is skipped and each pixel adds at most 64, so a few very bright
                // pixels cannot dominate the mean.
                if (!float.IsNaN(lum) && !float.IsInfinity(lum)) lumSum += Math.Min(lum, 64f);
                // Output is 3 bytes per pixel; half data is encoded through EncodeHdr, byte data
                // is copied unchanged.
                var d = p * 3;
                if (half)
                {
                    dst[d] = EncodeHdr(rr, scale, linear);
                    dst[d + 1] = EncodeHdr(gg, scale, linear);
                    dst[d + 2] = EncodeHdr(bb, scale, linear);
                }
                else { dst[d] = src[p * 4]; dst[d + 1] = src[p * 4 + 1]; dst[d + 2] = src[p * 4 + 2]; }
            }
        }

        public static byte EncodeHdr(float v, float scale, bool linear)
        {
            // Values are divided by scale and clamped, so anything above scale is stored as 255;
            // e.g. v = 1, scale 2, not linear gives 0.5 and 128.
            var f = Clamp01(v / Math.Max(1e-4f, scale));
            if (linear) f = LinearToSrgb(f);
            return (byte)Math.Max(0, Math.Min(255, (int)Math.Round(f * 255f)));
        }

        public static float DecodeHdr(byte b, float scale, bool linear)
        {
            // Reverses EncodeHdr only up to 8-bit rounding and the clamp at scale.
            var f = b / 255f;
            if (linear) f = SrgbToLinear(f);
            return f * scale;
        }

        public static float LinearToSrgb(float x)
        {
            // Standard sRGB transfer curves; SrgbToLinear undoes this.
            return x <= 0.0031308f ? 12.92f * x
                : 1.055f * (float)Math.Pow(x, 1.0 / 2.4) - 0.055f;
        }

        public static float SrgbToLinear(float x)
        {
            return x <= 0.04045f ? x / 12.92f : (float)Math.Pow((x + 0.055f) / 1.055f, 2.4);
        }

        public static float RelightFactor(float now, float then)
        {
            // The old light level is floored at 0.03 and the ratio clamped to 0.2..1.5; e.g. now
            // 0.6, then 0.3 gives 2, returned as 1.5.
            return Math.Max(RelightFloor, Math.Min(1.5f, now / Math.Max(0.03f, then)));
        }

        // mean luma under this fraction of the local ambient = black picture
        public static bool IsBlackPicture(float meanLum, float ambientLum)
        {
            // The floor is at least 5e-4; ambient 0.2 gives 0.01, and a NaN mean counts as black
            // because the negated comparison is true.
            var floor = Math.Max(5e-4f, 0.05f * Math.Max(0f, ambientLum));
            return !(meanLum >= floor);
        }

        public static float Luma(float r, float g, float b)
        {
            // Rec. 709 luma weights.
            return 0.2126f * r + 0.7152f * g + 0.0722f * b;
        }

        /// <summary>Static opening read from frame covered-cells. Cell (0,0)
        /// lower-left, pixel size ps, x ascending to the right.</summary>
        public static List<Row> Opening(bool[] covered, int w, int h, float x0,
                                        float y0, float ps,
                                        float tuck = 0.03f, int maxRows = 40)
        {
            bool _;
            // Same as the overload below, discarding openTop.
            return Opening(covered, w, h, x0, y0, ps, out _, tuck, maxRows);
        }

        public static List<Row> Opening(bool[] covered, int w, int h, float x0,
                                        float y0, float ps, out bool openTop,
                                        float tuck = 0.03f, int maxRows = 40)
        {
            var none = new List<Row>();
            openTop = false;
            // Any failed check returns an empty list, which callers must treat as no opening
            // found.
            if (covered == null || w < 8 || h < 8 || covered.Length < w * h || ps <= 0f) return none;
            // ci is the column containing x = 0, which must not be on the grid's outer edge.
            int ci = (int)Math.Floor(-x0 / ps);
            if (ci < 1 || ci >= w - 1) return none;
            var L = new int[h]; var R = new int[h];
            var wall = new bool[h]; var own = new bool[h];
            for (int j = 0; j < h; j++)
            {
                // A covered centre cell marks a row as owned; such rows cannot be wall rows.
                if (covered[j * w + ci]) { own[j] = true; continue; }
                int a = ci, b = ci;
                while (a >= 0 && !covered[j * w + a]) a--;
                while (b < w && !covered[j * w + b]) b++;
                // A row only counts as wall when cover is found on both sides; R is the first
                // covered column, so R - L is the clear width in cells.
                if (a < 0 || b >= w) continue;
                wall[j] = true; L[j] = a + 1; R[j] = b;
            }
            int run0 = -1, run1 = -1; float best = 0;
            for (int j = 0; j < h;)
            {
                if (!wall[j]) { j++; continue; }
                int s = j; float width = 0;
                while (j < h && wall[j]) { width += R[j] - L[j]; j++; }
                // The chosen run is the unbroken stretch of wall rows with the largest summed
                // width, not the tallest; ties keep the lower run.
                if (width > best) { best = width; run0 = s; run1 = j - 1; }
            }
            if (run0 < 0) return none;
            int n = run1 - run0 + 1;
            // The run must be at least one world unit tall.
            if (n * ps < 1f) return none;
            var Ls = new float[n]; var Rs = new float[n];
            for (int i = 0; i < n; i++)
            {
                var ls = new List<int>(); var rs = new List<int>();
                // Each edge is the median of up to five neighbouring rows, fewer at the run's
                // ends, which removes single-row notches; tuck then widens it slightly.
                for (int k = Math.Max(0, i - 2); k <= Math.Min(n - 1, i + 2); k++)
                { ls.Add(L[run0 + k]); rs.Add(R[run0 + k]); }
                ls.Sort(); rs.Sort();
                Ls[i] = x0 + ls[ls.Count / 2] * ps - tuck;
                Rs[i] = x0 + rs[rs.Count / 2] * ps + tuck;
            }
            float maxw = 0;
            for (int i = 0; i < n; i++) maxw = Math.Max(maxw, Rs[i] - Ls[i]);
            // Openings narrower than 0.6 or wider than 6 units are rejected.
            if (maxw < 0.6f || maxw > 6f) return none;
            float yTop = y0 + run0 * ps - tuck, yBot = y0 + (run1 + 1) * ps + tuck;
            // Thins rows to about maxRows - 8 (at least 4); e.g. n = 100, maxRows 40 gives step 4
            // and 26 rows including both ends.
            int step = Math.Max(1, (int)Math.Ceiling((double)n / Math.Max(4, maxRows - 8)));
            var rows = new List<Row>();
            rows.Add(new Row(Math.Max(yTop, y0), Ls[0], Rs[0]));
            for (int i = step; i < n - 1; i += step)
                rows.Add(new Row(y0 + (run0 + i + 0.5f) * ps, Ls[i], Rs[i]));
            rows.Add(new Row(yBot, Ls[n - 1], Rs[n - 1]));
            // wall rows ended without cover above them at the center: the opening is open at the top
            openTop = run1 + 1 < h && !own[run1 + 1];
            if (openTop)
            {
                // For an open top, the top is lowered by a quarter of the top width, at most 0.45,
                // and the removed height is rebuilt as an arch.
                float shave = Math.Min(0.45f, 0.25f * (Rs[n - 1] - Ls[n - 1]));
                float top = yBot - shave;
                while (rows.Count > 2 && rows[rows.Count - 1].Y > top) rows.RemoveAt(rows.Count - 1);
                // bi is the run row at the new top, clamped into the run, and supplies the edges
                // for the added row.
                int bi = Math.Max(0, Math.Min(n - 1, (int)Math.Floor((top - y0) / ps) - run0));
                if (rows[rows.Count - 1].Y < top - 1e-4f) rows.Add(new Row(top, Ls[bi], Rs[bi]));
                CapArch(rows, yBot - rows[rows.Count - 1].Y, 6);
            }
            return rows;
        }

        public static void CapArch(List<Row> rows, float rise, int steps)
        {
            // Rise at most 0.005 or fewer than 2 steps leaves the rows unchanged.
            if (rows.Count == 0 || rise <= 0.005f || steps < 2) return;
            var last = rows[rows.Count - 1];
            float cx = (last.L + last.R) * 0.5f, half = (last.R - last.L) * 0.5f;
            for (int i = 1; i <= steps; i++)
            {
                // Appends steps rows on a quarter ellipse above the last row; e.g. steps 6, i = 3
                // is 45 degrees: y rises 0.707 of rise and the half-width shrinks to 0.707.
                var ang = (double)i / steps * Math.PI * 0.5;
                var y = last.Y + rise * (float)Math.Sin(ang);
                var hx = half * (float)Math.Cos(ang);
                // The final half-width is capped at MaxErrorFraction, 0.002, so the arch closes to
                // nearly a point.
                if (i == steps) hx = Math.Min(hx, MaxErrorFraction);
                rows.Add(new Row(y, cx - hx, cx + hx));
            }
        }

        public static List<Row> Arch(float halfW, float baseY, float springY, float topY,
                                     int steps = 12)
        {
            // Full-width rows at baseY and springY, then a quarter-ellipse arch to topY whose rise
            // is at least 0.01.
            var rows = new List<Row> { new Row(baseY, -halfW, halfW), new Row(springY, -halfW, halfW) };
            var rise = Math.Max(0.01f, topY - springY);
            for (int i = 1; i <= steps; i++)
            {
                double a = (double)i / steps * Math.PI * 0.5;
                float y = springY + rise * (float)Math.Sin(a);
                float half = halfW * (float)Math.Cos(a);
                if (i == steps) half = MaxErrorFraction;
                rows.Add(new Row(y, -half, half));
            }
            return rows;
        }

        public static bool Profile(string prefab, out float halfW, out float baseY,
                                   out float springY, out float topY)
        {
            // Names match case-insensitively and null counts as unknown; unknown names still get a
            // default profile but return false.
            switch ((prefab ?? "").ToLowerInvariant())
            {
                case "portal_wood":
                    halfW = 0.85f; baseY = RelightFloor; springY = 1.9f; topY = 3.0f; return true;
                case "portal_stone":
                case "portal":
                    halfW = 0.90f; baseY = 0.25f; springY = 2.0f; topY = 3.2f; return true;
                default:
                    halfW = 0.80f; baseY = 0.25f; springY = 1.8f; topY = 2.8f; return false;
            }
        }

        public static void Bounds(List<Row> rows, out float x0, out float x1,
                                  out float y0, out float y1)
        {
            // An empty list gives all zeros rather than the MaxValue and MinValue seeds.
            x0 = y0 = float.MaxValue; x1 = y1 = float.MinValue;
            foreach (var r in rows)
            { x0 = Math.Min(x0, r.L); x1 = Math.Max(x1, r.R); y0 = Math.Min(y0, r.Y); y1 = Math.Max(y1, r.Y); }
            if (rows.Count == 0) x0 = x1 = y0 = y1 = 0f;
        }

        public static void Mesh(List<Row> rows, float rim, float rimAlpha,
                                out float[] xy, out float[] alpha, out int[] tris)
        { Mesh(rows, rim, rimAlpha, rimAlpha, out xy, out alpha, out tris); }

        public static void Mesh(List<Row> rows, float rim, float sideAlpha, float topAlpha,
                                out float[] xy, out float[] alpha, out int[] tris)
        {
            int n = rows.Count;
            // Each row gives four vertices: outer left, inner left, inner right, outer right; the
            // arrays are sized even when fewer than two rows give no triangles.
            xy = new float[n * 8]; alpha = new float[n * 4];
            var idx = new List<int>();
            if (n < 2) { tris = idx.ToArray(); return; }
            // yBot is the last row's height, so rows must be ordered with the top row last.
            float yBot = rows[n - 1].Y;
            for (int i = 0; i < n; i++)
            {
                var row = rows[i]; float w = row.R - row.L;
                // The rim band is at most 45% of the row width, so inner vertices never cross on
                // narrow rows.
                float lw = Math.Min(rim, w * 0.45f);
                // t rises from 0 at the last row to 1 one rim distance below it, fading alpha
                // toward topAlpha near the top; e.g. rim 0.1, a row 0.05 below, topAlpha 0.2 gives
                // a0 = 0.6.
                float t = rim <= 0f ? 1f : Clamp01((yBot - row.Y) / rim);
                float a0 = topAlpha + (1f - topAlpha) * t;
                var xs = new[] { row.L, row.L + lw, row.R - lw, row.R };
                float side = Math.Min(sideAlpha, a0);
                var as4 = new[] { side, a0, a0, side };
                for (int k = 0; k < 4; k++)
                {
                    xy[(i * 4 + k) * 2] = xs[k]; xy[(i * 4 + k) * 2 + 1] = row.Y;
                    alpha[i * 4 + k] = as4[k];
                }
            }
            // Each adjacent row pair gives three quads of two triangles, 18 indices.
            for (int i = 0; i < n - 1; i++)
                for (int k = 0; k < 3; k++)
                {
                    int a = i * 4 + k, b = a + 1, c = a + 4, d = c + 1;
                    idx.Add(a); idx.Add(c); idx.Add(b);
                    idx.Add(b); idx.Add(c); idx.Add(d);
                }
            tris = idx.ToArray();
        }

        public static bool Inside(List<Row> rows, float x, float y)
        {
            for (int i = 0; i + 1 < rows.Count; i++)
            {
                var a = rows[i]; var b = rows[i + 1];
                // Segments whose Y does not increase are skipped; inside a segment the edges are
                // interpolated linearly, and edges count as inside.
                if (y < a.Y || y > b.Y || b.Y <= a.Y) continue;
                float t = (y - a.Y) / (b.Y - a.Y);
                float l = a.L + (b.L - a.L) * t, r = a.R + (b.R - a.R) * t;
                if (x >= l && x <= r) return true;
            }
            return false;
        }

        static float Clamp01(float v) { return v < 0f ? 0f : (v > 1f ? 1f : v); }

        public enum Mode { None, Live, Snapshot }
    }

    public static class PortalTripRules
    {
        public enum Wait { Fade, Terrain, Objects, Floor, MinTime }

        public const float PrefetchCloseM = 4f;
        public const float PrefetchCloseEvery = 2.5f;
        public const float PrefetchIdleEvery = 15f;
        public const float LinkEverySeconds = 1f;

        public static List<(int, int)> AreaZones(int near, bool classic)
        {
            var zones = new List<(int, int)>();
            // near is clamped to 0..6.
            near = Math.Max(0, Math.Min(6, near));
            var r = near + 0.5f;
            for (int dz = -near; dz <= near; dz++)
                for (int dx = -near; dx <= near; dx++)
                    if (classic || dx * dx + dz * dz < r * r)
                        zones.Add((dx, dz));
            // Zones are ordered nearest first by squared distance; List.Sort is unstable, so ties
            // have no fixed order.
            zones.Sort((a, b) => (a.Item1 * a.Item1 + a.Item2 * a.Item2)
                .CompareTo(b.Item1 * b.Item1 + b.Item2 * b.Item2));
            return zones;
        }

        public static bool PrefetchDue(bool trip, bool newPortal, float distSq,
                                       float secondsSinceAsk)
        {
            if (float.IsNaN(secondsSinceAsk) || float.IsNaN(distSq)) return false;
            if (trip || newPortal) return secondsSinceAsk >= 1f;
            // NaN inputs never trigger; a trip or new portal asks every second, otherwise every
            // 2.5 s within 4 m (16 is 4 squared) and every 15 s farther out.
            return secondsSinceAsk >= (distSq <= 16f ? PrefetchCloseEvery : PrefetchIdleEvery);
        }

        public static bool LinkAllowed(float secondsSinceLast)
        {
            return !float.IsNaN(secondsSinceLast) && secondsSinceLast >= LinkEverySeconds;
        }

        public static bool PrefetchAllowed(float refToPortalSq, float refToDestSq,
                                           float nearM = 20f,
                                           float arrivedM = 64f)
        {
            // Inputs are squared distances, so the limits are squared too; being near either the
            // portal or the destination is enough.
            return refToPortalSq <= nearM * nearM || refToDestSq <= arrivedM * arrivedM;
        }

        public static int ForceRoom(int queued, int cap = 300)
        {
            // Negative queue counts count as zero and the result never drops below zero.
            return Math.Max(0, cap - Math.Max(0, queued));
        }

        public static Wait Reason(float timer, float minWait, bool activeAreaLoaded,
                                  bool areaReady)
        {
            // Checks run in order: the first 2 s are fade, then terrain, then objects, then
            // minimum time; Floor means all are satisfied.
            if (timer < 2f) return Wait.Fade;
            if (!activeAreaLoaded) return Wait.Terrain;
            if (!areaReady) return Wait.Objects;
            return timer < minWait ? Wait.MinTime : Wait.Floor;
        }

        public static string Summary(float total, float[] waits, int preZones, int preAsks)
        {
            int dom = 0;
            // waits is indexed by Wait order; the largest wait is dominant, ties going to the
            // earlier reason.
            for (int i = 1; i < waits.Length; i++)
                if (waits[i] > waits[dom]) dom = i;
            var parts = new List<string>();
            for (int i = 0; i < waits.Length; i++)
                if (waits[i] >= 0.05f)
                    parts.Add(((Wait)i).ToString().ToLowerInvariant() + " " +
                              waits[i].ToString("0.0", CultureInfo.InvariantCulture) + " s");
            // Waits under 0.05 s are left out, and an empty or all-short array reports nothing.
            var why = waits.Length > 0 && waits[dom] >= 0.05f
                ? ((Wait)dom).ToString().ToLowerInvariant() : "nothing";
            return string.Format(
                "[Portal] trip {0} s (wait reason: {1}; {2}; preloaded {3} zones, " +
                "{4} early-send requests)", total.ToString("0.0", CultureInfo.InvariantCulture),
                why, parts.Count > 0 ? string.Join(", ", parts) : "no waits", preZones, preAsks);
        }

        public static string PinLabel(string tag, bool showUnnamed, string unnamedText = "Portal")
        {
            var text = (tag ?? "").Trim();
            // Blank or null tags give the unnamed text or null; longer tags are cut to 40
            // characters.
            if (text.Length == 0) return showUnnamed ? unnamedText : null;
            return text.Length <= 40 ? text : text.Substring(0, 40);
        }

        public static bool MayPin(bool loadedHere, bool explored)
        {
            return loadedHere || explored;
        }
    }
}
