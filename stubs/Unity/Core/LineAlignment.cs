// Stand-in for UnityEngine.LineAlignment (engine).
namespace UnityEngine
{
    public enum LineAlignment
    {
        View = 0,
        TransformZ = 1
    }
}
