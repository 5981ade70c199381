using System;
using System.Collections.Generic;
using Ixrilio.Core;
using Ixrilio.UI;
using TMPro;
using UnityEngine;

namespace Ixrilio.Modules.Hud;

/// <summary>
/// Vanilla's own frames — bag, crafting, container, runeforge, minimap,
/// hotbar, health, stamina, buffs — with the same unlock + offset the modules
/// have. The game owns the anchor, so an offset goes on top of where the game
/// put it instead of replacing it.
///
/// The base has to be measured from where the game lays the window out, not
/// from where the offset moved it, or the window would creep a little further
/// every time the game rebuilt it.
/// </summary>
internal static class VanillaFrames
{
  private class Entry
  {
    public string Id, Title;
    public Func<RectTransform> Get;
    public ModOption<float> X, Y;
    public RectTransform Last; // what Get returned last

    // The game's own position for this window and where we left it.
    public Vector2 Base, Applied;
    public RectTransform Handle;

    // Where the offset is being dragged to right now.
    public Vector2? Live;

    // The root canvas, remembered with the rect it was found from.
    public Canvas Root;
    public RectTransform RootFor;

    /// <summary>
    /// The three bag windows move with the bag frames' offset while those own it. Otherwise they
    /// use their own X/Y.
    /// </summary>
    public bool Bag => Id == "inv" || Id == "cont" || Id == "craft";
    public bool Owned => Bag && BagFrames.Owns;
    public ModOption<float> OX => Owned ? BagFrames.OffX(Id) : X;
    public ModOption<float> OY => Owned ? BagFrames.OffY(Id) : Y;
  }

  private static readonly List<Entry> entries = new();

  internal static void Bind(string id, string title, Func<RectTransform> get)
  {
    var e = new Entry { Id = id, Title = title, Get = get };
    e.X = Options.Bind($"Frames {title}", "OffsetX", 0f, "Moved with Unlock Frames (0 = where the game puts it)", false, -3000f, 3000f);
    e.Y = Options.Bind($"Frames {title}", "OffsetY", 0f, "Moved with Unlock Frames (0 = where the game puts it)", false, -2000f, 2000f);
    entries.Add(e);
  }

  private static HotkeyBar bar;

  private static RectTransform Rt(GameObject g) =>
      g == null ? null : g.transform as RectTransform;

  public static void Bind()
  {
    // Binding twice would add every window a second time.
    if (entries.Count > 0) return;

    Bind("inv", "Inventory", () => InventoryGui.instance != null ? InventoryGui.instance.m_player : null);
    Bind("craft", "Crafting", () => InventoryGui.instance != null ? InventoryGui.instance.m_crafting : null);
    Bind("cont", "Container", () => InventoryGui.instance != null ? InventoryGui.instance.m_container : null);
    Bind("rune", "Runeforge", () => RuneforgeModule.Window.Win);
    Bind("brew", "Brewmaster", () => FermenterModule.PanelWindow);
    Bind("map", "Minimap", () => Minimap.instance != null ? Rt(Minimap.instance.m_smallRoot) : null);
    Bind("hotbar", "Hotbar", () =>
    {
      // The search runs only while no bar is held. A destroyed bar compares equal to null, so the
      // search runs again.
      if (bar == null) bar = UnityEngine.Object.FindFirstObjectByType<HotkeyBar>();
      return bar != null ? bar.transform as RectTransform : null;
    });
    Bind("health", "Health", () => global::Hud.instance != null ? global::Hud.instance.m_healthPanel : null);
    Bind("stamina", "Stamina", () => global::Hud.instance != null ? global::Hud.instance.m_staminaBar2Root : null);
    Bind("status", "Status effects", () => global::Hud.instance != null ? global::Hud.instance.m_statusEffectListRoot : null);
  }

  // The windows go back where the game put them; a drag under way is saved first.
  public static void Restore()
  {
    Commit();
    foreach (var e in entries)
    {
      if (e.Last != null && !e.Owned) e.Last.anchoredPosition = e.Base;
      e.Last = null;
    }
  }

  public static void ResetAll()
  {
    foreach (var e in entries) { e.X.Reset(); e.Y.Reset(); }
    EquipmentPanelModule.ResetPosition();
  }

  // The bag windows share one saved move owned by the bag frames. Offsets
  // saved per window before that are folded into it once.
  static bool migrated;

