/*
 * Decodes a .hfm model into an HfmModel from either the raw bytes or a PNG whose hfMd chunk holds
 * them zlib-compressed. FromPngOrRaw finds the chunk, checks its CRC and inflates it, then hands
 * the result to Parse along with a length kept in the thread-static s_lastLen, because the
 * inflated buffer can be longer than its data. Parse reads the sections strictly in order: header,
 * info, textures, materials, meshes, nodes, colliders. It throws InvalidDataException on any
 * count, index or value outside its checks, or on bytes left over. Count, Str and Floats are the
 * shared low-level readers.
 */
using System;
using System.IO;

namespace Ixrilio.Modules.Knarr;

/// <summary>
/// Decoder for .hfm models, either raw or carried in a PNG chunk.
/// </summary>
public static class HfmReader
{
    /// <summary>The length of the model data last read by <see cref="FromPngOrRaw"/>.</summary>
    [ThreadStatic] private static int s_lastLen;

    /// <summary>A .hfm.png keeps the model in an "hfMd" chunk, zlib-wrapped; the chunk's CRC
    /// covers the chunk type and the stream as it sits in the chunk, not the inflated bytes.
    /// Or the file IS the raw model.</summary>
    public static HfmModel FromPngOrRaw(byte[] file)
    {
        // Twelve bytes is the smallest PNG chunk (length, type, CRC) and also the size of the HFM
        // header of magic, version and reserved word.
        if (file is null || file.Length < 12) throw new InvalidDataException("empty model file");
        byte[]? blob = null;
        // Only the first two signature bytes are tested; a file with any other start is parsed as
        // a raw model.
        if (file[0] == 0x89 && file[1] == (byte)'P') // PNG signature
        {
            // Chunks begin after the 8-byte PNG signature.
            int off = 8;
            while (off + 12 <= file.Length)
            {
                // PNG stores chunk lengths big-endian; a length with its top bit set comes out
                // negative here and is rejected on the next check.
                int len = (file[off] << 24) | (file[off + 1] << 16) | (file[off + 2] << 8) | file[off + 3];
                string type = System.Text.Encoding.ASCII.GetString(file, off + 4, 4);
                // Each chunk takes 12 bytes beyond its data (4 length, 4 type, 4 CRC); for
                // example, a 100-byte chunk at offset 8 needs the file to reach byte 120.
                if (len < 0 || off + 12 + len > file.Length)
                    throw new InvalidDataException("truncated PNG chunk " + type);
                if (type == "hfMd")
                {
                    // CRC32 over the chunk type and the chunk data
                    uint cabove = ((uint)file[off + 8 + len] << 24) | ((uint)file[off + 9 + len] << 16)
                                | ((uint)file[off + 10 + len] << 8) | file[off + 11 + len];
                    // The CRC covers the type and the data, so it starts at off+4 and runs for
                    // len+4 bytes; it is checked on the compressed bytes before inflating.
                    if (Crc32(file, off + 4, len + 4) != cabove) throw new InvalidDataException("model chunk CRC mismatch");
                    blob = Inflate(file, off + 8, len);
                    break;
                }
                // Stopping at IEND means chunks after the image end are never searched.
                if (type == "IEND") break;
                off += 12 + len;
            }
            if (blob is null) throw new InvalidDataException("PNG has no hfMd model chunk");
        }
        else
        {
            blob = file;              // raw .hfm: the whole file is the blob
            // This must be set on the raw path too, because Parse is called with s_lastLen as the
            // blob length; otherwise a length left over from an earlier PNG read on this thread
            // would be used.
            s_lastLen = file.Length;
        }
        return Parse(blob, s_lastLen);

    }

    /// <summary>A zlib stream (RFC 1950) inside a PNG chunk: two header bytes, deflate,
    /// and a four-byte Adler-32 closing it.</summary>
    private static byte[] Inflate(byte[] b, int off, int len)
    {
        // Skips the two zlib header bytes and leaves out the four-byte Adler-32 trailer, since
        // DeflateStream reads raw deflate only; a chunk shorter than six bytes makes this
        // constructor throw.
        using var src = new MemoryStream(b, off + 2, len - 6);
        using var df = new System.IO.Compression.DeflateStream(src, System.IO.Compression.CompressionMode.Decompress);
        // The capacity is only a first guess of three times the compressed size, at least 1 KiB;
        // the stream grows as needed.
        using var dst = new MemoryStream(Math.Max(1024, len * 3));
        df.CopyTo(dst, 1 << 20);
        // GetBuffer returns the whole internal array, which is usually larger than the data
        // written, so the real length is recorded here for Parse.
        s_lastLen = (int)dst.Length;
        return dst.GetBuffer();
    }

