namespace Ixrilio.Core;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using ButtonDef = ZInput.ButtonDef;
using UISystem = UnityEngine.InputSystem;

/// <summary>
/// Tells whether a key is one the game needs for its own controls, so a mod keybind
/// does not swallow it.
/// </summary>
public static class KeyGuard
{
    private static readonly HashSet<KeyCode> Core = new()
    {
        KeyCode.W, KeyCode.A, KeyCode.S, KeyCode.D, KeyCode.Space, KeyCode.LeftShift, KeyCode.RightShift,
        KeyCode.LeftControl, KeyCode.RightControl, KeyCode.LeftAlt, KeyCode.RightAlt, KeyCode.E,
        KeyCode.Tab, KeyCode.Escape, KeyCode.Return, KeyCode.KeypadEnter, KeyCode.Q, KeyCode.R, KeyCode.F,
        KeyCode.M,
        KeyCode.Alpha1, KeyCode.Alpha2, KeyCode.Alpha3, KeyCode.Alpha4, KeyCode.Alpha5,
        KeyCode.Alpha6, KeyCode.Alpha7, KeyCode.Alpha8, KeyCode.F7, KeyCode.LeftWindows,
        KeyCode.RightWindows, KeyCode.LeftCommand, KeyCode.RightCommand, KeyCode.Menu, KeyCode.Print,
        KeyCode.CapsLock,
    };
    private static HashSet<string> bound;
    /// <summary>
    /// Starts far in the past so the first call always builds the set.
    /// </summary>
    private static float builtAt = -100f;
    /// <summary>True if the key is in the fixed reserved set OR is bound to a game action in
    /// the game's current bindings. The bindings are re-read at most every 5 seconds.</summary>
    public static bool IsReserved(KeyCode k) =>
        k != KeyCode.None && (Core.Contains(k) || BoundNames().Contains(Norm(k)));

    /// <summary>KeyCode→key-name spelling matching the game's keyboard binding paths.</summary>
    private static string Norm(KeyCode k)
    {
        var n = k.ToString().ToLowerInvariant();
        // For example, Alpha1 becomes "1" and Keypad5 becomes "numpad5", matching the Input System
        // key names.
        if (n.StartsWith("alpha")) return n.Substring(5);
        if (n.StartsWith("keypad")) return "numpad" + n.Substring(6);
        if (n == "leftcontrol") return "leftctrl";
        if (n == "rightcontrol") return "rightctrl";
        if (n == "return") return "enter";
        if (n == "backquote") return "backquote";
        return n;
    }

    /// <summary>Keys currently bound to any game action, taken from '&lt;Keyboard&gt;/X' binding paths.
    /// Cached briefly so frequent callers don't all re-read bindings.</summary>
    private static HashSet<string> BoundNames()
    {
        // Reused for 5 seconds of real time, which also holds while the game's time scale is
        // paused.
        if (bound != null && Time.realtimeSinceStartup - builtAt < 5f) return bound;
        bound = new HashSet<string>();
        // The timestamp is set before reading, so after a failure the empty set is kept for 5
        // seconds and not retried every call.
        builtAt = Time.realtimeSinceStartup;
        try
        {
            if (ZInput.instance == null) return bound;
            var buttons = AccessTools.FieldRefAccess<ZInput, Dictionary<string, ZInput.ButtonDef>>("m_buttons")(ZInput.instance);
            foreach (var bd in buttons.Values)
            {
                if (bd?.ButtonAction == null) continue;
                foreach (var bind in bd.ButtonAction.bindings)
                {
                    var p = bind.effectivePath; // handles composites + overrides alike
                    if (string.IsNullOrEmpty(p)) continue;
                    // The 11 characters are "<Keyboard>/"; whatever follows is stored in lowercase
                    // to match Norm.
                    if (p.StartsWith("<Keyboard>/", System.StringComparison.OrdinalIgnoreCase)) bound.Add(p.Substring(11).ToLowerInvariant());
                }
            }
        }
        catch (System.Exception e) { Plugin.Log.LogWarning("KeyGuard: could not read game bindings: " + e.Message); }
        return bound;
    }
}
