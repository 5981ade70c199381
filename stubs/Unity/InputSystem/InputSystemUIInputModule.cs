// Stand-in for UnityEngine.InputSystem.UI.InputSystemUIInputModule (engine): the UI input module, a plain component.
namespace UnityEngine.InputSystem.UI
{
    public class InputSystemUIInputModule : MonoBehaviour
    {
    }
}
