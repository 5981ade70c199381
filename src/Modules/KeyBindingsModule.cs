/*
 * Lets the player bind emotes to key combos and rebind every module hotkey from one window. The
 * emote binds live in one option string, which is parsed into a dictionary on load and again on
 * every change. A Player.Update postfix compares the held modifiers and pressed keys against each
 * bind and starts the first emote that matches. The window is built on first open and refilled on
 * each open. Its Keys component turns the next key press into a bind and writes the whole map back
 * to the option, which refreshes the dictionary through the Changed handler. Capture state is
 * shared with the settings rows so that only one row listens at a time.
 */
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using Ixrilio.Core;
using Ixrilio.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Ixrilio.Modules
{
    // Key Bindings: one window with every module hotkey, to rebind them in one place, and a
    // hotkey for each emote. An emote hotkey that sits on a key the game uses is refused
    // (KeyCombo.SharesVanillaKey, KeyGuard), so it never fires during normal play.
    public class KeyBindingsModule : Module
    {
        public override string Name => "KeyBindings";
        public override string DisplayName => "Key Bindings";
        public override string Description => "One window for every Ixrilio hotkey, and hotkeys that play emotes";
        public override bool ClientOnly => true;

        static ModOption<string> EmoteKeys;
        static Dictionary<string, KeyCombo> binds = new Dictionary<string, KeyCombo>();

        // Unbound rows the window offers; a bound emote not listed here gets its own row.
        static readonly string[] Emotes = { "wave", "cheer", "point", "thumbsup", "nonono", "challenge", "laugh", "shrug", "bow", "flex" };

        protected override void BindOptions()
        {
            EmoteKeys = Options.Bind(Name, "EmoteKeys", "", "Emote hotkeys, set in the Key Bindings window: wave=Shift+J;cheer=Ctrl+K", false);
            binds = KeyCombo.ParseBinds(EmoteKeys.Value);
            // The map is replaced rather than edited, so Capture only writes the option string and
            // binds follows through this handler.
            EmoteKeys.Changed += v => binds = KeyCombo.ParseBinds(v);
        }

        /// <summary>
        /// Closing also drops a capture in progress, so no row is left listening.
        /// </summary>
        protected override void OnDisable() => Window.Close();

        /// <summary>
        /// Left and right keys count alike; holding Shift with right Ctrl gives Shift | Ctrl, and
        /// nothing held gives 0.
        /// </summary>
        static int HeldMods() =>
            (Widgets.KeyHeld(KeyCode.LeftShift) || Widgets.KeyHeld(KeyCode.RightShift) ? KeyCombo.Shift : 0)
            | (Widgets.KeyHeld(KeyCode.LeftControl) || Widgets.KeyHeld(KeyCode.RightControl) ? KeyCombo.Ctrl : 0)
            | (Widgets.KeyHeld(KeyCode.LeftAlt) || Widgets.KeyHeld(KeyCode.RightAlt) ? KeyCombo.Alt : 0);

        [HarmonyPatch]
        static class Patches
        {
            // An emote hotkey plays its emote; not while typing or while a window is open.
            [HarmonyPostfix, HarmonyPatch(typeof(Player), "Update")]
            static void EmoteKey(Player __instance)
            {
                // Runs only for the local player, and returns early when nothing is bound.
                if (__instance != Player.m_localPlayer || binds.Count == 0 || Util.Typing() || InputBlock.Any || Window.IsOpen) return;
                int held = HeldMods();
                // The first bind that matches starts its emote and returns, so at most one emote
                // starts per update.
                foreach (KeyValuePair<string, KeyCombo> b in binds)
                    if (b.Value.Matches(Widgets.KeyDown(b.Value.Main), held)) { __instance.StartEmote(b.Key); return; }
            }
        }

        /// <summary>The Key Bindings window: the module hotkey rows of the settings window, then the emote rows.</summary>
        public static class Window
        {
            static GameObject go;
            static RectTransform list;
            static TextMeshProUGUI status;
            static readonly Dictionary<string, TextMeshProUGUI> keyLabels = new Dictionary<string, TextMeshProUGUI>();
            /// <summary>
            /// The name of the emote whose row is listening, or null when none is.
            /// </summary>
            static string capturing;
            /// <summary>
            /// The frame the capture began on; Keys waits two frames after it so the click that
            /// opened the capture is not read as the key.
            /// </summary>
            static int startFrame;
            /// <summary>
            /// The keys a capture listens for, filled once in Build.
            /// </summary>
            static KeyCode[] codes;

            public static bool IsOpen => go != null && go.activeSelf;

            public static void Open()
            {
                // Built only on the first open; later opens reuse the window and only refill its
                // rows.
                if (go == null) Build();
                go.SetActive(true);
                Fill();
                GildedUIModule.TypeNow(go); UiTween.PanelOpened(); UiFocus.Grab();
            }

            public static void Close()
            {
                capturing = null;
                if (go != null) go.SetActive(false);
            }

            static void Build()
            {
                // Escape is Keys' own: it first ends a capture.
                var win = PlainWindow.Make("HF_KeyBindings", "KEY BINDINGS", "KeyBindings", new Vector2(900f, 760f), 30005, Close, false);
                // win is the content area; its parent is the window object that IsOpen, Open and
                // Close toggle.
                go = win.parent.gameObject;

                var scroll = Theme.Rect("Scroll", win, Vector2.zero, Vector2.one, new Vector2(24f, 60f), new Vector2(-24f, -70f));
                scroll.gameObject.AddComponent<RectMask2D>();
                var sr = scroll.gameObject.AddComponent<ScrollRect>();
                sr.horizontal = false;
                sr.scrollSensitivity = 30f;
                // Anchored and pivoted at the top, with the size fitter below growing it to the
                // rows' height so the scroll rect has something to scroll.
                list = Theme.Rect("List", scroll, new Vector2(0f, 1f), new Vector2(1f, 1f), Vector2.zero, Vector2.zero);
                list.pivot = new Vector2(0.5f, 1f);
                var vl = list.gameObject.AddComponent<VerticalLayoutGroup>();
                vl.spacing = 6f; vl.childControlHeight = true; vl.childForceExpandHeight = false;
                list.gameObject.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;
                sr.content = list;
                sr.viewport = scroll;
                status = Theme.Label(Theme.Rect("Status", win, Vector2.zero, new Vector2(1f, 0f), new Vector2(24f, 16f), new Vector2(-24f, 52f)),
                    "", 15f, Theme.TextDim);

                // Keys only: modifiers are read as held alongside one, mouse buttons never bind.
                codes = ((KeyCode[])System.Enum.GetValues(typeof(KeyCode))).Where(k => k > KeyCode.None && k < KeyCode.Mouse0 && !KeyCombo.IsModifier(k)).Distinct().ToArray();
                go.AddComponent<Keys>();
            }

            static void Fill()
            {
                // Old rows leave the list at once; they are destroyed at the end of the frame.
                for (int i = list.childCount - 1; i >= 0; i--) { Transform c = list.GetChild(i); c.SetParent(null, false); Object.Destroy(c.gameObject); }
                keyLabels.Clear();
                Heading("Module hotkeys");
                // Every option whose type is KeyCode or KeyboardShortcut gets a row, reusing the
                // settings window's row widget.
                foreach (IOption o in Options.All.Where(o => o.Type == typeof(KeyCode) || o.Type == typeof(KeyboardShortcut)).ToList())
                    Widgets.Row(list, o, go.transform, true);
                Heading("Emote hotkeys");
                foreach (string e in Emotes.Concat(binds.Keys.Where(k => !Emotes.Contains(k))))
                {
                    var row = Theme.Rect("Emote_" + e, list);
                    row.gameObject.AddComponent<LayoutElement>().preferredHeight = 48f;
                    Theme.Label(Theme.Rect("Name", row, Vector2.zero, Vector2.one, new Vector2(12f, 0f), new Vector2(-240f, 0f)), Widgets.Nice(e), 18f, Theme.Parchment);
                    var k = Theme.Rect("Key", row);
                    Theme.Place(k, new Vector2(1f, 0.5f), new Vector2(1f, 0.5f), Vector2.zero, new Vector2(220f, 34f));
                    string emote = e;
                    keyLabels[e] = Widgets.Button(k, "", () => StartCapture(emote), 16f).GetComponentInChildren<TextMeshProUGUI>();
                }
                status.text = "Click an emote's key, then press the keys (Esc keeps it, Backspace clears it).";
                Labels();
            }

            static void Heading(string text)
            {
                var h = Theme.Rect(text, list);
                h.gameObject.AddComponent<LayoutElement>().preferredHeight = 36f;
                Theme.Label(h, text, 20f, Theme.Gold, TextAlignmentOptions.BottomLeft, true);
            }

            static void Labels()
            {
                foreach (KeyValuePair<string, TextMeshProUGUI> l in keyLabels)
                    l.Value.text = capturing == l.Key ? "Press keys…" : "[ " + (binds.TryGetValue(l.Key, out KeyCombo c) ? c.ToString() : "None") + " ]";
            }

            static void StartCapture(string emote)
            {
                // One row listens at a time, here or in a settings row.
                ShortcutRow.capturing = null; KeybindRow.Capturing = null;
                // The labels are redrawn at once so this row shows it is listening.
                capturing = emote; startFrame = Time.frameCount;
                Labels();
            }

            static void Capture(KeyCode k)
            {
                string emote = capturing;
                capturing = null;
                // Marks this frame's key as used, so an Esc that ends the capture does not also
                // close the window in LateUpdate.
                SettingsPanel.SwallowEscapeFrame = Time.frameCount;
                // Edits a case-insensitive copy; binds stays as it was until the option is
                // written.
                var d = new Dictionary<string, KeyCombo>(binds, System.StringComparer.OrdinalIgnoreCase);
                // Backspace clears the emote's bind; Escape changes nothing in the copy, though
                // the option is still written.
                if (k == KeyCode.Backspace) d.Remove(emote);
                else if (k != KeyCode.Escape)
                {
                    var combo = new KeyCombo(k, HeldMods());
                    // A refused combo returns before anything is written, and because capturing is
                    // already null the row shows its old bind again.
                    if (combo.SharesVanillaKey() || (combo.Mods == 0 && KeyGuard.IsReserved(k)))
                    {
                        status.text = combo + " is a key the game uses; pick another, or hold Ctrl, Shift or Alt with it.";
                        Labels();
                        return;
                    }
                    // A combo plays one emote: it leaves any other it was on.
                    foreach (string other in d.Where(b => b.Value == combo).Select(b => b.Key).ToList()) d.Remove(other);
                    d[emote] = combo;
                    status.text = Widgets.Nice(emote) + ": " + combo;
                }
                // Writing the option fires Changed, which reparses binds before Labels reads them.
                EmoteKeys.Value = KeyCombo.FormatBinds(d);
                Labels();
            }

            class Keys : MonoBehaviour
            {
                void Update()
                {
                    // Skips the two frames after StartCapture so the click that began the capture
                    // is not taken as the key.
                    if (capturing == null || Time.frameCount < startFrame + 2) return;
                    // The first key in codes order that went down this frame becomes the bind.
                    foreach (KeyCode k in codes)
                        if (Widgets.KeyDown(k)) { Capture(k); return; }
                }

                // After the rows' Update, so an Esc that ended a capture has been swallowed.
                void LateUpdate()
                {
                    // Esc closes the window only when no row here or in the settings window is
                    // capturing and no handler has used this frame's Esc already.
                    if (capturing == null && !ShortcutRow.Busy && KeybindRow.Capturing == null
                        && SettingsPanel.SwallowEscapeFrame != Time.frameCount && Widgets.KeyDown(KeyCode.Escape))
                    {
                        SettingsPanel.SwallowEscapeFrame = Time.frameCount;
                        Close();
                    }
                }
            }
        }
    }
}
