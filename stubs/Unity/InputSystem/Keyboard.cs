// Stand-in for UnityEngine.InputSystem.Keyboard (engine): one keyboard whose typed characters reach onTextInput through OnTextInput.
using System;

namespace UnityEngine.InputSystem
{
    public class Keyboard
    {
        public static Keyboard current { get; } = new Keyboard();

        public event Action<char> onTextInput;

        // As the engine's device: one typed character, handed to every listener.
        public void OnTextInput(char character) => onTextInput?.Invoke(character);
    }
}
