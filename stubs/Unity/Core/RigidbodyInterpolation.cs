// Stand-in for UnityEngine.RigidbodyInterpolation (engine).
namespace UnityEngine
{
    public enum RigidbodyInterpolation
    {
        None = 0,
        Interpolate = 1,
        Extrapolate = 2
    }
}
