/*
 * Builds an eight-slot action bar that mirrors the inventory's top row. BindExtra registers the
 * options, Build creates the frame, the grid and the clickable slots, and Tick, given the player,
 * first re-lays out the grid if size or orientation changed and then refreshes each slot. Each
 * HudSlot keeps the last drawn item, quality, stack, durability and equipped state, so its UI
 * objects are touched only when one of these differs. Clicks are ignored while HUD edit mode is
 * on.
 */
using System;
using System.Collections.Generic;
using Ixrilio.Core;
using Ixrilio.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Ixrilio.Modules.Hud;

/// <summary>Eight hotbar slots drawn from the inventory's top row.
/// Vanilla's hotbar is hidden; clicks on a slot are
/// forwarded to Player.UseHotbarItem.</summary>
public class ActionBarFrame : HudElement
{
    private readonly List<HudSlot> slots = new();
    private ModOption<int> SlotSize = null!;
    private ModOption<BarLayout> LayoutMode = null!;
    private ModOption<bool> ShowKeys = null!;
    private ModOption<bool> HideInInventory = null!;
    private GridLayoutGroup grid = null!;
    private RectTransform frame = null!;

    public override string Id => "ActionBar";
    public override string Title => "Action Bar";
    public override Vector2 Anchor => new(0.5f, 0f);
    public override Vector2 DefaultPos => new(0f, 28f);

    protected override void BindExtra()
    {
        // The 32 to 96 bounds passed here match the slot sizes Relayout turns into cell and frame
        // dimensions.
        SlotSize = Options.Bind(Mod, "SlotSize", 54, "Slot size in pixels", min: 32f, max: 96f);
        LayoutMode = Options.Bind(Mod, "Layout", BarLayout.Horizontal, "Bar orientation");
        ShowKeys = Options.Bind(Mod, "ShowKeybinds", true, "Show the hotkey number on each slot");
        HideInInventory = Options.Bind(Mod, "HideWithInventory", true,
            "Hide the action bar while the inventory is open (its top row already is the hotbar)");
    }

    // Vanilla hotbars replaced by this frame, cached per Hud instance.
    private static global::Hud? hbOwner; private static HotkeyBar[]? hbCache;
    public override IEnumerable<Transform> Replaces(global::Hud h)
    {
        // The bar list is rebuilt when the Hud instance is new, nothing is cached yet, or any
        // cached bar has since been destroyed. The true argument includes inactive children.
        if (hbOwner != h || hbCache == null || Array.Exists(hbCache, x => x == null))
        { hbOwner = h; hbCache = h.GetComponentsInChildren<HotkeyBar>(true); }
        foreach (HotkeyBar c in hbCache) yield return c.transform;
    }

    protected override void Build()
    {
        // Build can run again on a rebuild, and without clearing, a second run would leave sixteen
        // entries with eight of them stale.
        slots.Clear();
        frame = Theme.Fill("Frame", Root, -8f);
        Theme.Img(frame, Theme.Frame, Color.white);
        Theme.Shadow(frame.GetComponent<Image>());
        RectTransform slotRow = Theme.Fill("Grid", Root);
        grid = slotRow.gameObject.AddComponent<GridLayoutGroup>();
        grid.childAlignment = TextAnchor.MiddleCenter;
        grid.spacing = new Vector2(6f, 6f);

        for (int i = 0; i < 8; i++)
        {
            HudSlot s = new(slotRow, SlotSize.Value);
            // A fresh local per iteration lets each click handler capture its own index. Capturing
            // the shared loop variable i would give every handler 8 after the loop ends.
            int idx = i + 1; // hotbar index, 1-based like vanilla
            Button btn = s.Root.gameObject.AddComponent<Button>();
            btn.targetGraphic = s.Border;
            btn.transition = Selectable.Transition.ColorTint;
            ColorBlock cb = btn.colors;
            cb.highlightedColor = new Color(1.25f, 1.15f, 0.9f);
            cb.pressedColor = new Color(1f, 0.85f, 0.5f);
            btn.colors = cb;
            btn.onClick.AddListener(() => { if (!HudModule.EditMode) Player.m_localPlayer?.UseHotbarItem(idx); });
            slots.Add(s);
        }
    }

    /// <summary>
    /// The bar shows unless HideInInventory is on and the inventory screen is open.
    /// </summary>
    protected override bool VisibleNow() => !HideInInventory.Value || !InventoryGui.IsVisible();

