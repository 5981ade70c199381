/*
 * The player can drag the game's own UI panels while frames are unlocked, and each panel's offset
 * is kept in a pair of bound options. Bind registers one Entry per panel with a getter that finds
 * its RectTransform. Tick, given the canvas that holds the handles, reapplies each offset on top
 * of the panel's base position and keeps a translucent handle over every shown panel in edit mode,
 * then runs Drag or Commit. While BagFrames.Owns is true, the inventory, crafting and container
 * entries hand their offsets and live drag position to BagFrames. dragging, dragStartLocal and
 * dragStartOff carry a single drag across Tick calls.
 */
using System;
using System.Collections.Generic;
using Ixrilio.Core;
using Ixrilio.Modules;
using TMPro;
using UnityEngine;

namespace Ixrilio.Modules.Hud
{
    internal static class VanillaFrames
    {
        /// <summary>
        /// Base is the panel position without the offset. Applied is the last position written
        /// here. Live is the offset during a drag. Root caches the root canvas found for RootFor.
        /// </summary>
        private class Entry
        {
            public string Id, Title;
            public Func<RectTransform> Get;
            public ModOption<float> X, Y;
            public RectTransform Last;
            public Vector2 Base, Applied;
            public RectTransform Handle;
            public Vector2? Live;
            public Canvas Root;
            public RectTransform RootFor;

            // bag frames use the Bags frame's own offset options while it owns them
            public bool Bag  { get { return Id == "inv" || Id == "cont" || Id == "craft"; } }
            public bool Owned { get { return Bag && BagFrames.Owns; } }
            public ModOption<float> OX { get { return Owned ? BagFrames.OffX(Id) : X; } }
            public ModOption<float> OY { get { return Owned ? BagFrames.OffY(Id) : Y; } }
        }
        /// <summary>
        /// The OffsetX option is bound in the range -3000 to 3000 and OffsetY in -2000 to 2000,
        /// under the section "Frames " plus the title.
        /// </summary>
        internal static void wh(string id, string title, Func<RectTransform> get)
        {
            var e = new Entry { Id = id, Title = title, Get = get };
            e.X = Options.Bind("Frames " + title, "OffsetX", 0f, "Moved with Unlock Frames (0 = where the game puts it)", false, -3000f, 3000f);
            e.Y = Options.Bind("Frames " + title, "OffsetY", 0f, "Moved with Unlock Frames (0 = where the game puts it)", false, -2000f, 2000f);
            entries.Add(e);
        }

        private static readonly List<Entry> entries = new List<Entry>();
        private static Entry dragging;
        private static Vector2 dragStartLocal, dragStartOff;
        private static HotkeyBar bar;
        /// <summary>
        /// This buffer is filled by GetWorldCorners for each entry in turn.
        /// </summary>
        private static readonly Vector3[] corners = new Vector3[4];

        // one-time: offsets saved here for the bag frames move into the Bags frame's options once it owns them
        private static bool migrated;
        /// <summary>
        /// Migrate is checked every Tick until Owns first turns true. Old offsets are added to the
        /// Bags offsets and then zeroed. For example, an old offset of 40,-16 on top of a Bags
        /// offset of 10,0 gives 50,-16.
        /// </summary>
        private static void Migrate()
        {
            if (migrated || !BagFrames.Owns) return;
            migrated = true;
            foreach (var e in entries) if (e.Bag && (e.X.Value != 0f || e.Y.Value != 0f))
            {
                var ox = BagFrames.OffX(e.Id); var oy = BagFrames.OffY(e.Id);
                if (ox != null && oy != null) { ox.Value += e.X.Value; oy.Value += e.Y.Value; e.X.Value = 0f; e.Y.Value = 0f;
                    Plugin.Log.LogInfo("[HUD] " + e.Title + ": moved its saved offset into the Bags frame (one owner now)"); }
            }
        }
        private static RectTransform Rt(GameObject g) { return g != null ? g.transform as RectTransform : null; }

