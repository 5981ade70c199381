// Stand-in for UnityEngine.EventSystems.IDropHandler (engine): the handler interface the event system calls.
namespace UnityEngine.EventSystems
{
    public interface IDropHandler : IEventSystemHandler
    {
        void OnDrop(PointerEventData eventData);
    }
}
