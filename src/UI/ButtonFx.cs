/*
 * Animates a themed Selectable. Hovering adds a glow and brightens the caption. Pressing shrinks
 * the button, swaps its sprite and nudges the label down by one unit. Keyboard selection shows a
 * focus ring, and a non-interactable button gets a dark outlined plate and dimmed icons. Attach
 * adds the component, builds the glow and forces a first RefreshInteractable. After that, pointer
 * and select events set hover or scale goals and pass the component to UiTween.Run.
 * RefreshInteractable must be called whenever interactability changes, because it acts only when
 * Live differs from the cached lastLive.
 */
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

// Hover glow, press scale and keyboard focus ring for themed buttons.
namespace Ixrilio.UI
{
    public class ButtonFx : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, IPointerDownHandler, IPointerUpHandler, ITween, ISelectHandler, IDeselectHandler
    {
        private static readonly Color FocusCol = new Color32(255, 230, 168, 199);
        private static readonly Color CapHover = new Color32(255, 230, 168, 255);
        private static readonly Color CapDisabled = new Color32(242, 227, 189, 115);
        private static readonly Color PlateFill = new Color32(23, 19, 16, 255);
        private static readonly Color PlateLine = new Color32(148, 115, 56, 255);

        /// <summary>
        /// Focus ring, built on the first qualifying OnSelect and then only shown or hidden.
        /// </summary>
        private Image focus;
        public void OnSelect(BaseEventData e)
        {
            // A held mouse button means the selection came from a click, so the ring appears only
            // for selection made without the mouse.
            if (!Live || Input.GetMouseButton(0) || Input.GetMouseButton(1)) return;
            if (focus == null)
            {
                RectTransform gr = Theme.Fill("FocusRing", transform, -4f);
                // Sibling index 0 draws the ring behind every other child of the button.
                gr.SetSiblingIndex(0);
                focus = Theme.Img(gr, Gilded.ButtonGlow ?? Theme.Frame, FocusCol, raycast: false);
                focus.raycastTarget = false;
            }
            if (!focus.gameObject.activeSelf) focus.gameObject.SetActive(true);
        }
        public void OnDeselect(BaseEventData e) { HideFocus(); }
        private void HideFocus()
        {
            if (focus != null && focus.gameObject.activeSelf) focus.gameObject.SetActive(false);
        }

        private Selectable sel;
        private Image img, glow, plate;
        private TextMeshProUGUI label;
        private Vector2 labelPos;
        /// <summary>
        /// Caption color as set by SetCaption; CapNow blends it toward CapHover by the hover
        /// amount.
        /// </summary>
        private Color capBase;
        // Slot icons are found lazily on the next refresh rather than at Attach.
        private Image[] icons;
        /// <summary>
        /// Each icon's original alpha, kept so dimming can be undone exactly.
        /// </summary>
        private float[] iconA;
        /// <summary>
        /// When true, hovering leaves the caption at capBase instead of brightening it.
        /// </summary>
        private bool capRaw;
        private Sprite baseSprite;
        /// <summary>
        /// Only buttons whose starting sprite is the Gilded button get the press-sprite swap in
        /// SetDown.
        /// </summary>
        private bool g3;
        private Color glowTint = Color.white;
        /// <summary>
        /// The Gilded glow keeps a white tint and can reach full alpha. The flat fallback overrides
        /// these with a gold tint capped at 0.14 alpha.
        /// </summary>
        private float glowMax = 1f;

        /// <summary>
        /// A T value of 1 means that tween has finished, so Step skips it.
        /// </summary>
        private float hover, hoverGoal, hoverFrom, hoverT = 1f;
        private float scale = 1f, scaleFrom = 1f, scaleGoal = 1f, scaleT = 1f;
        private bool down;
        /// <summary>
        /// Last interactable state applied; RefreshInteractable does nothing while Live still
        /// equals it.
        /// </summary>
        private bool lastLive = true;

