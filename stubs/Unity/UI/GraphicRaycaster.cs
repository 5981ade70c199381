// Stand-in for UnityEngine.UI.GraphicRaycaster (engine): plain raycast settings, casts nothing.
namespace UnityEngine.UI
{
    public class GraphicRaycaster : MonoBehaviour
    {
        public enum BlockingObjects { None = 0 }

        public BlockingObjects blockingObjects { get; set; }
        public bool ignoreReversedGraphics { get; set; } = true;
    }
}