        public static void Bind()
        {
            // The guard stops a repeated Bind from adding duplicate entries and options.
            if (entries.Count > 0) return;
            wh("inv",   "Inventory",      () => InventoryGui.instance != null ? InventoryGui.instance.m_player : null);
            wh("craft", "Crafting",       () => InventoryGui.instance != null ? InventoryGui.instance.m_crafting : null);
            wh("cont",  "Container",      () => InventoryGui.instance != null ? InventoryGui.instance.m_container : null);
            wh("rune",  "Runeforge",      () => RuneforgeModule.Window.Win);
            wh("brew",  "Brewmaster",     () => FermenterModule.PanelWindow);
            wh("map",   "Minimap",        () => Minimap.instance != null ? Rt(Minimap.instance.m_smallRoot) : null);
            // The HotkeyBar is searched for once and cached. A destroyed bar compares equal to
            // null in Unity, so it is searched for again.
            wh("hotbar", "Hotbar",       () => { if (bar == null) bar = UnityEngine.Object.FindFirstObjectByType<HotkeyBar>();
                                                 return bar != null ? ((Component)bar).transform as RectTransform : null; });
            wh("health", "Health",       () => global::Hud.instance != null ? global::Hud.instance.m_healthPanel : null);
            wh("stamina", "Stamina",     () => global::Hud.instance != null ? global::Hud.instance.m_staminaBar2Root : null);
            wh("status", "Status effects", () => global::Hud.instance != null ? global::Hud.instance.m_statusEffectListRoot : null);
        }

        public static void ResetAll()
        {
            foreach (var e in entries) { e.X.Reset(); e.Y.Reset(); }
            EquipmentPanelModule.ResetPosition();
        }

        /// <summary>
        /// A panel that is inactive or scaled to almost nothing counts as hidden and gets no
        /// handle.
        /// </summary>
        private static bool Shown(RectTransform r)
        {
            return r != null && r.gameObject.activeInHierarchy && r.lossyScale.x > 0.001f;
        }

        public static void Tick(Canvas hf, bool edit)
        {
            RectTransform cr = (RectTransform)hf.transform;
            Migrate();
            foreach (var e in entries)
            {
                // A getter that throws is treated the same as a missing panel.
                RectTransform r; try { r = e.Get(); } catch { r = null; }
                if (r == null) { if (e.Handle) e.Handle.gameObject.SetActive(false); continue; }

                // Owned panels are not positioned here. Their current position is only recorded as
                // the base.
                if (e.Owned)
                {
                    e.Last = r; e.Base = r.anchoredPosition; e.Applied = e.Base;
                }
                else
                {
                    // A new RectTransform instance takes its current position as the base.
                    if (r != e.Last) { e.Last = r; e.Base = r.anchoredPosition; e.Applied = e.Base; }
                    else
                    {
                        // If the panel is found more than 0.5 units away from the last written
                        // position, Base becomes the current position minus the applied offset.
                        // For example, with Base 0, Applied 40 and the panel at 100, Base becomes
                        // 60 and the panel is kept at 100. This is skipped while the entry is
                        // being dragged.
                        Vector2 drift = r.anchoredPosition - e.Applied;
                        if (drift.sqrMagnitude > 0.25f && dragging != e) e.Base = r.anchoredPosition - (e.Applied - e.Base);
                    }
                    // A live drag offset takes precedence over the saved options.
                    Vector2 want = e.Base + (e.Live ?? new Vector2(e.X.Value, e.Y.Value));
                    // The position is written only when it is more than 0.1 units off.
                    if ((r.anchoredPosition - want).sqrMagnitude > 0.01f) r.anchoredPosition = want;
                    e.Applied = want;
                }

                bool on = edit && Shown(r);
                // A handle is created once, the first time its panel is shown in edit mode.
                if (on && e.Handle == null) e.Handle = MakeHandle(cr, e.Title);
                if (e.Handle == null) continue;
                if (e.Handle.gameObject.activeSelf != on) e.Handle.gameObject.SetActive(on);
                if (!on) continue;

                if (e.Root == null || e.RootFor != r) { e.Root = r.GetComponentInParent<Canvas>()?.rootCanvas; e.RootFor = r; }
                // An overlay canvas needs a null camera for the screen conversion.
                Canvas c = e.Root; Camera cam = (c != null && c.renderMode != RenderMode.ScreenSpaceOverlay) ? c.worldCamera : null;
                r.GetWorldCorners(corners);
                // The bottom-left and top-right corners are taken to screen space, then into the
                // handle canvas. The null camera there treats that canvas as screen-space overlay.
                Vector2 p0 = RectTransformUtility.WorldToScreenPoint(cam, corners[0]);
                Vector2 p2 = RectTransformUtility.WorldToScreenPoint(cam, corners[2]);
                RectTransformUtility.ScreenPointToLocalPointInRectangle(cr, p0, null, out Vector2 l0);
                RectTransformUtility.ScreenPointToLocalPointInRectangle(cr, p2, null, out Vector2 l2);
                e.Handle.anchorMin = e.Handle.anchorMax = new Vector2(0.5f, 0.5f); e.Handle.pivot = new Vector2(0.5f, 0.5f);
                e.Handle.anchoredPosition = (l0 + l2) * 0.5f;
                // Handles are at least 60 by 30 units, so small panels still have something to
                // grab.
                e.Handle.sizeDelta = new Vector2(Mathf.Max(60f, Mathf.Abs(l2.x - l0.x)), Mathf.Max(30f, Mathf.Abs(l2.y - l0.y)));
                // Being last sibling keeps the handle drawn above the earlier ones.
                e.Handle.SetAsLastSibling();
            }

            // Leaving edit mode commits any drag in progress.
            if (!edit) Commit(); else Drag();
        }


