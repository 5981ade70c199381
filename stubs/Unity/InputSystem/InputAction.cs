// Stand-in for UnityEngine.InputSystem.InputAction (engine): a named action with its list of bindings.
using System.Collections.Generic;

namespace UnityEngine.InputSystem
{
    public class InputAction
    {
        private readonly List<InputBinding> list = new List<InputBinding>();

        /// <summary>
        /// The second parameter here is the binding path, while the Input System's own constructor
        /// takes the action type second and the binding third.
        /// </summary>
        public InputAction(string name = null, string binding = null)
        {
            this.name = name;
            if (binding != null) AddBinding(binding);
        }

        public string name { get; }
        public IReadOnlyList<InputBinding> bindings => list;

        public InputAction AddBinding(string path) { list.Add(new InputBinding(path)); return this; }
    }
}
