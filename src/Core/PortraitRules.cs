using System;
using System.Collections.Generic;

namespace Ixrilio.Core {

    public static class PortraitRules {

        public const float SafetyScanSeconds = 60f;

        /// <summary>The module prefix used for log lines.</summary>
        public const string Module = "Portrait";

        /// <summary>The crop is resampled to this square first. Other
        ///  players never see the local file; they see <see cref="NetPx"/>.</summary>
        public const int LocalPx = 256;

        /// <summary>The outgoing PNG is exactly this many pixels, always. It must
        ///  not track whatever PNG the local computer prefers.</summary>
        public const int NetPx = 128;

        /// <summary>The smallest PNG a peer may send and the renderer will show —
        ///  the legacy 48px spec.</summary>
        public const int MinNetPx = 48;

        /// <summary>The largest PNG a peer may send; the rate limit bounds
        ///  worst-case bandwidth, so a bigger image buys nothing.</summary>
        public const int MaxNetBytes = 24 * 1024;

        /// <summary>A portrait is sent in pieces of at most this many bytes.</summary>
        public const int ChunkBytes = 8192;
        /// <summary>
        /// Must equal ChunkCount(MaxNetBytes). PartOk rejects a larger count even when the total
        /// itself is allowed.
        /// </summary>
        public const int MaxChunks = 3; // ceil(24 KB / 8 KB)

        /// <summary>Playtest: zooming OUT left a ring of transparency, and
        ///  offsets beyond the source cropped another edge instead of filling
        ///  the first. Only "show everything, centered, no rotation" is
        ///  acceptable, so it is the only thing we can produce.</summary>
        public const int ZoomMin = 100, ZoomMax = 300, ZoomStep = 5;
        public const int OffMin = -100, OffMax = 100, OffStep = 5;

        /// <summary>Launcher/media/system guardrails. Extremely large or absurd
        ///  photos must downsample or fall back, not stall startup or PNG-encode
        ///  on the Unity main thread.</summary>
        public const long MaxSourceBytes = 24L * 1024 * 1024;
        public const int MaxSourcePx = 8192;
        public const int WorkPx = 1024;

        /// <summary>Manifest version written next to the sidecar files.</summary>
        public const int Version = 1;

        /// <summary>Should a watcher pass run: on demand, or a watcher is live
        ///  and the image changed, or the registry rescan interval passed.</summary>
        public static bool ShouldScan(bool force, float now, float nextScan, bool watching, bool changed, float nextSafety) {
            // Force runs a pass even before nextScan.
            if (force) return true;
            if (now < nextScan) return false;
            // With no watcher, every pass after nextScan runs. With one, only a change or the
            // safety time does.
            return watching ? changed || now >= nextSafety : true;
        }

        /// <summary>
        /// Clamps to 100..300 first, then rounds half up to the nearest multiple of 5. For example,
        /// 102 gives 100 and 103 gives 105. Both ends are on the grid, so the result stays in
        /// range.
        /// </summary>
        public static int SnapZoom(int z) {
            z = Math.Max(ZoomMin, Math.Min(ZoomMax, z));
            return (int)Math.Floor((z + ZoomStep / 2.0) / ZoomStep) * ZoomStep;
        }

        /// <summary>Snaps to the stepper grid, which includes negatives.</summary>
        public static int SnapOff(int o) {
            o = Math.Max(OffMin, Math.Min(OffMax, o));
            // The grid starts at OffMin, so the shift rounds half up on that grid. For example, -3
            // gives -5, -2 gives 0 and 97 gives 95. The result always stays within -100..100.
            return (int)Math.Floor((o - OffMin + OffStep / 2.0) / OffStep) * OffStep + OffMin;
        }

        /// <summary>
        /// A square in source pixels. Size 0 means no crop, and Resample returns null for it.
        /// </summary>
        public struct Crop {
            /// <summary>Left edge of the square, in source pixels, FRACTIONAL.
            ///  It must not be rounded: truncating x and y independently drifts
            ///  the off-centre position, and the drift is different in launcher
            ///  and renderer.</summary>
            public double X, Y;
            public double Size;
            public override string ToString() => $"({X:0.##},{Y:0.##}) {Size:0.##}";
        }

