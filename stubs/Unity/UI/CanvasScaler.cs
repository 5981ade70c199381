// Stand-in for UnityEngine.UI.CanvasScaler (engine): plain scaling settings.
namespace UnityEngine.UI
{
    public class CanvasScaler : MonoBehaviour
    {
        public enum ScaleMode { ConstantPixelSize = 0, ScaleWithScreenSize = 1 }

        public ScaleMode uiScaleMode { get; set; }
        public Vector2 referenceResolution { get; set; } = new Vector2(800f, 600f);
        public float matchWidthOrHeight { get; set; }
        /// <summary>
        /// Kept as set; no canvas scales here.
        /// </summary>
        public float scaleFactor { get; set; } = 1f;
    }
}
