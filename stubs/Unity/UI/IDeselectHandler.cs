// Stand-in for UnityEngine.EventSystems.IDeselectHandler (engine): the handler interface the event system calls.
namespace UnityEngine.EventSystems
{
    public interface IDeselectHandler : IEventSystemHandler
    {
        void OnDeselect(BaseEventData eventData);
    }
}