        /// <summary>The ONLY crop this mod produces: the largest square that fits
        ///  the source, scaled by zoom, moved along the axes by offset.
        ///  Side = min(w,h)/zoom, pan is (size-side) * (offset+100)/200. No rotation
        ///  exists here or anywhere downstream.</summary>
        public static Crop CropRect(int w, int h, int zoomPct, int offX, int offY) {
            var o = new Crop();
            // A source with no area gives the zero crop, which Resample then refuses.
            if (w <= 0 || h <= 0) return o;
            double z = SnapZoom(zoomPct) / 100.0;
            // Zoom is at least 100%, so side never exceeds min(w,h) and the square never leaves
            // the source. For example, 300% takes a third of the short edge.
            double side = Math.Min(w, h) / z;
            // Maps -100..100 onto 0..1. For example, w=400, h=300, zoom 100 gives side 300 and X =
            // 100*0.5 = 50. X becomes 0 at offX -100 and 100 at +100.
            double ox = (SnapOff(offX) + 100) / 200.0;
            double oy = (SnapOff(offY) + 100) / 200.0;
            o.X = (w - side) * ox;
            o.Y = (h - side) * oy;
            o.Size = side;
            return o;
        }

        /// <summary>
        /// Weights for source pixels First..First+W.Length-1, summing to 1. First may lie outside
        /// the image; callers clamp it.
        /// </summary>
        struct Taps { public int First; public double[] W; }

        /// <summary>Catmull-Rom, a = -0.5: the standard cubic convolution kernel.</summary>
        static double CatRom(double x) {
            x = Math.Abs(x);
            if (x < 1) return 1.5 * x * x * x - 2.5 * x * x + 1;
            if (x < 2) return -0.5 * x * x * x + 2.5 * x * x - 4 * x + 2;
            return 0;
        }

        static Taps[] Weights(double start, double span, int n, int limit) {
            var r = new Taps[n];
            // Source pixels per output texel. A 256 crop into 128 gives 2, so the kernel widens to
            // support 4, about 8 taps. Upscaling keeps scale 1, about 4 taps.
            double box = span / n;
            // A kernel wider than a texel blurs; narrower leaves gaps between
            // taps. Scale the kernel to the footprint when downscaling.
            double scale = Math.Max(1.0, box);
            double support = 2 * scale;
            for (int o = 0; o < n; o++) {
                // Centre of output texel o, in source pixel coordinates.
                double f = start + (o + 0.5) * box - 0.5;
                int first = (int)Math.Floor(f - support) + 1;
                int last = (int)Math.Floor(f + support);
                var wts = new double[last - first + 1];
                double total = 0;
                for (int s = first; s <= last; s++) {
                    double w = CatRom((s - f) / scale);
                    wts[s - first] = w;
                    total += w;
                }
                // A zero total would divide to NaN; fall back to one stable tap.
                if (Math.Abs(total) < 1e-12) {
                    wts = new double[] { 1.0 };
                    // The single tap is clamped into 0..limit-1, so it names a real pixel.
                    first = Math.Max(0, Math.Min(limit - 1, (int)Math.Round(f)));
                    total = 1;
                }
                // Normalising keeps a flat area at exactly its own colour and alpha.
                for (int i = 0; i < wts.Length; i++) wts[i] /= total;
                r[o] = new Taps { First = first, W = wts };
            }
            return r;
        }

