// Stand-in for UnityEngine.Input (engine): key and mouse state set by the host or tests (SetKey/SetMouse/SetScroll).
using System.Collections.Generic;

namespace UnityEngine
{
    public static class Input
    {
        static readonly HashSet<KeyCode> s_Held = new HashSet<KeyCode>();
        static HashSet<KeyCode> s_Down = new HashSet<KeyCode>(), s_Up = new HashSet<KeyCode>();
        static HashSet<KeyCode> s_PendingDown = new HashSet<KeyCode>(), s_PendingUp = new HashSet<KeyCode>();
        static float s_Scroll, s_PendingScroll;

        // Stand-in only: press or release a key; GetKeyDown/GetKeyUp report it during the next EngineLoop.Frame.
        public static void SetKey(KeyCode key, bool down)
        {
            if (down) { if (s_Held.Add(key)) s_PendingDown.Add(key); }
            else if (s_Held.Remove(key)) s_PendingUp.Add(key);
        }
        // Stand-in only: mouse position in screen pixels.
        public static void SetMouse(Vector3 position) => mousePosition = position;
        // Stand-in only: scroll wheel delta seen during the next frame.
        public static void SetScroll(float delta) => s_PendingScroll += delta;

        public static Vector3 mousePosition { get; private set; }
        public static Vector2 mouseScrollDelta => new Vector2(0f, Current(s_Scroll, s_PendingScroll));
        public static bool anyKey => s_Held.Count > 0;
        public static bool anyKeyDown => Downs.Count > 0;

        static HashSet<KeyCode> Downs => EngineLoop.InFrame ? s_Down : s_PendingDown;
        static HashSet<KeyCode> Ups => EngineLoop.InFrame ? s_Up : s_PendingUp;
        static float Current(float inFrame, float pending) => EngineLoop.InFrame ? inFrame : pending;

        public static bool GetKey(KeyCode key) => s_Held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => Downs.Contains(key);
        public static bool GetKeyUp(KeyCode key) => Ups.Contains(key);
        public static bool GetMouseButton(int button) => s_Held.Contains(KeyCode.Mouse0 + button);
        public static bool GetMouseButtonDown(int button) => Downs.Contains(KeyCode.Mouse0 + button);
        public static bool GetMouseButtonUp(int button) => Ups.Contains(KeyCode.Mouse0 + button);
        public static float GetAxis(string axisName) => axisName == "Mouse ScrollWheel" ? mouseScrollDelta.y : 0f;

        internal static void BeginFrame()
        {
            s_Down = s_PendingDown; s_PendingDown = new HashSet<KeyCode>();
            s_Up = s_PendingUp; s_PendingUp = new HashSet<KeyCode>();
            s_Scroll = s_PendingScroll; s_PendingScroll = 0f;
        }
        internal static void EndFrame()
        {
            s_Down.Clear();
            s_Up.Clear();
            s_Scroll = 0f;
        }
        internal static void Reset()
        {
            s_Held.Clear(); s_Down.Clear(); s_Up.Clear(); s_PendingDown.Clear(); s_PendingUp.Clear();
            s_Scroll = s_PendingScroll = 0f;
            mousePosition = Vector3.zero;
        }
    }
}
