/*
 * Loads mesh and texture data stored as assembly resources. Get fetches bytes through Resource,
 * parses them with Parse into a Model of LOD levels carried in custom chunks of a PNG file, and
 * caches each result by name, including failures stored as null. ToMesh turns one Lod into a Unity
 * Mesh, and Texture decodes a resource image into a cached Texture2D.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx;
using UnityEngine;
using UnityEngine.Rendering;

namespace Ixrilio.Core;

public static class ArtAsset
{
    public sealed class Model
    {
        public List<Lod> Lods = new();
        /// <summary>
        /// Holds the inflated payloads of hfPx chunks, keyed by their embedded name. If a name
        /// repeats, the last payload wins.
        /// </summary>
        public Dictionary<string, byte[]> Extra = new();
    }

    public sealed class Lod
    {
        public Vector3[] V, N;
        public Vector2[] UV;
        /// <summary>
        /// One byte per vertex each, read straight after the vertex block.
        /// </summary>
        public byte[] G, AO;
        /// <summary>
        /// Parse guarantees the count is a multiple of three and that every index lies in [0,
        /// V.Length).
        /// </summary>
        public int[] I;
    }

    public static byte[] Resource(string file)
    {
        var asm = typeof(ArtAsset).Assembly;
        // Tries the .png name through HfRes first, then falls back to a .jpg manifest resource
        // with the same base name.
        using var s = HfRes.Open(asm,"Ixrilio.assets." + file + ".png")
            ?? asm.GetManifestResourceStream("Ixrilio.assets." + file + ".jpg");
        if (s == null)
            return null;
        var ms = new MemoryStream();
        s.CopyTo(ms);
        return ms.ToArray();
    }

    private static readonly Dictionary<string, Model> cache = new();
    private static readonly object gate = new object();

    public static Model Get(string file)
    {
        lock (gate)
        {
            if (cache.TryGetValue(file, out var m))
                return m;
            try
            {
                m = Parse(Resource(file));
            }
            catch (Exception e)
            {
                Diag.Quiet("ArtAsset:" + file, e);
                m = null;
            }

            // Null results are cached too, so a missing or malformed resource is parsed only once.
            cache[file] = m;
            return m;
        }
    }

    /// <summary>
    /// PNG stores chunk lengths big-endian, so the bytes are assembled most significant first.
    /// </summary>
    private static uint BE(byte[] b, int o)
    {
        return (uint)((b[o] << 24) | (b[o + 1] << 16) | (b[o + 2] << 8) | b[o + 3]);
    }

    public static byte[] Inflate(byte[] z, int off, int len)
    {
        // Skips the two-byte zlib header, because DeflateStream expects raw deflate data.
        using var src = new MemoryStream(z, off + 2, len - 2);
        using var ds = new System.IO.Compression.DeflateStream(src, System.IO.Compression.CompressionMode.Decompress);
        var ms = new MemoryStream();
        ds.CopyTo(ms);
        return ms.ToArray();
    }

    public static Model Parse(byte[] png)
    {
        if (png == null || png.Length < 8 || png[0] != 137 || png[1] != 80)
            return null;
        var mdl = new Model();
        int pos = 8;
        byte[] hfgm = null;
        // Each chunk is a 4-byte length, a 4-byte type, len data bytes and a 4-byte CRC. So a
        // chunk with len 20 at pos 8 is followed by the next one at pos 40. The CRC is never
        // checked.
        while (pos + 12 <= png.Length)
        {
            // A length of 2^31 or more turns negative on the cast and is rejected below.
            int len = (int)BE(png, pos);
            string type = System.Text.Encoding.ASCII.GetString(png, pos + 4, 4);
            if (len < 0 || pos + 12 + len > png.Length)
                return null;
            if (type == "hfGm")
                hfgm = Inflate(png, pos + 8, len);
            else if (type == "hfPx")
            {
                // hfPx data is a one-byte name length nl, then the name, then len - 1 - nl
                // compressed bytes.
                int nl = png[pos + 8];
                string nm = System.Text.Encoding.ASCII.GetString(png, pos + 9, nl);
                mdl.Extra[nm] = Inflate(png, pos + 9 + nl, len - 1 - nl);
            }

            if (type == "IEND")
                break;
            pos += 12 + len;
        }

        if (hfgm == null || hfgm.Length < 8 || hfgm[0] != 'H' || hfgm[1] != 'F' || hfgm[2] != 'G' || hfgm[3] != '1')
            return null;
        using var br = new BinaryReader(new MemoryStream(hfgm));
        // Skips the four tag bytes already checked above.
        br.ReadUInt32();
        int nlod = br.ReadInt32();
        if (nlod < 1 || nlod > 8)
            return null;
        for (int l = 0; l < nlod; l++)
        {
            int nv = br.ReadInt32(), ni = br.ReadInt32();
            // These limits bound the allocations made below.
            if (nv <= 0 || nv > 200000 || ni <= 0 || ni > 1200000 || (ni % 3) != 0)
                return null;
            var d = new Lod { V = new Vector3[nv], N = new Vector3[nv], UV = new Vector2[nv], I = new int[ni] };
            for (int v = 0; v < nv; v++)
            {
                d.V[v] = new Vector3(br.ReadSingle(),br.ReadSingle(),br.ReadSingle());
                d.N[v] = new Vector3(br.ReadSingle(),br.ReadSingle(),br.ReadSingle());
                d.UV[v] = new Vector2(br.ReadSingle(),br.ReadSingle());
            }

            d.G = br.ReadBytes(nv);
            d.AO = br.ReadBytes(nv);
            for (int k = 0; k < ni; k++)
            {
                int ix = br.ReadInt32();
                if (ix < 0 || ix >= nv)
                    return null;
                d.I[k] = ix;
            }

            mdl.Lods.Add(d);
        }

        return mdl;
    }

    public static Mesh ToMesh(Lod d, string name)
    {
        var m = new Mesh
        {
            name = name, indexFormat = d.V.Length > 65000 ? IndexFormat.UInt32 : IndexFormat.UInt16
        };
        m.vertices = d.V;
        m.normals = d.N;
        m.uv = d.UV;
        m.triangles = d.I;
        m.RecalculateBounds();
        // If tangent calculation throws, the exception goes to Diag.Quiet and the mesh is still
        // returned.
        try
        {
            m.RecalculateTangents();
        }
        catch (Exception e)
        {
            Diag.Quiet("ArtAsset:tangents", e);
        }

        return m;
    }

    private static readonly Dictionary<string, Texture2D> texCache = new();

    public static Texture2D Texture(string file, bool linear)
    {
        // A destroyed Unity texture compares equal to null, so a destroyed cached entry is
        // reloaded.
        if (texCache.TryGetValue(file, out var t) && t != null)
            return t;
        var png = Resource(file);
        if (png == null)
            return null;
        t = new Texture2D(2, 2, TextureFormat.RGBA32, true, linear)
        {
            name = "HF_" + file,
            wrapMode = TextureWrapMode.Repeat,
            anisoLevel = 4
        };
        // LoadImage resizes the 2x2 placeholder to the decoded image. On failure nothing is
        // cached, so a later call tries again.
        if (!ImageConversion.LoadImage(t,png))
        {
            UnityEngine.Object.Destroy(t);
            return null;
        }

        t.filterMode = FilterMode.Trilinear;
        texCache[file] = t;
        return t;
    }
}
