// Stand-in for UnityEngine.Texture3D (engine): a volume texture (size only).
namespace UnityEngine
{
    public sealed class Texture3D : Texture
    {
        public int depth { get; }
        public Texture3D(int width, int height, int depth, TextureFormat textureFormat, bool mipChain)
        {
            m_Width = width; m_Height = height; this.depth = depth;
        }
    }
}
