using Ixrilio.Core;
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Ixrilio.UI
{
    // ConfirmDialog stands in ConfirmDialog.cs (the copy whose calls fit Gilded.WindowBg); this copy is kept out of the build.
#if CORNERFEED_OLD_CONFIRM
    /// <summary>
    /// There is one shared dialog, built on first use and then only hidden and shown.
    /// </summary>
    public static class ConfirmDialog
    {
        private static GameObject root;
        private static TextMeshProUGUI title, text, yesLabel;
        private static Action yes;

        public static bool IsOpen => root != null && root.activeSelf;

        public static void Ask(string heading, string body, string yesText, Action onYes)
        {
            if (root == null) Build();
            // A new Ask replaces any pending callback, and the earlier one is never invoked.
            yes = onYes;
            title.text = heading;
            text.text = body;
            yesLabel.text = yesText;
            root.SetActive(true);
            root.transform.SetAsLastSibling();
            UiFocus.Grab();
        }

        private static void Close(bool ok)
        {
            if (root != null) root.SetActive(false);
            // The callback is cleared before it is invoked, so it runs at most once. If the action
            // opens another dialog, its new callback is kept.
            var a = yes;
            yes = null;
            if (ok)
                try { a?.Invoke(); }
                catch (Exception e) { Plugin.Log.LogWarning("[UI] confirm action failed: " + e.Message); }
        }

        private static void Build()
        {
            root = new GameObject("HF_Confirm", typeof(RectTransform), typeof(Canvas), typeof(CanvasScaler),
                typeof(GraphicRaycaster));
            UnityEngine.Object.DontDestroyOnLoad(root);
            var cv = root.GetComponent<Canvas>();
            cv.renderMode = RenderMode.ScreenSpaceOverlay;
            // This sorting order draws the dialog above lower-ordered overlay canvases.
            cv.sortingOrder = 30025;
            var cs = root.GetComponent<CanvasScaler>();
            cs.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            cs.referenceResolution = new Vector2(1920f, 1080f);
            // 0.5 weighs width and height equally when scaling from 1920x1080.
            cs.matchWidthOrHeight = 0.5f;
            HfCanvas.Register(cs);

            var card = Theme.Rect("Window", root.transform);
            Theme.Place(card, new Vector2(.5f, .5f), new Vector2(.5f, .5f), Vector2.zero, new Vector2(600f, 290f));
            Gilded.WindowBg(card, "Dialogs");
            var bar = Theme.Rect("Title", card, new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(10f, -58f), new Vector2(-10f, -10f));
            Theme.TitleBarImg(bar);
            bar.gameObject.AddComponent<Draggable>().Target = card;
            title = Theme.Label(bar, "", 24f, Theme.Gold, TextAlignmentOptions.Left, true);
            title.rectTransform.offsetMin = new Vector2(16f, 0f);

            text = Theme.Label(Theme.Rect("Body", card, Vector2.zero, Vector2.one, new Vector2(24f, 76f), new Vector2(-24f, -68f)),
                "", 17f, Theme.Text, TextAlignmentOptions.Center, false);
            text.textWrappingMode = TextWrappingModes.Normal;

            var yes_b = Theme.Rect("Yes", card);
            Theme.Place(yes_b, new Vector2(.5f, 0f), new Vector2(.5f, 0f), new Vector2(-95f, 20f), new Vector2(170f, 42f));
            var yb = Widgets.Button(yes_b, "Yes", () => Close(true), 17f);
            yesLabel = yb.GetComponentInChildren<TextMeshProUGUI>();

            var no_b = Theme.Rect("No", card);
            Theme.Place(no_b, new Vector2(.5f, 0f), new Vector2(.5f, 0f), new Vector2(95f, 20f), new Vector2(170f, 42f));
            Widgets.Button(no_b, "Cancel", () => Close(false), 17f);

            root.AddComponent<Keys>();
            // The dialog is built hidden, and only Ask shows it.
            root.SetActive(false);
        }

        private class Keys : MonoBehaviour
        {
            private void Update()
            {
                if (Widgets.KeyDown(KeyCode.Escape))
                {
                    // same swallow rule as the panels: without it the keyup may still escape-close the game's menu
                    SettingsPanel.SwallowEscapeFrame = Time.frameCount;
                    Close(false);
                }
                else if (Player.m_localPlayer == null)
                    Close(false);
            }
        }
    }
#endif

    // pure rule set for the corner feed so it can be unit-tested
    public static class CornerFeedRules
    {
        /// <summary>
        /// Life includes Fade. A line is fully opaque for 3.5 s, then fades linearly to 0 at 4.5 s.
        /// </summary>
        public const float Life = 4.5f;
        public const float Fade = 1.0f;
        public const int MaxLines = 4;
        public const float LineH = 22f;
        public const float Gap = 12f;

        public static bool HiddenWithHud(bool hudExists, bool userHidden) => hudExists && userHidden;

        public static float Alpha(float age)
        {
            if (age < 0f) return 1f;
            if (age >= Life) return 0f;
            // For example, age 4.0 gives (4.5 - 4.0) / 1.0 = 0.5.
            return age > Life - Fade ? (Life - age) / Fade : 1f;
        }

        public sealed class Line { public string Text; public float Born; public int Count = 1;
            private string shown; private int shownFor;
            /// <summary>
            /// The label is rebuilt only when Count changes. Count 3 gives "text  ×3", and Count 1
            /// gives the plain text.
            /// </summary>
            public string Shown { get { if (shown == null || shownFor != Count) { shown = Count > 1 ? Text + "  ×" + Count : Text; shownFor = Count; } return shown; } } }

        public static void Add(List<Line> lines, string text, float now)
        {
            if (string.IsNullOrEmpty(text)) return;
            Prune(lines, now);
            var last = lines.Count > 0 ? lines[lines.Count - 1] : null;
            // A repeat of the newest line bumps its count and restarts its life instead of adding
            // a line. Only consecutive repeats merge.
            if (last != null && last.Text == text) { last.Count++; last.Born = now; return; }
            lines.Add(new Line { Text = text, Born = now });
            while (lines.Count > MaxLines) lines.RemoveAt(0);
        }

        /// <summary>
        /// The cut-off is age &gt;= Life, the same point where Alpha reaches 0.
        /// </summary>
        public static void Prune(List<Line> lines, float now)
            => lines.RemoveAll(l => now - l.Born >= Life);

        // raw unlock keys and tokens ($sfx_rune_smitten, [sfx_rune_smitten]) become readable names,
        // whether or not a localization hook got to the string first
        private static readonly Regex token = new Regex(@"\$([A-Za-z0-9_]+)");
        /// <summary>
        /// The bracket form needs a lowercase prefix and an underscore, so ordinary bracketed words
        /// stay untouched.
        /// </summary>
        private static readonly Regex bracket = new Regex(@"\[([a-z]+_[A-Za-z0-9_]+)\]");

        public static string Clean(string text, Func<string, string> loc)
        {
            if (string.IsNullOrEmpty(text)) return text;
            string s = text;
            // If the localiser throws or returns null, the raw text is used.
            if (loc != null) { try { s = loc(text) ?? text; } catch (Exception e) { Diag.Quiet("CornerFeed:Clean", e); s = text; } }
            s = token.Replace(s, m => Pretty(m.Groups[1].Value));
            s = bracket.Replace(s, m => Pretty(m.Groups[1].Value));
            return s;
        }

        private static string Pretty(string key)
        {
            int i = key.IndexOf('_');
            // Everything up to the first underscore is dropped, for example "sfx_rune_smitten"
            // becomes "Rune smitten". Without an underscore, or with a trailing one, the key is
            // kept whole.
            string t = i >= 0 && i < key.Length - 1 ? key.Substring(i + 1) : key;
            t = t.Replace('_', ' ');
            return t.Length == 0 ? key : char.ToUpperInvariant(t[0]) + t.Substring(1);
        }

        // bottom line sits above whatever buff bars are up (passed as their TOP edges), clamps so nothing
        // passes the viewport top, and scales down so the feed never grows bigger than the local screenful
        public static float Place(IList<float> bottomLeftTops, float buffBottom, float scale, int wanted, out int fit)
        {
            // The baseline is 220 units scaled. Any buff bar top plus the gap raises it.
            float bottom = 220f * scale;
            if (bottomLeftTops != null)
                foreach (var t in bottomLeftTops)
                    if (t + Gap * scale > bottom) bottom = t + Gap * scale;
            float budget = buffBottom - Gap * scale - bottom;
            // Example at scale 1: tops {250} give bottom 262. With buffBottom 400, the budget is
            // 126, which fits 5 lines, capped to min(wanted, 4). A negative budget gives 0.
            fit = Mathf.Clamp(Mathf.FloorToInt(budget / (LineH * scale)), 0, Math.Min(wanted, MaxLines));
            return bottom;
        }
    }
}
