/*
 * Shows a single reusable confirmation modal: Ask builds it on first use, stores the callback and
 * shows it, and Close hides it and runs the callback only when Yes was pressed. All state is
 * static and shared, so a new Ask replaces a pending callback without running it.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Ixrilio.UI
{
    // In-game Yes/Cancel modal on its own overlay canvas: gold title, body text, Yes on the left and Cancel on the right.
    public static class ConfirmDialog
    {
        static GameObject root;
        static TextMeshProUGUI title, text, yesLabel;
        static Action yes;
        public static bool IsOpen => root != null && root.activeSelf;

        public static void Ask(string heading, string body, string yesText, Action onYes)
        {
            // Built once and kept across scene loads, so later calls only refill the texts.
            if (root == null) Build();
            yes = onYes;
            title.text = heading;
            text.text = body;
            yesLabel.text = yesText;
            root.SetActive(true);
            root.transform.SetAsLastSibling();
            UiFocus.Grab();
        }

        static void Close(bool ok)
        {
            if (root != null) root.SetActive(false);
            // The callback is cleared before it runs, so a second Close cannot run it again and an
            // Ask made from inside the callback keeps its new callback.
            var a = yes;
            yes = null;
            if (ok) { try { if (a != null) a(); } catch (Exception ex) { Plugin.Log.LogWarning("[UI] confirm action failed: " + ex.Message); } }
        }

        static void Build()
        {
            root = new GameObject("HF_Confirm", typeof(RectTransform), typeof(Canvas), typeof(CanvasScaler), typeof(GraphicRaycaster));
            UnityEngine.Object.DontDestroyOnLoad(root);
            var canvas = root.GetComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // A high sorting order keeps this overlay canvas in front of overlay canvases with
            // lower orders.
            canvas.sortingOrder = 30025;
            var scaler = root.GetComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            scaler.matchWidthOrHeight = 0.5f;
            HfCanvas.Register(scaler);

            var window = Theme.Rect("Window", root.transform);
            Theme.Place(window, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(600, 290));
            Gilded.WindowBg(window);

            // Title bar spans the window width inset by 10 px and runs from 10 to 58 px below the
            // top edge, so it is 48 px tall.
            var bar = Theme.Rect("Title", window, new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(10, -58), new Vector2(-10, -10));
            Theme.TitleBarImg(bar);
            bar.gameObject.AddComponent<Draggable>().Target = window;
            title = Theme.Label(bar, "", 24, Theme.Gold, TextAlignmentOptions.Left, true);
            title.rectTransform.offsetMin = new Vector2(16f, 0f);

            // Body spans the window between 68 px from the top and 76 px from the bottom, which
            // clears the buttons that end at 62 px (20 offset plus 42 height).
            text = Theme.Label(Theme.Rect("Body", window, Vector2.zero, Vector2.one, new Vector2(24, 76), new Vector2(-24, -68)), "", 17, Theme.Text, TextAlignmentOptions.Center, false);
            text.textWrappingMode = TextWrappingModes.Normal;

            // Yes sits left, Cancel sits right.
            var yesRt = Theme.Rect("Yes", window);
            // Both 170 px buttons are centered 95 px either side of the middle, leaving a 20 px
            // gap between them.
            Theme.Place(yesRt, new Vector2(0.5f, 0f), new Vector2(0.5f, 0f), new Vector2(-95, 20), new Vector2(170, 42));
            yesLabel = Widgets.Button(yesRt, "Yes", () => Close(true), 17).GetComponentInChildren<TextMeshProUGUI>();
            var noRt = Theme.Rect("No", window);
            Theme.Place(noRt, new Vector2(0.5f, 0f), new Vector2(0.5f, 0f), new Vector2(95, 20), new Vector2(170, 42));
            Widgets.Button(noRt, "Cancel", () => Close(false), 17);

            // Escape cancels, and leaving the world cancels too.
            root.AddComponent<Keys>();
            // Starts hidden; only Ask shows it.
            root.SetActive(false);
        }

        class Keys : MonoBehaviour
        {
            void Update()
            {
                // Recording the frame lets SettingsPanel ignore this same Escape press; the check
                // runs only while the dialog is active, and it also closes once there is no local
                // player.
                if (Widgets.KeyDown(KeyCode.Escape)) { SettingsPanel.SwallowEscapeFrame = Time.frameCount; ConfirmDialog.Close(false); }
                else if (Player.m_localPlayer == null) Close(false);
            }
        }
    }
}