  static void Migrate()
  {
    // Until the bag frames own the offsets, migrated stays false and this is tried again next
    // tick.
    if (migrated || !BagFrames.Owns) return;
    migrated = true;
    // An offset made with Unlock Frames is kept: it is added to the bag's
    // saved move and zeroed here, so it isn't added a second time.
    foreach (var e in entries)
    {
      if (!e.Bag || (e.X.Value == 0 && e.Y.Value == 0)) continue;
      var ox = BagFrames.OffX(e.Id);
      var oy = BagFrames.OffY(e.Id);
      // Without a bag option for this window, its own offset is kept as it is.
      if (ox == null || oy == null) continue;
      ox.Value += e.X.Value;
      oy.Value += e.Y.Value;
      e.X.Value = 0f;
      e.Y.Value = 0f;
      Plugin.Log.LogInfo($"[HUD] {e.Title}: moved its saved offset into the Bags frame (one owner now)");
    }
  }

  /// <summary>
  /// A window scaled down to nothing counts as hidden, the same as an inactive one.
  /// </summary>
  private static bool Shown(RectTransform r) =>
      r != null && r.gameObject.activeInHierarchy && r.lossyScale.x > 0.001f;

  /// <summary>
  /// One corner buffer is reused for every entry on every frame.
  /// </summary>
  private static readonly Vector3[] corners = new Vector3[4];

  // Applies the offsets every frame and, while unlocked, keeps a handle over
  // each window that is on screen.
  public static void Tick(Canvas hf, bool edit)
  {
    var canvas = (RectTransform)hf.transform;
    Migrate();

    foreach (var e in entries)
    {
      RectTransform r = null;
      // A getter that throws is treated like a window that isn't there.
      try { r = e.Get(); }
      catch (Exception ex) { Diag.Quiet("VanillaFrames:81", ex); }

      if (r == null)
      {
        if (e.Handle) e.Handle.gameObject.SetActive(false);
        continue;
      }

      if (e.Owned)
      {
        // Always where the bag put it.
        e.Last = r;
        // The bag frames place this window themselves. Base only follows it, and nothing is
        // written here.
        e.Base = r.anchoredPosition;
        e.Applied = e.Base;
      }
      else
      {
        // A new rect is a new window: rebuilt or switched layouts.
        if (r != e.Last) { e.Last = r; e.Base = r.anchoredPosition; e.Applied = e.Base; }
        else if ((r.anchoredPosition - e.Applied).sqrMagnitude > 0.25f && dragging != e)
          e.Base = r.anchoredPosition - (e.Applied - e.Base); // the game moved it its own way

        // The offset is added where the game put the window, never against
        // the position we last wrote.
        Vector2 target = e.Base + (e.Live ?? new Vector2(e.X.Value, e.Y.Value));
        var drift = r.anchoredPosition - target;
        // Writes only on a change of more than 0.1 px, so a window in place isn't set again every
        // frame.
        if (drift.sqrMagnitude > 0.01f) r.anchoredPosition = target;
        // Applied is recorded even when nothing was written, for the move check above.
        e.Applied = target;
      }

      // Only a rect that's currently shown gets a handle: a runeforge that's
      // never been opened has no bounds.
      bool show = edit && Shown(r);
      if (show && e.Handle == null) e.Handle = MakeHandle(canvas, e.Title);
      if (e.Handle == null) continue;
      if (e.Handle.gameObject.activeSelf != show) e.Handle.gameObject.SetActive(show);
      if (!show) continue;

      // The root canvas is looked up again only when the window's rect changes.
      if (e.Root == null || e.RootFor != r)
      {
        e.Root = r.GetComponentInParent<Canvas>()?.rootCanvas;
        e.RootFor = r;
      }
      var root = e.Root;
      // A screen-space overlay canvas needs a null camera for the screen conversion.
      var cam = root != null && root.renderMode != RenderMode.ScreenSpaceOverlay ? root.worldCamera : null;
      r.GetWorldCorners(corners);
      var bl = RectTransformUtility.WorldToScreenPoint(cam, corners[0]);
      var tr = RectTransformUtility.WorldToScreenPoint(cam, corners[2]);
      RectTransformUtility.ScreenPointToLocalPointInRectangle(canvas, bl, null, out var lo);
      RectTransformUtility.ScreenPointToLocalPointInRectangle(canvas, tr, null, out var hi);

      e.Handle.anchorMin = e.Handle.anchorMax = new Vector2(0.5f, 0.5f);
      e.Handle.pivot = new Vector2(0.5f, 0.5f);
      e.Handle.anchoredPosition = (lo + hi) * 0.5f;
      // At least 60 by 30, so a small window still has a handle to grab.
      e.Handle.sizeDelta = new Vector2(Mathf.Max(60f, Mathf.Abs(hi.x - lo.x)), Mathf.Max(30f, Mathf.Abs(hi.y - lo.y)));
      e.Handle.SetAsLastSibling();
    }

    // Leaving edit mode during a drag saves the drag where it stands.
    if (!edit) { Commit(); return; }
    Drag();
  }