        public static void Attach(Selectable s, Image img, TextMeshProUGUI label)
        {
            ButtonFx fx = s.gameObject.AddComponent<ButtonFx>();
            fx.sel = s;
            fx.img = img;
            fx.label = label;

            fx.baseSprite = img != null ? img.sprite : null;
            fx.g3 = fx.baseSprite != null && fx.baseSprite == Gilded.Button;

            // Drop the Selectable's own tint: ButtonFx drives hover and press itself.
            s.transition = Selectable.Transition.None;

            RectTransform gr = Theme.Fill("Glow", s.transform, 0f);
            gr.SetSiblingIndex(0);
            Sprite ge = Gilded.ButtonGlow;
            // The glow starts fully transparent; Step raises its alpha to hover times glowMax.
            if (ge != null) fx.glow = Theme.Img(gr, ge, new Color(1, 1, 1, 0), raycast: false);
            else
            {
                // Fallback: a flat glow inset off the frame's rim.
                gr.offsetMin = new Vector2(2f, 2f); gr.offsetMax = new Vector2(-2f, -2f);
                fx.glow = Theme.Img(gr, Theme.White, new Color(1, 1, 1, 0), false, raycast: false);
                fx.glowTint = Theme.GoldHi; fx.glowMax = 0.14f;
            }
            fx.glow.raycastTarget = false;

            if (label != null)
            {
                label.transform.SetAsLastSibling(); // above the glow
                fx.labelPos = label.rectTransform.anchoredPosition;
                fx.capBase = label.color;
            }
            // Inverting the cached state makes RefreshInteractable see a change and run in full:
            // it paints the caption and, if the button is disabled, builds the plate.
            fx.lastLive = !fx.Live; // force the first refresh
            fx.RefreshInteractable();
        }

        private bool Live => sel != null && sel.IsInteractable();

        private void Hover(float goal)
        {
            // An unchanged goal returns early, so repeated enter events don't restart a running
            // fade.
            if (Mathf.Approximately(goal, hoverGoal)) return;
            hoverFrom = hover;
            hoverGoal = goal;
            hoverT = 0f;
            UiTween.Run(this);
        }

        private void Scale(float goal)
        {
            if (Mathf.Approximately(goal, scaleGoal)) return;
            scaleFrom = scale;   // chain from the live value, not the stale goal
            scaleGoal = goal;
            scaleT = 0f;
            UiTween.Run(this);
        }

        /// <summary>
        /// Entering a disabled button aims hover at 0, so it never glows.
        /// </summary>
        public void OnPointerEnter(PointerEventData e) { Hover(Live ? 1f : 0f); }
        /// <summary>
        /// Leaving also releases the press, so dragging off the button doesn't leave it shrunk.
        /// </summary>
        public void OnPointerExit(PointerEventData e) { Hover(0f); SetDown(false); }
        public void OnPointerDown(PointerEventData e) { if (Live) SetDown(true); }
        public void OnPointerUp(PointerEventData e) { SetDown(false); }

        private void SetDown(bool d)
        {
            if (down == d) return;
            down = d;
            if (img != null && g3)
            {
                Sprite pr = Gilded.ButtonPress;
                // On release, or when there is no press sprite, the button goes back to the sprite
                // captured at Attach.
                Sprite want = d && pr != null ? pr : baseSprite;
                if (img.sprite != want) img.sprite = want;
            }
            // The label is offset from the stored labelPos rather than moved step by step, so
            // repeated presses can't make it drift.
            if (label != null) label.rectTransform.anchoredPosition = labelPos + (d ? new Vector2(0f, -1f) : Vector2.zero);
            Scale(d ? 0.97f : 1f);
        }

        // Our custom hover/press tint runs independent of Selectable animation, so gate it and reset.
        private void OnEnable() { if (sel != null) RefreshInteractable(); }

        public void SetCaption(Color c) { SetCaption(c, false); }

        public void SetCaption(Color c, bool overHover)
        {
            capBase = c;
            // The color is stored even while disabled, and RefreshInteractable applies it once the
            // button is live again.
            capRaw = overHover;
            // Only paint when live. Disabled rows keep their dim caption until turned on.
            if (label != null && lastLive) label.color = CapNow;
        }
        // Caption color with the hover brightening applied, unless set raw.
        private Color CapNow => capRaw ? capBase : Color.Lerp(capBase, CapHover, hover);

        // Forces the slot icons to be found again on the next refresh.
        internal void RecacheIcons() { icons = null; }

