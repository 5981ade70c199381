/*
 * Scales the assigned Knob to 1.12 while the pointer is over it and 1.18 while pressed. It stays
 * at 1 otherwise, and also when the Selectable is not interactable. Each pointer event updates a
 * flag and calls Want. Want starts a 0.12 s OutCubic tween from the current scale, and Step
 * advances it. OnDisable snaps the knob back to rest.
 */
using UnityEngine;
using UnityEngine.EventSystems;

namespace Ixrilio.UI
{
    // Grows a slider knob under the pointer, and a little more while dragging.
    public sealed class KnobScale : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler,
                                           IPointerDownHandler, IPointerUpHandler, ITween
    {
        public RectTransform Knob;
        private float sc = 1f, from = 1f, goal = 1f;
        private bool over, drag;
        private float t = 1f;
        private UnityEngine.UI.Selectable sel;

        private bool Live
        {
            // With no Selectable on the object, the knob counts as not live and stays at 1.
            get
            {
                // Cached after the first lookup.
                if (sel != null || (sel = GetComponent<UnityEngine.UI.Selectable>()) != null) return sel.IsInteractable();
                return false;
            }
        }
        private void Want()
        {
            // Dragging takes priority over hovering, so a held knob stays at 1.18 even after the
            // pointer leaves.
            float to = !Live ? 1f : drag ? 1.18f : over ? 1.12f : 1f;
            if (Mathf.Approximately(to, goal)) return;
            // The tween starts from the live scale, so changing the goal mid-tween continues
            // smoothly.
            from = sc; goal = to; t = 0f;
            UiTween.Run(this);
        }

        public void OnPointerEnter(PointerEventData e) { over = true; Want(); }
        public void OnPointerExit(PointerEventData e)  { over = false; Want(); }
        public void OnPointerDown(PointerEventData e)  { drag = true;  Want(); }
        public void OnPointerUp(PointerEventData e)    { drag = false; Want(); }

        private void OnDisable()
        {
            UiTween.Stop(this);
            over = drag = false;
            sc = goal = 1f; t = 1f;
            if (Knob != null) Knob.localScale = Vector3.one;
        }
        
        public bool Step(float dt)
        {
            // For example, a dt of 0.06 moves t forward by 0.5.
            t = Mathf.Min(1f, t + dt / 0.12f);
            sc = Mathf.Lerp(from, goal, Ease.OutCubic(t));
            if (Knob != null) Knob.localScale = new Vector3(sc, sc, 1f);
            return t < 1f;
        }
    }
}
