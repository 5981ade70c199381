// Stand-in for UnityEngine.Rendering.CompareFunction (engine): depth test functions, with the engine's numbers (written to material ints).
namespace UnityEngine.Rendering
{
    public enum CompareFunction { Always = 8 }
}
