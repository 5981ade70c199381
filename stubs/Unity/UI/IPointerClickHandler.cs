// Stand-in for UnityEngine.EventSystems.IPointerClickHandler (engine): the handler interface the event system calls.
namespace UnityEngine.EventSystems
{
    public interface IPointerClickHandler : IEventSystemHandler
    {
        void OnPointerClick(PointerEventData eventData);
    }
}
