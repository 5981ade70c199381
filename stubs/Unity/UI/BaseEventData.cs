// Stand-in for UnityEngine.EventSystems.BaseEventData (engine): event data tied to an event system.
namespace UnityEngine.EventSystems
{
    public class BaseEventData
    {
        public BaseEventData(EventSystem eventSystem) { }
    }
}
