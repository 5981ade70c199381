// Stand-in for UnityEngine.TrailRenderer (engine): a trail drawn behind a moving object (as data only).
namespace UnityEngine
{
    public sealed class TrailRenderer : Renderer
    {
    }
}
