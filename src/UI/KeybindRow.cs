using System;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Ixrilio.UI
{
    /// <summary>
    /// A single key: click, then press the key. Esc keeps the old one, Backspace clears it.
    /// Only one row listens at a time (ShortcutRow shares the rule).
    /// </summary>
    public class KeybindRow : OptionRow, IBuildable
    {
        public static KeybindRow Capturing;
        private static KeyCode[] codes;
        private Button b;
        private TextMeshProUGUI label;
        private int startFrame;

        public void Build(RectTransform ctl, Transform _)
        {
            RectTransform key = Theme.Rect("Key", ctl);
            Theme.Place(key, new Vector2(1f, .5f), new Vector2(1f, .5f), Vector2.zero, new Vector2(170f, 34f));
            b = Widgets.Button(key, "", () => { if (Editable) { ShortcutRow.capturing = null; Capturing = this; startFrame = Time.frameCount; } }, 16f);
            label = b.GetComponentInChildren<TextMeshProUGUI>();
            // Keyboard and mouse buttons, modifiers included: a key of its own may be one.
            if (codes == null)
                codes = ((KeyCode[])Enum.GetValues(typeof(KeyCode))).Where(k => (int)k > 0 && (int)k < 330).Distinct().ToArray();
        }

        public override void Refresh()
        {
            Widgets.SetInteractable(b, Editable);
            var k = Option.Boxed is KeyCode kc ? kc : KeyCode.None;
            label.text = Capturing == this ? "Press a key…" : "[ " + (k == KeyCode.None ? "None" : Theme.KeyName(k)) + " ]";
        }

        private void Update()
        {
            if (Capturing != this) return;
            label.text = "Press a key…  (Esc cancel, Bksp clear)";
            label.color = Color.Lerp(Theme.Gold, Theme.Parchment, Mathf.PingPong(Time.unscaledTime * 2f, 1f));
            // The click that started listening is not the new key.
            if (Time.frameCount < startFrame + 2) return;
            foreach (KeyCode k in codes)
                if (Widgets.KeyDown(k))
                {
                    if (k == KeyCode.Backspace) Option.Boxed = KeyCode.None;
                    else if (k != KeyCode.Escape) Option.Boxed = k;
                    Capturing = null; label.color = Theme.Gold;
                    // The panel must not also take this Esc as its own.
                    SettingsPanel.SwallowEscapeFrame = Time.frameCount; Refresh();
                    return;
                }
        }

        private void OnDisable() { if (Capturing == this) Capturing = null; }
    }
}
