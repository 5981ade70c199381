using System.Collections.Generic;
using Ixrilio.Core;
using Ixrilio.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Ixrilio.Modules.Hud;

/// One movable, scalable HUD frame: a content panel plus a floating drag handle.
public abstract class HudElement
{
    public ModOption<bool> Enabled;
    public ModOption<float> Scale, Opacity, PosX, PosY;

    public RectTransform Root;          // whole frame, anchored per Anchor
    /// <summary>The edit-mode grab handle laid over the frame; null for frames that
    /// cannot be moved.</summary>
    public RectTransform Handle => overlay ? (RectTransform)overlay.transform : null;
    protected CanvasGroup Group;
    private GameObject overlay;
    private float clampAt;

    // ---- settings contract ------------------------------------------------
    public abstract string Id { get; }          // prefab name: "Heartbeat", "BossBar"…
    public abstract string Title { get; }       // shown in settings + drag overlay
    protected abstract void Build();            // create the panel contents under Root

    public virtual Vector2 Anchor => new(0.5f, 0.5f);   // 0.5,0.5 = centred
    public virtual Vector2 DefaultPos => Vector2.zero;
    public virtual bool Movable => true;        // false for docked frames (Map, map name)
    public virtual bool ExemptFromFade => false; // drawn regardless of ActDay (the clock)
    protected string Mod => "HUD " + Title;

    public void BindOptions()
    {
        // Binding uses Mod, which is built from Title, so Title must be usable before BindOptions
        // runs.
        Enabled = Options.Bind(Mod, "Enabled", true, "Show the " + Title + " frame");
        Scale = Options.Bind(Mod, "Scale", 1f, "Frame scale", false, 0.5f, 2f);
        Opacity = Options.Bind(Mod, "Opacity", 1f, "Frame opacity", false, 0.1f, 1f);
        // PosX and PosY exist only for movable frames; every use of them checks Movable first.
        if (Movable)
        {
            PosX = Options.Bind(Mod, "PosX", DefaultPos.x, "Horizontal offset from the anchor (use Unlock Frames to drag)", false, -2000f, 2000f);
            PosY = Options.Bind(Mod, "PosY", DefaultPos.y, "Vertical offset from the anchor (use Unlock Frames to drag)", false, -1200f, 1200f);
        }
        BindExtra();
    }
    protected virtual void BindExtra() { }

    public void Create(Transform canvas)
    {
        Root = Theme.Rect(Id, canvas);
        Root.anchorMin = Root.anchorMax = Anchor;
        Root.pivot = Anchor;
        var cv = Root.gameObject.AddComponent<Canvas>();
        cv.overrideSorting = false;                       // stay as drawn in the tree
        // A canvas tucked onto the same object changes nothing, but the UI raycaster
        // sorts each canvas's raycasts ahead of its children's. That pushed the frame
        // above the popup, notifications, chat and dialogs, which then left the top
        // widget stuck the moment the pointer crossed onto a lower one. Shaped and
        // clamped like the vanilla canvases, so priority relative to them is unchanged.
        var onto = canvas != null ? canvas.GetComponentInParent<Canvas>() : null;
        if (onto != null)
        {
            cv.additionalShaderChannels = onto.additionalShaderChannels
                | AdditionalCanvasShaderChannels.TexCoord1
                | AdditionalCanvasShaderChannels.Normal
                | AdditionalCanvasShaderChannels.Tangent;
        }
        var rc = Root.gameObject.AddComponent<GraphicRaycaster>();
        var from = canvas != null ? canvas.GetComponentInParent<GraphicRaycaster>() : null;
        if (from != null)
        {
            rc.ignoreReversedGraphics = from.ignoreReversedGraphics;
            rc.blockingObjects = from.blockingObjects;
        }
        Group = Root.gameObject.AddComponent<CanvasGroup>();
        // Build runs after the Canvas, raycaster and CanvasGroup are added, so its contents are
        // covered by the group's alpha.
        Build();
        if (Movable)
            BuildOverlay();
    }