    private int laidSize = -1; private BarLayout laidMode; private GridLayoutGroup? laidGrid;
    private void Relayout()
    {
        // Comparing against the current grid forces a layout after a rebuild. The initial laidSize
        // of -1 guarantees the first call always lays out.
        if (laidGrid == grid && laidSize == SlotSize.Value && laidMode == LayoutMode.Value) return;
        laidGrid = grid; laidSize = SlotSize.Value; laidMode = LayoutMode.Value;

        float size = SlotSize.Value;
        grid.cellSize = new Vector2(size, size);
        // Horizontal gives 8 columns, Vertical 1, and any other mode 4 columns in 2 rows. At size
        // 54, horizontal, the root is 8*54+7*6+16 = 490 wide and 54+16 = 70 tall.
        int cols = LayoutMode.Value == BarLayout.Horizontal ? 8 : LayoutMode.Value == BarLayout.Vertical ? 1 : 4;
        int rows = 8 / cols;
        grid.constraint = GridLayoutGroup.Constraint.FixedColumnCount;
        grid.constraintCount = cols;
        Root.sizeDelta = new Vector2(cols * size + (cols - 1) * 6f + 16f, rows * size + (rows - 1) * 6f + 16f);
    }

    private static readonly string[] KeyLabels = { "1", "2", "3", "4", "5", "6", "7", "8" };

    public override void Tick(Player p)
    {
        Relayout();
        Inventory inv = p.GetInventory();
        for (int i = 0; i < slots.Count; i++)
        {
            HudSlot s = slots[i];
            // Slot i reads column i of row 0, the row the hotbar uses.
            ItemDrop.ItemData? item = inv.GetItemAt(i, 0);
            if (s.Key.gameObject.activeSelf != ShowKeys.Value) s.Key.gameObject.SetActive(ShowKeys.Value);
            // Label the hotkeys once.
            if (s.Key.text.Length == 0) s.Key.text = KeyLabels[i];
            if (item == null)
            {
                // The slot is cleared only on the transition to empty. LastStack is set to
                // int.MinValue so the count is redrawn when an item returns.
                if (!s.LastEmpty)
                {
                    s.LastEmpty = true; s.LastItem = null; s.LastStack = int.MinValue;
                    s.Icon.enabled = false; s.Count.text = ""; s.Durability.gameObject.SetActive(false);
                    s.Glow.color = Color.clear; s.Border.color = new Color(0.8f, 0.8f, 0.8f, 0.8f); s.SetTooltip("", "");
                }

                continue;
            }

            // A new item reference, a quality change, or leaving the empty state counts as a new
            // item.
            bool changed = s.LastEmpty || s.LastItem != item || s.LastQuality != item.m_quality;
            s.LastEmpty = false;
            if (changed)
            {
                // Resetting LastStack and LastDur makes both comparisons below differ, so count
                // and durability are redrawn for the new item.
                s.LastItem = item; s.LastQuality = item.m_quality; s.LastStack = int.MinValue; s.LastDur = -2f;
                s.Icon.enabled = true; s.Icon.sprite = item.GetIcon();
                s.Border.color = HudSlot.QualityColor(item.m_quality);
            }

            if (s.LastStack != item.m_stack)
            {
                s.LastStack = item.m_stack;
                // A count appears only for stackable items, so single tools show no number.
                s.Count.text = item.m_shared.m_maxStackSize > 1 ? item.m_stack.ToString() : "";
                changed = true;
            }

            if (s.LastDur != item.m_durability)
            {
                s.LastDur = item.m_durability;
                float max = item.GetMaxDurability();
                // An item that uses durability and has none left gets a red-tinted icon.
                s.Icon.color = item.m_shared.m_useDurability && item.m_durability <= 0f
                    ? new Color(1f, 0.3f, 0.3f) : Color.white;
                // The bar appears only while durability is below its maximum. For example, 50 of
                // 200 fills it to 0.25, and Theme.Durability picks the color for that fraction.
                bool show = item.m_shared.m_useDurability && item.m_durability < max;
                if (s.Durability.gameObject.activeSelf != show) s.Durability.gameObject.SetActive(show);
                if (show)
                {
                    float f = item.m_durability / max;
                    s.Durability.fillAmount = f;
                    s.Durability.color = Theme.Durability(f);
                }

                changed = true;
            }

            // Any change above, or an equip toggle alone, refreshes the glow and the tooltip.
            if (changed || s.LastEquipped != item.m_equipped)
            {
                s.LastEquipped = item.m_equipped;
                s.Glow.color = item.m_equipped ? new Color(1f, 0.82f, 0.35f, 0.75f) : Color.clear;
                s.SetTooltip(item.m_shared.m_name, item.GetTooltip());
            }
        }
    }
}