        /// <summary>The ONE resampler, used by both the launcher preview and the
        ///  in-game renderer. Separable passes in PREMULTIPLIED alpha with
        ///  Catmull-Rom; taps beyond the image clamp to its edge pixels.
        ///  Rows only the crop touches are visited; extreme zoom visits
        ///  only its narrow band.</summary>
        public static byte[] Resample(byte[] src, int w, int h, bool bottomUp,
                                      Crop c, int n) {
            // An empty, short or zero-size input gives null, never a partial image.
            if (src == null || w <= 0 || h <= 0 || n <= 0 ||
                src.Length < w * h * 4 || c.Size <= 0) return null;
            var tx = Weights(c.X, c.Size, n, w);
            var ty = Weights(c.Y, c.Size, n, h);
            // The vertical taps decide which source rows are needed. Only rows r0..r1, clamped to
            // the image, are filtered horizontally.
            int r0 = int.MaxValue, r1 = int.MinValue;
            foreach (var tp in ty) {
                r0 = Math.Min(r0, tp.First);
                r1 = Math.Max(r1, tp.First + tp.W.Length - 1);
            }
            r0 = Math.Max(0, r0); r1 = Math.Min(h - 1, r1);
            int rows = r1 - r0 + 1;
            // Holds n columns for each visited row, in doubles, so the vertical pass works on
            // unrounded values.
            var mid = new double[rows * n * 4];     // premultiplied RGB + alpha
            for (int sr = 0; sr < rows; sr++) {
                int row = (r0 + sr) * w * 4;         // top-down source row storage
                // The logical row r0+sr counts from the top. Bottom-up storage reads it from the
                // other end.
                if (bottomUp) row = (h - 1 - (r0 + sr)) * w * 4;
                for (int o = 0; o < n; o++) {
                    var tap = tx[o];
                    double a = 0, cr = 0, cg = 0, cb = 0;
                    for (int i = 0; i < tap.W.Length; i++) {
                        // Taps beyond the left or right edge repeat the edge pixel.
                        int sc = Math.Max(0, Math.Min(w - 1, tap.First + i));
                        int p = row + sc * 4;
                        // Colour is weighted by alpha. Without this, the colour of transparent
                        // pixels bleeds into visible ones.
                        double wpa = src[p + 3] / 255.0, ww = tap.W[i];
                        cr += ww * src[p] * wpa;
                        cg += ww * src[p + 1] * wpa;
                        cb += ww * src[p + 2] * wpa;
                        a += ww * wpa;
                    }
                    int m = (sr * n + o) * 4;
                    mid[m] = cr; mid[m + 1] = cg; mid[m + 2] = cb; mid[m + 3] = a;
                }
            }
            var outp = new byte[n * n * 4];
            for (int orow = 0; orow < n; orow++) {
                var tap = ty[orow];
                // Output rows use the same storage order as the source.
                int row = (bottomUp ? n - 1 - orow : orow) * n * 4;
                for (int o = 0; o < n; o++) {
                    double a = 0, cr = 0, cg = 0, cb = 0;
                    for (int i = 0; i < tap.W.Length; i++) {
                        // Clamping to the band is clamping to the image edge, because the band
                        // holds every in-image row a tap reaches.
                        int sr = Math.Max(r0, Math.Min(r1, tap.First + i));
                        int m = ((sr - r0) * n + o) * 4;
                        double ww = tap.W[i];
                        cr += ww * mid[m]; cg += ww * mid[m + 1];
                        cb += ww * mid[m + 2]; a += ww * mid[m + 3];
                    }
                    int p = row + o * 4;
                    // The negative lobes can push alpha below 0 or above 1.
                    a = Math.Max(0, Math.Min(1, a));
                    // Near zero alpha the RGB bytes stay 0 rather than dividing by almost nothing.
                    if (a > 1e-6) {
                        outp[p]     = B(cr / a);
                        outp[p + 1] = B(cg / a);
                        outp[p + 2] = B(cb / a);
                    }
                    outp[p + 3] = B(a * 255.0);
                }
            }
            return outp;
        }

        /// <summary>
        /// Math.Round rounds halves to even, so 2.5 gives 2. Out-of-range values are clamped to
        /// 0..255.
        /// </summary>
        static byte B(double v) => (byte)Math.Max(0, Math.Min(255, (int)Math.Round(v)));