        public void RefreshInteractable()
        {
            bool on = Live;
            if (on == lastLive) return;
            lastLive = on;
            // Disabled: nothing animates, hover off, glow hidden.
            if (!on)
            {
                HideFocus();
                UiTween.Stop(this);
                // These values jump straight to rest because nothing animates while the button is
                // disabled.
                hover = hoverGoal = 0; hoverT = 1;
                scale = scaleGoal = 1; scaleT = 1;
                transform.localScale = Vector3.one;
                if (glow != null) glow.color = new Color(1, 1, 1, 0);
                // Setting down to true first gets past SetDown's early return, so the normal
                // sprite and label position are restored.
                down = true; SetDown(false);
                UiTween.Stop(this); // SetDown() may have started the ease-back
            }
            // Label color: live restores the control's captionColor, disabled = locked parchment.
            if (label != null) label.color = on ? CapNow : CapDisabled;
            // Secondary "locked" cue: a dark brass-ringed plate behind the label reads as
            // clearly disabled without greying the button's own textures.
            if (!on && plate == null && img != null)
            {
                RectTransform pr = Theme.Fill("DisabledPlate", transform, 2f);
                // Puts the plate right above the button image (index 1 when the image is on the
                // root object), so it covers the image; the label is moved back on top afterwards.
                pr.SetSiblingIndex(img.transform == transform ? 1 : img.transform.GetSiblingIndex() + 1);
                plate = Theme.Img(pr, Theme.White, PlateFill, false, raycast: false);
                Outline o = pr.gameObject.AddComponent<Outline>();
                o.effectColor = PlateLine;
                o.effectDistance = new Vector2(1f, -1f);
                o.useGraphicAlpha = false;
                if (label != null) label.transform.SetAsLastSibling();
            }
            // The plate is active exactly when the button is disabled.
            if (plate != null && plate.gameObject.activeSelf == on) plate.gameObject.SetActive(!on);
            // Slot icons: dim to 50% when disabled, restore on. Keep original fills (don't zero alpha)
            // so they can be restored.
            if (icons == null)
            {
                // The search includes inactive children but keeps only objects named "Icon",
                // leaving out the button's own image, glow and plate.
                Image[] all = GetComponentsInChildren<Image>(true);
                System.Collections.Generic.List<Image> mine = new System.Collections.Generic.List<Image>();
                foreach (Image ic in all)
                    if (ic != img && ic != glow && ic != plate && ic.gameObject.name == "Icon") mine.Add(ic);
                icons = mine.ToArray();
                iconA = new float[icons.Length];
                for (int k = 0; k < icons.Length; k++) iconA[k] = icons[k].color.a;
            }
            for (int k = 0; k < icons.Length; k++)
                if (icons[k] != null)
                {
                    // For example, an icon with alpha 0.8 drops to 0.4 when disabled and returns
                    // to 0.8 when enabled.
                    Color cc = icons[k].color; cc.a = on ? iconA[k] : iconA[k] * 0.5f;
                    icons[k].color = cc;
                }
        }

        private void OnDisable()
        {
            HideFocus();
            UiTween.Stop(this);
            hover = hoverGoal = 0; hoverT = 1;
            scale = scaleGoal = 1; scaleT = 1;
            transform.localScale = Vector3.one;
            if (glow != null) glow.color = new Color(1, 1, 1, 0);
            // A disabled caption keeps its dim color; only a live one goes back to capBase without
            // the hover tint.
            if (label != null && lastLive) label.color = capBase;
            down = true; SetDown(false);
        }

        /// <summary>
        /// Moves both tweens forward by dt and returns true while either is still running.
        /// </summary>
        public bool Step(float dt)
        {
            bool go = false;

            if (hoverT < 1f)
            {
                bool inward = hoverGoal > hoverFrom; // brighten eases out, settle eases in-out
                // Brightening takes 0.12 s and fading takes 0.18 s. For example, with dt 0.03 an
                // inward tween moves hoverT forward by 0.25.
                hoverT = Mathf.Min(1f, hoverT + dt / (inward ? 0.12f : 0.18f));
                hover = Mathf.Lerp(hoverFrom, hoverGoal, inward ? Ease.OutCubic(hoverT) : Ease.InOutCubic(hoverT));
                // With the flat fallback at hover 0.5, the glow alpha is 0.5 × 0.14 = 0.07.
                if (glow != null) glow.color = new Color(glowTint.r, glowTint.g, glowTint.b, hover * glowMax);
                if (label != null && lastLive) label.color = CapNow;
                go |= hoverT < 1f;
            }

            if (scaleT < 1f)
            {
                bool press = scaleGoal < scaleFrom; // shrink-in vs settle-back
                scaleT = Mathf.Min(1f, scaleT + dt / (press ? 0.06f : 0.14f));
                // The press shrinks linearly over 0.06 s. The release eases over 0.14 s with
                // LerpUnclamped, so the scale may go past 1 if the curve overshoots.
                scale = press ? Mathf.Lerp(scaleFrom, scaleGoal, scaleT) : Mathf.LerpUnclamped(scaleFrom, scaleGoal, Ease.OutBack(scaleT));
                transform.localScale = new Vector3(scale, scale, 1f);
                go |= scaleT < 1f;
            }

            return go;
        }
    }
}