    private void BuildOverlay()
    {
        // Reaches 4 units past the frame on every side so the handle still shows when the frame
        // has no visible edge.
        var tag = Theme.Fill("EditOverlay", Root, -4f);
        overlay = tag.gameObject;
        Theme.Img(tag, Theme.Frame, new Color(0.4f, 0.8f, 1f, 0.45f), true, true);
        Theme.Label(tag, Title, 16f, Color.white, TextAlignmentOptions.Center, true);
        // Starts hidden; Layout turns it on only in edit mode.
        overlay.SetActive(false);
    }

    public virtual void Tick(Player p) { }

    /// <summary>Called whenever the frame goes from shown to hidden, by any route: the
    /// fade, the T toggle, hideShortcutsWhileHidingHUD, or a world swap. Element state
    /// that an OnDestroy pass to dispose of resources down the tree cannot reach belongs
    /// here.</summary>
    public virtual void OnHidden() { }

    /// <summary>The vanilla GameObjects this frame takes the place of. The manager
    /// forces them off after each of the game's own updates, because the game keeps
    /// re-enabling them while they are parented under its canvas - so no element may
    /// disable them itself.</summary>
    public virtual IEnumerable<Transform> Replaces(global::Hud hud) { yield break; }

    /// Call every frame after Tick; positions and shows per settings.
    public void Layout(bool hudVisible)
    {
        // Root stays null until Create runs and goes null when Unity destroys it, so Layout does
        // nothing before or after that.
        if (!Root) return;
        // Edit mode shows movable frames even when VisibleNow is false, so they can be placed;
        // docked frames still follow VisibleNow.
        var show = Enabled.Value && hudVisible && (VisibleNow() || HudModule.EditMode && Movable);

        // Most of the HUD hides with the inventory (HideWithInventory), the dock included.
        // Edit mode keeps the frames up for placing them - by then the bags screen is
        // gone anyway. The bags frame makes its own call in VisibleNow, because it is the
        // one thing that has to show while the screen is open.
        if (show && !HudModule.EditMode
            && HudModule.HideWithInventory != null && HudModule.HideWithInventory.Value
            && InventoryGui.IsVisible()
            && this is not BagFrames
            && this is not TooltipStyle
            && this is not WorldMapFrame)
            show = false;
        // Activation and OnHidden run only on a real change, so OnHidden fires once per
        // shown-to-hidden switch, not every frame.
        if (Root.gameObject.activeSelf != show)
        {
            Root.gameObject.SetActive(show);
            if (!show)
                OnHidden();
        }
        if (!show)
        {
            // Unseen must mean unable to touch. A hidden handle would otherwise still
            // be grabbed by an unlocked frame underneath it, and a hidden drag ends
            // when it is shown again - which is how a frame moves on death.
            if (overlay && overlay.activeSelf) overlay.SetActive(false);
            return;
        }

        // Scale/opacity are config-driven; apply only on change.
        var scale = Scale.Value;
        if (scale != lastScale)
        {
            lastScale = scale;
            Root.localScale = Vector3.one * scale;
            // A new scale changes the frame's extent, so the next Layout runs the edge check
            // instead of waiting up to a second.
            clampAt = 0f;                // recheck at once
        }
        // Edit mode lifts opacity to at least 0.6 so faint frames can still be seen while placing
        // them; the stored setting is left alone.
        var alpha = HudModule.EditMode ? Mathf.Max(0.6f, Opacity.Value) : Opacity.Value;
        // Also compares Group.alpha itself, so a value set elsewhere on the group is written over
        // on the next Layout.
        if (alpha != lastAlpha || Group.alpha != alpha)
        {
            lastAlpha = alpha;
            Group.alpha = alpha;
        }
        // Skipped while this frame is being dragged, so the saved position does not pull it back
        // under the pointer.
        if (Movable && Draggable.Active != Root && HudModule.Dragging != this)
        {
            var want = new Vector2(PosX.Value, PosY.Value);
            if (want != lastWant || Time.unscaledTime >= clampAt)
            {
                lastWant = want;
                Root.anchoredPosition = want;
                KeepInside();
                // Rechecks once per second even when nothing changed, so the frame follows a
                // canvas size that changes with no config edit.
                clampAt = Time.unscaledTime + 1f;
            }
        }
        else lastWant = new Vector2(float.NaN, float.NaN);   // force reapply after a drop
        if (overlay && overlay.activeSelf != HudModule.EditMode)
            overlay.SetActive(HudModule.EditMode);
        // Re-asserted: anything added under Root later would otherwise draw over the handle.
        if (overlay && HudModule.EditMode) overlay.transform.SetAsLastSibling();
    }

