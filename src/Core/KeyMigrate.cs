using System.Linq;
using UnityEngine;

namespace Ixrilio.Core;

/// <summary>Single-key module settings become proper hotkeys (1.1.159).
///  A legacy key the user had changed from its old default carries over as that single key;
///  one still at its old default takes the new default. Done once, tracked in its own setting,
///  so choosing a modifier afterwards in the UI sticks.</summary>
public static class KeyMigrate
{
    /// <summary>
    /// Binds three settings: the new shortcut, the old single key, and a done flag. The migration
    /// runs only while the flag is false.
    /// </summary>
    public static ModOption<BepInEx.Configuration.KeyboardShortcut> Shortcut(string module, string key,
        BepInEx.Configuration.KeyboardShortcut def, string legacyKey, KeyCode legacyDefault, string desc)
    {
        var option = Options.Bind(module, key, def, desc);
        var legacy = Options.Bind(module, legacyKey, legacyDefault,
            "Internal: old single-key setting, replaced by " + key + " in 1.1.159");
        var done = Options.Bind(module, key + "Migrated", false, "Internal: " + key + " migration done");
        if (!done.Value)
        {
            // Only a legacy key that differs from its old default is carried over. Otherwise the
            // option keeps its current value.
            if (legacy.Value != legacyDefault)
            {
                // The carried-over key has no modifiers.
                option.Value = new BepInEx.Configuration.KeyboardShortcut(legacy.Value);
                Plugin.Log.LogInfo($"[Keys] {module}.{key}: kept your own key {legacy.Value} (from {legacyKey})");
            }
            else
                Plugin.Log.LogInfo($"[Keys] {module}.{key}: default is now {def} (was {legacyDefault})");
            // Set even when nothing was copied, so later edits to the shortcut are never
            // overwritten.
            done.Value = true;
        }
        return option;
    }

    /// <summary>Main key pressed this frame and every required modifier down (left or right counts);
    /// extra held modifiers do not block it.</summary>
    public static bool Down(BepInEx.Configuration.KeyboardShortcut k)
    {
        // A shortcut with no main key never fires.
        if (k.MainKey == KeyCode.None || !UI.Widgets.KeyDown(k.MainKey)) return false;
        foreach (var m in k.Modifiers)
            if (!Held(m)) return false;
        return true;
    }

    static bool Held(KeyCode m)
    {
        // Left and right variants of Shift, Control and Alt satisfy each other.
        if (m == KeyCode.LeftShift || m == KeyCode.RightShift)
            return UI.Widgets.KeyHeld(KeyCode.LeftShift) || UI.Widgets.KeyHeld(KeyCode.RightShift);
        if (m == KeyCode.LeftControl || m == KeyCode.RightControl)
            return UI.Widgets.KeyHeld(KeyCode.LeftControl) || UI.Widgets.KeyHeld(KeyCode.RightControl);
        if (m == KeyCode.LeftAlt || m == KeyCode.RightAlt)
            return UI.Widgets.KeyHeld(KeyCode.LeftAlt) || UI.Widgets.KeyHeld(KeyCode.RightAlt);
        return UI.Widgets.KeyHeld(m);
    }

    /// <summary>
    /// Gives an empty string for no main key. Modifier names lose Left/Right, so LeftShift shows as
    /// "Shift".
    /// </summary>
    public static string Name(BepInEx.Configuration.KeyboardShortcut k)
        => k.MainKey == KeyCode.None ? "" :
           string.Join("+", k.Modifiers.Select(m => m.ToString().Replace("Left", "").Replace("Right", ""))
                                     .Concat(new[] { UI.Theme.KeyName(k.MainKey) }));
}
