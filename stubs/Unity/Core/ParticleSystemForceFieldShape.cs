// Stand-in for UnityEngine.ParticleSystemForceFieldShape (engine).
namespace UnityEngine
{
    public enum ParticleSystemForceFieldShape
    {
        Sphere = 0,
        Hemisphere = 1,
        Cylinder = 2,
        Box = 3
    }
}
