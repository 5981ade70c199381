using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace Ixrilio.Core;

/// <summary>
/// Keeps module hotkeys off keys the player already uses, so a hotkey never fires during normal
/// play.
/// </summary>
public static class KeyGuard
{
    // movement, jumping/running, modifiers, interact, inventory/map, menus, hotbar and system keys
    // (F7, Windows/Command, Menu, Print, Caps Lock): a module hotkey on any of these would fire
    // every time the player does the normal thing
    static readonly HashSet<KeyCode> Core = new()
    {
        KeyCode.W, KeyCode.A, KeyCode.S, KeyCode.D, KeyCode.Space, KeyCode.LeftShift, KeyCode.RightShift,
        KeyCode.LeftControl, KeyCode.RightControl, KeyCode.LeftAlt, KeyCode.RightAlt, KeyCode.E, KeyCode.Tab,
        KeyCode.Escape, KeyCode.Return, KeyCode.KeypadEnter, KeyCode.Q, KeyCode.R, KeyCode.F, KeyCode.M,
        KeyCode.Alpha1, KeyCode.Alpha2, KeyCode.Alpha3, KeyCode.Alpha4, KeyCode.Alpha5, KeyCode.Alpha6,
        KeyCode.Alpha7, KeyCode.Alpha8, KeyCode.F7, KeyCode.LeftWindows, KeyCode.RightWindows,
        KeyCode.LeftCommand, KeyCode.RightCommand, KeyCode.Menu, KeyCode.Print, KeyCode.CapsLock
    };

    // the game's own view of the world: keyboard bindings currently in effect (defaults and rebinds),
    // by lower-case key name. Cached briefly; empty when ZInput isn't usable.
    static float builtAt = -100f;

    /// <summary>
    /// KeyCode.None is never reserved. The fixed Core set is checked first and does not depend on
    /// ZInput. The game's live bindings are checked after it.
    /// </summary>
    public static bool IsReserved(KeyCode k)
    {
        if (k == KeyCode.None) return false;
        if (Core.Contains(k)) return true;                 // always: cheap, and no ZInput dependency
        return BoundNames().Contains(Norm(k));             // takes ANY game button action, incl. rebinds
    }

    /// <summary>
    /// Maps Unity KeyCode names onto the Input System key-path names held in bound. For example,
    /// Alpha1 becomes "1", Keypad5 becomes "numpad5", LeftControl becomes "leftctrl" and Return
    /// becomes "enter".
    /// </summary>
    static string Norm(KeyCode k)
    {
        var n = k.ToString().ToLowerInvariant();
        if (n.StartsWith("alpha")) return n.Substring(5);  // alpha1 -> 1
        if (n.StartsWith("keypad")) return "numpad" + n.Substring(6);
        return n switch { "leftcontrol" => "leftctrl", "rightcontrol" => "rightctrl",
                          "return" => "enter", "backquote" => "backquote", _ => n };
    }

    static HashSet<string> bound;

    static HashSet<string> BoundNames()
    {
        // Rebuilt at most every 5 s of real time, so a rebind in the game counts within 5 s.
        if (bound != null && Time.realtimeSinceStartup - builtAt < 5f) return bound;
        // The set is replaced before reading. If ZInput is missing or reading fails, it stays
        // empty until the next rebuild, and only Core keys count.
        bound = new HashSet<string>(); builtAt = Time.realtimeSinceStartup;
        try
        {
            var inst = ZInput.instance;
            if (inst == null) return bound;
            var buttons = AccessTools.FieldRefAccess<ZInput, Dictionary<string, ZInput.ButtonDef>>("m_buttons")(inst);
            foreach (var def in buttons.Values)
                if (def?.ButtonAction != null)
                    foreach (var b in def.ButtonAction.bindings)
                    {
                        var p = b.effectivePath;                            // e.g. <Keyboard>/w
                        if (string.IsNullOrEmpty(p)) continue;
                        // Only keyboard paths are kept; mouse and gamepad bindings are ignored. 11
                        // is the length of "<Keyboard>/".
                        var s = p.StartsWith("<Keyboard>/", System.StringComparison.OrdinalIgnoreCase) ? p.Substring(11) : null;
                        if (s != null) bound.Add(s.ToLowerInvariant());
                    }
        }
        catch (System.Exception e) { Plugin.Log.LogWarning("KeyGuard: could not read game bindings: " + e.Message); }
        return bound;
    }
}
