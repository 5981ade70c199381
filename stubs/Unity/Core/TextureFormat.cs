// Stand-in for UnityEngine.TextureFormat (engine).
namespace UnityEngine
{
    public enum TextureFormat
    {
        Alpha8 = 1,
        RGB24 = 3,
        RGBA32 = 4,
        ARGB32 = 5,
        RGBAHalf = 17,
        BC5 = 32,
        /// <summary>
        /// Unity numbers BC5 as 27.
        /// </summary>
        BC7 = 25
    }
}
