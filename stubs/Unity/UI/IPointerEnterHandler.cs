// Stand-in for UnityEngine.EventSystems.IPointerEnterHandler (engine): the handler interface the event system calls.
namespace UnityEngine.EventSystems
{
    public interface IPointerEnterHandler : IEventSystemHandler
    {
        void OnPointerEnter(PointerEventData eventData);
    }
}
