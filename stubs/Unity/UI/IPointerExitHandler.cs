// Stand-in for UnityEngine.EventSystems.IPointerExitHandler (engine): the handler interface the event system calls.
namespace UnityEngine.EventSystems
{
    public interface IPointerExitHandler : IEventSystemHandler
    {
        void OnPointerExit(PointerEventData eventData);
    }
}
