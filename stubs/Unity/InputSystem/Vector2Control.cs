// Stand-in for UnityEngine.InputSystem.Controls.Vector2Control (engine): a control that reads a Vector2 from its source.
using System;

namespace UnityEngine.InputSystem.Controls
{
    public class Vector2Control
    {
        private readonly Func<Vector2> source;

        internal Vector2Control(Func<Vector2> source) { this.source = source; }

        public Vector2 ReadValue() => source();
    }
}