        /// <summary>Fraction of the output pixel (x,y) inside a circle of the
        ///  given radius centred on the canvas: clean 0/1 away from the rim,
        ///  8x8 supersampled inside, so the rim is one blend, not a staircase
        ///  (rubric 3b: a plain in/out test aliases badly at this size).</summary>
        public static double Coverage(int x, int y, int n, double r) {
            double cx = n / 2.0, cy = n / 2.0;
            double d = Math.Sqrt((x + 0.5 - cx) * (x + 0.5 - cx) +
                                 (y + 0.5 - cy) * (y + 0.5 - cy));
            // 0.7072 is just over √2/2. A pixel whose centre is farther than that from the rim
            // lies wholly on one side, so only crossed pixels are supersampled.
            if (d <= r - 0.7072) return 1.0;   // half a diagonal: fully inside
            if (d >= r + 0.7072) return 0.0;   // fully outside
            const int S = 8;
            int hit = 0;
            for (int sy = 0; sy < S; sy++)
                for (int sx = 0; sx < S; sx++) {
                    double dx = x + (sx + 0.5) / S - cx, dy = y + (sy + 0.5) / S - cy;
                    // 64 samples, so rim coverage moves in steps of 1/64.
                    if (dx * dx + dy * dy <= r * r) hit++;
                }
            return hit / (double)(S * S);
        }

        /// <summary>Readability rule: side/2 at canvas centre (2a), so the
        ///  default zoom-100% square fills the disc exactly.</summary>
        public static double Radius(int n) => n / 2.0;

        /// <summary>Circle-masks a top-down RGBA. Outside pixels become fully
        ///  transparent and take the average colour of the rim, so filtering
        ///  at the edge does not pull in a foreign colour; rim pixels get their
        ///  alpha scaled by coverage.</summary>
        public static void ApplyCircle(byte[] rgba, int n, double r = -1) {
            // A null or short buffer is left untouched.
            if (rgba == null || n <= 0 || rgba.Length < n * n * 4) return;
            if (r <= 0) r = Radius(n);
            // Inside-pixel average for the anti-aliased fringe.
            long ar = 0, ag = 0, ab = 0, cnt = 0;
            var cov = new double[n * n];
            for (int y = 0; y < n; y++)
                for (int x = 0; x < n; x++) {
                    double c = Coverage(x, y, n, r);
                    cov[y * n + x] = c;
                    // Only rim pixels more than half covered are averaged. Fully inside pixels do
                    // not count.
                    if (c > 0.5 && c < 1.0) {
                        int i = (y * n + x) * 4;
                        ar += rgba[i]; ag += rgba[i + 1]; ab += rgba[i + 2]; cnt++;
                    }
                }
            // With no such pixel, the fill colour is black. Integer division truncates the
            // average.
            byte fr = cnt > 0 ? (byte)(ar / cnt) : (byte)0;
            byte fg = cnt > 0 ? (byte)(ag / cnt) : (byte)0;
            byte fb = cnt > 0 ? (byte)(ab / cnt) : (byte)0;

            for (int i = 0; i < n * n; i++) {
                int p = i * 4;
                double c = cov[i];
                // Rim pixels keep their colour, and only alpha scales.
                if (c <= 0) { rgba[p] = fr; rgba[p + 1] = fg; rgba[p + 2] = fb; rgba[p + 3] = 0; }
                else if (c < 1) rgba[p + 3] = B(rgba[p + 3] * c);
            }
        }

