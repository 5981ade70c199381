// Stand-in for UnityEngine.EventSystems.EventSystem (engine): the current event system and the selected object, with select/deselect calls.
namespace UnityEngine.EventSystems
{
    public class EventSystem : MonoBehaviour
    {
        private static EventSystem active;
        private GameObject selected;

        public static EventSystem current { get => active; set => active = value; }
        public GameObject currentSelectedGameObject => selected;

        protected virtual void OnEnable() { if (active == null) active = this; }
        protected virtual void OnDisable() { if (active == this) active = null; }

        // As the engine: the old selection gets OnDeselect, the new one OnSelect.
        public void SetSelectedGameObject(GameObject selected)
        {
            if (selected == this.selected) return;
            var e = new BaseEventData(this);
            if (this.selected != null)
                foreach (var h in this.selected.GetComponents<IDeselectHandler>()) h.OnDeselect(e);
            this.selected = selected;
            if (selected != null)
                foreach (var h in selected.GetComponents<ISelectHandler>()) h.OnSelect(e);
        }
    }
}
