/*
 * Turns an embedded or on-disk HFZ1 pack into a readable stream. Open tries a plain embedded
 * resource, then an embedded ".hfz" pack, then a disk file whose name FileName derives and whose
 * length and SHA-256 ReadDisk checks against the manifest that Manifest parses once and caches.
 * Unpack validates the header and runs the private LZMA decoder. For image packs, StoredPng then
 * rebuilds a PNG from the raw pixels using stored deflate blocks. s_lock guards the cached
 * manifest and the sets of verified and failed file names, so a failing file is reported once and
 * then refused without further disk access.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;

namespace Ixrilio.Core
{
    /// <summary>
    /// Loader for Ixrilio's own art. Packed assets (.hfz) have this header:
    ///
    ///   magic 'HFZ1' | kind | LZMA props | bytes 6..9 | size i32 at 10 | source MD5 at 14..29
    ///   + LZMA stream (from 30, or 39 for an image: +width,height,channels)
    ///
    /// Embedded resources come first; a packed asset may also sit on disk, where
    /// its length and SHA-256 are checked against the embedded manifest.
    /// </summary>
    public static class HfRes
    {
        /// <summary>
        /// Receives each disk failure message once, prefixed "[Ixrilio] "; anything it throws is
        /// caught and handed to Diag.Quiet, so it cannot break the load.
        /// </summary>
        public static Action<string> OnError;
        /// <summary>
        /// Used by AssetDir only when the assembly location is empty or unavailable; if this is
        /// null too, ReadDisk reports every disk asset as missing.
        /// </summary>
        public static string FallbackDir;
        private const string Prefix = "Ixrilio.assets.";
        private const string ManifestRes = Prefix + "disk-assets.txt";

        /// <summary>
        /// Maps a ".hfz" file name to its first failure message; once a name is here, ReadDisk
        /// returns null with that message and never reads the file again.
        /// </summary>
        private static readonly Dictionary<string, string> s_bad =
            new Dictionary<string, string>(StringComparer.Ordinal);

        /// <summary>
        /// Null until the first Manifest call, then keyed by ".hfz" file name with the expected
        /// byte length and lowercase SHA-256 hex.
        /// </summary>
        private static Dictionary<string, KeyValuePair<long, string>> s_manifest;
        /// <summary>
        /// CRC-32 lookup table, built by Crc on first use.
        /// </summary>
        private static uint[] s_crc;
        /// <summary>
        /// Names whose SHA-256 already matched, so later reads of the same file only compare its
        /// length.
        /// </summary>
        private static readonly HashSet<string> s_ok =
            new HashSet<string>(StringComparer.Ordinal);
        private static readonly object s_lock = new object();

        /// <summary>Null when nothing shipped under that name.</summary>
        public static Stream Open(Assembly asm, string logicalName)
        {
            // A physically embedded resource wins.
            Stream s = asm.GetManifestResourceStream(logicalName);
            // A stream found under the exact name is returned unpacked and as-is; the caller owns
            // and disposes every stream returned here.
            if (s != null) return s;

            using (Stream p = asm.GetManifestResourceStream(logicalName + ".hfz"))
            {
                if (p != null)
                {
                    // The whole pack is read into memory because Unpack needs indexed access to
                    // header fields and the compressed data.
                    byte[] packed = new byte[p.Length];
                    int got = 0, r;
                    while (got < packed.Length && (r = p.Read(packed, got, packed.Length - got)) > 0) got += r;
                    // Read may return fewer bytes than requested, so the loop runs until the
                    // buffer is full or Read returns 0; a shortfall throws instead of unpacking a
                    // partial pack.
                    if (got != packed.Length)
                        throw new InvalidDataException("packed resource truncated: " + logicalName);
                    // The kind is discarded because image packs already come back as complete PNG
                    // bytes; passing false makes the MemoryStream read-only.
                    return new MemoryStream(Unpack(packed, out _), false);
                }
            }
            string err;
            // The error text is not used here since ReadDisk has already reported it; null comes
            // back for names outside Prefix, names absent from the manifest, and files that fail a
            // check.
            byte[] disk = ReadDisk(asm, logicalName, out err);
            return disk == null ? null : (Stream)new MemoryStream(Unpack(disk, out _), false);
        }

        /// <summary>
        /// Disk assets live in an "Ixrilio/assets" folder beside the assembly: a location of
        /// "/game/plugins/Ixrilio.dll" gives "/game/plugins/Ixrilio/assets".
        /// </summary>
        public static string AssetDir(Assembly asm)
        {
            string loc = null;
            // Location can throw or come back empty, for example for an assembly loaded from a
            // byte array; either case falls through to FallbackDir.
            try { loc = asm.Location; } catch (Exception e) { Diag.Quiet("HfRes.AssetDir", e); }
            return string.IsNullOrEmpty(loc)
                ? FallbackDir
                : Path.Combine(Path.Combine(Path.GetDirectoryName(loc), "Ixrilio"), "assets");
        }

        // ---- disk assets ---------------------------------------------------
        // Name, byte length and SHA-256 each asset must have, one per line in
        // Ixrilio.assets.disk-assets.txt. Read on first use and cached.

        public static string[] DiskAssets(Assembly asm)
        {
            Dictionary<string, KeyValuePair<long, string>> s = Manifest(asm);
            string[] names = new string[s.Count];
            s.Keys.CopyTo(names, 0);
            // Ordinal sorting gives a stable order independent of dictionary enumeration, and each
            // call returns a fresh array the caller may change.
            Array.Sort(names, StringComparer.Ordinal);
            return names;
        }

        /// <summary>
        /// Verifies every disk asset named by the manifest against its byte length and SHA-256.
        /// Returns null when all pass, otherwise the failures joined by "; ".
        /// </summary>
        public static string CheckDisk(Assembly asm)
        {
            // Each name goes through the same ReadDisk path as Open, so a file already in s_bad
            // returns its cached message and a file already in s_ok gets only its length checked.
            List<string> bad = new List<string>();
            string[] names = DiskAssets(asm);
            for (int i = 0; i < names.Length; i++)
            {
                string n = names[i], err;
                // Manifest names end in ".hfz". Dropping those 4 characters and adding ".png"
                // builds a logical name that FileName maps back to the same file, so "bee.hfz"
                // becomes "Ixrilio.assets.bee.png" and then "bee.hfz" again.
                if (ReadDisk(asm, Prefix + n.Substring(0, n.Length - 4) + ".png", out err) == null)
                    bad.Add(err ?? n);
            }
            // A null err falls back to the manifest name; this happens when the rebuilt logical
            // name does not map to a manifest entry.
            return bad.Count == 0 ? null : string.Join("; ", bad.ToArray());
        }

        /// <summary>
        /// The dictionary parsed from whichever assembly is passed first is cached and returned for
        /// every later call, whatever assembly is passed then.
        /// </summary>
        private static Dictionary<string, KeyValuePair<long, string>> Manifest(Assembly asm)
        {
            lock (s_lock)
            {
                if (s_manifest != null) return s_manifest;
                Dictionary<string, KeyValuePair<long, string>> m =
                    new Dictionary<string, KeyValuePair<long, string>>(StringComparer.Ordinal);
                // If the manifest resource is absent, an empty dictionary is cached, and no disk
                // asset can load for the rest of the process.
                using (Stream s = asm.GetManifestResourceStream(ManifestRes))
                if (s != null)
                using (StreamReader r = new StreamReader(s))
                {
                    string line;
                    while ((line = r.ReadLine()) != null)
                    {
                        // Fields are split on single spaces, so blank lines and lines with extra
                        // spaces are skipped. "bee.hfz 1234 AB…" stores 1234 and the lowercased
                        // hash to match Hex. A later duplicate name overwrites an earlier one. A
                        // non-numeric length makes long.Parse throw out of Manifest, leaving
                        // s_manifest null so the next call parses again.
                        string[] f = line.Split(' ');
                        if (f.Length != 3) continue;
                        m[f[0]] = new KeyValuePair<long, string>(
                            long.Parse(f[1], CultureInfo.InvariantCulture),
                            f[2].ToLowerInvariant());
                    }
                }
                return s_manifest = m;
            }
        }

        private static string FileName(string logicalName)
        {
            // Only names under Prefix can map to disk, and the extension is replaced.
            // "Ixrilio.assets.icons.bee.png" becomes "icons.bee.hfz".
            if (!logicalName.StartsWith(Prefix, StringComparison.Ordinal)) return null;
            string f = logicalName.Substring(Prefix.Length);
            int dot = f.LastIndexOf('.');
            // Only the last extension is dropped, and only when the dot is not the first
            // character; "Ixrilio.assets.readme" has no dot after the prefix and becomes
            // "readme.hfz".
            if (dot > 0) f = f.Substring(0, dot);
            return f + ".hfz";
        }

        /// <summary>
        /// Validates a disk asset's byte length and SHA-256 hex before it becomes a
        /// stream. The hash of a file is checked once; each failing file is
        /// reported once through OnError.
        /// </summary>
        private static byte[] ReadDisk(Assembly asm, string logicalName, out string err)
        {
            err = null;
            string file = FileName(logicalName);
            if (file == null) return null;
            Dictionary<string, KeyValuePair<long, string>> m = Manifest(asm);
            KeyValuePair<long, string> exp;
            // A name missing from the manifest returns null with err still null, and nothing is
            // reported through OnError.
            if (!m.TryGetValue(file, out exp)) return null;

            // A previously failed file comes back with its original message and no disk access.
            lock (s_lock) if (s_bad.TryGetValue(file, out err)) return null;
            string dir = AssetDir(asm);
            // With no asset directory, the bare file name is used only to build the "missing"
            // message.
            string path = dir == null ? file : Path.Combine(dir, file);
            byte[] b = null;
            try
            {
                if (dir == null || !File.Exists(path))
                    err = "asset file missing: " + path + " (put " + file + " in plugins/Ixrilio/assets next to Ixrilio.dll)";
                else
                {
                    b = File.ReadAllBytes(path);
                    // The cheap length comparison runs before hashing, so a wrong-sized file is
                    // rejected without computing SHA-256.
                    if (b.Length != exp.Key)
                        err = "asset file damaged: " + path + " is " + b.Length.ToString()
                            + " bytes, expected " + exp.Key.ToString();
                    else
                    {
                        bool ready;
                        // The lock is held only for the lookup, so two threads may hash the same
                        // file at once; both add the same name, which the set keeps once.
                        lock (s_lock) ready = s_ok.Contains(file);
                        if (!ready)
                        {
                            string h;
                            using (SHA256 sha = SHA256.Create()) h = Hex(sha.ComputeHash(b));
                            // Hex produces lowercase digits and the manifest value was lowercased
                            // on load, so a plain string comparison is enough.
                            if (h != exp.Value)
                                err = "asset file damaged: " + path + " SHA-256 " + h
                                    + ", expected " + exp.Value;
                            else
                                lock (s_lock) s_ok.Add(file);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Any exception, such as the file vanishing between File.Exists and the read,
                // becomes an "unreadable" message and takes the same report-once path; b is
                // ignored whenever err is set.
                err = "asset file unreadable: " + path + " (" + e.GetType().Name + ": " + e.Message + ")";
            }
            if (err == null) return b;

            lock (s_lock)
            {
                // Checked again under the lock because another thread may have recorded this file
                // since the earlier lookup; only the first one to record it calls OnError.
                if (s_bad.ContainsKey(file)) return null;
                s_bad[file] = err;
            }
            // OnError runs outside the lock, so a handler that loads assets cannot deadlock on
            // s_lock.
            try { if (OnError != null) OnError("[Ixrilio] " + err); }
            catch (Exception e) { Diag.Quiet("HfRes.OnError", e); }
            return null;
        }

        private static string Hex(byte[] h)
        {
            StringBuilder sb = new StringBuilder(h.Length * 2);
            // Two lowercase digits per byte: {0x0A, 0xFF} becomes "0aff".
            for (int i = 0; i < h.Length; i++) sb.Append(h[i].ToString("x2"));
            return sb.ToString();
        }

        /// <summary>Original asset MD5 from an .hfz pack header, for integrity diagnostics.</summary>
        public static string SourceMd5(Assembly asm, string logicalName)
        {
            // Only the 30-byte header of an embedded pack is read; if there is none, the full disk
            // file is used after passing the same validation as Open.
            byte[] h = null;
            using (Stream s = asm.GetManifestResourceStream(logicalName + ".hfz"))
            {
                if (s != null)
                {
                    h = new byte[30];
                    int got = 0, r;
                    while (got < h.Length && (r = s.Read(h, got, h.Length - got)) > 0) got += r;
                    // A resource shorter than the header yields null instead of throwing.
                    if (got != h.Length) return null;
                }
            }
            if (h == null)
            {
                string err;
                byte[] disk = ReadDisk(asm, logicalName, out err);
                if (disk == null || disk.Length < 30) return null;
                h = new byte[30]; Array.Copy(disk, h, 30);
            }
            if (h[0] != 'H' || h[1] != 'F' || h[2] != 'Z' || h[3] != '1') return null;
            StringBuilder sb = new StringBuilder(32);
            // Bytes 14 through 29 are 16 bytes, giving 32 hex characters.
            for (int i = 14; i < 30; i++) sb.Append(h[i].ToString("x2"));
            return sb.ToString();
        }

        // ---- packing -------------------------------------------------------

        /// <summary>
        /// Decodes one packed asset. Any length, version or lzma property mismatch
        /// is a hard error rather than a guess, so a damaged file cannot load as a
        /// texture of plausible size.
        /// </summary>
        public static byte[] Unpack(byte[] b, out int kind)
        {
            if (b == null || b.Length < 30 || b[0] != 'H' || b[1] != 'F' || b[2] != 'Z' || b[3] != '1')
                throw new InvalidDataException("not an HFZ1 pack");
            // Kind 0 returns the decoded bytes unchanged; kind 1 is an image that is turned into a
            // PNG; any other kind throws below.
            kind = b[4];
            int props = b[5];
            // BitConverter reads in the machine's byte order; bytes 6 to 9 are not read here.
            int n = BitConverter.ToInt32(b, 10);
            // 1 << 28 is 268435456, which bounds the output buffer that Lzma.Decode allocates from
            // this value.
            if (n < 0 || n > 1 << 28) throw new InvalidDataException("implausible packed size " + n);
            // bytes 14..29 are the ORIGINAL asset's MD5, kept as a diagnostic so a
            // damaged file can be traced to its source without rebuilding first.
            int off = 30, w = 0, h = 0, ch = 0;
            if (kind == 1)
            {
                if (b.Length < 39) throw new InvalidDataException("truncated image pack");
                w = BitConverter.ToInt32(b, 30); h = BitConverter.ToInt32(b, 34); ch = b[38];
                off = 39;
                // The stated size must equal the pixel count: a 64 by 64 image with 4 channels
                // needs n = 16384.
                if (w <= 0 || h <= 0 || w > 16384 || h > 16384 || (ch != 3 && ch != 4)
                    || (long)w * h * ch != n)
                    throw new InvalidDataException("bad image pack header");
            }
            else if (kind != 0) throw new InvalidDataException("unknown pack kind " + kind);

            byte[] raw = Lzma.Decode(b, off, b.Length - off, props, n);
            return kind == 0 ? raw : StoredPng(raw, w, h, ch);
        }

        /// <summary>
        /// A PNG whose IDAT is carried as stored (BTYPE=00) DEFLATE blocks of up to
        /// 65535 bytes each. The output size is computed in advance and checked
        /// once the file is written.
        /// </summary>
        public static byte[] StoredPng(byte[] px, int w, int h, int ch)
        {
            // Each PNG row holds rs pixel bytes plus one filter byte, so raw is the total size of
            // the uncompressed data.
            int rs = w * ch;
            long raw = (long)(rs + 1) * h;
            // Ceiling division by 65535, the largest stored block: raw = 65536 needs nb = 2.
            int nb = (int)((raw + 0xFFFEL) / 0xFFFFL);
            // The zlib stream is 2 header bytes, the data, 5 header bytes per block and a 4-byte
            // Adler-32. For w = 2, h = 2, ch = 3: rs = 6, raw = 14, nb = 1, z = 25. The output is
            // 45 + 25 + 12 = 82 bytes: signature, IHDR and IDAT framing, data, then IEND.
            long z = 2 + raw + 5L * nb + 4;
            byte[] o = new byte[45 + z + 12];
            int p = 0;
            foreach (byte m in new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }) o[p++] = m;
            // ic remembers where IHDR starts so its CRC can cover the 4 type bytes plus 13 data
            // bytes, 17 in all.
            int ic = p; BE(o, p, 13); p += 4;
            o[p++] = 73; o[p++] = 72; o[p++] = 68; o[p++] = 82;
            BE(o, p, w); p += 4; BE(o, p, h); p += 4;
            // Bit depth 8; colour type 6 (RGBA) for four channels, otherwise 2 (RGB); compression,
            // filter and interlace all 0.
            o[p++] = 8; o[p++] = (byte)(ch == 4 ? 6 : 2); o[p++] = 0; o[p++] = 0; o[p++] = 0;
            BE(o, p, (int)Crc(o, ic + 4, 17)); p += 4;
            // z0 marks the IDAT length so its CRC can later span the type bytes plus z data bytes.
            int z0 = p; BE(o, p, (int)z); p += 4;
            o[p++] = 73; o[p++] = 68; o[p++] = 65; o[p++] = 84;
            // zlib header for deflate with a 32K window and no dictionary; 0x7801 is a multiple of
            // 31, as the header check requires.
            o[p++] = 0x78; o[p++] = 0x01;
            // Adler-32 sums over the uncompressed bytes, filter bytes included; sa starts at 1.
            uint sa = 1, sb = 0;
            // col = -1 means the next byte is a row's filter byte. row and col carry over between
            // blocks, so a block may end mid-row.
            long left = raw; int row = 0, col = -1;
            while (left > 0)
            {
                int len = (int)System.Math.Min(0xFFFFL, left);
                left -= len;
                // BFINAL is set only on the last block; the BTYPE bits stay 00 for stored data.
                o[p++] = (byte)(left == 0 ? 1 : 0);
                // LEN in little-endian order, followed by NLEN, its one's complement, as stored
                // blocks require.
                o[p++] = (byte)len; o[p++] = (byte)(len >> 8);
                o[p++] = (byte)~len; o[p++] = (byte)(~len >> 8);
                while (len > 0)
                {
                    // Filter type 0 leaves row bytes unchanged; for a zero byte sa stays the same
                    // and only sb grows.
                    if (col < 0) { o[p++] = 0; col = 0; len--; sb = (sb + sa) % 65521; continue; }
                    int n = System.Math.Min(len, rs - col);
                    System.Buffer.BlockCopy(px, row * rs + col, o, p, n);
                    for (int i = 0; i < n; i++)
                    {
                        sa += px[row * rs + col + i];
                        if (sa >= 65521) sa -= 65521;
                        sb += sa;
                        // sa stays below 65521, so 1024 additions keep sb under about 67 million,
                        // well inside 32 bits.
                        if ((i & 1023) == 1023) sb %= 65521;   // keeps it inside 32 bits
                    }
                    sb %= 65521;
                    p += n; col += n; len -= n;
                    if (col == rs) { col = -1; row++; }
                }
            }
            // Adler-32 is stored big-endian with sb in the high half.
            BE(o, p, (int)((sb << 16) | sa)); p += 4;
            BE(o, p, (int)Crc(o, z0 + 4, (int)z + 4)); p += 4;
            BE(o, p, 0); p += 4;                               // empty IEND
            o[p++] = 73; o[p++] = 69; o[p++] = 78; o[p++] = 68;
            // The CRC for IEND covers only its 4 type bytes, since the chunk has no data.
            BE(o, p, (int)Crc(o, p - 4, 4)); p += 4;
            // Confirms the precomputed layout matched exactly what was written.
            if (p != o.Length) throw new System.InvalidOperationException("png size mismatch");
            return o;
        }

        private static void BE(byte[] o, int q, int v)
        {
            // PNG stores all integers in big-endian order.
            o[q] = (byte)(v >> 24); o[q + 1] = (byte)(v >> 16); o[q + 2] = (byte)(v >> 8); o[q + 3] = (byte)v;
        }

        /// <summary>CRC-32 with final XOR, exactly as PNG and zlib define it.</summary>
        private static uint Crc(byte[] b, int off, int len)
        {
            uint[] t = s_crc ?? (s_crc = MakeCrc());
            uint c = 0xFFFFFFFFu;
            for (int i = 0; i < len; i++)
                c = t[(int)(c ^ b[off + i]) & 255] ^ (c >> 8);
            return c ^ 0xFFFFFFFFu;
        }

        private static uint[] MakeCrc()
        {
            uint[] t = new uint[256];
            for (uint n = 0; n < 256; n++)
            {
                uint c = n;
                for (int k = 0; k < 8; k++)
                    c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
                t[n] = c;
            }
            return t;
        }

        /// <summary>
        /// LZMA decoder: range coder and probability models as in the LZMA SDK.
        /// </summary>
        private static class Lzma
        {
            private static ushort[] P(int n)
            {
                ushort[] p = new ushort[n];
                // 1024 is half of the 2048 scale used by Rc.Bit, meaning an equal chance for each
                // bit.
                for (int i = 0; i < n; i++) p[i] = 1024;
                return p;
            }

            public static byte[] Decode(byte[] src, int off, int len, int props, int outLen)
            {
                // props packs (pb * 5 + lp) * 9 + lc, so valid values are below 225; 93 gives pb =
                // 2, lp = 0, lc = 3.
                if (props >= 9 * 5 * 5) throw new InvalidDataException("bad LZMA properties");
                int pb = props / 45, lp = (props / 9) % 5, lc = props % 9;
                byte[] d = new byte[outLen];
                // An empty output returns before the range coder reads any input.
                if (outLen == 0) return d;
                Rc rc = new Rc(src, off, len);
                // Tables of 192 entries are 12 states times 16 position slots; the others follow
                // the SDK layout.
                ushort[] isMatch = P(192), isRep = P(12), isRep0 = P(12), isRep1 = P(12), isRep2 = P(12);
                ushort[] isRep0Long = P(192), posSlot = P(256), posSpec = P(128), posAlign = P(16);
                // Each literal context has 0x300 probabilities: 256 for a plain literal and 512
                // for the matched-byte form.
                ushort[] lit = P(0x300 << (lc + lp));
                Len lenC = new Len(), repG = new Len();
                int pm = (1 << pb) - 1, lm = (1 << lp) - 1;
                int state = 0, pos = 0;
                // Distances are stored minus one, so r0 = 0 copies the previous byte.
                uint r0 = 0, r1 = 0, r2 = 0, r3 = 0;
                byte prev = 0;
                while (pos < outLen)
                {
                    int ps = pos & pm;
                    if (rc.Bit(isMatch, (state << 4) + ps) == 0)
                    {
                        // The literal context combines the low lp bits of pos with the top lc bits
                        // of the previous byte.
                        int k = 0x300 * (((pos & lm) << lc) + (prev >> (8 - lc)));
                        int sym = 1;
                        // States 7 and above follow a match, so the byte at distance r0 guides the
                        // decoding until the first bit that differs from it.
                        if (state >= 7)
                        {
                            if (r0 >= (uint)pos) throw new InvalidDataException("LZMA distance out of range");
                            int op = d[pos - (int)r0 - 1];
                            do
                            {
                                int mb = (op >> 7) & 1; op <<= 1;
                                int bit = rc.Bit(lit, k + ((1 + mb) << 8) + sym);
                                sym = (sym << 1) | bit;
                                if (mb != bit) { while (sym < 0x100) sym = (sym << 1) | rc.Bit(lit, k + sym); break; }
                            } while (sym < 0x100);
                        }
                        while (sym < 0x100) sym = (sym << 1) | rc.Bit(lit, k + sym);
                        d[pos++] = prev = (byte)sym;
                        // Literal state transitions: states 0–3 go to 0, states 4–9 drop by 3, and
                        // states 10–11 drop by 6.
                        state = state < 4 ? 0 : state < 10 ? state - 3 : state - 6;
                        continue;
                    }
                    int e;
                    if (rc.Bit(isRep, state) == 1)
                    {
                        if (pos == 0) throw new InvalidDataException("LZMA rep at start");
                        if (rc.Bit(isRep0, state) == 0)
                        {
                            // A short rep copies a single byte from distance r0 and skips the
                            // length decoder.
                            if (rc.Bit(isRep0Long, (state << 4) + ps) == 0)
                            {
                                state = state < 7 ? 9 : 11;
                                if (r0 >= (uint)pos) throw new InvalidDataException("LZMA distance out of range");
                                d[pos] = prev = d[pos - (int)r0 - 1]; pos++; continue;
                            }
                        }
                        else
                        {
                            uint dist;
                            if (rc.Bit(isRep1, state) == 0) dist = r1;
                            else { if (rc.Bit(isRep2, state) == 0) dist = r2; else { dist = r3; r3 = r2; } r2 = r1; }
                            // The chosen distance moves to the front and the ones before it shift
                            // down a place.
                            r1 = r0; r0 = dist;
                        }
                        e = repG.Decode(rc, ps);
                        state = state < 7 ? 8 : 11;
                    }
                    else
                    {
                        // A new match pushes the rep history back; r3's old value is dropped.
                        r3 = r2; r2 = r1; r1 = r0;
                        e = lenC.Decode(rc, ps);
                        state = state < 7 ? 7 : 10;
                        // The slot context uses the length capped at 3, giving separate contexts
                        // for lengths 2, 3, 4 and 5 or more.
                        int ls = e < 4 ? e : 3, slot = rc.Tree(posSlot, ls * 64, 6);
                        if (slot >= 4)
                        {
                            int nb = (slot >> 1) - 1;
                            // Slot 9 gives nb = 3 and base (2 | 1) << 3 = 24, so the distance
                            // falls in 24 to 31.
                            uint dist = (uint)(2 | (slot & 1)) << nb;
                            // Slots below 14 read reverse-tree bits from posSpec; larger slots
                            // read direct bits plus 4 aligned bits.
                            if (slot < 14) dist += (uint)rc.Rev(posSpec, (int)dist - slot - 1, nb);
                            else { dist += rc.Direct(nb - 4) << 4; dist += (uint)rc.Rev(posAlign, 0, 4); }
                            r0 = dist;
                        }
                        else r0 = (uint)slot;
                        // An end marker before outLen bytes makes the final position check throw.
                        if (r0 == 0xFFFFFFFFu) break;     // EOS
                    }
                    e += 2;
                    if (r0 >= (uint)pos) throw new InvalidDataException("LZMA distance out of range");
                    int src2 = pos - (int)r0 - 1;
                    if (e > outLen - pos) throw new InvalidDataException("LZMA data past the stated size");
                    // Copying byte by byte lets the source overlap the destination, so a short
                    // distance repeats a pattern.
                    for (int i = 0; i < e; i++) d[pos++] = d[src2++];
                    prev = d[pos - 1];
                }
                if (pos != outLen) throw new InvalidDataException("LZMA stream ended at " + pos + " of " + outLen + " bytes");
                return d;
            }

            private sealed class Rc
            {
                private readonly byte[] b; private int p, end;
                private uint code, range = 0xFFFFFFFFu;
                public Rc(byte[] b, int off, int len)
                {
                    this.b = b; p = off; end = off + len;
                    // Five bytes prime code; the first byte shifts out of the 32-bit value.
                    for (int i = 0; i < 5; i++) code = (code << 8) | Next();
                }
                private byte Next()
                {
                    // Compressed data ended early.
                    if (p >= end) throw new InvalidDataException("LZMA stream truncated");
                    return b[p++];
                }
                public int Bit(ushort[] pr, int i)
                {
                    // nb is the split point between a 0 and a 1, scaled by the 11-bit probability
                    // v.
                    uint v = pr[i], nb = (range >> 11) * v;
                    int bit;
                    // Each probability moves 1/32 of the way toward the bit just seen.
                    if (code < nb) { range = nb; pr[i] = (ushort)(v + ((2048 - v) >> 5)); bit = 0; }
                    else { range -= nb; code -= nb; pr[i] = (ushort)(v - (v >> 5)); bit = 1; }
                    // Refills whenever range drops below 2^24, keeping 24 to 32 bits of precision.
                    while (range < 0x1000000u) { range <<= 8; code = (code << 8) | Next(); }
                    return bit;
                }
                public uint Direct(int n)
                {
                    uint r = 0;
                    while (n-- > 0)
                    {
                        // t is the sign bit of code - range: 1 when code < range, giving bit 0, in
                        // which case code is left unchanged.
                        range >>= 1; uint t = (code - range) >> 31; code -= range & (t - 1); r = (r << 1) | (1 - t);
                        while (range < 0x1000000u) { range <<= 8; code = (code << 8) | Next(); }
                    }
                    return r;
                }
                public int Tree(ushort[] pr, int off, int bits)
                {
                    int m = 1;
                    for (int i = 0; i < bits; i++) m = (m << 1) + Bit(pr, off + m);
                    // Bits are read most significant first; m starts at 1, so subtracting 1 <<
                    // bits yields 0 to 2^bits - 1.
                    return m - (1 << bits);
                }
                public int Rev(ushort[] pr, int off, int bits)
                {
                    int m = 1, s = 0;
                    // Least significant bit first, for distance fields coded in reverse order.
                    for (int i = 0; i < bits; i++) { int bit = Bit(pr, off + m); m = (m << 1) + bit; s |= bit << i; }
                    return s;
                }
            }

            private sealed class Len
            {
                /// <summary>
                /// low and mid hold 8 three-bit trees each, one per position state, which is why
                /// their offset is ps &lt;&lt; 3.
                /// </summary>
                private readonly ushort[] choice = P(2), low = P(128), mid = P(128), high = P(256);
                public int Decode(Rc rc, int ps)
                {
                    // Lengths 0–7 come from low, 8–15 from mid and 16–271 from high; Decode adds
                    // 2, giving 2 to 273.
                    if (rc.Bit(choice, 0) != 0)
                    {
                        if (rc.Bit(choice, 1) != 0) return 16 + rc.Tree(high, 0, 8);
                        return 8 + rc.Tree(mid, ps << 3, 3);
                    }
                    return rc.Tree(low, ps << 3, 3);
                }
            }
        }
    }
}
