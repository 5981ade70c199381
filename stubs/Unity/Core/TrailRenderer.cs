// Stand-in for UnityEngine.TrailRenderer (engine): trail settings as data.
namespace UnityEngine
{
    public sealed class TrailRenderer : Renderer
    {
        public float time { get; set; } = 5f;
        public float widthMultiplier { get; set; } = 1f;
        public bool emitting { get; set; } = true;
        public void Clear() { }
    }
}