    // Keeps every point of the frame inside the canvas. An anchored point alone is not
    // enough - a frame anchored at the bottom hangs its top edge off the top of a short
    // window, and a drag that lets go there strands part of it. Measured once per second
    // off the config value: the screen size arrives with the transition, not with a resize.
    //
    // CanvasSize and reference scaling are Theme.CanvasSize's job. The UI canvas simulates
    // the game, so its plane is rarely what GetScreenCorners reports - at any window size,
    // not only in fullscreen - and clamping against that margin parks the frame off-screen.
    private Canvas rootCanvas;
    /// <summary>
    /// Static and shared by every frame, so KeepInside must only be called from the main thread, as
    /// Unity's UI calls are.
    /// </summary>
    private static readonly Vector3[] corners = new Vector3[4];   // bottom-left, top-left, top-right, bottom-right
    // -1: a fresh value can't match
    private float lastScale = -1f, lastAlpha = -1f;
    private Vector2 lastWant = new(float.NaN, float.NaN);
    private void KeepInside()
    {
        // Looked up once and kept; the outermost canvas is used because Root carries its own
        // Canvas, which GetComponentInParent would otherwise return.
        if (!rootCanvas) { rootCanvas = Root.GetComponentInParent<Canvas>(); if (rootCanvas) rootCanvas = rootCanvas.rootCanvas; }
        if (!rootCanvas) return;
        var rt = rootCanvas.transform as RectTransform;
        var size = Theme.CanvasSize(rootCanvas);
        // Returns with no change while the canvas has no size, so a frame is not pushed against a
        // zero-sized area.
        if (size.x < 2f || size.y < 2f) return;   // not laid out yet

        // The corners through the canvas' own transform, so this holds at any scale or position.
        Root.GetWorldCorners(corners);
        // corners[0] and corners[2] are the bottom-left and top-right, giving the frame's bounds
        // on the canvas plane.
        Vector2 min = rt.InverseTransformPoint(corners[0]);
        Vector2 max = rt.InverseTransformPoint(corners[2]);

        var halfW = size.x * 0.5f;
        var halfH = size.y * 0.5f;
        var pad = 40f;               // on screen enough to grab
        var dx = 0f;
        var dy = 0f;
        // Only a frame wholly past an edge is pulled back, and then only until 40 units of it are
        // inside; a frame partly off-screen is left where it is.
        if (max.x < -halfW + pad) dx = -halfW + pad - max.x;
        else if (min.x > halfW - pad) dx = halfW - pad - min.x;
        if (max.y < -halfH + pad) dy = -halfH + pad - max.y;
        else if (min.y > halfH - pad) dy = halfH - pad - min.y;
        if (dx == 0f && dy == 0f) return;

        // The correction above is measured on the canvas plane, whose scale a canvas
        // scaler sets at every window size - measured: 1 at 2560x1440 and 0.75 at 1928x1080.
        // The frame is parented to the one below it, whose own scale the game's shake also
        // sets whole (GameCamera, HUD_SHAKE_SCALE_FACTOR), so that is what this lands in.
        // Dividing by the parent's lossy scale duplicates the plane's and lands the frame in
        // the wrong place by the screen's factor - the value kept flipping as the camera moved.
        var parent = Root.parent;
        var plane = rt.lossyScale.x;
        // Ratio of the parent's scale to the canvas plane's; e.g. parent 0.75 over plane 0.75
        // gives 1, so a 40-unit correction moves anchoredPosition by 40.
        var land = parent != null && plane > 0f ? parent.lossyScale.x / plane : 1f;
        // Guards against a zero or negative parent scale, which would divide by zero or flip the
        // correction's direction.
        if (land <= 0f) land = 1f;
        Root.anchoredPosition += new Vector2(dx, dy) / land;
    }

    protected virtual bool VisibleNow() => true;
    public void ResetPosition() { if (Movable) { PosX.Reset(); PosY.Reset(); } }
}
