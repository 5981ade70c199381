// Stand-in for UnityEngine.InputSystem.Mouse (engine): one mouse whose scroll reads the engine's Input scroll.
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    public class Mouse
    {
        public static Mouse current { get; } = new Mouse();

        public Vector2Control scroll { get; } = new Vector2Control(() => Input.mouseScrollDelta);
    }
}
