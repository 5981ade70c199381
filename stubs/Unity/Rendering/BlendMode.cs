// Stand-in for UnityEngine.Rendering.BlendMode (engine): blend factors, with the engine's numbers (written to material ints).
namespace UnityEngine.Rendering
{
    public enum BlendMode { Zero = 0, One = 1, OneMinusDstAlpha = 8 }
}