    private static uint[]? crcTable;
    /// <summary>PNG's CRC32.</summary>
    private static uint Crc32(byte[] b, int off, int len)
    {
        // The table is built on the first call and reused afterwards.
        if (crcTable is null)
        {   // the whole of PNG CRC32 is this one table, IEEE reflected, computed instead of pasted in
            var t = new uint[256];
            for (uint n = 0; n < 256; n++)
            {
                uint c = n;
                // Reflected form of the IEEE polynomial: shift right, and xor in 0xEDB88320
                // whenever the bit shifted out was set.
                for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xedb88320 ^ (c >> 1) : c >> 1;
                t[n] = c;
            }
            crcTable = t;
        }
        // Standard CRC-32: start from all ones, do one table lookup per byte, and invert the
        // result at the end.
        uint crc = 0xffffffff;
        for (int k = 0; k < len; k++) crc = crcTable[(int)(crc ^ b[off + k]) & 255] ^ (crc >> 8);
        return crc ^ 0xffffffff;
    }
    /// <summary>
    /// For a buffer that holds exactly one model with no spare capacity.
    /// </summary>
    public static HfmModel Parse(byte[] data) => Parse(data, data.Length);

    public static HfmModel Parse(byte[] data, int length)
    {
        // The stream is limited to length bytes, so spare capacity from Inflate is never read, and
        // the trailing-bytes check at the end measures against length.
        var r = new BinaryReader(new MemoryStream(data, 0, length, false), System.Text.Encoding.UTF8);
        // The magic is HFM1 for every version; the format version follows as its own word, and
        // only versions 1 to 3 are accepted.
        if (System.Text.Encoding.ASCII.GetString(r.ReadBytes(4)) != "HFM1")
            throw new InvalidDataException("not an HFM1 model");
        uint version = r.ReadUInt32();
        if (version < 1 || version > 3)
            throw new InvalidDataException("unsupported HFM version " + version);
        r.ReadUInt32(); // reserved

        var m = new HfmModel { Version = (int)version };
        // Count bounds a length by the buffer size plus 64 before ReadBytes allocates, so a
        // corrupt length cannot request a huge array.
        m.Info = System.Text.Encoding.UTF8.GetString(r.ReadBytes(Count(r.ReadUInt32(), data.Length)));

        int texCount = r.ReadUInt16();
        for (int i = 0; i < texCount; i++)
        {
            // Object initializer members run in the order written, and that order is the file's
            // field order.
            var t = new HfmTexture { Name = Str(r), W = r.ReadUInt16(), H = r.ReadUInt16(),
                Format = r.ReadByte(), Mips = r.ReadByte(),
                Linear = r.ReadByte() != 0, Point = r.ReadByte() != 0, Clamp = r.ReadByte() != 0 };
            t.Data = r.ReadBytes(Count(r.ReadUInt32(), data.Length));
            // Format values above 2 are rejected, which matches the layouts ExpectedBytes
            // computes.
            if (t.W == 0 || t.H == 0 || t.Mips == 0 || t.Format > 2) throw new InvalidDataException("bad texture " + t.Name);
            if (t.Data.Length != ExpectedBytes(t)) throw new InvalidDataException(
                $"texture {t.Name}: {t.Data.Length} bytes, expected {ExpectedBytes(t)}");
            m.Textures.Add(t);
        }

        int matCount = r.ReadUInt16();
        for (int i = 0; i < matCount; i++)
        {
            var mat = new HfmMaterial { Name = Str(r) };
            for (int k = 0; k < 4; k++) mat.Color[k] = r.ReadSingle();
            mat.Metallic = r.ReadSingle();
            mat.Smoothness = r.ReadSingle();
            for (int k = 0; k < 3; k++) mat.Emission[k] = r.ReadSingle();
            mat.Albedo = r.ReadInt16();
            mat.Normal = r.ReadInt16();
            mat.MetalSmooth = r.ReadInt16();
            mat.Special = r.ReadByte();
            // Version 1 materials end after Special, so Cutout and Cutoff keep their defaults;
            // below version 3, the HFM3 fields also keep theirs.
            if (version >= 2)
            {   // HFM2 and HFM3 share these fields
                mat.Cutout = (r.ReadByte() & 1) != 0;
                mat.Cutoff = r.ReadSingle();
                // A cutout material needs a cutoff strictly between 0 and 1; the negated form also
                // rejects NaN.
                if (mat.Cutout && !(mat.Cutoff > 0f && mat.Cutoff < 1f))
                    throw new InvalidDataException("material " + mat.Name + " has a bad alpha cutoff " + mat.Cutoff);
            }
            if (version >= 3)
            {   // HFM3
                mat.NormalStrength = r.ReadSingle();
                mat.Occlusion = r.ReadInt16();
                mat.OcclusionStrength = r.ReadSingle();
                mat.EmissionMap = r.ReadInt16();
                mat.EmissionStrength = r.ReadSingle();
                // Written as negated ranges so that NaN strengths fail as well.
                if (!(mat.NormalStrength > 0f && mat.NormalStrength <= 4f) ||
                    !(mat.OcclusionStrength >= 0f && mat.OcclusionStrength <= 1f) ||
                    !(mat.EmissionStrength >= 0f && mat.EmissionStrength <= 100f))
                    throw new InvalidDataException($"material {mat.Name}: bad normal/occlusion/emission strength {mat.NormalStrength}/{mat.OcclusionStrength}/{mat.EmissionStrength}");
            }
            // Negative indices, such as the -1 defaults, pass this check; only an index at or past
            // the texture count is refused.
            foreach (int idx in new[] { mat.Albedo, mat.Normal, mat.MetalSmooth, mat.Occlusion, mat.EmissionMap })
                if (idx >= texCount) throw new InvalidDataException("material " + mat.Name + " references a missing texture");
            m.Materials.Add(mat);
        }

        int meshCount = r.ReadUInt16();
        for (int i = 0; i < meshCount; i++)
        {
            var mesh = new HfmMesh { Name = Str(r) };
            // Each vertex takes 32 bytes (3 position, 3 normal and 2 uv floats), so more than
            // data.Length/32 + 64 vertices cannot fit.
            int vcount = Count(r.ReadUInt32(), data.Length / 32);
            mesh.Pos = Floats(r, vcount * 3);
            mesh.Nrm = Floats(r, vcount * 3);
            mesh.Uv = Floats(r, vcount * 2);
            int subCount = r.ReadUInt16();
            for (int s = 0; s < subCount; s++)
            {
                // Read unsigned, so a submesh material index is never negative, unlike the texture
                // indices.
                int matIdx = r.ReadUInt16();
                if (matIdx >= matCount) throw new InvalidDataException("mesh " + mesh.Name + " uses a missing material");
                int idxCount = Count(r.ReadUInt32(), data.Length / 4);
                if (idxCount % 3 != 0) throw new InvalidDataException("mesh " + mesh.Name + " index count not a multiple of 3");
                var idx = new int[idxCount];
                for (int k = 0; k < idxCount; k++)
                {
                    uint v = r.ReadUInt32();
                    // Indices are checked against this mesh's own vertex count, so each index
                    // times 3 lands inside Pos.
                    if (v >= vcount) throw new InvalidDataException("mesh " + mesh.Name + " index out of range");
                    idx[k] = (int)v;
                }
                mesh.SubMaterial.Add(matIdx);
                mesh.SubIndices.Add(idx);
            }
            // Positions are checked only after the submeshes are read; any NaN, infinity or
            // coordinate beyond ±1000 rejects the whole mesh.
            foreach (float v in mesh.Pos)
                if (float.IsNaN(v) || float.IsInfinity(v) || MathF.Abs(v) > 1000f)
                    throw new InvalidDataException("mesh " + mesh.Name + " has invalid vertices");
            m.Meshes.Add(mesh);
        }

        int nodeCount = r.ReadUInt16();
        for (int i = 0; i < nodeCount; i++)
        {
            var n = new HfmNode { Name = Str(r), Group = Str(r) };
            for (int k = 0; k < 3; k++) n.Pos[k] = r.ReadSingle();
            for (int k = 0; k < 4; k++) n.Rot[k] = r.ReadSingle();
            n.Mesh = r.ReadInt32();
            n.LodMask = r.ReadByte();
            n.Generated = r.ReadByte() != 0;
            // Only mesh indices that are too large are refused; negative values pass.
            if (n.Mesh >= meshCount) throw new InvalidDataException("node " + n.Name + " references a missing mesh");
            m.Nodes.Add(n);
        }

        int colCount = r.ReadUInt16();
        for (int i = 0; i < colCount; i++)
        {
            var c = new HfmCollider { Name = Str(r), Kind = r.ReadByte(), Trigger = r.ReadByte() != 0, Role = Str(r) };
            for (int k = 0; k < 3; k++) c.Center[k] = r.ReadSingle();
            for (int k = 0; k < 4; k++) c.Rot[k] = r.ReadSingle();
            for (int k = 0; k < 3; k++) c.Size[k] = r.ReadSingle();
            // Only kind 1 carries vertex and triangle data; every other kind ends after Size.
            if (c.Kind == 1)
            {
                // Collider mesh counts are capped at 4096 + 64 = 4160 vertices and 4160 triangles,
                // whatever the file size.
                int vc = Count(r.ReadUInt32(), 4096);
                c.Verts = Floats(r, vc * 3);
                int tc = Count(r.ReadUInt32(), 4096);
                c.Tris = new int[tc * 3];
                for (int k = 0; k < tc * 3; k++)
                {
                    uint v = r.ReadUInt32();
                    if (v >= vc) throw new InvalidDataException("collider " + c.Name + " index out of range");
                    c.Tris[k] = (int)v;
                }
            }
            m.Colliders.Add(c);
        }
        // The position must land exactly on the stream length; leftover bytes fail the read.
        if (r.BaseStream.Position != r.BaseStream.Length) throw new InvalidDataException("trailing bytes after the model");
        return m;
    }

