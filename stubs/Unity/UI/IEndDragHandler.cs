// Stand-in for UnityEngine.EventSystems.IEndDragHandler (engine): the handler interface the event system calls.
namespace UnityEngine.EventSystems
{
    public interface IEndDragHandler : IEventSystemHandler
    {
        void OnEndDrag(PointerEventData eventData);
    }
}
