// Stand-in for UnityEngine.SpriteMeshType (engine).
namespace UnityEngine
{
    public enum SpriteMeshType
    {
        FullRect = 0,
        Tight = 1
    }
}
