// Stand-in for UnityEngine.Texture2D (engine): pixels kept on the CPU in the texture's own byte layout.
using System;
using Unity.Collections;
using UnityEngine.Experimental.Rendering;

namespace UnityEngine
{
    public class Texture2D : Texture
    {
        internal byte[] m_Data;
        int m_MipCount = 1;
        bool m_Linear;
        public TextureFormat format { get; private set; }

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true, false) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            m_Linear = linear;
            Init(width, height, textureFormat, mipChain);
        }

        public Texture2D(int width, int height, TextureFormat textureFormat, int mipCount, bool linear)
        {
            m_Linear = linear;
            Init(width, height, textureFormat, mipCount != 1);
            if (mipCount > 0) m_MipCount = Math.Min(m_MipCount, mipCount);
        }
        public Texture2D(int width, int height, GraphicsFormat format, TextureCreationFlags flags)
        {
            Init(width, height, ToTextureFormat(format), (flags & TextureCreationFlags.MipChain) != 0);
        }
        static TextureFormat ToTextureFormat(GraphicsFormat f)
        {
            foreach (TextureFormat t in Enum.GetValues(typeof(TextureFormat)))
                if (GraphicsFormatUtility.GetGraphicsFormat(t, false) == f || GraphicsFormatUtility.GetGraphicsFormat(t, true) == f) return t;
            return TextureFormat.RGBA32;
        }
        public GraphicsFormat graphicsFormat => GraphicsFormatUtility.GetGraphicsFormat(format, !m_Linear);

        void Init(int w, int h, TextureFormat fmt, bool mipChain)
        {
            m_Width = Math.Max(1, w);
            m_Height = Math.Max(1, h);
            format = fmt;
            m_MipCount = mipChain ? 1 + (int)Math.Floor(Math.Log(Math.Max(m_Width, m_Height), 2)) : 1;
            m_Data = new byte[m_Width * m_Height * BytesPerPixel(fmt)];
        }

        public override int mipmapCount => m_MipCount;

        static Texture2D s_White;
        public static Texture2D whiteTexture
        {
            get
            {
                if (s_White == null)
                {
                    s_White = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = "UnityWhite" };
                    var px = new Color32[16];
                    for (int i = 0; i < px.Length; i++) px[i] = new Color32(255, 255, 255, 255);
                    s_White.SetPixels32(px);
                }
                return s_White;
            }
        }

        static int BytesPerPixel(TextureFormat f)
        {
            switch (f)
            {
                case TextureFormat.Alpha8: return 1;
                case TextureFormat.RGB24: return 3;
                case TextureFormat.RGBAHalf: return 8;
                // Compressed formats such as BC5 and BC7 fall back to four bytes per pixel read as
                // RGBA, while Unity keeps them in their block-compressed layout.
                default: return 4;
            }
        }

        Color Get(int i)
        {
            int b = BytesPerPixel(format), o = i * b;
            switch (format)
            {
                case TextureFormat.Alpha8: return new Color(1f, 1f, 1f, m_Data[o] / 255f);
                case TextureFormat.RGB24: return new Color(m_Data[o] / 255f, m_Data[o + 1] / 255f, m_Data[o + 2] / 255f, 1f);
                case TextureFormat.ARGB32: return new Color(m_Data[o + 1] / 255f, m_Data[o + 2] / 255f, m_Data[o + 3] / 255f, m_Data[o] / 255f);
                case TextureFormat.RGBAHalf:
                    return new Color(HalfToFloat(m_Data, o), HalfToFloat(m_Data, o + 2), HalfToFloat(m_Data, o + 4), HalfToFloat(m_Data, o + 6));
                default: return new Color(m_Data[o] / 255f, m_Data[o + 1] / 255f, m_Data[o + 2] / 255f, m_Data[o + 3] / 255f);
            }
        }
        void Set(int i, Color c)
        {
            int b = BytesPerPixel(format), o = i * b;
            Color32 c32 = c;
            switch (format)
            {
                case TextureFormat.Alpha8: m_Data[o] = c32.a; break;
                case TextureFormat.RGB24: m_Data[o] = c32.r; m_Data[o + 1] = c32.g; m_Data[o + 2] = c32.b; break;
                case TextureFormat.ARGB32: m_Data[o] = c32.a; m_Data[o + 1] = c32.r; m_Data[o + 2] = c32.g; m_Data[o + 3] = c32.b; break;
                case TextureFormat.RGBAHalf:
                    FloatToHalf(c.r, m_Data, o); FloatToHalf(c.g, m_Data, o + 2); FloatToHalf(c.b, m_Data, o + 4); FloatToHalf(c.a, m_Data, o + 6);
                    break;
                default: m_Data[o] = c32.r; m_Data[o + 1] = c32.g; m_Data[o + 2] = c32.b; m_Data[o + 3] = c32.a; break;
            }
        }
        static float HalfToFloat(byte[] d, int o)
        {
            int h = d[o] | (d[o + 1] << 8);
            int sign = (h >> 15) & 1, exp = (h >> 10) & 31, man = h & 1023;
            float v = exp == 0 ? man / 1024f * (float)Math.Pow(2, -14) : exp == 31 ? float.PositiveInfinity : (1f + man / 1024f) * (float)Math.Pow(2, exp - 15);
            return sign != 0 ? -v : v;
        }
        static void FloatToHalf(float f, byte[] d, int o)
        {
            int sign = f < 0f ? 0x8000 : 0;
            f = Math.Abs(f);
            int h;
            if (f >= 65504f) h = 0x7BFF;
            else if (f < 6.1035156e-05f) h = (int)Math.Round(f / 5.9604645e-08f);
            else
            {
                int exp = (int)Math.Floor(Math.Log(f, 2));
                int man = (int)Math.Round((f / Math.Pow(2, exp) - 1.0) * 1024.0);
                if (man == 1024) { man = 0; exp++; }
                h = ((exp + 15) << 10) | man;
            }
            h |= sign;
            d[o] = (byte)h;
            d[o + 1] = (byte)(h >> 8);
        }

        internal override Color[] ReadAll() => GetPixels();

        public Color GetPixel(int x, int y)
        {
            // Out-of-range coordinates are always clamped here, while Unity clamps or repeats them
            // according to the texture's wrap mode.
            x = Mathf.Clamp(x, 0, m_Width - 1);
            y = Mathf.Clamp(y, 0, m_Height - 1);
            return Get(y * m_Width + x);
        }
        public void SetPixel(int x, int y, Color color)
        {
            if (x < 0 || y < 0 || x >= m_Width || y >= m_Height) return;
            Set(y * m_Width + x, color);
        }
        public Color[] GetPixels() => GetPixels(0, 0, m_Width, m_Height);
        /// <summary>
        /// This overload ignores the mip level and reads level 0, because no smaller levels are
        /// stored; Unity reads the level asked for.
        /// </summary>
        public Color[] GetPixels(int miplevel) => GetPixels();
        public Color[] GetPixels(int x, int y, int blockWidth, int blockHeight)
        {
            var r = new Color[blockWidth * blockHeight];
            for (int j = 0; j < blockHeight; j++)
                for (int i = 0; i < blockWidth; i++) r[j * blockWidth + i] = GetPixel(x + i, y + j);
            return r;
        }
        public void SetPixels(Color[] colors) => SetPixels(0, 0, m_Width, m_Height, colors);
        /// <summary>
        /// Here the mip level is ignored and level 0 is written, while Unity writes the level asked
        /// for.
        /// </summary>
        public void SetPixels(Color[] colors, int miplevel) => SetPixels(colors);
        public void SetPixels(int x, int y, int blockWidth, int blockHeight, Color[] colors)
        {
            for (int j = 0; j < blockHeight; j++)
                for (int i = 0; i < blockWidth; i++) SetPixel(x + i, y + j, colors[j * blockWidth + i]);
        }
        public Color32[] GetPixels32()
        {
            var c = GetPixels();
            var r = new Color32[c.Length];
            for (int i = 0; i < c.Length; i++) r[i] = c[i];
            return r;
        }
        public Color32[] GetPixels32(int miplevel) => GetPixels32();
        public void SetPixels32(Color32[] colors)
        {
            for (int i = 0; i < colors.Length && i < m_Width * m_Height; i++) Set(i, colors[i]);
        }
        public void SetPixels32(Color32[] colors, int miplevel) => SetPixels32(colors);
        public void SetPixels32(int x, int y, int blockWidth, int blockHeight, Color32[] colors)
        {
            for (int j = 0; j < blockHeight; j++)
                for (int i = 0; i < blockWidth; i++) SetPixel(x + i, y + j, colors[j * blockWidth + i]);
        }

        /// <summary>
        /// Apply does nothing here, while Unity uploads the pixels to the GPU and, when asked,
        /// rebuilds the smaller mip levels.
        /// </summary>
        public void Apply() { }
        public void Apply(bool updateMipmaps) { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { if (makeNoLongerReadable) isReadable = false; }
        /// <summary>
        /// Compression does nothing here: the format and bytes stay as they are, while Unity
        /// converts the texture to a compressed format.
        /// </summary>
        public void Compress(bool highQuality) { }

        public bool Reinitialize(int width, int height) { Init(width, height, format, m_MipCount > 1); return true; }
        public bool Reinitialize(int width, int height, TextureFormat format, bool hasMipMap) { Init(width, height, format, hasMipMap); return true; }

        // A byte view shares the texture's own data, so writes through it land in the texture.
        public NativeArray<T> GetPixelData<T>(int mipLevel) where T : struct
        {
            if (typeof(T) == typeof(byte)) return new NativeArray<T>((T[])(object)m_Data);
            // Other element types get a copy here, so writes to it do not reach the texture, while
            // Unity's array is a view of the texture's memory.
            var a = new T[m_Data.Length / System.Runtime.InteropServices.Marshal.SizeOf<T>()];
            Buffer.BlockCopy(m_Data, 0, a, 0, a.Length * System.Runtime.InteropServices.Marshal.SizeOf<T>());
            return new NativeArray<T>(a);
        }
        public byte[] GetRawTextureData() => (byte[])m_Data.Clone();
        // The raw data holds every mip level, largest first; only level 0 is kept here.
        public void LoadRawTextureData(byte[] data)
        {
            int need = 0;
            for (int i = 0, w = m_Width, h = m_Height; i < m_MipCount; i++, w = Math.Max(1, w / 2), h = Math.Max(1, h / 2))
                need += w * h * BytesPerPixel(format);
            if (data == null || data.Length < need) throw new UnityException("LoadRawTextureData: not enough data provided (will result in overread).");
            Buffer.BlockCopy(data, 0, m_Data, 0, m_Data.Length);
        }
        // Sets one mip level's pixels; level 0 is kept here, the smaller ones come from Apply.
        public void SetPixelData<T>(T[] data, int mipLevel, int sourceDataStartIndex = 0) where T : struct
        {
            if (mipLevel != 0) return;
            int size = System.Runtime.InteropServices.Marshal.SizeOf<T>();
            if (data == null || (data.Length - sourceDataStartIndex) * size < m_Data.Length) throw new UnityException("SetPixelData: not enough data provided (will result in overread).");
            Buffer.BlockCopy(data, sourceDataStartIndex * size, m_Data, 0, m_Data.Length);
        }

        // Copies from RenderTexture.active (or nothing when none is active) into this texture at (destX, destY).
        public void ReadPixels(Rect source, int destX, int destY) => ReadPixels(source, destX, destY, true);
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps)
        {
            var rt = RenderTexture.active;
            if (rt == null) return;
            for (int j = 0; j < (int)source.height; j++)
                for (int i = 0; i < (int)source.width; i++)
                    SetPixel(destX + i, destY + j, rt.GetPixel((int)source.x + i, (int)source.y + j));
        }

        internal void CopyFrom(Texture2D src)
        {
            format = src.format;
            m_Width = src.m_Width;
            m_Height = src.m_Height;
            m_MipCount = src.m_MipCount;
            m_Data = (byte[])src.m_Data.Clone();
        }
    }
}
