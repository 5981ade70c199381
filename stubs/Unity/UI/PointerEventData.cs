// Stand-in for UnityEngine.EventSystems.PointerEventData (engine): plain pointer data that tests fill in and hand to the handlers.
namespace UnityEngine.EventSystems
{
    public class PointerEventData : BaseEventData
    {
        public PointerEventData(EventSystem eventSystem) : base(eventSystem) { }

        public Vector2 position { get; set; }
        public Camera pressEventCamera { get; set; }
    }
}
