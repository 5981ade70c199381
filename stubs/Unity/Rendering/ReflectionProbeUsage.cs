// Stand-in for UnityEngine.Rendering.ReflectionProbeUsage (engine): reflection probe use of a renderer.
namespace UnityEngine.Rendering
{
    public enum ReflectionProbeUsage { Off = 0 }
}
