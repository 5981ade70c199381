// Stand-in for UnityEngine.Rendering.CullMode (engine): face culling, with the engine's numbers (written to material ints).
namespace UnityEngine.Rendering
{
    public enum CullMode { Off = 0 }
}
