// Stand-in for UnityEngine.ParticleSystemRenderer (engine): render settings as data.
namespace UnityEngine
{
    public sealed class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode { get; set; }
        public Mesh mesh { get; set; }
        public float sortingFudge { get; set; }
        public Material trailMaterial { get; set; }
    }
}
