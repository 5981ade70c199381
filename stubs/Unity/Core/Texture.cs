// Stand-in for UnityEngine.Texture (engine): size and sampling settings.
namespace UnityEngine
{
    public class Texture : Object
    {
        internal int m_Width, m_Height;

        public virtual int width { get => m_Width; set => m_Width = value; }
        public virtual int height { get => m_Height; set => m_Height = value; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get => wrapModeU; set { wrapModeU = value; wrapModeV = value; } }
        public TextureWrapMode wrapModeU { get; set; }
        public TextureWrapMode wrapModeV { get; set; }
        public int anisoLevel { get; set; } = 1;
        public float mipMapBias { get; set; }
        public virtual int mipmapCount => 1;
        public bool isReadable { get; internal set; } = true;
        public static ulong currentTextureMemory { get; internal set; }

        // Pixels as float colours, row by row from the bottom; null where the texture holds none.
        internal virtual Color[] ReadAll() => null;
    }
}
