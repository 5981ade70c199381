/*
 * Shows short text lines in a bottom-left overlay that moves itself clear of HUD panels and the
 * chat window. Show cleans a message with Clean and Util.Loc, appends it to the shared lines list
 * with its unscaled-time birth, and builds the canvas on first use. The Runner component on that
 * canvas then works each frame from the same static lines, rows and box. It prunes old lines and
 * hides every row when nothing is left or the HUD is hidden. Otherwise it measures the screen
 * edges of nearby HUD pieces, lets Place pick a height and row count, and writes the newest lines
 * bottom-up with an alpha based on their age.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using Ixrilio.Core;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using static Ixrilio.UI.CornerFeedRules;

namespace Ixrilio.UI
{
    public static class CornerFeed
    {
        /// <summary>
        /// Canvas object, and also the guard Ensure checks, so a destroyed root (which Unity's bool
        /// test treats as false) is rebuilt on the next Show.
        /// </summary>
        private static GameObject root;
        private static RectTransform box;
        /// <summary>
        /// The four labels Ensure builds; index 0 is the bottom row.
        /// </summary>
        private static readonly List<TextMeshProUGUI> rows = new();
        /// <summary>
        /// Messages shared between Show and the Runner, oldest first, so the newest is the last
        /// entry.
        /// </summary>
        private static readonly List<Line> lines = new();
        /// <summary>
        /// Scratch buffer for GetWorldCorners, reused by ScreenTop and ScreenBottom instead of
        /// allocating on each call.
        /// </summary>
        private static readonly Vector3[] s_corners = new Vector3[4];
        private static Runner runner;

        public static void Show(string text)
        {
            string clean = Clean(text, Util.Loc);
            // Time.unscaledTime keeps line ages running while game time is paused or slowed.
            Add(lines, clean, Time.unscaledTime);

            Ensure();
            // Re-enables a root that was deactivated elsewhere; Ensure itself only ever builds
            // once.
            if (root)
                root.SetActive(true);
        }

        private static void Ensure()
        {
            if (root)
                return;

            root = new GameObject("HF_CornerFeed",
                typeof(RectTransform), typeof(Canvas), typeof(CanvasScaler));
            // Keeps the feed object from being destroyed when the scene changes.
            Object.DontDestroyOnLoad(root);

            Canvas c = root.GetComponent<Canvas>();
            c.renderMode = RenderMode.ScreenSpaceOverlay;
            c.sortingOrder = 6;
            CanvasScaler s = root.GetComponent<CanvasScaler>();
            s.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            s.referenceResolution = new Vector2(1920, 1080);
            // Matching height fully means canvas units scale with screen height only: at 2160
            // pixels tall the scale factor is 2, whatever the width.
            s.matchWidthOrHeight = 1f;
            HfCanvas.Register(s);

            box = Theme.Rect("Lines", root.transform);
            box.anchorMin = box.anchorMax = Vector2.zero;
            box.pivot = Vector2.zero;
            // 88 is four 22-unit rows stacked.
            box.sizeDelta = new Vector2(560, 88);

            rows.Clear();
            for (int i = 0; i < 4; i++)
            {
                RectTransform row = Theme.Rect("Line" + i, box);
                row.anchorMin = row.anchorMax = Vector2.zero;
                row.pivot = Vector2.zero;
                row.sizeDelta = new Vector2(560, 22);
                // Row i sits i*22 above the box bottom, so the rows stand at 0, 22, 44 and 66,
                // with row 0 lowest.
                row.anchoredPosition = new Vector2(0, i * 22);

                TextMeshProUGUI t = Theme.Label(row, "", 16, Theme.Text, TextAlignmentOptions.BottomLeft, false);
                // Not a raycast target, so the labels do not take clicks meant for UI underneath.
                t.raycastTarget = false;
                t.outlineWidth = 0.2f;
                t.outlineColor = new Color32(0, 0, 0, 200);
                rows.Add(t);
            }

            runner = root.AddComponent<Runner>();
        }

        /// Top edge of a HUD element, on screen, bottom-up
        private static float ScreenTop(RectTransform r)
        {
            // NaN marks a missing or inactive element; callers test IsNaN and skip it.
            if (r == null || !r.gameObject.activeInHierarchy)
                return float.NaN;

            // On a screen-space overlay canvas, world corners are screen pixels, ordered
            // bottom-left, top-left, top-right, bottom-right, so y counts up from the screen
            // bottom.
            r.GetWorldCorners(s_corners);

            // The higher of the two top corners, which stays correct if the element is rotated.
            return Mathf.Max(s_corners[1].y, s_corners[2].y);
        }

        //above that there is nothing a feed line could be covering
        private static void AddTop(List<float> tops, RectTransform r)
        {
            float t = ScreenTop(r);
            // Only edges below 60% of screen height count: on a 1080-pixel screen a panel topping
            // out at 700 is ignored, and one at 600 is kept.
            if (!float.IsNaN(t) && t < Screen.height * 0.6f)
                tops.Add(t);
        }

        /// Bottom edge, for things the left column grows DOWN into (status
        /// effects) - and it keeps growing as the player takes more of them
        private static float ScreenBottom(RectTransform r)
        {
            if (r == null || !r.gameObject.activeInHierarchy)
                return float.NaN;

            r.GetWorldCorners(s_corners);

            // The lower of the two bottom corners.
            return Mathf.Min(s_corners[0].y, s_corners[3].y);
        }

        /// <summary>
        /// Per-frame driver that lives on the feed's root; it holds no lines itself, only a cached
        /// canvas and a reused list of top edges.
        /// </summary>
        private sealed class Runner : MonoBehaviour
        {
            private Canvas cv;
            private readonly List<float> tops = new();

            private void Update()
            {
                float now = Time.unscaledTime;
                // Pruning runs before the empty check, so lines that expire this frame hide their
                // rows this same frame.
                Prune(lines, now);

                Hud hud = Hud.instance;

                // HiddenWithHud is told whether a Hud exists and whether the user hid it. On
                // either way out, a row is only switched off if it is still active.
                if (lines.Count == 0 || HiddenWithHud(hud != null, hud != null && hud.m_userHidden))
                {
                    for (int i = 0; i < rows.Count; i++)
                    {
                        if (rows[i].gameObject.activeSelf)
                            rows[i].gameObject.SetActive(false);
                    }

                    return;
                }

                if (cv == null)
                    cv = root.GetComponent<Canvas>();
                // Falls back to 1 when the canvas is missing or reports 0, so the division by
                // scale below never divides by zero.
                float scale = cv != null && cv.scaleFactor > 0 ? cv.scaleFactor : 1f;

                tops.Clear();
                // limit starts at the screen top and drops to the lowest bottom edge of any active
                // status-effect icon, while tops gathers panel and chat top edges; all of these
                // are in screen pixels.
                float limit = Screen.height;

                if (hud != null)
                {
                    AddTop(tops, hud.m_healthPanel);
                    AddTop(tops, hud.m_foodBarRoot);
                    AddTop(tops, hud.m_staminaBar2Root);

                    RectTransform statuses = hud.m_statusEffectListRoot;

                    if (statuses != null && statuses.childCount > 0)
                    {
                        for (int i = 0; i < statuses.childCount; i++)
                        {
                            float bottom = ScreenBottom(statuses.GetChild(i) as RectTransform);

                            if (!float.IsNaN(bottom) && bottom < limit)
                                limit = bottom;
                        }
                    }
                }

                Chat chat = Chat.instance;

                if (chat != null && chat.m_chatWindow != null && chat.m_chatWindow.gameObject.activeInHierarchy)
                {
                    float top = ScreenTop(chat.m_chatWindow);
                    // The chat window gets a looser cutoff than the panels: 75% of screen height
                    // instead of 60%.
                    if (!float.IsNaN(top) && top < Screen.height * 0.75f)
                        tops.Add(top);
                }

                // Place works in screen pixels and returns a y plus how many rows to show.
                // Dividing by scale turns y into canvas units; the x of 24 is already in canvas
                // units.
                float y = Place(tops, limit, scale, lines.Count, out int show);
                box.anchoredPosition = new Vector2(24, y / scale);

                int first = lines.Count - show;

                for (int i = 0; i < rows.Count; i++)
                {
                    int j = lines.Count - 1 - i;
                    // The j >= 0 test covers the case of fewer lines than rows.
                    bool on = i < show && j >= first && j >= 0;

                    if (rows[i].gameObject.activeSelf != on)
                        rows[i].gameObject.SetActive(on);

                    if (!on)
                        continue;

                    Line l = lines[j];
                    string s = l.Shown;

                    // Text and active state are only written when they differ from what the row
                    // already has.
                    if (rows[i].text != s)
                        rows[i].text = s;

                    Color c = rows[i].color;
                    // Alpha is given the line's age in seconds of unscaled time.
                    c.a = Alpha(now - l.Born);
                    rows[i].color = c;
                }
            }
        }
    }
}