        private static RectTransform MakeHandle(RectTransform canvas, string title)
        {
            var h = UI.Theme.Rect("VF_" + title, canvas);
            UI.Theme.Img(h, UI.Theme.Frame, new Color(1f, 0.75f, 0.35f, 0.35f), true, true);
            UI.Theme.Label(h, title + " (game)", 15f, Color.white, TextAlignmentOptions.Center, true);
            return h;
        }

        // no drag starts while the HUD module is already dragging one of its own frames
        private static void Drag()
        {
            Vector2 m = ZInput.pointerPosition;
            if (dragging == null && HudModule.Dragging == null && ZInput.GetKeyDown(KeyCode.Mouse0, false))
                for (int i = entries.Count - 1; i >= 0; i--)
                {
                    Entry e = entries[i];
                    if (e.Handle == null || !e.Handle.gameObject.activeInHierarchy || e.Last == null) continue;
                    if (!RectTransformUtility.RectangleContainsScreenPoint(e.Handle, m, null)) continue;
                    // Local fails when the panel has no RectTransform parent.
                    if (!Local(e, m, out dragStartLocal)) continue;
                    dragging = e; dragStartOff = new Vector2(e.OX.Value, e.OY.Value);
                    // owned bags start from their live offset when one is set
                    if (e.Owned) { Vector2? liveOff = BagFrames.LiveOffset(e.Id); if (liveOff.HasValue) dragStartOff = liveOff.Value; }
                    break;
                }
            if (dragging == null) return;
            if (!ZInput.GetKey(KeyCode.Mouse0, false)) { Commit(); return; }
            if (!Local(dragging, m, out Vector2 cur)) return;
            // The offset is the start offset plus the pointer movement in the panel parent's
            // space.
            Vector2 off = dragStartOff + (cur - dragStartLocal);
            // Without LeftShift the offset snaps to 8 units. For example, 13 becomes 16 and 11
            // becomes 8.
            if (!ZInput.GetKey(KeyCode.LeftShift, false))
                off = new Vector2(Mathf.Round(off.x / 8f) * 8f, Mathf.Round(off.y / 8f) * 8f);
            dragging.Live = off;
            // The live offset is pushed to BagFrames so that an owned bag panel moves during the
            // drag.
            if (dragging.Owned) BagFrames.SetLive(dragging.Id, off);
        }

        private static void Commit()
        {
            // dragging is cleared first, so Commit is a no-op on later calls when no drag is
            // active.
            Entry e = dragging; dragging = null;
            if (e == null) return;
            if (e.Live.HasValue)
            {
                Vector2 off = e.Live.Value; e.Live = null;
                if (e.Owned) BagFrames.SetLive(e.Id, null);
                // Options are written only when the value actually differs.
                if (e.OX.Value != off.x) e.OX.Value = off.x;
                if (e.OY.Value != off.y) e.OY.Value = off.y;
            }
            Plugin.Log.LogInfo(string.Format("[HUD] {0} moved: offset {1:0},{2:0}", e.Title, e.OX.Value, e.OY.Value));
        }

        private static bool Local(Entry e, Vector2 screen, out Vector2 local)
        {
            local = Vector2.zero;
            // The conversion uses the parent's space, because anchoredPosition is measured there,
            // so pointer deltas in that space match offset units.
            RectTransform par = e.Last != null ? e.Last.parent as RectTransform : null;
            if (par == null) return false;
            Canvas c = e.Last.GetComponentInParent<Canvas>()?.rootCanvas;
            Camera cam = (c != null && c.renderMode != RenderMode.ScreenSpaceOverlay) ? c.worldCamera : null;
            return RectTransformUtility.ScreenPointToLocalPointInRectangle(par, screen, cam, out local);
        }
    }
}
