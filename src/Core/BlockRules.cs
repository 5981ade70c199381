/*
 * Decides whether a persistent object in a 16-unit cell may be withheld from a peer, and turns a
 * cell's entries and removed ids into a compact packed block. Encode indexes users and prefabs
 * through tables and quantizes positions against the cell corner and a per-block floor height. It
 * packs rotations as smallest-three, then hands the bytes to NetSendRules.Pack. Decode reverses
 * each step and returns null on anything malformed. Sig, Missing and RateOk help compare id sets,
 * classify absent entries and cap events per second.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Ixrilio.Core
{
    // Withhold rule + block wire codec + rate window. Pure functions and tiny value types
    // only. No Unity.

    public static class BlockRules
    {
        public const float Cell = 16f;
        public const int Version = 1;
        public const int MaxEntries = 8192, MaxUsers = 255, MaxPrefabs = 4096, MaxGone = 16384;
        public const float MaxSpanY = 511f;
        public const int MaxPacked = 65536, MaxRawBytes = 524288, RoundBytes = 65536;
        public const float ReleaseTimeout = 20f;
        private const float Span = 15.998f;

        public struct WithholdIn
        {
            public bool Enabled, Persistent, PrefabOk, PeerRefusedPrefab;
            public bool Scaled, Snow, Ashlands, PeerHasIt;
            public long Owner, Peer;
            public bool OwnerConnected, CellFull, CellWoken, CellHot, CellNear, Settled;
        }
        /// <summary>
        /// Any single blocker returns false. Only when none applies does Settled decide the result.
        /// </summary>
        public static bool Withhold(in WithholdIn w)
        {
            if (!w.Enabled || !w.Persistent || !w.PrefabOk || w.PeerRefusedPrefab) return false;
            if (w.Scaled) return false;
            if (w.Snow || w.Ashlands) return false;
            if (w.PeerHasIt) return false;
            if (w.Owner == 0 || !w.OwnerConnected || w.Owner == w.Peer) return false;
            if (w.CellFull || w.CellWoken || w.CellHot || w.CellNear) return false;
            return w.Settled;
        }

        /// <summary>
        /// Cell keys come from SettledRules, so both rule sets address the same grid.
        /// </summary>
        public static long CellOf(float x, float z) => SettledRules.CellOf(x, z);
        public static void CellMin(long k, out float x, out float z) => SettledRules.CellMin(k, out x, out z);

        /// <summary>
        /// The key holds x in its high 32 bits and z in its low 32 bits. z is re-added as uint so
        /// that a negative z cannot sign-extend over x.
        /// </summary>
        public static long Neighbour(long k, int dx, int dz)
        {
            int kx = (int)(k >> 32);
            int kz = (int)unchecked((uint)k);
            return ((long)(kx + dx) << 32) | (uint)(kz + dz);
        }

        /// <summary>
        /// Adds the 3x3 block around k, k itself included; the set drops keys already present.
        /// </summary>
        public static void AddWithNeighbours(long k, HashSet<long> into)
        {
            for (int dx = -1; dx <= 1; dx++)
                for (int dz = -1; dz <= 1; dz++)
                    into.Add(Neighbour(k, dx, dz));
        }

        // Horizontal distance from (px,pz) to the nearest edge or corner of cell k: 0 inside.
        public static float CellDist(long k, float px, float pz)
        {
            CellMin(k, out float cx, out float cz);
            // Per axis, this is the distance outside [cx, cx+Cell] and is zero within it. Example:
            // px 20 with cx 0 gives dx 4.
            float dx = Math.Max(0f, Math.Max(cx - px, px - (cx + Cell)));
            float dz = Math.Max(0f, Math.Max(cz - pz, pz - (cz + Cell)));
            return (float)Math.Sqrt(dx * dx + dz * dz);
        }

        public static bool WakeOk(long k, float px, float pz, float range) => CellDist(k, px, pz) <= range;

        // Order-independent sum over (cell,id), salted with the count for set changes.
        public static ulong Sig(IEnumerable<(long cell, uint id)> ids)
        {
            // Adding the mixed values makes the result independent of enumeration order. A
            // duplicate pair adds twice. An empty input returns the start value unchanged.
            ulong h = 1469598103934665603UL, n = 0;
            foreach (var (cell, id) in ids)
            {
                ulong z = unchecked((ulong)(cell * unchecked((long)0x9e3779b97f4a7c15) ^ (long)(id * 0xc2b2ae3d27d4eb4fUL)));
                z ^= z >> 29; z *= 0xbf58476d1ce4e5b9; z ^= z >> 32;
                h += z; n++;
            }
            return h ^ n;
        }

        public enum Drop { Keep, Release, Gone }
        /// <summary>
        /// An id absent from the new set becomes Gone when it is in the gone set and Release
        /// otherwise. A present id is kept whatever inGone says.
        /// </summary>
        public static Drop Missing(bool inNew, bool inGone) => !inNew ? (inGone ? Drop.Gone : Drop.Release) : Drop.Keep;

        // ── wire format ──────────────────────────────────────────────
        public sealed class Block
        {
            public long Cell;
            public int Version;
            public readonly List<Entry> Entries = new List<Entry>();
            public readonly List<(long user, uint id)> Gone = new List<(long, uint)>();
        }
        public struct Entry { public long User; public uint Id; public int Prefab; public float X, Y, Z, Qx, Qy, Qz, Qw; public byte State; }

        /// <summary>
        /// Q16 maps [min, min+span] onto 0..65535 and clamps values outside it; D16 inverts it.
        /// With Span the step is about 0.00024 units.
        /// </summary>
        static ushort Q16(float v, float min, float span) { double t = (v - min) / span; if (t < 0) t = 0; if (t > 1) t = 1; return (ushort)Math.Round(t * 65535); }
        static float D16(ushort q, float min, float span) => min + q / 65535f * span;

        // Smallest-three with explicit precision allocation.
        public static void PackRot(float x, float y, float z, float w, out byte idx, out short a, out short b, out short c)
        {
            float n = (float)Math.Sqrt(x*x + y*y + z*z + w*w);
            // A zero-length quaternion is replaced by identity before normalizing.
            if (n < 1e-6f) { x = y = z = 0f; w = 1f; n = 1f; }
            x /= n; y /= n; z /= n; w /= n;
            float[] q = { x, y, z, w };
            int big = 0;
            for (int i = 1; i < 4; i++) if (Math.Abs(q[i]) > Math.Abs(q[big])) big = i;
            // Negating all four components gives the same rotation. This makes the dropped largest
            // component non-negative, so UnpackRot can rebuild it as a positive square root.
            if (q[big] < 0) { for (int i = 0; i < 4; i++) q[i] = -q[i]; }
            // Each small component lies in (-1/sqrt 2, 1/sqrt 2); scale to int16 with log2(sqrt2 * 32767) = 15.499 bits.
            const float scale = 46339.535f;
            var s = new short[3]; int d = 0;
            // The three smaller components keep their original order, skipping the largest, and
            // are clamped to ±32767.
            for (int i = 0; i < 4; i++) if (i != big) { s[d++] = (short)Math.Max(-32767, Math.Min(32767, Math.Round(q[i] * scale))); }
            idx = (byte)big; a = s[0]; b = s[1]; c = s[2];
        }
        public static bool UnpackRot(byte idx, short a, short b, short c, out float x, out float y, out float z, out float w)
        {
            x = y = z = 0f; w = 1f;
            // An index above 3 fails and leaves the outputs at identity.
            if (idx > 3) return false;
            float[] q = { ToS(a), ToS(b), ToS(c) };
            float s2 = q[0]*q[0]+q[1]*q[1]+q[2]*q[2];
            if (s2 > 1.0001f) return false; // not a unit vector: smallest-three has no valid encoding here
            // The dropped component comes back from unit length. Max stops a slightly negative
            // remainder when s2 is just above 1 but still within tolerance.
            float big = (float)Math.Sqrt(Math.Max(0f, 1f - s2));
            float[] o = new float[4]; int d = 0;
            for (int i = 0; i < 4; i++) o[i] = i == idx ? big : q[d++];
            x = o[0]; y = o[1]; z = o[2]; w = o[3]; return true;
        }
        // 1/sqrt2 * 1/32767
        static float ToS(short v) => v * 2.1579845e-05f;

        public static byte[] Encode(Block b)
        {
            // A null block, or too many entries or gone ids, gives null instead of bytes.
            if (b == null || b.Entries.Count > MaxEntries || b.Gone.Count > MaxGone) return null;
            var users = new List<long>(); var uidx = new Dictionary<long, int>();
            var names = new List<int>(); var nidx = new Dictionary<int, int>();
            float floor = float.MaxValue, top = float.MinValue;
            foreach (var e in b.Entries)
            {
                // Users and prefabs get table slots in first-seen order, and each entry stores
                // only its slot index.
                if (!uidx.ContainsKey(e.User)) { uidx[e.User] = users.Count; users.Add(e.User); }
                if (!nidx.ContainsKey(e.Prefab)) { nidx[e.Prefab] = names.Count; names.Add(e.Prefab); }
                if (float.IsNaN(e.Y) || float.IsInfinity(e.Y)) return null;
                // Floor and top track the lowest and highest Y. Any NaN or infinite Y rejects the
                // block.
                floor = Math.Min(floor, e.Y); top = Math.Max(top, e.Y);
            }
            if (users.Count > MaxUsers || names.Count > MaxPrefabs) return null;
            // With no entries, floor would stay at float.MaxValue, so both are set to 0.
            if (b.Entries.Count == 0) floor = top = 0f;
            // Y is stored as (Y - floor) * 128 in 16 bits. A 511 span gives 65408, which still
            // fits, at a step of 1/128.
            if (top - floor > MaxSpanY) return null;
            CellMin(b.Cell, out float minX, out float minZ);
            using (var ms = new MemoryStream())
            using (var w = new BinaryWriter(ms))
            {
                // Layout: format byte, cell, version, floor, the user table (byte count then
                // int64s), the prefab table (ushort count then int32s), then 20 bytes per entry,
                // then the gone count with 12 bytes per pair.
                w.Write((byte)1);
                w.Write(b.Cell); w.Write(b.Version); w.Write(floor);
                w.Write((byte)users.Count); foreach (var u in users) w.Write(u);
                w.Write((ushort)names.Count); foreach (var n in names) w.Write(n);
                w.Write((ushort)b.Entries.Count);
                foreach (var e in b.Entries)
                {
                    // An entry lying more than 0.01 outside its cell fails the whole encode.
                    if (e.X < minX - 0.01f || e.X > minX + Cell + 0.01f ||
                        e.Z < minZ - 0.01f || e.Z > minZ + Cell + 0.01f) return null;
                    w.Write((byte)uidx[e.User]); w.Write(e.Id); w.Write((ushort)nidx[e.Prefab]);
                    w.Write(Q16(e.X, minX, Span)); w.Write(Q16(e.Z, minZ, Span));
                    w.Write((ushort)Math.Round((e.Y - floor) * 128f));
                    PackRot(e.Qx, e.Qy, e.Qz, e.Qw, out byte ri, out short a, out short bb, out short cc);
                    // The low two bits hold the rotation index and the next two hold the state,
                    // capped at 2.
                    w.Write((byte)((ri & 3) | (Math.Min(e.State, (byte)2) << 2)));
                    w.Write(a); w.Write(bb); w.Write(cc);
                }
                w.Write((ushort)b.Gone.Count);
                foreach (var g in b.Gone) { w.Write(g.user); w.Write(g.id); }
                w.Flush();
                byte[] packed = NetSendRules.Pack(ms.ToArray());
                // Output larger than MaxPacked is refused rather than sent.
                return packed.Length <= MaxPacked ? packed : null;
            }
        }
        public static Block Decode(byte[] packed, int rawLen)
        {
            // Sizes are bounded before any unpacking happens.
            if (packed == null || packed.Length > MaxPacked || rawLen <= 0 || rawLen > MaxRawBytes) return null;
            byte[] raw = NetSendRules.Unpack(packed, rawLen);
            if (raw == null) return null;
            try
            {
                using (var r = new BinaryReader(new MemoryStream(raw)))
                {
                    // Fields are read in exactly the order Encode writes them. Any format byte
                    // other than 1 fails.
                    if (r.ReadByte() != 1) return null;
                    var b = new Block { Cell = r.ReadInt64(), Version = r.ReadInt32() };
                    float floor = r.ReadSingle();
                    if (float.IsNaN(floor) || float.IsInfinity(floor)) return null;
                    int nu = r.ReadByte();
                    var users = new long[nu]; for (int i = 0; i < nu; i++) users[i] = r.ReadInt64();
                    int ns = r.ReadUInt16(); if (ns > MaxPrefabs) return null;
                    var names = new int[ns]; for (int i = 0; i < ns; i++) names[i] = r.ReadInt32();
                    int ne = r.ReadUInt16(); if (ne > MaxEntries) return null;
                    CellMin(b.Cell, out float cx, out float cz);
                    for (int i = 0; i < ne; i++)
                    {
                        int ui = r.ReadByte(); uint id = r.ReadUInt32(); int nm = r.ReadUInt16();
                        ushort qx = r.ReadUInt16(), qz = r.ReadUInt16(), dy = r.ReadUInt16();
                        byte ri = r.ReadByte();
                        short a = r.ReadInt16(), bb = r.ReadInt16(), cc = r.ReadInt16();
                        // Table indexes are checked only after the whole entry is read. A state
                        // above 2 or an invalid rotation also rejects the block.
                        if (ui >= nu || nm >= ns) return null;
                        if ((ri >> 2) > 2) return null;
                        if (!UnpackRot((byte)(ri & 3), a, bb, cc, out float qxx, out float qyy, out float qzz, out float qww)) return null;
                        b.Entries.Add(new Entry { User = users[ui], Id = id, Prefab = names[nm],
                            X = D16(qx, cx, Span), Z = D16(qz, cz, Span), Y = floor + dy / 128f,
                            Qx = qxx, Qy = qyy, Qz = qzz, Qw = qww, State = (byte)(ri >> 2) });
                    }
                    int ng = r.ReadUInt16(); if (ng > MaxGone) return null;
                    for (int i = 0; i < ng; i++) b.Gone.Add((r.ReadInt64(), r.ReadUInt32()));
                    // Leftover bytes after the gone list reject the block. Input that ends early
                    // throws in the reader, and the catch returns null.
                    return r.BaseStream.Position == raw.Length ? b : null;
                }
            }
            catch (Exception error) { Diag.Quiet("BlockRules:182", error); return null; }
        }

        /// <summary>
        /// Reads the last four bytes as a little-endian int. Returns -1 for null input or input
        /// shorter than 18 bytes.
        /// </summary>
        public static int RawLength(byte[] packed) =>
            packed == null || packed.Length < 18 ? -1 :
            packed[packed.Length-4] | packed[packed.Length-3] << 8 |
            packed[packed.Length-2] << 16 | packed[packed.Length-1] << 24;

        // ── rate window ──────────────────────────────────────────────
        // One-second window, reset when it has lapsed.
        public static bool RateOk(ref float windowStart, ref int count, float now, int perSecond)
        {
            // The window restarts once a full second has passed since windowStart. A refused call
            // does not raise count. Example: with perSecond 3, the fourth call in a window is
            // refused.
            if (now - windowStart >= 1f) { windowStart = now; count = 0; }
            if (count >= perSecond) return false;
            count++;
            return true;
        }
    }
}
