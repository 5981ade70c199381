// Stand-in for UnityEngine.Cubemap (engine): six faces of pixels.
namespace UnityEngine
{
    public sealed class Cubemap : Texture
    {
        readonly Color[][] m_Faces = new Color[6][];
        public TextureFormat format { get; }

        public Cubemap(int width, TextureFormat format, bool mipChain)
        {
            m_Width = m_Height = width;
            this.format = format;
            for (int i = 0; i < 6; i++) m_Faces[i] = new Color[width * width];
        }

        public void SetPixels(Color[] colors, CubemapFace face)
        {
            if (face < 0) return;
            var f = m_Faces[(int)face];
            for (int i = 0; i < f.Length && i < colors.Length; i++) f[i] = colors[i];
        }
        public void SetPixels(Color[] colors, CubemapFace face, int miplevel) => SetPixels(colors, face);
        public Color[] GetPixels(CubemapFace face) => face < 0 ? new Color[0] : (Color[])m_Faces[(int)face].Clone();
        public void Apply() { }
        public void Apply(bool updateMipmaps) { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
    }
}
