using System;
using System.Collections.Generic;
using Ixrilio.Core;
using Ixrilio.UI;
using TMPro;
using UnityEngine;

namespace Ixrilio.Modules.Hud;

/// <summary>
/// The bag, chest and crafting windows while the inventory is open. Each window keeps one saved
/// move of its own here (Unlock Frames drags them through VanillaFrames, which hands the move
/// over while this frame owns it), a strip over the bag shows your carry weight and a strip over
/// the chest its name.
/// </summary>
public class BagFrames : HudElement
{
    public override string Id => "Bags";
    public override string Title => "Bags";
    // The strips ride on the game's windows; the frame itself has no extent to grab.
    public override bool Movable => false;

    private sealed class Win
    {
        public string Id;
        public Func<RectTransform> Get;
        public ModOption<float> X, Y;
        public RectTransform Last;      // what Get returned last
        // Where the game laid the window out and where it was left; measured as VanillaFrames does.
        public Vector2 Base, Applied;
        public Vector2? Live;           // the move being dragged right now
    }

    private static readonly List<Win> wins = new();
    private static BagFrames instance;

    /// <summary>
    /// While the frame is built and on, the bag windows take their move from here and not from
    /// their own "Frames" offsets.
    /// </summary>
    public static bool Owns => instance != null && instance.Root != null && instance.Enabled.Value;

    private static Win For(string id)
    {
        foreach (var w in wins) if (w.Id == id) return w;
        return null;
    }

    /// <summary>The saved move of a bag window ("inv", "cont", "craft"); null for any other window.</summary>
    public static ModOption<float> OffX(string id) => For(id)?.X;
    public static ModOption<float> OffY(string id) => For(id)?.Y;

    /// <summary>The move being dragged; null ends the drag (the caller saves the drop).</summary>
    public static void SetLive(string id, Vector2? off)
    {
        var w = For(id);
        if (w != null) w.Live = off;
    }

    /// <summary>The move on the window right now: the drag under way, else the one last applied.</summary>
    public static Vector2? LiveOffset(string id)
    {
        var w = For(id);
        if (w == null) return null;
        return w.Live ?? (w.Last != null ? w.Applied - w.Base : (Vector2?)null);
    }

    protected override void BindExtra()
    {
        instance = this;
        if (wins.Count > 0) return;
        Add("inv", "Bag", () => InventoryGui.instance != null ? InventoryGui.instance.m_player : null);
        Add("cont", "Chest", () => InventoryGui.instance != null ? InventoryGui.instance.m_container : null);
        Add("craft", "Craft", () => InventoryGui.instance != null ? InventoryGui.instance.m_crafting : null);
        var reset = Options.Bind(Mod, "ResetWindowPositions", false,
            "Put the bag, chest and crafting windows, and every other moved game window, back where the game places them", false);
        reset.Changed += on =>
        {
            if (!on) return;
            foreach (var w in wins) { w.X.Reset(); w.Y.Reset(); }
            VanillaFrames.ResetAll();
            reset.Value = false;
        };
    }

    private void Add(string id, string what, Func<RectTransform> get) => wins.Add(new Win
    {
        Id = id,
        Get = get,
        X = Options.Bind(Mod, what + "OffsetX", 0f, "Moved with Unlock Frames (0 = where the game puts it)", false, -3000f, 3000f),
        Y = Options.Bind(Mod, what + "OffsetY", 0f, "Moved with Unlock Frames (0 = where the game puts it)", false, -2000f, 2000f),
    });

    /// <summary>The plate behind a strip laid over a game window (the bag, the chest, the crafting filter).</summary>
    public static void StripBg(RectTransform bar)
    {
        var img = Theme.TitleBarImg(bar);
        img.raycastTarget = true;
        Theme.Shadow(img, 3f);
    }

    private RectTransform bagStrip, chestStrip;
    private TextMeshProUGUI chestName;
    private HudBar weight;

    protected override void Build() => Root.sizeDelta = Vector2.zero;