        /// <summary>In-place bit-depth reduction of an RGBA network portrait.
        ///  Each colour channel is rounded to the nearest of the levels that
        ///  <paramref name="bits"/> bits allow (add half a step, clear the low
        ///  bits), then the top bits are replicated back into the low bits so
        ///  white stays white.
        ///  Alpha is never touched.</summary>
        public static void Posterize(byte[] rgba, int bits) {
            // A depth of 8 or more, or below 1, is a no-op.
            if (rgba == null || bits >= 8 || bits < 1) return;
            int shift = 8 - bits;
            int bias = 1 << (shift - 1);                         // half a quant step
            // The byte cast keeps the low 8 bits. With bits 5 this gives shift 3, bias 4, mask
            // 0xF8.
            int mask = ((byte)(0xFF << shift)) & 0xFF;
            for (int p = 0; p < rgba.Length; p += 4)
                for (int c = 0; c < 3; c++) {
                    int v = rgba[p + c] + bias;                  // round to nearest
                    if (v > 255) v = 255;
                    int q = v & mask;                            // drop low bits
                    // For example, 255 rounds to 248, then 248|7 = 255. 100 gives 104|3 = 107. One
                    // copy of the top bits fills the low bits only when bits is at least 4.
                    rgba[p + c] = (byte)(q | (q >> bits));       // replicate top bits
                }
        }

        /// <summary>Sizes and bit depths to try, in order, for producing
        ///  OUTGOING PNGs under MaxNetBytes, cheapest visible loss first.</summary>
        public static IEnumerable<(int px, int bits)> NetLadder() {
            return ladder;
        }

        /// <summary>
        /// Every size lies in MinNetPx..NetPx, so ValidNetPng accepts each step. Depth never drops
        /// below 5.
        /// </summary>
        static readonly (int px, int bits)[] ladder = {
            (128, 8), (128, 7), (112, 8), (112, 7), (128, 6),
            (96, 8), (112, 6), (96, 7), (96, 6),
            (80, 8), (80, 6), (64, 8), (64, 6), (48, 8), (48, 5)
        };

        /// <summary>FNV-1a over the PNG bytes. Never returns 0, because 0 means
        ///  portrait: none.</summary>
        public static long Hash(byte[] b) {
            // Null and empty input both give 0, meaning no portrait.
            if (b == null || b.Length == 0) return 0;
            unchecked {
                ulong h = 14695981039346656037UL;
                foreach (byte v in b) { h ^= v; h *= 1099511628211UL; }
                long s = (long)h;
                // Folding 0 onto 1 keeps a real hash from reading as none. Such an input then
                // shares a hash with inputs that hash to 1.
                return s == 0 ? 1 : s;
            }
        }

        public static bool IsPngSig(byte[] b) =>
            b != null && b.Length >= 8 &&
            b[0] == 137 && b[1] == 80 && b[2] == 78 && b[3] == 71 &&
            b[4] == 13  && b[5] == 10 && b[6] == 26 && b[7] == 10;

        /// <summary>Structural check of a received portrait: a square 8-bit RGB
        ///  or RGBA PNG, MinNetPx to NetPx wide, no larger than MaxNetBytes. The
        ///  IHDR check is a network defence (legacy spec), NOT a claim that the
        ///  local launcher writes 48px files.
        ///  `why` names the rule that rejected.</summary>
        public static bool ValidNetPng(byte[] b, out int px, out string why) {
            px = 0; why = null;
            // 45 is the smallest PNG: an 8-byte signature, a 25-byte IHDR chunk and a 12-byte IEND
            // chunk.
            if (b == null || b.Length < 45) { why = "too short"; return false; }
            if (b.Length > MaxNetBytes) {
                why = $"too large ({b.Length} bytes, max {MaxNetBytes})"; return false; }
            if (!IsPngSig(b))      { why = "not a PNG"; return false; }
            // The first chunk must be IHDR, with a big-endian length of 13. The four type bytes
            // spell IHDR.
            int n = (b[8] << 24) | (b[9] << 16) | (b[10] << 8) | b[11];
            if (n != 13 || b[12] != 0x49 || b[13] != 0x48 || b[14] != 0x44 || b[15] != 0x52) {
                why = "no IHDR"; return false; }
            // Read as long so that a width with the top bit set stays positive.
            long w = ((long)b[16] << 24) | ((long)b[17] << 16) | ((long)b[18] << 8) | b[19];
            long h = ((long)b[20] << 24) | ((long)b[21] << 16) | ((long)b[22] << 8) | b[23];
            if (w != h)            { why = $"not square ({w}x{h})"; return false; }
            if (w < MinNetPx || w > NetPx) { why = $"bad size ({w} px, allowed {MinNetPx}-{NetPx})"; return false; }
            // Bit depth 8, colour type 2 (RGB) or 6 (RGBA), and compression, filter and interlace
            // all 0.
            bool rgbPaletteNone = b[24] == 8 && (b[25] == 2 || b[25] == 6)
                && b[26] == 0 && b[27] == 0 && b[28] == 0;
            if (!rgbPaletteNone) { why = "unsupported PNG format"; return false; }
            px = (int)w;
            return true;
        }

