// Stand-in for UnityEngine.EventSystems.ISelectHandler (engine): the handler interface the event system calls.
namespace UnityEngine.EventSystems
{
    public interface ISelectHandler : IEventSystemHandler
    {
        void OnSelect(BaseEventData eventData);
    }
}
