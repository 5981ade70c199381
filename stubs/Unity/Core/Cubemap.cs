// Stand-in for UnityEngine.Cubemap (engine): six faces of pixels.
namespace UnityEngine
{
    public sealed class Cubemap : Texture
    {
        readonly Color[][] m_Faces = new Color[6][];

        public Cubemap(int width, TextureFormat format, bool mipChain)
        {
            m_Width = m_Height = width;
            for (int i = 0; i < 6; i++) m_Faces[i] = new Color[width * width];
        }

        public void SetPixels(Color[] colors, CubemapFace face)
        {
            if (face < 0) return;
            var f = m_Faces[(int)face];
            for (int i = 0; i < f.Length && i < colors.Length; i++) f[i] = colors[i];
        }
        /// <summary>
        /// Ignores miplevel and writes the base face, unlike Unity, which writes the given mip
        /// level.
        /// </summary>
        public void SetPixels(Color[] colors, CubemapFace face, int miplevel) => SetPixels(colors, face);
        public void Apply() { }
        public void Apply(bool updateMipmaps) { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
    }
}