        /// <summary>
        /// Ceiling division. For example, 24576 gives 3, 8193 gives 2 and 0 gives 0.
        /// </summary>
        public static int ChunkCount(int total) =>
            total <= 0 ? 0 : (total + ChunkBytes - 1) / ChunkBytes;

        /// <summary>Splits into pieces of at most ChunkBytes.</summary>
        public static List<byte[]> Split(byte[] b) {
            var r = new List<byte[]>();
            if (b == null) return r;
            // An empty array gives an empty list. Only the last piece may be short.
            for (int o = 0; o < b.Length; o += ChunkBytes) {
                int n = Math.Min(ChunkBytes, b.Length - o);
                var c = new byte[n];
                Buffer.BlockCopy(b, o, c, 0, n);
                r.Add(c);
            }
            return r;
        }

        /// <summary>Is this (total,index,count,len) a chunk worth accepting.</summary>
        public static bool PartOk(int total, int index, int count, int len) {
            if (total <= 0 || total > MaxNetBytes) return false;
            int need = ChunkCount(total);
            if (count != need || count > MaxChunks || index < 0 || index >= count) return false;
            // Every piece but the last is exactly ChunkBytes. For example, total 20000 gives 3
            // pieces, the last of 20000 - 16384 = 3616 bytes.
            int want = index < count - 1 ? ChunkBytes : total - ChunkBytes * (count - 1);
            return len == want;
        }

        /// <summary>A token bucket. Refills one token per <paramref name="per"/>
        ///  seconds, capped at burst. Returns false when there is no token; the
        ///  caller DROPS the message rather than queueing: a queue is a delay,
        ///  and a delivered portrait must be the NEWEST one.</summary>
        public static bool Take(ref float tokens, ref float last, float now,
                                float burst, float per) {
            // The first call starts the bucket full.
            if (last <= 0 && tokens <= 0) { tokens = burst; last = now; }
            // A clock that runs backwards adds nothing. For example, with per 2, four seconds add
            // 2 tokens, capped at burst.
            tokens = Math.Min(burst, tokens + Math.Max(0, now - last) / per);
            last = now;
            if (tokens < 1f) return false;
            tokens -= 1f;
            return true;
        }

        /// <summary>Which file, out of the user's own portraits folder, is
        ///  "the portrait". The configured name wins; with nothing chosen the
        ///  newest picture wins. Ties break by FILENAME, not by the volume's
        ///  listing order, so a restored backup cannot change which file wins.</summary>
        public static string PickFile(IEnumerable<(string name, DateTime mtime)> files,
                                      string configured) {
            if (files == null) return null;
            string best = null;
            DateTime bestTime = DateTime.MinValue;
            // An empty or blank name means nothing is chosen.
            string want = (configured ?? "").Trim();
            foreach (var f in files) {
                if (!IsPicture(f.name)) continue;
                if (want.Length > 0 &&
                    string.Equals(f.name, want, StringComparison.OrdinalIgnoreCase))
                    return f.name;
                // Equal times keep the ordinally smallest name.
                if (best == null || f.mtime > bestTime ||
                    (f.mtime == bestTime &&
                     string.CompareOrdinal(f.name, best) < 0)) {
                    best = f.name;
                    bestTime = f.mtime;
                }
            }
            return best;
        }

