using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;

namespace Ixrilio.Core;

/// <summary>
/// A key combination: bare, or with Ctrl / Alt / Shift held.
/// IsNone means unbound.
/// </summary>
public readonly struct KeyCombo : IEquatable<KeyCombo>
{
    public static readonly KeyCombo None = new KeyCombo(KeyCode.None, 0);

    public readonly KeyCode Main;
    public readonly int Mods; // Shift | Ctrl | Alt

    /// <summary>
    /// These are bit flags, so for example Ctrl+Shift is 3.
    /// </summary>
    public const int Shift = 1, Ctrl = 2, Alt = 4;

    public KeyCombo(KeyCode main, int mods)
    {
        Main = main;
        Mods = (int)main == 0 ? 0 : mods & (Shift | Ctrl | Alt); // a modifier alone is not a combo
    }

    public bool IsNone => Main == KeyCode.None;

    public static int ModBit(KeyCode k) => k switch
    {
        KeyCode.LeftShift or KeyCode.RightShift => Shift,
        KeyCode.LeftControl or KeyCode.RightControl => Ctrl,
        KeyCode.LeftAlt or KeyCode.RightAlt => Alt,
        _ => 0,
    };

    public static bool IsModifier(KeyCode k) => ModBit(k) != 0;

    // BepInEx's own type, so an existing config round-trips exactly.
    // A modifier-only shortcut (Main KeyCode.None) reads back as None.
    public static KeyCombo From(KeyboardShortcut s) => s.MainKey == KeyCode.None ? None
        : new KeyCombo(s.MainKey, s.Modifiers.Aggregate(0, (a, m) => a | ModBit(m)));

    public KeyboardShortcut ToShortcut()
    {
        if (IsNone) return KeyboardShortcut.Empty;
        var mods = new List<KeyCode>();
        // Left keys stand in for either side when written back. ModBit maps both sides to the same
        // bit.
        if ((Mods & Shift) != 0) mods.Add(KeyCode.LeftShift);
        if ((Mods & Ctrl) != 0) mods.Add(KeyCode.LeftControl);
        if ((Mods & Alt) != 0) mods.Add(KeyCode.LeftAlt);
        return new KeyboardShortcut(Main, mods.ToArray());
    }

    // How it is written in names and messages: "Ctrl+G", "Shift+J".
    public override string ToString()
    {
        if (IsNone) return "None";
        var parts = new List<string>();
        // The text order is fixed, so a combo always prints the same way. Parse accepts any order.
        if ((Mods & Ctrl) != 0) parts.Add("Ctrl");
        if ((Mods & Shift) != 0) parts.Add("Shift");
        if ((Mods & Alt) != 0) parts.Add("Alt");
        parts.Add(Pretty(Main));
        return string.Join("+", parts);
    }

    // A small badge for row captions: "C+G".
    public string Short()
    {
        if (IsNone) return "";
        var parts = new List<string>();
        if ((Mods & Ctrl) != 0) parts.Add("C");
        if ((Mods & Shift) != 0) parts.Add("S");
        if ((Mods & Alt) != 0) parts.Add("A");
        parts.Add(Pretty(Main));
        return string.Join("+", parts);
    }

    static string Pretty(KeyCode k)
    {
        // "Alpha5" → "5", "Keypad5" → "Num5": how a player writes these keys, and how Parse reads back.
        string s = k.ToString();
        // The length check limits this to Alpha0–Alpha9.
        if (s.StartsWith("Alpha") && s.Length == 6) return s.Substring(5);
        if (s.StartsWith("Keypad")) return "Num" + s.Substring(6);
        return s;
    }

    /// <summary>"Shift+J", "J", "Ctrl+Shift+P" — order free.</summary>
    public static KeyCombo Parse(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return None;
        int mods = 0;
        KeyCode main = KeyCode.None;
        // Empty parts, as in "Ctrl++G" or a trailing "+", are skipped.
        foreach (string raw in text.Split('+'))
        {
            string part = raw.Trim();
            if (part.Length == 0) continue;
            if (part.Equals("Shift", StringComparison.OrdinalIgnoreCase)) mods |= Shift;
            else if (part.Equals("Ctrl", StringComparison.OrdinalIgnoreCase)
                    || part.Equals("Control", StringComparison.OrdinalIgnoreCase)) mods |= Ctrl;
            else if (part.Equals("Alt", StringComparison.OrdinalIgnoreCase)) mods |= Alt;
            else
            {
                // "None" anywhere makes the whole combo unbound.
                if (part.Equals("None", StringComparison.OrdinalIgnoreCase)) return None;
                // "0".."9" are the number-row keys. KeyCode parsing does not accept a bare digit,
                // so map it here.
                KeyCode k;
                // For example, '5' becomes Alpha0 + 5, which is Alpha5.
                if (part.Length == 1 && char.IsDigit(part[0])) k = (KeyCode)( (int)KeyCode.Alpha0 + (part[0] - '0') );
                // Keypad keys are written as "Num7"; KeyCode has KeypadN.
                else if (part.StartsWith("Num", StringComparison.OrdinalIgnoreCase)
                    && Enum.TryParse("Keypad" + part.Substring(3), true, out KeyCode kp)) k = kp;
                else if (!Enum.TryParse(part, true, out k) || !Enum.IsDefined(typeof(KeyCode), k)) return None;
                // A named modifier key such as "LeftShift" adds its bit. When several keys are
                // given, the last non-modifier wins. "Ctrl" alone leaves main at None, which the
                // constructor turns into an unbound combo.
                if (IsModifier(k)) mods |= ModBit(k); else main = k;
            }
        }
        return new KeyCombo(main, mods);
    }

    public bool Equals(KeyCombo o) => Main == o.Main && Mods == o.Mods;
    public override bool Equals(object o) => o is KeyCombo k && Equals(k);
    /// <summary>
    /// Mods fits in three bits, so shifting Main by 3 keeps the two from overlapping.
    /// </summary>
    public override int GetHashCode() => ((int)Main << 3) | Mods;
    public static bool operator ==(KeyCombo a, KeyCombo b) => a.Equals(b);
    public static bool operator !=(KeyCombo a, KeyCombo b) => !a.Equals(b);

    /// <summary>Is this combination down right now — the key with exactly these modifiers, no more.</summary>
    public bool Matches(bool mainDown, int heldMods) => !IsNone && mainDown && heldMods == Mods;

    /// <summary>
    /// True when this combo sits on one of the game's own keys: the number keys 1-8 with or
    /// without modifiers, and when bare, the other keys the game uses.
    /// </summary>
    public bool SharesVanillaKey()
    {
        if (IsNone) return false;
        // With modifiers held, only number keys 1–8 count as shared with the game.
        if (Mods != 0) return (int)Main >= (int)KeyCode.Alpha1 && (int)Main <= (int)KeyCode.Alpha8;
        return ((int)Main >= (int)KeyCode.Alpha1 && (int)Main <= (int)KeyCode.Alpha8) // the number keys
            || Main == KeyCode.W || Main == KeyCode.A || Main == KeyCode.S || Main == KeyCode.D // movement
            || Main == KeyCode.E || Main == KeyCode.F || Main == KeyCode.R || Main == KeyCode.G || Main == KeyCode.Q
            || Main == KeyCode.Space || Main == KeyCode.Tab
            || Main == KeyCode.I || Main == KeyCode.M || Main == KeyCode.Z || Main == KeyCode.Y
            || Main == KeyCode.B;
    }

    // ---- the bindings string: "Action=Ctrl+G;Back=Ctrl+Z" ----
    // Unknown action names are kept as-is, so a binding saved by a newer version is not lost.

    public static Dictionary<string, KeyCombo> ParseBinds(string s)
    {
        // Names are case-insensitive, so a later "action=" overwrites an earlier "Action=".
        var d = new Dictionary<string, KeyCombo>(StringComparer.OrdinalIgnoreCase);
        foreach (string part in (s ?? "").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
        {
            int eq = part.IndexOf('=');
            // Skips parts that have no '=' or an empty name.
            if (eq <= 0) continue;
            // An unreadable value becomes None, but the name is still kept.
            d[part.Substring(0, eq).Trim()] = Parse(part.Substring(eq + 1));
        }
        return d;
    }

    /// <summary>
    /// Sorted by name so the output is stable. Values are written with ToString, which Parse reads
    /// back.
    /// </summary>
    public static string FormatBinds(Dictionary<string, KeyCombo> d) =>
        string.Join(";", d.OrderBy(k => k.Key, StringComparer.OrdinalIgnoreCase).Select(k => k.Key + "=" + k.Value));
}
