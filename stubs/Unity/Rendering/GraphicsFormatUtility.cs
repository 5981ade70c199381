// Stand-in for UnityEngine.Experimental.Rendering.GraphicsFormatUtility (engine): format lookups (bytes per pixel, or per 4x4 block when compressed).
namespace UnityEngine.Experimental.Rendering
{
    public static class GraphicsFormatUtility
    {
        public static GraphicsFormat GetGraphicsFormat(TextureFormat format, bool isSRGB)
        {
            switch (format)
            {
                case TextureFormat.Alpha8: return GraphicsFormat.A8_UNorm;
                case TextureFormat.RGB24: return isSRGB ? GraphicsFormat.R8G8B8_SRGB : GraphicsFormat.R8G8B8_UNorm;
                case TextureFormat.RGBA32: return isSRGB ? GraphicsFormat.R8G8B8A8_SRGB : GraphicsFormat.R8G8B8A8_UNorm;
                case TextureFormat.ARGB32: return isSRGB ? GraphicsFormat.B8G8R8A8_SRGB : GraphicsFormat.B8G8R8A8_UNorm;
                case TextureFormat.RGBAHalf: return GraphicsFormat.R16G16B16A16_SFloat;
                case TextureFormat.BC5: return GraphicsFormat.RG_BC5_UNorm;
                case TextureFormat.BC7: return isSRGB ? GraphicsFormat.RGBA_BC7_SRGB : GraphicsFormat.RGBA_BC7_UNorm;
                // Every other texture format gives None here, while the engine maps many more of
                // them.
                default: return GraphicsFormat.None;
            }
        }

        public static bool IsCompressedFormat(GraphicsFormat format) =>
            format == GraphicsFormat.RG_BC5_UNorm || format == GraphicsFormat.RGBA_BC7_UNorm || format == GraphicsFormat.RGBA_BC7_SRGB;

        public static uint GetBlockSize(GraphicsFormat format)
        {
            switch (format)
            {
                case GraphicsFormat.R8_UNorm: case GraphicsFormat.A8_UNorm: return 1;
                case GraphicsFormat.R8G8B8_UNorm: case GraphicsFormat.R8G8B8_SRGB: return 3;
                case GraphicsFormat.R16G16B16A16_SFloat: return 8;
                case GraphicsFormat.RG_BC5_UNorm: case GraphicsFormat.RGBA_BC7_UNorm: case GraphicsFormat.RGBA_BC7_SRGB: return 16;
                case GraphicsFormat.None: return 0;
                default: return 4;
            }
        }
    }
}
