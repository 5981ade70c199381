/*
 * Adds styling to signs by wrapping their text in rich-text tags that SignStyle parses back out.
 * Harmony patches on Sign open the editor on an alternate use, hand back unstyled text from
 * GetText, keep a stored style when plain text is saved, clean the hover text and fix whole-sign
 * sizes on auto-sized widgets. Two static flags gate the patches: on switches them all to
 * pass-through when the module is disabled, and bypass lets Write save its own text untouched. The
 * Editor keeps a working SignStyle plus the typed text, redraws the preview on each change and
 * writes the composed result on Apply. Keyboard and window copy and paste share one static
 * clipboard.
 */
using HarmonyLib;
using Ixrilio.Core;
using Ixrilio.UI;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Ixrilio.Modules
{
    /// <summary>
    /// Decorating signs. Hold Shift and use the normal Use key on a sign in a place you may build,
    /// and a window opens: fonts, size, line and letter spacing, raised or tilted letters, alignment,
    /// colours, gradients, highlights, symbols and any icon sprites the game has loaded.
    /// Typing plain text into a styled sign keeps its style, and GetText hands back the text without
    /// the style to anything reading it.
    /// With the modifier held, the copy and paste keys copy a sign's design and paste it onto another.
    /// </summary>
    public class SignStyleModule : Ixrilio.Core.Module
    {
        public override string Name { get { return "SignStyle"; } }
        public override string DisplayName { get { return "Sign Styling"; } }
        public override string Description { get { return "Shift+E on a sign: fonts, colours, gradients, icons and other sign magic. Shift+C / Shift+V copy and paste a design"; } }

        /// <summary>
        /// Upper bound on the stored string, tags included; the option is bound with a range of 50
        /// to 1500 and is read by SetText, the editor preview and every Compose call.
        /// </summary>
        internal static ModOption<int> MaxLen;
        internal static ModOption<KeyCode> CopyKey, PasteKey, Modifier;
        /// <summary>
        /// Mirrors the enabled state so the Harmony patches, which stay installed, fall through to
        /// the game's behaviour while the module is off.
        /// </summary>
        private static bool on;
        /// <summary>
        /// Design shared by the keyboard copy/paste and the editor's Copy and Paste buttons; it
        /// stays null until the first copy, and a copy from an unstyled sign still stores an empty
        /// style.
        /// </summary>
        private static SignStyle clipboard;

        protected override void BindOptions()
        {
            MaxLen = Options.Bind(Name, "MaxSignLength", 400, "Most characters a sign may hold including style tags (synced; the server's value applies to everyone)", true, 50f, 1500f);
            Modifier = Options.Bind(Name, "CopyPasteModifier", KeyCode.LeftShift, "Hold this with the copy/paste keys");
            CopyKey = Options.Bind(Name, "CopyDesignKey", KeyCode.C, "With the modifier, while looking at a sign: copy its design (style, not text)");
            PasteKey = Options.Bind(Name, "PasteDesignKey", KeyCode.V, "With the modifier, while looking at a sign: paste the copied design");
        }

        protected override void OnEnable()
        {
            on = true;
            RuneFont.Ensure();
        }

        protected override void OnDisable()
        {
            // Clearing the flag before closing means any later sign call already passes straight
            // through.
            on = false;
            Editor.Close();
        }

        // ------------------------------------------------------------------ model access

        private static readonly AccessTools.FieldRef<Sign, ZNetView> nview = AccessTools.FieldRefAccess<Sign, ZNetView>("m_nview");

        /// <summary>
        /// Reads the stored string straight from the network object, tags and all, so callers see
        /// the style that GetText would strip; with no ZDO it returns an empty string rather than
        /// the default text.
        /// </summary>
        internal static string Raw(Sign s)
        {
            ZDO zdo = nview(s)?.GetZDO();
            return zdo == null ? "" : zdo.GetString(ZDOVars.s_text, s.m_defaultText);
        }

        /// <summary>
        /// Needs a live, valid network view and private-area access at the sign's position; a false
        /// result makes callers show the private-zone message or silently swallow the use.
        /// </summary>
        private static bool CanEdit(Sign s)
        {
            if (s == null || nview(s) == null || !nview(s).IsValid()) return false;
            return PrivateArea.CheckAccess(s.transform.position);
        }

        /// <summary>
        /// Raising bypass around SetText keeps the Save prefix from merging in the old style and
        /// the GetText postfix from stripping tags, so the exact composed string is stored; the
        /// finally resets the flag even if SetText throws.
        /// </summary>
        internal static void Write(Sign s, string text)
        {
            bypass = true;
            try { s.SetText(text); }
            finally { bypass = false; }
            Plugin.Log.LogInfo("[Signs] wrote " + text.Length + " chars at " + s.transform.position);
        }

        private static bool bypass;

        /// <summary>
        /// Looked up by reflection, so the null-conditional in Hovered makes a missing field yield
        /// no sign instead of an exception.
        /// </summary>
        private static readonly FieldInfo hovering = AccessTools.Field(typeof(Player), "m_hovering");

        /// <summary>
        /// The hovered object may be a child collider, so the Sign is searched upward through the
        /// parents.
        /// </summary>
        private static Sign Hovered(Player p)
        {
            object o = hovering?.GetValue(p);
            GameObject go = o as GameObject;
            return go != null ? go.GetComponentInParent<Sign>() : null;
        }

        /// <summary>
        /// Matches one tag at a time with no brackets inside, so "a&lt;b&gt;c&lt;/b&gt;" becomes
        /// "ac" while a lone "&lt;" with no closing "&gt;" is left in place.
        /// </summary>
        private static readonly Regex anyTag = new Regex("<[^<>]*>");

        internal static string StripTags(string s)
        {
            return string.IsNullOrEmpty(s) ? "" : anyTag.Replace(s, "");
        }

        // ------------------------------------------------------------------ size

        /// <summary>
        /// A whole-sign size only shows on auto-sized widgets if the auto size is measured without it
        /// and then fixed; the widget's own settings are remembered and put back every time.
        /// </summary>
        internal static class SizeFix
        {
            /// <summary>
            /// Snapshot of a widget's own sizing settings taken before the first change; Done holds
            /// the last text handled so the same text is not measured twice.
            /// </summary>
            private class Orig
            {
                public bool Auto;
                public float Size, Min, Max;
                public TextOverflowModes Over;
                public string Done;
            }

            /// <summary>
            /// Keyed by widget; entries for destroyed widgets compare equal to null under Unity's
            /// equality and are removed by Prune.
            /// </summary>
            private static readonly Dictionary<TMP_Text, Orig> orig = new Dictionary<TMP_Text, Orig>();
            /// <summary>
            /// Matches a size tag at the very start, optionally after one font tag; the replacement
            /// "$1" keeps that font tag and drops only the size tag.
            /// </summary>
            private static readonly Regex outerSize = new Regex("^((?:<font=[^<>]*>)?)<size=\\d+%>");

            public static void Apply(Sign s)
            {
                TextMeshProUGUI w = s != null ? s.m_textWidget : null;
                if (w == null) return;
                string text = w.text ?? "";
                Orig o;
                // Skips work when this widget was already fixed for exactly this text.
                if (orig.TryGetValue(w, out o) && o.Done == text) return;
                string plain;
                SignStyle style = SignStyle.Parse(text, out plain);
                // A size of 100 or below zero, or an empty style, counts as unsized.
                bool sized = !style.IsEmpty && style.Size != 100 && style.Size > 0;
                if (o == null)
                {
                    // Widgets are only recorded once a sized text appears; unsized widgets never
                    // seen sized are left alone entirely.
                    if (!sized) return;
                    o = new Orig { Auto = w.enableAutoSizing, Size = w.fontSize, Min = w.fontSizeMin, Max = w.fontSizeMax, Over = w.overflowMode };
                    orig[w] = o;
                    // Pruning only starts past 256 entries and removes only destroyed widgets, so
                    // live ones keep their originals.
                    if (orig.Count > 256) Prune();
                }
                try
                {
                    // The original settings are restored on every pass, so removing the size later
                    // returns the widget to its own auto sizing.
                    w.enableAutoSizing = o.Auto;
                    w.fontSize = o.Size;
                    w.fontSizeMin = o.Min;
                    w.fontSizeMax = o.Max;
                    w.overflowMode = o.Over;
                    if (sized && o.Auto)
                    {
                        // The auto size is measured on the text without its outer size tag, then
                        // the full text is put back and the font size frozen at the fitted value,
                        // so the percentage scales from what the sign would normally fit; overflow
                        // is allowed because a larger size may no longer fit.
                        w.text = outerSize.Replace(text, "$1", 1);
                        w.ForceMeshUpdate(true, true);
                        float fit = w.fontSize;
                        w.text = text;
                        w.enableAutoSizing = false;
                        w.fontSize = Mathf.Max(1f, fit);
                        w.overflowMode = TextOverflowModes.Overflow;
                        w.ForceMeshUpdate(true, true);
                    }
                }
                catch (Exception e) { Plugin.Log.LogWarning("[Signs] size: " + e.Message); }
                // Recorded even after a caught exception, so a failing text is not retried until
                // it changes.
                o.Done = text;
            }

            private static void Prune()
            {
                List<TMP_Text> dead = new List<TMP_Text>();
                foreach (TMP_Text t in orig.Keys)
                    if (t == null) dead.Add(t);
                foreach (TMP_Text t in dead) orig.Remove(t);
            }
        }

        // ------------------------------------------------------------------ hooks

        [HarmonyPatch]
        private static class Patches
        {
            // Shift+Use opens the editor; normal use passes through.
            [HarmonyPrefix, HarmonyPatch(typeof(Sign), "Interact")]
            static bool Interact(Sign __instance, bool hold, bool alt, ref bool __result)
            {
                // Only a non-hold use with the alternate flag opens the editor; everything else
                // runs the game's own Interact.
                if (!on || hold || !alt) return true;
                __result = true;
                // The use is reported as handled even without access, so the game does nothing
                // further and no editor opens.
                if (!CanEdit(__instance)) return false;
                Editor.Open(__instance);
                return false;
            }

            // Anything that reads the text back gets it without the style.
            [HarmonyPostfix, HarmonyPatch(typeof(Sign), "GetText")]
            static void Text(ref string __result)
            {
                // Strips only when the string actually parses as styled, and never during Write,
                // so Write's own SetText sees the raw string.
                if (on && !bypass && !string.IsNullOrEmpty(__result))
                {
                    string plain; if (!SignStyle.Parse(__result, out plain).IsEmpty) __result = plain;
                }
            }

            // Plain text typed into a styled sign keeps the sign's style; everything is held to the length limit.
            [HarmonyPrefix, HarmonyPatch(typeof(Sign), "SetText")]
            static void Save(Sign __instance, ref string text)
            {
                if (!on || text == null) return;
                int max = MaxLen.Value;
                if (!bypass)
                {
                    string plain;
                    SignStyle typed = SignStyle.Parse(text, out plain);
                    // The out value is reused here; only the style of the stored string matters.
                    SignStyle stored = SignStyle.Parse(Raw(__instance), out plain);
                    // Only plain typed text inherits the stored style; typing any recognised style
                    // replaces it.
                    if (typed.IsEmpty && !stored.IsEmpty) text = SignStyle.Compose(stored, text, max);
                }
                // Overlong text is parsed and recomposed with the limit instead of being cut, so
                // the result is rebuilt by Compose under the cap rather than chopped mid-tag.
                if (text.Length > max)
                {
                    string plain;
                    SignStyle style = SignStyle.Parse(text, out plain);
                    text = SignStyle.Compose(style, plain, max);
                }
            }

            // The hover shows the sign's words without tags, plus the style and copy/paste hints.
            [HarmonyPostfix, HarmonyPatch(typeof(Sign), "GetHoverText")]
            static void Hover(Sign __instance, ref string __result)
            {
                if (!on || __result == null) return;
                try
                {
                    // The game's hover may quote either the shown text with rich text removed or
                    // the parsed plain text with rich text removed, so both forms are built and
                    // whichever prefixes the result is replaced by the plain text with every
                    // angle-bracket tag removed.
                    string shown = __instance.m_textWidget != null ? __instance.m_textWidget.text ?? "" : "";
                    string asGame = "\"" + StringExtensionMethods.RemoveRichTextTags(shown) + "\"";
                    string plain;
                    SignStyle.Parse(shown, out plain);
                    string asPlain = "\"" + StringExtensionMethods.RemoveRichTextTags(plain) + "\"";
                    string clean = "\"" + StripTags(plain) + "\"";
                    if (__result.StartsWith(asGame, StringComparison.Ordinal))
                        __result = clean + __result.Substring(asGame.Length);
                    else if (__result.StartsWith(asPlain, StringComparison.Ordinal))
                        __result = clean + __result.Substring(asPlain.Length);
                }
                catch (Exception e) { Plugin.Log.LogWarning("[Signs] hover text: " + e.Message); }

                // The style and copy/paste hints are only added where this access check passes.
                if (!PrivateArea.CheckAccess(__instance.transform.position, 0f, false, false)) return;
                string mod = Theme.KeyName(Modifier.Value);
                __result = __result + "\n[<color=yellow><b>Shift+$KEY_Use</b></color>] Style\n[<color=yellow><b>" + mod + "+" + Theme.KeyName(CopyKey.Value)
                    + "</b></color>] Copy design\n[<color=yellow><b>" + mod + "+" + Theme.KeyName(PasteKey.Value) + "</b></color>] Paste design";
                // The hint contains a $KEY_Use token and the caller may pass $msg tokens, so the
                // finished string goes through the game's Localization.
                if (Localization.instance != null) __result = Localization.instance.Localize(__result);
            }

            [HarmonyPostfix, HarmonyPatch(typeof(Sign), "OnCheckPermissionCompleted")]
            static void Rendered(Sign __instance)
            {
                // Runs the size fix after this Sign method completes, so the widget is resized for
                // the text it now shows.
                if (on) SizeFix.Apply(__instance);
            }

            [HarmonyPostfix, HarmonyPatch(typeof(Player), "Update")]
            static void Keys(Player __instance)
            {
                // Runs only for the local player, while not typing, with the editor closed and the
                // modifier held down.
                if (!on || __instance != Player.m_localPlayer || Util.Typing() || Editor.IsOpen || !Widgets.KeyHeld(Modifier.Value)) return;
                bool copy = Widgets.KeyDown(CopyKey.Value);
                bool paste = Widgets.KeyDown(PasteKey.Value);
                if (!copy && !paste) return;
                Sign s = Hovered(__instance);
                if (s == null) return;
                string plain;
                // Copy is checked first, so pressing both keys in the same frame only copies.
                if (copy)
                {
                    clipboard = SignStyle.Parse(Raw(s), out plain);
                    Util.Msg(clipboard.IsEmpty ? "This sign has no design to copy" : "Sign design copied", true);
                    Plugin.Log.LogInfo("[Signs] copied design " + clipboard.Serialize());
                    return;
                }
                if (clipboard == null) { Util.Msg("Copy a sign design first", true); return; }
                if (!CanEdit(s)) { Util.Msg("$msg_privatezone", true); return; }
                // The sign's words are kept and only the design is swapped; Write is used so Save
                // does not merge the old style back in.
                SignStyle.Parse(Raw(s), out plain);
                Write(s, SignStyle.Compose(clipboard, plain, MaxLen.Value));
                Util.Msg("Sign design pasted", true);
            }
        }

        // ------------------------------------------------------------------ editor window

        internal static class Editor
        {
            /// <summary>
            /// The window is built once on first Open and then shown and hidden; DontDestroyOnLoad
            /// keeps it across scene loads.
            /// </summary>
            private static GameObject go;
            private static Sign target;
            /// <summary>
            /// Working copy of the style being edited; buttons change it and Refresh redraws from
            /// it, and nothing reaches the sign until Apply.
            /// </summary>
            private static SignStyle st;
            private static TMP_InputField input, hex;
            private static TextMeshProUGUI preview, info, fontLbl, alignLbl;
            private static RectTransform picker;
            /// <summary>
            /// 0 text colour, 1 gradient end, 2 highlight; 3 makes the next colour pick wrap the
            /// selected text in a color tag.
            /// </summary>
            private static int colourTarget;
            private static RectTransform winRt;
            private static List<string> fonts;
            private static List<(string, string)> spriteCache;

            private static readonly Dictionary<string, TextMeshProUGUI> vals = new Dictionary<string, TextMeshProUGUI>();
            private static readonly Dictionary<string, Image> toggles = new Dictionary<string, Image>();
            private static string tab = "Runes";
            private static readonly string[] Swatches =
            {
                "#FFFFFF", "#E8BA5C", "#FFD700", "#FF9A3C", "#E0453A", "#B0303A", "#FF6FB5", "#B07CFF",
                "#6A7BFF", "#4FC3F7", "#5AD18A", "#2E7D32", "#8D6E63", "#9E9E9E", "#3A3A3A", "#000000"
            };
            private static readonly string Runes = "";
            private static readonly string Symbols = "★☆♥♦♣♠•◆◇○●□■▲▼◄►←→↑↓✓✗☀☾⚔✦❖※§¶©®™°±×÷½¼¾«»";
            /// <summary>
            /// Matches an opening tag directly followed by its own closing tag, with or without a
            /// value, for the tags the editor inserts.
            /// </summary>
            private static readonly Regex emptyPair = new Regex("<(s|sup|sub|size|mark|voffset|rotate|cspace|color)(=[^<>]*)?></\\1>");

            public static bool IsOpen { get { return go != null && go.activeSelf; } }

            public static void Open(Sign s)
            {
                target = s;
                string plain;
                // The input holds only plain text; the parsed style goes to st and is shown
                // through the right-hand controls.
                st = SignStyle.Parse(Raw(s), out plain);
                if (go == null) Build();
                go.SetActive(true);
                Theme.FitWindow(winRt, new Vector2(1060f, 760f));
                GildedUIModule.TypeNow(go);
                UiTween.PanelOpened();
                // Takes the sign's own limit, floored at 0; Wrap and Insert later lift it so
                // inserted tags are not cut off.
                input.characterLimit = Mathf.Max(s.m_characterLimit, 0);
                input.text = plain;
                Refresh();
                Plugin.Log.LogInfo(string.Format("[Signs] editor open at {0}: style {1}", s.transform.position, st.Serialize()));
            }

            public static void Close()
            {
                if (go != null) go.SetActive(false);
                target = null;
            }

            private static RectTransform Box(Transform p, string n, float x, float y, float w, float h)
            {
                RectTransform rt = Theme.Rect(n, p);
                Theme.Place(rt, new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(x, -y), new Vector2(w, h));
                return rt;
            }

            private static Button Btn(Transform p, string text, float x, float y, float w, float h, Action a, float fs = 15f)
            {
                // Every button runs its action and then Refresh, so the preview and labels always
                // follow st.
                return Widgets.Button(Box(p, "B_" + text, x, y, w, h), text, () => { a(); Refresh(); }, fs, false);
            }

            private static void Lbl(Transform p, string t, float x, float y, float w)
            {
                Theme.Label(Box(p, "L_" + t, x, y, w, 30f), t, 15f, Theme.GoldDim, TextAlignmentOptions.Left, false).raycastTarget = false;
            }

            /// <summary>
            /// The image is remembered by key so Refresh can tint it on or off.
            /// </summary>
            private static void Toggle(Transform p, string key, string text, float x, float y, Action a)
            {
                Button b = Btn(p, text, x, y, 44f, 34f, a, 16f);
                toggles[key] = b.GetComponent<Image>();
            }

            /// <summary>
            /// A row of label, minus, value and plus; the value label is stored by key in vals for
            /// Refresh to fill.
            /// </summary>
            private static void Stepper(Transform p, string key, string name, float x, float y, Action<int> step)
            {
                Lbl(p, name, x, y, 110f);
                Btn(p, "−", x + 110f, y, 34f, 30f, () => step(-1), 18f);
                TextMeshProUGUI v = Theme.Label(Box(p, "V_" + key, x + 146f, y, 70f, 30f), "", 15f, Theme.Text, TextAlignmentOptions.Center, false);
                vals[key] = v;
                Btn(p, "+", x + 218f, y, 34f, 30f, () => step(1), 18f);
            }

            private static void Build()
            {
                go = new GameObject("HF_SignEditor", typeof(RectTransform), typeof(Canvas), typeof(CanvasScaler), typeof(GraphicRaycaster));
                UnityEngine.Object.DontDestroyOnLoad(go);
                Canvas canvas = go.GetComponent<Canvas>();
                canvas.renderMode = RenderMode.ScreenSpaceOverlay;
                canvas.sortingOrder = 30007;
                CanvasScaler scaler = go.GetComponent<CanvasScaler>();
                scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
                scaler.referenceResolution = new Vector2(1920f, 1080f);
                scaler.matchWidthOrHeight = 0.5f;
                HfCanvas.Register(scaler);

                RectTransform win = Theme.Rect("Window", go.transform);
                Theme.Place(win, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(1060f, 760f));
                winRt = win;
                Gilded.WindowBg(win);

                RectTransform title = Box(win, "Title", 350f, 14f, 360f, 54f);
                Theme.PlaqueImg(title);
                title.gameObject.AddComponent<Draggable>().Target = win;
                Theme.Label(title, "SIGN STYLE", 24f, Theme.Gold, TextAlignmentOptions.Center, true);
                Btn(win, "X", 1000f, 22f, 40f, 36f, Close, 18f);

                // left column: text, preview, decorations and the picker
                Lbl(win, "TEXT", 34f, 76f, 200f);
                input = Widgets.Input(Box(win, "Text", 34f, 104f, 600f, 40f), "Sign text…");
                // Rich text is off so typed or inserted tags stay visible and editable as text
                // rather than rendering.
                input.richText = false;
                input.lineType = TMP_InputField.LineType.SingleLine;
                input.gameObject.AddComponent<ClickActivate>().Field = input;
                input.onValueChanged.AddListener(_ => Refresh());

                Lbl(win, "PREVIEW", 34f, 152f, 200f);
                RectTransform pv = Box(win, "Preview", 34f, 180f, 600f, 150f);
                Theme.Img(pv, Gilded.SlotMid ?? Theme.Slot, new Color(0.55f, 0.45f, 0.35f), true, true);
                preview = Theme.Label(pv, "", 30f, Color.white, TextAlignmentOptions.Center, false);
                preview.richText = true;
                preview.enableWordWrapping = true;
                preview.rectTransform.offsetMin = new Vector2(16f, 10f);
                preview.rectTransform.offsetMax = new Vector2(-16f, -10f);
                info = Theme.Label(Box(win, "Info", 34f, 334f, 600f, 24f), "", 13f, Theme.TextDim, TextAlignmentOptions.Left, false);
                info.raycastTarget = false;

                Lbl(win, "DECORATE SELECTION", 34f, 362f, 300f);
                float dx = 34f;
                var decorations = new (string, string, string)[]
                {
                    ("S̶", "<s>", "</s>"), ("x²", "<sup>", "</sup>"), ("x₂", "<sub>", "</sub>"),
                    ("Big", "<size=150%>", "</size>"), ("Small", "<size=70%>", "</size>"), ("Mark", "<mark=#FFD70055>", "</mark>"),
                    ("Up", "<voffset=0.3em>", "</voffset>"), ("Tilt", "<rotate=15>", "</rotate>"), ("Wide", "<cspace=0.3em>", "</cspace>"),
                    ("Colour", "", "")
                };
                // Buttons are 70 wide for labels over three characters and 52 otherwise, each
                // followed by a 4-pixel gap.
                foreach (var (label, open, close) in decorations)
                {
                    Btn(win, label, dx, 390f, label.Length > 3 ? 70 : 52, 34f, () =>
                    {
                        // Colour only arms the swatches; the wrap happens on the next swatch or
                        // hex pick through Pick.
                        if (label == "Colour") { colourTarget = 3; return; }
                        Wrap(open, close);
                    }, 15f);
                    dx += label.Length > 3 ? 74 : 56;
                }

                Lbl(win, "INSERT", 34f, 432f, 200f);
                float tx = 34f;
                foreach (string name in new[] { "Runes", "Symbols", "Icons" })
                {
                    string t = name;
                    Btn(win, name, tx, 460f, 96f, 30f, () => { tab = t; FillPicker(); }, 14f);
                    tx += 100f;
                }
                picker = Box(win, "Picker", 34f, 496f, 600f, 200f);
                Theme.Img(picker, Theme.Slot, Color.white, true, true);

                // right column: whole-sign style
                float x = 660f;
                Lbl(win, "STYLE", x, 76f, 200f);
                Lbl(win, "Font", x, 104f, 110f);
                Btn(win, "<", x + 110f, 104f, 34f, 30f, () => CycleFont(-1), 16f);
                fontLbl = Theme.Label(Box(win, "FontName", x + 146f, 104f, 170f, 30f), "", 14f, Theme.Text, TextAlignmentOptions.Center, false);
                Btn(win, ">", x + 318f, 104f, 34f, 30f, () => CycleFont(1), 16f);

                // Steps of 10 clamped to 30 to 300, so 300 plus one step stays 300.
                Stepper(win, "size", "Size", x, 140f, d => st.Size = Mathf.Clamp(st.Size + d * 10, 30, 300));
                // 0 means the default spacing: stepping up from 0 jumps to 110, stepping down at
                // 70 or less returns to 0, so 80 goes to 70 and then to 0.
                Stepper(win, "lh", "Line spacing", x, 174f, d =>
                    st.LineHeight = d > 0 ? (st.LineHeight == 0 ? 110 : Mathf.Min(300, st.LineHeight + 10))
                                          : (st.LineHeight <= 70 ? 0 : st.LineHeight - 10));
                // Held in hundredths of an em; Refresh shows 30 as 0.30em.
                Stepper(win, "cs", "Letter spacing", x, 208f, d => st.CSpace = Mathf.Clamp(st.CSpace + d * 5, -20, 100));
                Stepper(win, "vo", "Raise", x, 242f, d => st.VOffset = Mathf.Clamp(st.VOffset + d * 10, -100, 100));
                Stepper(win, "rot", "Tilt letters", x, 276f, d => st.Rotate = Mathf.Clamp(st.Rotate + d * 5, -45, 45));

                Lbl(win, "Align", x, 310f, 110f);
                Btn(win, "<>", x + 110f, 310f, 34f, 30f, () =>
                {
                    string[] modes = { "", "left", "center", "right", "justified" };
                    // Unknown values give index -1 and restart at the default; justified at index
                    // 4 wraps to 0, the default.
                    st.Align = modes[(Array.IndexOf(modes, st.Align) + 1) % modes.Length];
                }, 14f);
                alignLbl = Theme.Label(Box(win, "AlignName", x + 146f, 310f, 170f, 30f), "", 14f, Theme.Text, TextAlignmentOptions.Center, false);

                float gx = x;
                foreach (var (key, text) in new[] { ("b", "B"), ("i", "I"), ("u", "U"), ("s", "S"), ("up", "AA"), ("sc", "Aa") })
                {
                    string k = key;
                    Toggle(win, key, text, gx, 346f, () => Flip(k));
                    gx += 48f;
                }

                Lbl(win, "COLOUR", x, 388f, 200f);
                float cx = x;
                foreach (var (text, index) in new[] { ("Text", 0), ("Gradient end", 1), ("Highlight", 2) })
                {
                    int i = index;
                    Btn(win, text, cx, 416f, text.Length > 6 ? 130 : 80, 30f, () => colourTarget = i, 13f);
                    cx += text.Length > 6 ? 134 : 84;
                }
                for (int i = 0; i < Swatches.Length; i++)
                {
                    // Eight swatches per row on a 44-pixel grid, so swatch 9 sits one cell right
                    // on the second row, at y 498.
                    RectTransform cell = Box(win, "Sw" + i, x + i % 8 * 44, 454 + i / 8 * 44, 40f, 40f);
                    string col = Swatches[i];
                    Color c;
                    Image img = Theme.Img(cell, Theme.White, ColorUtility.TryParseHtmlString(col, out c) ? c : Color.white, true, true);
                    Button sw = cell.gameObject.AddComponent<Button>();
                    sw.targetGraphic = img;
                    sw.onClick.AddListener(() => { Pick(col); Refresh(); });
                }

                Lbl(win, "Hex", x, 548f, 50f);
                hex = Widgets.Input(Box(win, "Hex", x + 50f, 546f, 130f, 34f), "#RRGGBB");
                hex.richText = false;
                hex.gameObject.AddComponent<ClickActivate>().Field = hex;
                Btn(win, "Use", x + 186f, 546f, 60f, 34f, () =>
                {
                    (int, int, int) rgb;
                    // The trimmed text is validated by TryHex and then passed on uppercased;
                    // invalid input is ignored without a message.
                    if (SignStyle.TryHex(hex.text.Trim(), out rgb)) Pick(hex.text.Trim().ToUpperInvariant());
                }, 15f);
                Btn(win, "None", x + 250f, 546f, 90f, 34f, () =>
                {
                    // Selection colour mode (target 3) has nothing to clear, so None does nothing
                    // then.
                    if (colourTarget == 0) st.Color = "";
                    else if (colourTarget == 1) st.Gradient = "";
                    else if (colourTarget == 2) st.Mark = "";
                }, 15f);

                Btn(win, "Clear style", x, 600f, 160f, 40f, () => st = new SignStyle(), 15f);
                Btn(win, "Copy design", x + 180f, 600f, 160f, 40f, () =>
                {
                    clipboard = st.Clone();
                    Util.Msg("Sign design copied", true);
                }, 15f);
                Btn(win, "Paste design", x, 646f, 160f, 40f, () =>
                {
                    // A clone is taken so later edits to st do not change the clipboard.
                    if (clipboard != null) st = clipboard.Clone();
                }, 15f);
                Btn(win, "Cancel", x + 180f, 646f, 160f, 40f, Close, 15f);
                Btn(win, "APPLY", x, 696f, 340f, 46f, Apply, 20f);

                // The Ticker on the root keeps watching the distance and Escape each frame while
                // the window is active.
                go.AddComponent<Ticker>();
                FillPicker();
            }

            private static void Flip(string k)
            {
                switch (k)
                {
                    case "b": st.Bold = !st.Bold; break;
                    case "i": st.Italic = !st.Italic; break;
                    case "u": st.Underline = !st.Underline; break;
                    case "s": st.Strike = !st.Strike; break;
                    case "up": st.Upper = !st.Upper; break;
                    case "sc": st.Small = !st.Small; break;
                }
            }

            private static void Pick(string col)
            {
                if (colourTarget == 0) { st.Color = col; return; }
                if (colourTarget == 1)
                {
                    st.Gradient = col;
                    // A gradient needs a start colour, so an empty text colour is set to the first
                    // swatch value.
                    if (st.Color.Length == 0) st.Color = "#FFFFFF";
                    return;
                }
                // The highlight keeps a fixed suffix after the picked colour.
                if (colourTarget == 2) { st.Mark = col + "55"; return; }
                Wrap("<color=" + col + ">", "</color>");
            }

            private static void CycleFont(int d)
            {
                // Built once per session; the leading empty entry means the sign's default font,
                // and an exception leaves just that entry.
                if (fonts == null)
                {
                    fonts = new List<string> { "" };
                    try
                    {
                        fonts.AddRange(Resources.FindObjectsOfTypeAll<TMP_FontAsset>()
                            .Where(f => Theme.Usable(f))
                            .Select(f => f.name)
                            .Where(n => !n.StartsWith("LiberationSans"))
                            .Distinct()
                            .OrderBy(n => n));
                    }
                    catch { }
                    Plugin.Log.LogInfo("[Signs] fonts: " + string.Join(", ", fonts.Skip(1)));
                }
                int i = fonts.IndexOf(st.Font);
                if (i < 0) i = 0;
                // The double modulo wraps both ways: with 5 fonts at index 0, stepping -1 gives
                // ((-1 % 5) + 5) % 5 = 4.
                st.Font = fonts[((i + d) % fonts.Count + fonts.Count) % fonts.Count];
            }

            private static void Wrap(string open, string close)
            {
                string text = input.text ?? "";
                // Anchor and focus are ordered and clamped, so a backwards selection or a stale
                // position still yields a valid range.
                int from = Mathf.Clamp(Mathf.Min(input.selectionStringAnchorPosition, input.selectionStringFocusPosition), 0, text.Length);
                int to = Mathf.Clamp(Mathf.Max(input.selectionStringAnchorPosition, input.selectionStringFocusPosition), 0, text.Length);
                if (to <= from)
                {
                    Util.Msg("Select some text first (Size on the right changes the whole sign)", true);
                    return;
                }
                // 0 lifts the input's character limit so the added tags are not truncated.
                input.characterLimit = 0;
                input.text = text.Substring(0, from) + open + text.Substring(from, to - from) + close + text.Substring(to);
                // The caret lands after the closing tag so further typing goes outside the wrapped
                // span.
                input.stringPosition = from + open.Length + (to - from) + close.Length;
            }

            private static void Insert(string token)
            {
                string text = input.text ?? "";
                int at = Mathf.Clamp(input.stringPosition, 0, text.Length);
                input.characterLimit = 0;
                input.text = text.Substring(0, at) + token + text.Substring(at);
                input.stringPosition = at + token.Length;
            }

            private static void FillPicker()
            {
                // Old cells are destroyed before the active tab's items are added.
                foreach (Transform child in picker) UnityEngine.Object.Destroy(child.gameObject);
                List<(string, string)> items = new List<(string, string)>();
                if (tab == "Runes")
                {
                    foreach (char ch in Runes) items.Add((ch.ToString(), ch.ToString()));
                }
                else if (tab == "Symbols")
                {
                    foreach (char ch in Symbols) items.Add((ch.ToString(), ch.ToString()));
                }
                else items = Sprites();

                if (items.Count == 0)
                {
                    Theme.Label(Theme.Fill("None", picker, 0f), "No TMP sprite assets were found in this game session.", 15f, Theme.TextDim, TextAlignmentOptions.Center, false);
                    return;
                }
                int i = 0;
                // At most 60 items, 12 per row on a 48 by 38 grid, so item 13 sits one cell right
                // on the second row.
                foreach (var (label, token) in items.Take(60))
                {
                    RectTransform cell = Box(picker, "P" + i, 8 + i % 12 * 48, 8 + i / 12 * 38, 44f, 34f);
                    string tok = token;
                    Button b = Widgets.Button(cell, label, () => { Insert(tok); Refresh(); }, 18f, false);
                    TextMeshProUGUI caption = b.GetComponentInChildren<TextMeshProUGUI>();
                    // Rich text is on so sprite tags render as icons on the buttons.
                    if (caption != null) caption.richText = true;
                    Widgets.SetCaptionColor(b, Color.white);
                    i++;
                }
            }

            private static List<(string, string)> Sprites()
            {
                // The list is cached for the session even when empty, so sprite assets loaded
                // later are not picked up.
                if (spriteCache != null) return spriteCache;
                spriteCache = new List<(string, string)>();
                try
                {
                    List<TMP_SpriteAsset> assets = Resources.FindObjectsOfTypeAll<TMP_SpriteAsset>().ToList();
                    // The TMP default sprite asset is put first when the resource search did not
                    // return it.
                    if (TMP_Settings.defaultSpriteAsset != null && !assets.Contains(TMP_Settings.defaultSpriteAsset))
                        assets.Insert(0, TMP_Settings.defaultSpriteAsset);
                    foreach (TMP_SpriteAsset asset in assets.Where(a => a != null))
                    {
                        List<TMP_SpriteCharacter> table = asset.spriteCharacterTable;
                        int count = table?.Count ?? 0;
                        Plugin.Log.LogInfo(string.Format("[Signs] sprite asset '{0}': {1} sprite(s){2}", asset.name, count,
                            asset == TMP_Settings.defaultSpriteAsset ? " (TMP default)" : ""));
                        for (int i = 0; i < count && spriteCache.Count < 60; i++)
                        {
                            string n = table[i].name;
                            // Named sprites are referenced by name and unnamed ones by index; the
                            // tag doubles as label and inserted token.
                            string tag = string.IsNullOrEmpty(n)
                                ? string.Format("<sprite=\"{0}\" index={1}>", asset.name, i)
                                : "<sprite=\"" + asset.name + "\" name=\"" + n + "\">";
                            spriteCache.Add((tag, tag));
                        }
                    }
                }
                catch (Exception e) { Plugin.Log.LogWarning("[Signs] sprite assets: " + e.Message); }
                return spriteCache;
            }

            private static void Refresh()
            {
                void T(string k, bool v)
                {
                    Image img;
                    if (toggles.TryGetValue(k, out img))
                        img.color = v ? new Color(1f, 0.85f, 0.45f) : new Color(0.6f, 0.6f, 0.6f);
                }

                // Skips work before the window is built or a style is loaded.
                if (go == null || st == null) return;
                string text = input.text ?? "";
                // The preview uses the same Compose call and limit as Apply, so the shown length
                // matches what would be stored.
                string styled = SignStyle.Compose(st, text, MaxLen.Value);
                preview.text = styled;
                if (target != null && target.m_textWidget != null) preview.font = target.m_textWidget.font;
                // The warning shows once the composed length reaches the limit, e.g. 400 of 400.
                info.text = string.Format("{0}/{1} characters with style", styled.Length, MaxLen.Value)
                    + (styled.Length >= MaxLen.Value ? " — text was shortened to fit" : "")
                    + (st.Gradient.Length > 0 ? " · gradient uses ~23 per letter" : "");
                vals["size"].text = st.Size + "%";
                vals["lh"].text = st.LineHeight == 0 ? "default" : st.LineHeight + "%";
                vals["cs"].text = (st.CSpace / 100f).ToString("0.00") + "em";
                vals["vo"].text = (st.VOffset / 100f).ToString("0.0") + "em";
                vals["rot"].text = st.Rotate + "°";
                fontLbl.text = st.Font.Length == 0 ? "sign default" : st.Font;
                alignLbl.text = st.Align.Length == 0 ? "default" : st.Align;
                T("b", st.Bold);
                T("i", st.Italic);
                T("u", st.Underline);
                T("s", st.Strike);
                T("up", st.Upper);
                T("sc", st.Small);
            }

            private static void Apply()
            {
                if (target == null) { Close(); return; }
                if (!CanEdit(target)) { Util.Msg("$msg_privatezone", true); return; }
                string text = input.text ?? "";
                string before;
                do
                {
                    before = text;
                    // Repeats until nothing changes because removing an inner pair can empty its
                    // outer one: "<s><sup></sup></s>" becomes "<s></s>" and then "".
                    text = emptyPair.Replace(text, "");
                } while (text != before);
                // Without access the method returns earlier and the window stays open with the
                // edits kept.
                Write(target, SignStyle.Compose(st, text, MaxLen.Value));
                Close();
            }

            private class Ticker : MonoBehaviour
            {
                private void Update()
                {
                    // Closes when the sign is destroyed, the local player is gone or the player is
                    // more than 8 units from the sign.
                    if (target == null || Player.m_localPlayer == null
                        || Vector3.Distance(target.transform.position, Player.m_localPlayer.transform.position) > 8f)
                    {
                        Close();
                        return;
                    }
                    if (ZInput.GetKeyDown(KeyCode.Escape, false)) Close();
                }
            }
        }
    }
}
