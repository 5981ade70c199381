/*
 * Base for movable, scalable HUD frames. BindOptions must run before Layout, because Layout reads
 * the Enabled, Scale and Opacity options and, on movable frames, PosX and PosY. Create builds a
 * root rect under the given canvas with its own Canvas, GraphicRaycaster and CanvasGroup, runs the
 * subclass's Build, and adds an edit overlay to movable frames. Layout is then called repeatedly:
 * it shows or hides the frame, applies scale and alpha when they change, and places the frame and
 * keeps it on screen.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using Ixrilio.Core;
using Ixrilio.UI;

namespace Ixrilio.Modules.Hud
{
    public abstract class HudElement
    {
        public abstract string Id { get; }
        public abstract string Title { get; }

        public virtual Vector2 Anchor => new Vector2(0.5f, 0.5f);
        public virtual Vector2 DefaultPos => Vector2.zero;
        public virtual bool Movable => true;
        public virtual bool ExemptFromFade => false;

        /// <summary>
        /// Options are grouped under "HUD " plus the title, e.g. "HUD Cast Bar".
        /// </summary>
        protected string Mod => "HUD " + Title;
        public ModOption<bool> Enabled;
        public ModOption<float> Scale;
        public ModOption<float> Opacity;
        public ModOption<float> PosX;
        public ModOption<float> PosY;

        public void BindOptions()
        {
            Enabled = Options.Bind(Mod, "Enabled", true, "Show the " + Title + " frame");
            Scale = Options.Bind(Mod, "Scale", 1f, "Frame scale", false, 0.5f, 2f);
            Opacity = Options.Bind(Mod, "Opacity", 1f, "Frame opacity", false, 0.1f, 1f);
            // Position options exist only on movable frames; Layout and ResetPosition read them
            // only when Movable is true.
            if (Movable)
            {
                PosX = Options.Bind(Mod, "PosX", DefaultPos.x, "Horizontal offset from the anchor (use Unlock Frames to drag)", false, -2000f, 2000f);
                PosY = Options.Bind(Mod, "PosY", DefaultPos.y, "Vertical offset from the anchor (use Unlock Frames to drag)", false, -1200f, 1200f);
            }
            BindExtra();
        }

        protected virtual void BindExtra() { }

        public RectTransform Root;
        protected CanvasGroup Group;
        GameObject overlay;

        public void Create(Transform canvas)
        {
            // A frame built again (the module off and on) applies its scale, opacity and place anew.
            lastScale = lastAlpha = -1f; lastWant = new Vector2(float.NaN, float.NaN);
            Root = Theme.Rect(Id, canvas);
            // Anchor and pivot are the same point, so PosX/PosY offset that point of the frame
            // from that point of the canvas: an anchor of (0.5, 0) with (380, 18) puts the frame's
            // bottom centre 380 right of and 18 above the canvas's bottom centre.
            Root.anchorMin = Root.anchorMax = Anchor;
            Root.pivot = Anchor;
            // The nested Canvas keeps the parent's sorting and copies the parent's shader
            // channels, adding TexCoord1, Tangent and Normal, which TextMeshPro shaders read.
            var cv = Root.gameObject.AddComponent<Canvas>();
            cv.overrideSorting = false;
            var parent = canvas != null ? canvas.GetComponentInParent<Canvas>() : null;
            if (parent != null)
                cv.additionalShaderChannels = parent.additionalShaderChannels | AdditionalCanvasShaderChannels.TexCoord1 | AdditionalCanvasShaderChannels.Tangent | AdditionalCanvasShaderChannels.Normal;
            // The frame's raycaster copies the parent raycaster's reversed-graphics and blocking
            // settings, so clicks behave as they do on the parent canvas.
            var gr = Root.gameObject.AddComponent<GraphicRaycaster>();
            var pgr = canvas != null ? canvas.GetComponentInParent<GraphicRaycaster>() : null;
            if (pgr != null)
            {
                gr.ignoreReversedGraphics = pgr.ignoreReversedGraphics;
                gr.blockingObjects = pgr.blockingObjects;
            }
            Group = Root.gameObject.AddComponent<CanvasGroup>();
            Build();
            if (Movable) BuildOverlay();
            PanelOpacity.Attach(Root.gameObject, OpacityPanel, false);
        }

        public virtual string OpacityPanel => Id;

        /// <summary>
        /// The overlay covers the frame plus 4 units and shows the title on a blue tinted frame; it
        /// starts hidden, and Layout shows it only in edit mode.
        /// </summary>
        void BuildOverlay()
        {
            var o = Theme.Fill("EditOverlay", Root, -4f);
            overlay = o.gameObject;
            overlay.AddComponent<PanelKeep>();
            Theme.Img(o, Theme.Frame, new Color(0.4f, 0.8f, 1f, 0.45f), true, true);
            Theme.Label(o, Title, 16f, Color.white, TextAlignmentOptions.Center);
            overlay.SetActive(false);
        }

        /// <summary>
        /// Null for frames without an overlay.
        /// </summary>
        public RectTransform Handle => overlay ? (RectTransform)overlay.transform : null;

        protected abstract void Build();
        public virtual void Tick(Player p) { }
        public virtual void OnHidden() { }
        public virtual IEnumerable<Transform> Replaces(global::Hud hud) { yield break; }

        float lastScale = -1f, lastAlpha = -1f;
        Vector2 lastWant = new Vector2(float.NaN, float.NaN);
        float clampAt;

        public void Layout(bool hudVisible)
        {
            if (Root == null) return;
            // A frame is shown when it is enabled, the HUD is visible and VisibleNow agrees. In
            // edit mode every movable frame is shown so it can be dragged. Outside edit mode the
            // inventory option hides all but the bag, tooltip and world map frames while the
            // inventory is open.
            bool want = Enabled.Value && hudVisible && (VisibleNow() || (HudModule.EditMode && Movable));
            if (want && !HudModule.EditMode && HudModule.HideWithInventory != null && HudModule.HideWithInventory.Value
                     && InventoryGui.IsVisible() && !(this is BagFrames) && !(this is TooltipStyle) && !(this is WorldMapFrame)) want = false;
            // OnHidden runs only on the change from shown to hidden.
            if (Root.gameObject.activeSelf != want) { Root.gameObject.SetActive(want); if (!want) OnHidden(); }
            if (!want) { if (overlay && overlay.activeSelf) overlay.SetActive(false); return; }
            float s = Scale.Value;
            // A new scale zeroes clampAt, so the position step below places and clamps the frame
            // again at once.
            if (s != lastScale) { lastScale = s; Root.localScale = Vector3.one * s; clampAt = 0f; }
            // In edit mode the alpha is at least 0.6 so faint frames stay findable; Group.alpha is
            // also compared, so an outside change is undone.
            float a = HudModule.EditMode ? Mathf.Max(0.6f, Opacity.Value) : Opacity.Value;
            if (a != lastAlpha || Group.alpha != a) { lastAlpha = a; Group.alpha = a; }
            // Skipped while the frame is being dragged, when lastWant becomes NaN; NaN equals
            // nothing, so the first pass after the drag reapplies the saved position.
            if (Movable && Draggable.Active != Root && HudModule.Dragging != this)
            {
                var want2 = new Vector2(PosX.Value, PosY.Value);
                // Reapplied when the option changes and otherwise once per second, so a later
                // change in canvas size is clamped within a second.
                if (want2 != lastWant || Time.unscaledTime >= clampAt)
                {
                    lastWant = want2;
                    Root.anchoredPosition = want2;
                    KeepInside();
                    clampAt = Time.unscaledTime + 1f;
                }
            }
            else lastWant = new Vector2(float.NaN, float.NaN);
            if (overlay && overlay.activeSelf != HudModule.EditMode) overlay.SetActive(HudModule.EditMode);
            // Moving the overlay to the last sibling keeps it above the content that Build added.
            if (overlay && HudModule.EditMode) overlay.transform.SetAsLastSibling();
        }

        /// <summary>
        /// One corner buffer shared by all frames, reused on each call instead of allocating.
        /// </summary>
        static readonly Vector3[] corners = new Vector3[4];
        Canvas rootCanvas;

        /// <summary>
        /// Moves the frame so that at least 40 canvas units of it stay within the root canvas,
        /// whose local origin is taken as its centre. For a 1920-wide canvas (halfX 960) with the
        /// right edge at -950, dx = -920 - (-950) = 30. PosX/PosY are not changed, so the clamp
        /// affects only where the frame is drawn.
        /// </summary>
        void KeepInside()
        {
            if (rootCanvas == null)
            {
                rootCanvas = Root.GetComponentInParent<Canvas>();
                if (rootCanvas != null) rootCanvas = rootCanvas.rootCanvas;
            }
            if (rootCanvas == null) return;
            var cr = rootCanvas.transform as RectTransform;
            var size = Theme.CanvasSize(rootCanvas);
            if (size.x < 2f || size.y < 2f) return;
            Root.GetWorldCorners(corners);
            var bl = (Vector2)cr.InverseTransformPoint(corners[0]);
            var tr = (Vector2)cr.InverseTransformPoint(corners[2]);
            float halfX = size.x * 0.5f, halfY = size.y * 0.5f;
            const float keep = 40f;
            float dx = 0f, dy = 0f;
            if (tr.x < -halfX + keep) dx = (-halfX + keep) - tr.x;
            else if (bl.x > halfX - keep) dx = (halfX - keep) - bl.x;
            if (tr.y < -halfY + keep) dy = (-halfY + keep) - tr.y;
            else if (bl.y > halfY - keep) dy = (halfY - keep) - bl.y;
            if (dx == 0f && dy == 0f) return;
            var par = Root.parent;
            // Converts canvas units into the parent's local units used by anchoredPosition: with a
            // parent lossy scale twice the canvas's, inv is 2 and the 30-unit shift becomes 15.
            float inv = par != null && cr.lossyScale.x > 0f ? par.lossyScale.x / cr.lossyScale.x : 1f;
            if (inv <= 0f) inv = 1f;
            Root.anchoredPosition += new Vector2(dx, dy) / inv;
        }

        protected virtual bool VisibleNow() => true;

        public void ResetPosition()
        {
            if (Movable) { PosX.Reset(); PosY.Reset(); }
        }
    }
}
