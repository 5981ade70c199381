// Stand-in for UnityEngine.ParticleSystemStopBehavior (engine).
namespace UnityEngine
{
    public enum ParticleSystemStopBehavior
    {
        StopEmittingAndClear = 0,
        StopEmitting = 1
    }
}
