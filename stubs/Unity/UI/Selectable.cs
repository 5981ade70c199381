// Stand-in for UnityEngine.UI.Selectable (engine): interactable flag (honouring parent CanvasGroups), tint settings.
namespace UnityEngine.UI
{
    public class Selectable : MonoBehaviour
    {
        public enum Transition { None = 0, ColorTint = 1 }

        public bool interactable { get; set; } = true;
        public Transition transition { get; set; } = Transition.ColorTint;
        public Graphic targetGraphic { get; set; }
        public ColorBlock colors { get; set; }

        // As the engine: not interactable when switched off or when a CanvasGroup above forbids it.
        public virtual bool IsInteractable()
        {
            if (!interactable) return false;
            for (Transform t = transform; t != null; t = t.parent)
                foreach (var g in t.GetComponents<CanvasGroup>())
                    if (!g.interactable) return false;
            return true;
        }
    }
}
