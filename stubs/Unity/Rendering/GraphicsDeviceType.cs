// Stand-in for UnityEngine.Rendering.GraphicsDeviceType (engine): graphics API; the stand-in has no GPU, so Null is the only (and default) value.
namespace UnityEngine.Rendering
{
    public enum GraphicsDeviceType { Null = 0 }
}
