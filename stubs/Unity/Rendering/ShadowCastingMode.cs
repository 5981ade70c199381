// Stand-in for UnityEngine.Rendering.ShadowCastingMode (engine): shadow casting of a renderer.
namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off = 0, On = 1 }
}