    /// <summary>Exact GPU-format byte count for one (unpadded) texture's full mip chain.</summary>
    public static int ExpectedBytes(HfmTexture t)
    {
        // Summed as a long so that a large chain cannot overflow before the int.MaxValue check.
        long total = 0;
        int w = t.W, h = t.H;
        for (int i = 0; i < t.Mips; i++)
        {
            // Format 0 uses 4 bytes per pixel; the others use 16 bytes per 4x4 block, rounding
            // partial blocks up. For 10x6 with 2 mips, RGBA8 gives 240 + 60 = 300 bytes, and the
            // block formats give 3*2*16 + 2*1*16 = 128.
            total += t.Format == 0
                ? (long)w * h * 4 : (long)((w + 3) / 4) * ((h + 3) / 4) * 16;
            // Each mip halves both sides, never going below 1.
            w = Math.Max(1, w / 2); h = Math.Max(1, h / 2);
        }
        if (total > int.MaxValue) throw new InvalidDataException("texture " + t.Name + " is too large");
        return (int)total;
    }

    private static int Count(uint v, int max)
    {
        // The +64 slack lets small counts pass even when max is zero or tiny; Math.Max keeps a
        // negative max from wrapping to a huge uint.
        if (v > (uint)(Math.Max(0, max) + 64)) throw new InvalidDataException("implausible count " + v);
        return (int)v;
    }

    private static string Str(BinaryReader r)
    {
        // A string is a UInt16 byte count followed by that many UTF-8 bytes, so it holds at most
        // 65535 bytes.
        int n = r.ReadUInt16();
        return System.Text.Encoding.UTF8.GetString(r.ReadBytes(n));
    }

    private static float[] Floats(BinaryReader r, int n)
    {
        var bytes = r.ReadBytes(n * 4);
        // ReadBytes returns fewer bytes at the end of the stream instead of throwing, so a short
        // read is turned into an EndOfStreamException here.
        if (bytes.Length != n * 4) throw new EndOfStreamException();
        var f = new float[n];
        Buffer.BlockCopy(bytes, 0, f, 0, bytes.Length);
        return f;
    }
}
