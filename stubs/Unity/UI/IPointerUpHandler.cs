// Stand-in for UnityEngine.EventSystems.IPointerUpHandler (engine): the handler interface the event system calls.
namespace UnityEngine.EventSystems
{
    public interface IPointerUpHandler : IEventSystemHandler
    {
        void OnPointerUp(PointerEventData eventData);
    }
}
