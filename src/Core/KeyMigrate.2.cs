/*
 * Binds a keyboard-shortcut option together with two client-local helper entries: the old
 * single-key value and a done flag. On the first bind only, it copies a customised legacy key into
 * the shortcut, and the flag then blocks any later copy. Down decides whether a shortcut fired
 * this frame, treating left and right modifiers as the same key. Name builds the "+"-joined label
 * shown for a shortcut.
 */
using BepInEx.Configuration;
using Ixrilio.UI;
using UnityEngine;

namespace Ixrilio.Core
{
    /// <summary>
    /// Migrates a single-key option to a KeyboardShortcut. The legacy setting moves
    /// to hidden internal storage and its value is copied over once: if you had
    /// changed it, your key is kept with no modifiers, otherwise the new default
    /// (with modifiers) applies.
    /// </summary>
    public static class KeyMigrate
    {
        public static ModOption<KeyboardShortcut> Shortcut(string module, string key, KeyboardShortcut def,
            string legacyKey, KeyCode legacyDefault, string desc)
        {
            var so = Options.Bind(module, key, def, desc, false);
            var legacy = Options.Bind(module, legacyKey, legacyDefault,
                "Internal: old single-key setting, replaced by " + key + " in 1.1.159", false);
            // The flag is persisted in config, so this block runs on the first launch only, and
            // later edits to the legacy entry have no effect.
            var done = Options.Bind(module, key + "Migrated", false,
                "Internal: " + key + " migration done", false);
            if (!done.Value)
            {
                // A legacy key equal to its default counts as untouched, even if the user picked
                // that key on purpose.
                if (legacy.Value != legacyDefault)
                {
                    // Built from the bare KeyCode, so the kept key has no modifiers.
                    so.Value = new KeyboardShortcut(legacy.Value);
                    Plugin.Log.LogInfo($"[Keys] {module}.{key}: kept your own key {legacy.Value} (from {legacyKey})");
                }
                else
                    Plugin.Log.LogInfo($"[Keys] {module}.{key}: default is now {def} (was {legacyDefault})");
                // Set in both branches, so users on the default are not checked again either.
                done.Value = true;
            }
            return so;
        }
        public static bool Down(KeyboardShortcut k)
        {
            // An unbound main key (None) never fires. Modifiers that are held but not listed do
            // not block a match, so Ctrl+Shift+K still triggers Ctrl+K.
            if (k.MainKey == KeyCode.None || !Widgets.KeyDown(k.MainKey)) return false;
            foreach (var m in k.Modifiers) if (!Held(m)) return false;
            return true;
        }
        static bool Held(KeyCode m)
        {
            // A shortcut stored with LeftControl is also satisfied by RightControl; the same
            // applies to Alt and Shift.
            if (m == KeyCode.LeftControl || m == KeyCode.RightControl)
                return Widgets.KeyHeld(KeyCode.LeftControl) || Widgets.KeyHeld(KeyCode.RightControl);
            if (m == KeyCode.LeftAlt || m == KeyCode.RightAlt)
                return Widgets.KeyHeld(KeyCode.LeftAlt) || Widgets.KeyHeld(KeyCode.RightAlt);
            if (m == KeyCode.LeftShift || m == KeyCode.RightShift)
                return Widgets.KeyHeld(KeyCode.LeftShift) || Widgets.KeyHeld(KeyCode.RightShift);
            return Widgets.KeyHeld(m);
        }
        public static string Name(KeyboardShortcut k)
        {
            if (k.MainKey == KeyCode.None) return "";
            var parts = new System.Collections.Generic.List<string>();
            // Left/Right is stripped, so LeftControl plus K gives "Control+" followed by the main
            // key's label.
            foreach (var m in k.Modifiers)
                parts.Add(m.ToString().Replace("Left", "").Replace("Right", ""));
            parts.Add(Theme.KeyName(k.MainKey));
            return string.Join("+", parts);
        }
    }
}
