// Stand-in for UnityEngine.CanvasRenderer (engine): the UI element's alpha as data.
namespace UnityEngine
{
    public sealed class CanvasRenderer : Component
    {
        float m_Alpha = 1f;
        public bool cullTransparentMesh { get; set; }
        public float GetAlpha() => m_Alpha;
        public void SetAlpha(float alpha) => m_Alpha = alpha;
    }
}
