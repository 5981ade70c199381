// Stand-in for UnityEngine.Rendering.LightProbeUsage (engine): light probe use of a renderer.
namespace UnityEngine.Rendering
{
    public enum LightProbeUsage { Off = 0 }
}
