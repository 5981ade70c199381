// Stand-in for the game's ZInput (game): named buttons bound to keys, read through the engine's Input.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.InputSystem;

public class ZInput
{
    public class ButtonDef
    {
        public string Name;
        public KeyCode m_key;
        public InputAction ButtonAction;

        public ButtonDef(string name, KeyCode key)
        {
            Name = name;
            m_key = key;
            ButtonAction = new InputAction(name, "<Keyboard>/" + key.ToString().ToLowerInvariant());
        }
    }

    public static ZInput instance = new ZInput();

    private readonly Dictionary<string, ButtonDef> m_buttons = new Dictionary<string, ButtonDef>();

    private ZInput()
    {
        Bind("Use", KeyCode.E);
        Bind("Escape", KeyCode.Escape);
    }

    public static Vector3 pointerPosition => Input.mousePosition;

    // Stand-in only: binds (or rebinds) a named button to a key.
    public void Bind(string name, KeyCode key) => m_buttons[name] = new ButtonDef(name, key);

    public static bool GetButton(string name)
        => instance.m_buttons.TryGetValue(name, out ButtonDef def) && Input.GetKey(def.m_key);

    public static bool GetButtonDown(string name)
        => instance.m_buttons.TryGetValue(name, out ButtonDef def) && Input.GetKeyDown(def.m_key);

    public static bool GetKey(KeyCode key, bool logWarning = true) => Input.GetKey(key);

    public static bool GetKeyDown(KeyCode key, bool logWarning = true) => Input.GetKeyDown(key);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static float GetMouseScrollWheel() => Input.mouseScrollDelta.y;

    /// <summary>
    /// In this stub the result is always false, even with a gamepad plugged in and in use, unlike
    /// the game's ZInput, which reports whether gamepad input is active.
    /// </summary>
    public static bool IsGamepadActive() => false;

    public static bool IsNonClassicFunctionality() => false;

    public string GetBoundKeyString(string name, bool emptyStringOnMissing = false)
        => m_buttons.TryGetValue(name, out ButtonDef def) ? def.m_key.ToString() : emptyStringOnMissing ? "" : "MISSING KEY BINDING \"" + name + "\"";
}