  // A handle of its own on our canvas, sized from the window's corners.
  private static RectTransform MakeHandle(RectTransform canvas, string title)
  {
    var h = Theme.Rect("VF_" + title, canvas);
    Theme.Img(h, Theme.Frame, new Color(1f, 0.75f, 0.35f, 0.35f), true, true);
    Theme.Label(h, title + " (game)", 15, Color.white, TextAlignmentOptions.Center, true);
    return h;
  }

  static Entry dragging;
  static Vector2 dragStartLocal, dragStartOff;

  private static void Drag()
  {
    Vector2 mouse = ZInput.pointerPosition;

    // Topmost first when handles overlap.
    if (dragging == null && HudModule.Dragging == null && ZInput.GetKeyDown(KeyCode.Mouse0, false))
      for (int i = entries.Count - 1; i >= 0; i--)
      {
        var e = entries[i];
        if (e.Handle == null || !e.Handle.gameObject.activeInHierarchy || e.Last == null) continue;
        if (!RectTransformUtility.RectangleContainsScreenPoint(e.Handle, mouse, null)) continue;
        // A handle whose window has no usable parent space can't be dragged.
        if (!Local(e, mouse, out dragStartLocal)) continue;
        dragging = e;
        dragStartOff = new Vector2(e.OX.Value, e.OY.Value);
        // An owned bag starts from the bag's own live offset, so it doesn't
        // jump the moment it is picked up. Saves once, on release.
        if (e.Owned && BagFrames.LiveOffset(e.Id) is Vector2 live) dragStartOff = live;
        break;
      }

    if (dragging == null) return;
    // The drag is saved when the button is released.
    if (!ZInput.GetKey(KeyCode.Mouse0, false)) { Commit(); return; }
    if (!Local(dragging, mouse, out var here)) return;

    // The pointer's movement in the parent's space, added to the offset at pickup.
    var off = dragStartOff + (here - dragStartLocal);
    if (!ZInput.GetKey(KeyCode.LeftShift, false)) // shift = free
      off = new Vector2(Mathf.Round(off.x / 8f) * 8f, Mathf.Round(off.y / 8f) * 8f);

    dragging.Live = off;
    if (dragging.Owned) BagFrames.SetLive(dragging.Id, off);
  }

  private static void Commit()
  {
    var e = dragging;
    dragging = null;
    if (e == null) return;
    if (e.Live is Vector2 off)
    {
      e.Live = null;
      if (e.Owned) BagFrames.SetLive(e.Id, null);
      // Saved only when it changed.
      if (e.OX.Value != off.x) e.OX.Value = off.x;
      if (e.OY.Value != off.y) e.OY.Value = off.y;
    }
    // This also logs when the drag never moved.
    Plugin.Log.LogInfo($"[HUD] {e.Title} moved: offset {e.OX.Value:0},{e.OY.Value:0}");
  }

  private static bool Local(Entry e, Vector2 screen, out Vector2 local)
  {
    local = default;
    var rt = e.Last != null ? e.Last.parent as RectTransform : null;
    if (rt == null) return false;
    var canvas = e.Last.GetComponentInParent<Canvas>()?.rootCanvas;
    var cam = canvas != null && canvas.renderMode != RenderMode.ScreenSpaceOverlay ? canvas.worldCamera : null;
    // Local to the window's own parent: the same space anchoredPosition is in.
    return RectTransformUtility.ScreenPointToLocalPointInRectangle(rt, screen, cam, out local);
  }
}
