// Stand-in for UnityEngine.EventSystems.IPointerDownHandler (engine): the handler interface the event system calls.
namespace UnityEngine.EventSystems
{
    public interface IPointerDownHandler : IEventSystemHandler
    {
        void OnPointerDown(PointerEventData eventData);
    }
}
