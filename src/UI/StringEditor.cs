using System;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace Ixrilio.UI
{
    /// <summary>
    /// A small text box for editing a text option. The option name is shown at the top,
    /// and the box below shows the current text. Text is typed with the keyboard, pasted
    /// with <c>Ctrl+V</c>, and kept with <c>Enter</c> or <c>OK</c>. <c>Esc</c> closes the
    /// box without keeping what was typed.
    ///
    /// It does not use Unity's input field. It takes the keys and reads the paste itself.
    /// </summary>
    public static class StringEditor
    {
        private static GameObject root;
        private static TextMeshProUGUI title, shown, hint;
        private static Action<string> save;
        private static int openFrame;
        private static float nextBack;
        private static bool subscribed;
        private static string text = "", key = "";

        public static bool IsOpen => root != null && root.activeSelf;

        /// <summary>
        /// Edit <paramref name="value"/>. <paramref name="onSave"/> runs with the final
        /// text only when the text is kept. It does not run on <c>Esc</c> or <c>Cancel</c>.
        /// </summary>
        public static void Open(string optionName, string value, Action<string> onSave)
        {
            if (root == null)
                Build();

            key = optionName;
            // A null value starts as empty, so Back and the paste code can append to and cut the
            // text without null checks.
            text = value ?? "";
            save = onSave;
            openFrame = Time.frameCount;
            title.text = optionName.ToUpperInvariant();

            root.SetActive(true);
            root.transform.SetAsLastSibling();
            UiFocus.Grab();
            Subscribe(true);
            Plugin.Log.LogInfo("[F7] text edit opened: " + optionName + " = \"" + text + "\"");
            Redraw();
        }

        private static void Subscribe(bool on)
        {
            try
            {
                Keyboard kb = Keyboard.current;
                if (kb == null)
                {
                    if (on) Plugin.Log.LogWarning("[F7] no keyboard device found for text input");
                    return;
                }
                // The subscribed flag keeps a second Open from adding OnChar twice, which would
                // type every character twice.
                if (on && !subscribed)
                {
                    kb.onTextInput += OnChar;
                    subscribed = true;
                }
                else if (!on && subscribed)
                {
                    kb.onTextInput -= OnChar;
                    subscribed = false;
                }
            }
            catch (Exception ex)
            {
                // Without text events no characters are typed, but Keys still handles
                // Enter, Esc, Backspace and paste.
                Plugin.Log.LogWarning("[F7] keyboard text input unavailable: " + ex.Message);
            }
        }

        private static void OnChar(char c)
        {
            // The same keystroke that opened the box would also arrive here as a character, so
            // input is ignored during the opening frame.
            if (!IsOpen || Time.frameCount == openFrame) return;   // the key that opened the box
            if (char.IsControl(c)) return;                          // Enter/Esc/backspace: Keys
            // Ctrl shortcuts are left to Keys, so Ctrl+V pastes instead of typing a letter.
            if (Ctrl()) return;                                     // Ctrl+letter is a shortcut
            text += c;
            Redraw();
        }

        private static bool Ctrl() => Widgets.KeyHeld(KeyCode.LeftControl) || Widgets.KeyHeld(KeyCode.RightControl);

        private static void Close(bool ok)
        {
            Subscribe(false);
            if (root != null) root.SetActive(false);
            // Save is cleared before the callback runs, so a callback that opens the box again
            // installs its own handler, and it is never overwritten by this close.
            var to = save;
            save = null;
            Plugin.Log.LogInfo("[F7] text edit " + (ok ? "saved" : "cancelled") + ": " + key + (ok ? " = \"" + text + "\"" : ""));
            if (ok)
                try { to?.Invoke(text); } catch (Exception ex) { Plugin.Log.LogWarning("[F7] could not save " + key + ": " + ex.Message); }
        }

        private static void Redraw()
        {
            if (shown == null) return;
            // a flashing bar where the next letter goes; <noparse> keeps what was typed from
            // being read as a tag (a <color=..> would otherwise swallow it)
            var on = (int)(Time.unscaledTime * 2f) % 2 == 0;
            // Any closing noparse tag in the text is removed so typed text cannot end the noparse
            // block early. Empty text shows only the bar.
            shown.text = (string.IsNullOrEmpty(text) ? "" : "<noparse>" + text.Replace("</noparse>", "") + "</noparse>")
                       + (on ? "<color=#F5CC73>|</color>" : "<color=#00000000>|</color>");
        }

        // ---------- Unity build (the box is not Unity's input field: we stay free of it) ----------

        private static void Build()
        {
            // The box is built once on the first Open and kept across scene loads; later Opens
            // reuse it.
            root = new GameObject("HF_TextEdit", typeof(RectTransform), typeof(Canvas), typeof(CanvasScaler), typeof(GraphicRaycaster));
            UnityEngine.Object.DontDestroyOnLoad(root);
            var canvas = root.GetComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // The high sorting order draws the box above the other overlay canvases, and
            // SetAsLastSibling in Open adds to this.
            canvas.sortingOrder = 30030;
            var scaler = root.GetComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            scaler.matchWidthOrHeight = 0.5f;
            HfCanvas.Register(scaler);

            // A dim, so it reads as stopping the game for a moment rather than a random box.
            Theme.Img(Theme.Fill("Dim", root.transform, 0f), Theme.White, new Color(0f, 0f, 0f, 0.45f), false, true);

            var window = Theme.Rect("Window", root.transform);
            Theme.Place(window, new Vector2(.5f, .5f), new Vector2(.5f, .5f), Vector2.zero, new Vector2(640f, 250f));
            Gilded.WindowBg(window);

            var bar = Theme.Rect("Title", window, new Vector2(0f, 1f), Vector2.one, new Vector2(10f, -58f), new Vector2(-10f, -10f));
            Theme.TitleBarImg(bar);
            bar.gameObject.AddComponent<Draggable>().Target = window;
            title = Theme.Label(bar, "", 22f, Theme.Gold, TextAlignmentOptions.Left, true);
            title.rectTransform.offsetMin = new Vector2(16f, 0f);

            var box = Theme.Rect("Box", window, new Vector2(0f, 1f), Vector2.one, new Vector2(24f, -128f), new Vector2(-24f, -72f));
            Theme.Img(box, Theme.Slot, Color.white, true, true);
            var mask = Theme.Fill("Viewport", box, 8f);
            mask.gameObject.AddComponent<RectMask2D>();
            shown = Theme.Label(mask, "", 18f, Theme.Text, TextAlignmentOptions.Left, false);
            shown.richText = true;
            shown.textWrappingMode = TextWrappingModes.NoWrap;
            shown.overflowMode = TextOverflowModes.Overflow;
            // With no wrapping and right alignment, long text runs off to the left and the end
            // where typing happens stays visible. The RectMask2D hides the part that overflows.
            shown.alignment = TextAlignmentOptions.Right;

            hint = Theme.Label(window, "Type to edit · Enter = save · Esc = cancel · Ctrl+V paste · Ctrl+Backspace clear", 13f, Theme.TextDim, TextAlignmentOptions.Center, false);
            hint.rectTransform.anchorMin = new Vector2(0f, 0f);
            hint.rectTransform.anchorMax = new Vector2(1f, 0f);
            hint.rectTransform.offsetMin = new Vector2(20f, 70f);
            hint.rectTransform.offsetMax = new Vector2(-20f, 96f);

            var ok = Theme.Rect("OK", window);
            Theme.Place(ok, new Vector2(.5f, .0f), new Vector2(.5f, .0f), new Vector2(-90f, 18f), new Vector2(150f, 42f));
            Widgets.Button(ok, "OK", () => Close(true), 17f);

            var cancel = Theme.Rect("Cancel", window);
            Theme.Place(cancel, new Vector2(.5f, .0f), new Vector2(.5f, .0f), new Vector2(90f, 18f), new Vector2(150f, 42f));
            Widgets.Button(cancel, "Cancel", () => Close(false), 17f);

            root.AddComponent<Keys>();
            root.SetActive(false);
        }

        // ---------- the keys that give no character ----------

        private class Keys : MonoBehaviour
        {
            private void Update()
            {
                // Matches the check in OnChar: the key that opened the box may still read as
                // pressed this frame, and without this Enter would save the box the moment it
                // opened.
                if (Time.frameCount == openFrame) return;   // the key that opened the box

                if (Widgets.KeyDown(KeyCode.Escape))
                {   // the whole window, do not fall back a level to the chooser
                    // Marks this frame as used so the settings panel does not also handle Esc and
                    // step back to the chooser.
                    SettingsPanel.SwallowEscapeFrame = Time.frameCount;
                    Close(false);
                    return;
                }
                if (Widgets.KeyDown(KeyCode.Return) || Widgets.KeyDown(KeyCode.KeypadEnter))
                {
                    Close(true);
                    return;
                }

                // Backspace: once per press, then held-to-repeat.
                bool held = Widgets.KeyHeld(KeyCode.Backspace);
                if (Widgets.KeyDown(KeyCode.Backspace))
                {
                    Back();
                    // The first repeat comes after 0.45 seconds, then one character goes every
                    // 0.04 seconds, so holding for one second removes about 1 + 14 characters.
                    nextBack = Time.unscaledTime + 0.45f;
                }
                else if (held && Time.unscaledTime >= nextBack)
                {
                    Back();
                    nextBack = Time.unscaledTime + 0.04f;
                }

                if (Ctrl() && Widgets.KeyDown(KeyCode.V))
                {
                    // Windows puts CRLF in the clipboard; a name stays on one line
                    text += (GUIUtility.systemCopyBuffer ?? "").Replace("\r", "").Replace("\n", "");
                }

                Redraw();
            }

            private static void Back()
            {
                // Holding Ctrl turns Backspace into clear-all, and that includes the held repeat.
                if (Ctrl()) { text = ""; return; }
                if (text.Length > 0) text = text.Substring(0, text.Length - 1);
            }
        }
    }
}
