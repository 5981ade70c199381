// Stand-in for UnityEngine.ParticleSystemShapeType (engine).
namespace UnityEngine
{
    /// <summary>
    /// Unity defines more shape types.
    /// </summary>
    public enum ParticleSystemShapeType
    {
        Sphere = 0,
        Hemisphere = 2,
        Cone = 4,
        Box = 5,
        Circle = 10,
        Edge = 12
    }
}
