using UnityEngine;
using UnityEngine.EventSystems;

namespace Ixrilio.UI
{
    /// <summary>
    /// Put on a window's title bar: dragging it moves Target. Active is the target being dragged
    /// right now, so code that places a window each frame can leave it alone meanwhile.
    /// </summary>
    public sealed class Draggable : MonoBehaviour, IBeginDragHandler, IDragHandler, IEndDragHandler
    {
        public RectTransform Target;
        public static RectTransform Active { get; private set; }
        private Vector2 from, grab;

        public void OnBeginDrag(PointerEventData e)
        {
            if (Target == null) return;
            Active = Target;
            from = Target.anchoredPosition;
            grab = e.position;
        }

        public void OnDrag(PointerEventData e)
        {
            if (Target == null || Active != Target) return;
            // The pointer moves in screen pixels; the window in its canvas' units.
            Canvas c = Target.GetComponentInParent<Canvas>();
            float s = c != null && c.rootCanvas.scaleFactor > 0f ? c.rootCanvas.scaleFactor : 1f;
            Target.anchoredPosition = from + (e.position - grab) / s;
        }

        public void OnEndDrag(PointerEventData e) { if (Active == Target) Active = null; }

        // A window closed mid-drag never gets its end event.
        private void OnDisable() { if (Active != null && Active == Target) Active = null; }
    }
}
