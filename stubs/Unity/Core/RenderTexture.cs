// Stand-in for UnityEngine.RenderTexture (engine): a texture that keeps float pixels written by Graphics.Blit.
using System.Collections.Generic;

namespace UnityEngine
{
    public class RenderTexture : Texture
    {
        internal Color[] m_Pixels;
        static readonly List<RenderTexture> s_Free = new List<RenderTexture>();

        public RenderTexture(int width, int height, int depth) : this(width, height, depth, RenderTextureFormat.Default) { }
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format) : this(width, height, depth, format, RenderTextureReadWrite.Default) { }
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format, RenderTextureReadWrite readWrite)
        {
            m_Width = width;
            m_Height = height;
            this.depth = depth;
            this.format = format;
            m_Pixels = new Color[width * height];
        }

        public static RenderTexture active { get; set; }
        public int depth { get; set; }
        public RenderTextureFormat format { get; set; }
        public int antiAliasing { get; set; } = 1;
        public bool IsCreated() => true;
        public bool Create() => true;
        public void Release() { }

        public static RenderTexture GetTemporary(int width, int height) => GetTemporary(width, height, 0, RenderTextureFormat.Default);
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer) => GetTemporary(width, height, depthBuffer, RenderTextureFormat.Default);
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format) =>
            GetTemporary(width, height, depthBuffer, format, RenderTextureReadWrite.Default);
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format, RenderTextureReadWrite readWrite)
        {
            int i = s_Free.FindIndex(r => r && r.width == width && r.height == height && r.format == format);
            if (i < 0) return new RenderTexture(width, height, depthBuffer, format, readWrite);
            var rt = s_Free[i];
            s_Free.RemoveAt(i);
            return rt;
        }
        public static void ReleaseTemporary(RenderTexture temp)
        {
            if (temp && !s_Free.Contains(temp)) s_Free.Add(temp);
        }

        internal Color GetPixel(int x, int y)
        {
            if (x < 0 || y < 0 || x >= m_Width || y >= m_Height) return Color.clear;
            return m_Pixels[y * m_Width + x];
        }
        internal override Color[] ReadAll() => (Color[])m_Pixels.Clone();
        internal override void CopiedFrom(Object original) => m_Pixels = (Color[])m_Pixels.Clone();
    }
}
