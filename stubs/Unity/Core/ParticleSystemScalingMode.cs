// Stand-in for UnityEngine.ParticleSystemScalingMode (engine).
namespace UnityEngine
{
    public enum ParticleSystemScalingMode
    {
        Hierarchy = 0,
        Local = 1,
        Shape = 2
    }
}