        public static bool IsPicture(string name) {
            if (string.IsNullOrEmpty(name)) return false;
            string lower = name.ToLowerInvariant();
            bool ext = lower.EndsWith(".png") || lower.EndsWith(".jpg") ||
                       lower.EndsWith(".jpeg");
            // Dotfiles are hidden and are most likely editor/OS side-caches.
            return ext && !lower.StartsWith(".");
        }

        /// <summary>Scale a source to fit WorkPx on its long edge (never up),
        ///  so the resample works from an already-shrunk image.</summary>
        public static void WorkSize(int w, int h, out int ww, out int wh) {
            // For example, 4000x3000 scales by 0.256 to 1024x768. Smaller sources keep their size.
            double scale = Math.Min(1.0, WorkPx / (double)Math.Max(1, Math.Max(w, h)));
            ww = Math.Max(1, (int)Math.Round(w * scale));
            // Max(1, …) keeps a very thin edge from rounding to 0. For example, 8192x1 gives
            // 1024x1.
            wh = Math.Max(1, (int)Math.Round(h * scale));
        }

        /// <summary>Reassembles multi-frame portrait deliveries. Keyed by
        ///  (sender, hash): a newer hash from the same sender supersedes the
        ///  incomplete one (the sender uploaded again), and stale jobs expire.</summary>
        public sealed class Assembler {
            sealed class Job {
                public long Sender, Hash;
                public byte[] Buf;
                public bool[] Got;
                public int Left;
                public float Started;
            }
            readonly List<Job> jobs = new List<Job>();

            public const int MaxInFlight = 8;
            public const float Timeout = 30f;
            public int InFlight => jobs.Count;
            public long BytesHeld { get { long n = 0; foreach (var j in jobs) n += j.Buf.Length; return n; } }

            /// <returns>Complete when the portrait just assembled (done non-null).</returns>
            public PartResult Add(long sender, long hash, int total, int index,
                                  int count, byte[] data, float now, out byte[] done) {
                done = null;
                // Expiring first stops a stale job with the same key from absorbing this piece.
                Expire(now);
                if (hash == 0 || data == null || !PartOk(total, index, count, data.Length))
                    return PartResult.Rejected;
                Job j = null;
                foreach (var x in jobs)
                    if (x.Sender == sender && x.Hash == hash) { j = x; break; }
                // The same key with a different total cannot share a buffer, so the old job is
                // dropped.
                if (j != null && j.Buf.Length != total) { jobs.Remove(j); j = null; }
                if (j == null) {
                    // A sender has one portrait; a new hash means a new upload,
                    // so its older half-finished job is replaced.
                    jobs.RemoveAll(x => x.Sender == sender);
                    // The list is in arrival order, so the cap evicts the oldest job.
                    if (jobs.Count >= MaxInFlight) jobs.RemoveAt(0);
                    j = new Job {
                        Sender = sender, Hash = hash, Buf = new byte[total],
                        Got = new bool[count], Left = count, Started = now };
                    jobs.Add(j);
                }
                // A repeat leaves Left unchanged, so it cannot complete a job early.
                if (j.Got[index]) return PartResult.Duplicate;
                // PartOk guarantees the piece ends exactly at its slot or at the end of the
                // buffer.
                Buffer.BlockCopy(data, 0, j.Buf, index * ChunkBytes, data.Length);
                j.Got[index] = true;
                j.Left--;
                if (j.Left > 0) return PartResult.Accepted;
                // The job is removed before the hash check, so a bad assembly is never reused. A
                // resend starts fresh.
                jobs.Remove(j);
                if (Hash(j.Buf) != hash) return PartResult.BadHash;
                done = j.Buf;
                return PartResult.Complete;
            }

            /// <summary>
            /// Also drops jobs that appear to start more than 1 s in the future, so a clock that
            /// moved backwards cannot keep them alive.
            /// </summary>
            public void Expire(float now) =>
                jobs.RemoveAll(x => now - x.Started > Timeout || now < x.Started - 1f);

            /// <summary>Drop every unfinished job.</summary>
            public void Clear() => jobs.Clear();
        }

        public enum PartResult { Rejected, Accepted, Duplicate, Complete, BadHash }
    }
}
