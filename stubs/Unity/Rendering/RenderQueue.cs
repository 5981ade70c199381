// Stand-in for UnityEngine.Rendering.RenderQueue (engine): render queue positions, with the engine's numbers.
namespace UnityEngine.Rendering
{
    public enum RenderQueue { AlphaTest = 2450 }
}
