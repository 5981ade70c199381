// Stand-in for UnityEngine.EventSystems.IBeginDragHandler (engine): the handler interface the event system calls.
namespace UnityEngine.EventSystems
{
    public interface IBeginDragHandler : IEventSystemHandler
    {
        void OnBeginDrag(PointerEventData eventData);
    }
}