    // The frame makes its own call on the inventory: it is the one part of the HUD that shows
    // while the inventory is open.
    protected override bool VisibleNow() => InventoryGui.IsVisible();

    public override void Tick(Player p)
    {
        foreach (var w in wins) Place(w);
        var gui = InventoryGui.instance;
        if (gui == null) return;
        // A frame built this frame is not laid out yet, so the inventory is asked as well.
        bool on = Root.gameObject.activeSelf && VisibleNow();
        if (gui.m_player != null && (bagStrip == null || bagStrip.parent != gui.m_player))
        {
            bagStrip = Strip(gui.m_player, "Bag");
            weight = new HudBar(bagStrip, Theme.Good, 20f, 13f);
            weight.Root.anchorMin = new Vector2(0.4f, 0f);
            weight.Root.anchorMax = Vector2.one;
            weight.Root.offsetMin = new Vector2(0f, 6f);
            weight.Root.offsetMax = new Vector2(-10f, -6f);
        }
        if (gui.m_container != null && (chestStrip == null || chestStrip.parent != gui.m_container))
        {
            chestStrip = Strip(gui.m_container, "");
            chestName = chestStrip.GetComponentInChildren<TextMeshProUGUI>(true);
        }
        if (bagStrip != null && bagStrip.gameObject.activeSelf != on) bagStrip.gameObject.SetActive(on);
        if (chestStrip != null && chestStrip.gameObject.activeSelf != on) chestStrip.gameObject.SetActive(on);
        if (!on || weight == null) return;
        float cur = p.GetInventory().GetTotalWeight(), max = p.GetMaxCarryWeight();
        weight.Color = cur > max ? Theme.Bad : Theme.Good;
        weight.SetValue(cur, max, true, Time.deltaTime);
        if (gui.m_containerName != null) HudSlot.Put(chestName, gui.m_containerName.text);
    }

    public override void OnHidden()
    {
        if (bagStrip != null) bagStrip.gameObject.SetActive(false);
        if (chestStrip != null) chestStrip.gameObject.SetActive(false);
    }

    // A strip just above the window's top edge, with its title at the left.
    private static RectTransform Strip(RectTransform win, string title)
    {
        var st = Theme.Rect("HF_Strip", win, new Vector2(0, 1), new Vector2(1, 1), new Vector2(6, 4), new Vector2(-6, 38));
        StripBg(st);
        var label = Theme.Label(st, title, 17f, Theme.Gold, TextAlignmentOptions.Left, true);
        label.rectTransform.offsetMin = new Vector2(12f, 0f);
        PanelOpacity.Attach(st.gameObject, "Bags", false);
        return st;
    }

    // The saved move goes on top of where the game put the window, never against the spot last
    // written, so a window the game lays out again does not creep.
    private static void Place(Win w)
    {
        RectTransform r = null;
        try { r = w.Get(); }
        catch (Exception e) { Diag.Quiet("BagFrames:get", e); }
        if (r == null) return;
        if (r != w.Last) { w.Last = r; w.Base = r.anchoredPosition; w.Applied = w.Base; }
        else if ((r.anchoredPosition - w.Applied).sqrMagnitude > 0.25f)
            w.Base = r.anchoredPosition - (w.Applied - w.Base);
        var target = w.Base + (w.Live ?? new Vector2(w.X.Value, w.Y.Value));
        if ((r.anchoredPosition - target).sqrMagnitude > 0.01f) r.anchoredPosition = target;
        w.Applied = target;
    }

    /// <summary>The windows go back where the game put them and the strips come off them.</summary>
    public static void Restore()
    {
        foreach (var w in wins)
        {
            if (w.Last != null) w.Last.anchoredPosition = w.Base;
            w.Last = null;
            w.Live = null;
        }
        if (instance == null) return;
        if (instance.bagStrip != null) UnityEngine.Object.Destroy(instance.bagStrip.gameObject);
        if (instance.chestStrip != null) UnityEngine.Object.Destroy(instance.chestStrip.gameObject);
        instance.bagStrip = instance.chestStrip = null;
    }
}
