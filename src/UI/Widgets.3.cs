using BepInEx.Configuration;
using Ixrilio.Core;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Ixrilio.UI
{
    // Widget factory + keyboard plumbing.
    //
    // Everything here builds under the RectTransform/Transform parent it is given.
    public static class Widgets
    {
        public static void SetInteractable(Selectable s, bool on)
        {
            if (s == null) return;
            // The setter runs only on a real change; RefreshInteractable then does nothing if the
            // state didn't move.
            if (s.interactable != on) s.interactable = on;
            ButtonFx fx = s.GetComponent<ButtonFx>();
            if (fx != null) fx.RefreshInteractable();
        }

        public static void SetCaptionColor(Selectable s, Color c)
        {
            SetCaptionColor(s, c, false);
        }

        // Goes through ButtonFx when present, so its hover tint doesn't overwrite the color.
        public static void SetCaptionColor(Selectable s, Color c, bool overHover)
        {
            if (s == null) return;
            ButtonFx fx = s.GetComponent<ButtonFx>();
            if (fx != null) fx.SetCaption(c, overHover);
            else
            {
                TextMeshProUGUI t = s.GetComponentInChildren<TextMeshProUGUI>();
                if (t != null && t.color != c) t.color = c;
            }
        }

        public static Button Button(Transform parent, string text, Action onClick, float fontSize = 16f, bool header = false)
        {
            RectTransform r = Theme.Fill("Button", parent, 0f);
            // g3 picks the gilded plate with a white tint, or the flat frame at 0.85 grey.
            bool g3 = Gilded.Button != null;
            // Gilded plate when available, else the theme's flat frame.
            Image bg = Theme.Img(r, g3 ? Gilded.Button : Theme.Frame, g3 ? Color.white : new Color(0.85f, 0.85f, 0.85f), raycast: true);

            Button b = r.gameObject.AddComponent<Button>();
            b.targetGraphic = bg;
            ColorBlock cb = b.colors;
            // Neutral base — ButtonFx drives hover and press itself.
            cb.normalColor = g3 ? Color.white : new Color(0.85f, 0.85f, 0.85f);
            cb.highlightedColor = Color.white;
            cb.pressedColor = g3 ? new Color(0.92f, 0.88f, 0.82f) : new Color(1f, 0.9f, 0.6f);
            // Selected matches normal so a focused button isn't tinted; the focus ring shows focus
            // instead.
            cb.selectedColor = cb.normalColor;
            cb.disabledColor = new Color(0.45f, 0.45f, 0.45f);
            cb.fadeDuration = 0.08f;
            b.colors = cb;

            TextMeshProUGUI label = Theme.Label(r, text, fontSize, Theme.Gold, alignment: TextAlignmentOptions.Center, header: header);
            label.characterSpacing = header ? 2f : 0.5f; // wider tracking for headers
            // Attach sets the button's transition to None, so the ColorBlock above has no visible
            // effect while ButtonFx is attached.
            ButtonFx.Attach(b, bg, label);
            // Inset the caption from the plate edges.
            label.rectTransform.offsetMin = new Vector2(8f, 2f);
            label.rectTransform.offsetMax = new Vector2(-8f, -2f);
            // Auto-size down to 10pt rather than truncating.
            label.enableAutoSizing = true; label.fontSizeMax = fontSize; label.fontSizeMin = Mathf.Min(fontSize, 10f);

            // The null-conditional allows a button built with no handler.
            b.onClick.AddListener(() => { onClick?.Invoke(); });
            return b;
        }

        // CONTROLS — fit for any Option<T>
        public static OptionRow Row(Transform parent, IOption o, Transform popupLayer, bool showModule)
        {
            RectTransform r = Theme.Rect("Row_" + o.Key, parent);
            LayoutElement le = r.gameObject.AddComponent<LayoutElement>();
            le.preferredHeight = 58f; le.minHeight = 58f;

            // Carved brass plate behind the row; the control sits above it. Alpha
            // 0.55 slot fallback keeps non-Gilded rows readable if the asset is missing.
            Image rowBg = Theme.Img(r, Gilded.Row ?? Theme.Slot, new Color(1, 1, 1, Gilded.Row != null ? 1f : 0.55f), raycast: true);
            if (Gilded.Row != null) Gilded.Fit(rowBg, Gilded.Row, 10f);

            TextMeshProUGUI name = Theme.Label(r,
                (showModule ? Options.Display(o.Module) + " › " : "") + Options.KeyLabel(o),
                18f, Theme.Parchment, alignment: TextAlignmentOptions.MidlineLeft);
            name.alignment = TextAlignmentOptions.TopLeft; // name + description share the column top-down
            // The description may carry the server-synced note, which is already
            // carried by the tag — show only the player's description here.
            string desc = o.Description.Replace(" [server-synced]", "");
            TextMeshProUGUI descT = Theme.Label(r, desc, 13f, Theme.TextDim, alignment: TextAlignmentOptions.MidlineLeft);
            // Wrap so a long description stacks under the name.
            descT.textWrappingMode = TextWrappingModes.Normal;
            descT.overflowMode = TextOverflowModes.Overflow;
            descT.alignment = TextAlignmentOptions.TopLeft;
            descT.raycastTarget = false;
            name.raycastTarget = false;
            // Sync / restart cues in small caps, so SYNC isn't a mystery.
            ForeignOption fw = o as ForeignOption;
            // Native options get SERVER or SERVER · LOCKED; other mods' options join their sync
            // and restart notes with dots, skipping nulls. A native, unsynced option gets no tag.
            string why = fw == null
                ? (o.ServerSynced ? (ConfigSync.CanEdit(o) ? "SERVER" : "SERVER · LOCKED") : null)
                : string.Join("  ·  ", new[] { fw.AnySync ? (fw.CanEdit()
                        ? (fw.ServerSynced ? "SERVER-SYNCED" : "SERVER-SYNCED · IXRILIO")
                        : "LOCKED · ADMIN ONLY") : null,
                    fw.RestartHint ? "RESTART MAY BE NEEDED" : null }.Where(x => x != null));

            TextMeshProUGUI tag = null;
            RectTransform tagPill = null;
            // Without a tag, tag and tagPill stay null and RowFit receives nulls.
            if (!string.IsNullOrEmpty(why))
            {
                // The LOCK is a pill, not a line of captions — it's THE cue that says read-only.
                tagPill = Theme.Rect("LockPill", r);
                tagPill.anchorMin = tagPill.anchorMax = new Vector2(0f, 1f);
                tagPill.pivot = new Vector2(0f, 1f);
                Theme.Img(tagPill, Theme.White, new Color32(19, 17, 14, 240), false, raycast: false);
                Outline pillEdge = tagPill.gameObject.AddComponent<Outline>();
                pillEdge.effectColor = new Color32(209, 66, 51, 255);
                pillEdge.effectDistance = new Vector2(1f, -1f);
                pillEdge.useGraphicAlpha = false;
                // The pill shows only when this client can't edit the value.
                bool warn = fw == null
                    ? !ConfigSync.CanEdit(o)
                    : (fw.AnySync && !fw.CanEdit());
                tagPill.gameObject.SetActive(warn);

                // The tag color uses ConfigSync.CanEdit even for other mods' options; when warn is
                // set, bold red replaces it.
                tag = Theme.Label(r, why, 11f, ConfigSync.CanEdit(o) ? Theme.GoldDim : Theme.Bad, alignment: TextAlignmentOptions.TopRight);
                if (warn)
                {
                    tag.fontStyle = FontStyles.Bold;
                    tag.color = Theme.Bad;
                }
            }

            GameObject tip = TooltipPrefab();
            if (tip != null)
            {
                UITooltip t = r.gameObject.AddComponent<UITooltip>();
                t.m_tooltipPrefab = tip;
                t.m_topic = Options.KeyLabel(o);
                t.m_text = o.Description
                    + $"\nDefault: {o.DefaultBoxed}"
                    + (fw != null
                        ? "\n" + fw.Mod.Name + " › " + fw.Section
                            + (fw.RestartHint ? "\nThe mod may need a restart (or relog) to apply this." : "")
                            + (fw.ServerSynced
                                ? "\nServer-synced by the mod itself: on a server only the host or an admin can change it."
                                : (fw.AnySync ? "\nThe mod doesn't sync this server setting itself; Ixrilio sends the server's value to players (Server › SyncOtherMods). Your own value comes back when you leave." : ""))
                        : "");
            }

            // Pick the control by option type, with its preferred width.
            bool textPref = false;
            OptionRow row;
            float ctlW;
            if (o.Type == typeof(bool)) { row = r.gameObject.AddComponent<ToggleRow>(); ctlW = 80f; }
            else if (o.Type == typeof(KeyboardShortcut)) { row = r.gameObject.AddComponent<ShortcutRow>(); ctlW = 230f; }
            else if (o.Type == typeof(Color)) { row = r.gameObject.AddComponent<ColorRow>(); ctlW = 200f; }
            else if (o is IChoices ph && ph.Choices != null && ph.Choices.Length > 0) { row = r.gameObject.AddComponent<DropdownRow>(); ctlW = 230f; }
            else if (o.Type == typeof(KeyCode)) { row = r.gameObject.AddComponent<KeybindRow>(); ctlW = 180f; }
            else if (o.Type.IsEnum) { row = r.gameObject.AddComponent<DropdownRow>(); ctlW = 230f; }
            else if ((o.Type == typeof(float) || o.Type == typeof(int)) && o.HasRange) { row = r.gameObject.AddComponent<SliderRow>(); ctlW = 320f; }
            else { row = r.gameObject.AddComponent<TextRow>(); ctlW = 0f; textPref = true; }

            // The control's own area.
            RectTransform control = Theme.Rect("Control", r);

            // RowFit lays out name, description, tag and control.
            RowFit fit = r.gameObject.AddComponent<RowFit>();
            fit.Pill = tagPill;
            // The pill must be assigned before Init so the first layout can place it.
            fit.Init(r, le, name, descT, tag, control, ctlW, textPref);

            row.Option = o; row.Tag = tag;
            row.CtlGroup = control.gameObject.AddComponent<CanvasGroup>();
            (row as IBuildable).Build(control, popupLayer);
            row.Refresh();
            // Build must come before Refresh and RefreshLock, which work on the built control.
            row.RefreshLock();
            return row;
        }

        private static GameObject tooltipPrefab;
        private static float nextTooltipSearch;
        public static GameObject TooltipPrefab()
        {
            // The Unity null check also treats a destroyed prefab as absent and starts the search
            // again.
            if (tooltipPrefab) return tooltipPrefab;
            // The scene's tooltip may not exist yet. Caching its absence would blank every
            // tooltip for good, so search again, but only every couple of seconds until a
            // tooltip is really in the scene.
            if (Time.unscaledTime < nextTooltipSearch) return null;
            nextTooltipSearch = Time.unscaledTime + 2f;
            foreach (UITooltip t in Resources.FindObjectsOfTypeAll<UITooltip>())
                if (t.m_tooltipPrefab != null) return tooltipPrefab = t.m_tooltipPrefab;
            return null;
        }

        // "crosshairSize" -> "crosshair Size" for row labels.
        public static string Nice(string key)
        {
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < key.Length; i++)
            {
                // A space goes only at a lower-to-upper change, so runs of capitals stay together:
                // "UIScale" becomes "UIScale", "maxHP" becomes "max HP".
                if (i > 0 && char.IsUpper(key[i]) && !char.IsUpper(key[i - 1])) sb.Append(' ');
                sb.Append(key[i]);
            }
            return sb.ToString();
        }

        // Keyboard plumbing — ZInput polling.
        public static bool KeyDown(KeyCode k) { return Poll(k, true); }
        public static bool KeyHeld(KeyCode k) { return Poll(k, false); }

        private static readonly HashSet<KeyCode> unsupported = new HashSet<KeyCode>();
        private static bool Poll(KeyCode k, bool down)
        {
            if (unsupported.Contains(k)) return false; // already proven absent — stop asking
            // A key that throws once goes into the set and then reads as never pressed.
            try { return down ? ZInput.GetKeyDown(k, false) : ZInput.GetKey(k, false); }
            catch { unsupported.Add(k); return false; }
        }

        // ---- Inputs --------------------------------------------
        public static TMP_InputField Input(Transform parent, string placeholder)
        {
            RectTransform r = Theme.Fill("Input", parent, 0f);
            Image bg = Theme.Img(r, Gilded.Input ?? Theme.Slot, Color.white, raycast: true);
            if (Gilded.Input != null) Gilded.Fit(bg, Gilded.Input, 6f);

            // The 6 inset keeps the text off the frame, and RectMask2D clips text that scrolls
            // past it.
            RectTransform text = Theme.Fill("Viewport", r, 6f);
            text.gameObject.AddComponent<RectMask2D>();
            TextMeshProUGUI t = Theme.Label(text, "", 16f, Theme.Text, alignment: TextAlignmentOptions.MidlineLeft);
            TextMeshProUGUI ph = Theme.Label(text, placeholder, 16f, Theme.TextDim, alignment: TextAlignmentOptions.MidlineLeft);
            ph.fontStyle = FontStyles.Italic;

            TMP_InputField f = r.gameObject.AddComponent<TMP_InputField>();
            f.targetGraphic = bg;
            f.textViewport = text;
            f.textComponent = t;
            f.placeholder = ph;
            f.fontAsset = Theme.Body;
            f.pointSize = 16f;
            f.caretColor = Theme.Gold;
            f.selectionColor = new Color(0.9f, 0.7f, 0.3f, 0.35f);
            r.gameObject.AddComponent<ClickActivate>().Field = f;
            return f;
        }
    }
}
