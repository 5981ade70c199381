// Stand-in for UnityEngine.Experimental.Rendering.GraphicsFormat (engine): the pixel formats the stand-in textures use.
namespace UnityEngine.Experimental.Rendering
{
    public enum GraphicsFormat
    {
        None = 0, R8_UNorm, A8_UNorm, R8G8B8_UNorm, R8G8B8_SRGB, R8G8B8A8_UNorm, R8G8B8A8_SRGB, B8G8R8A8_UNorm, B8G8R8A8_SRGB,
        R16G16B16A16_SFloat, RG_BC5_UNorm, RGBA_BC7_UNorm, RGBA_BC7_SRGB
    }
}
