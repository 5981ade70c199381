// Stand-in for UnityEngine.EventSystems.IDragHandler (engine): the handler interface the event system calls.
namespace UnityEngine.EventSystems
{
    public interface IDragHandler : IEventSystemHandler
    {
        void OnDrag(PointerEventData eventData);
    }
}
