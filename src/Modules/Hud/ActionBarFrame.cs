/*
 * Draws an eight-slot action bar that mirrors row 0 of the local player's inventory and hides the
 * game's HotkeyBar objects in its place. Build creates the frame and eight clickable slots. Each
 * Tick first calls Relayout, which resizes the grid only when the grid, slot size or layout
 * changed, and then refreshes every slot. Per-slot Last* fields remember what was drawn, so the
 * icon, count, durability, glow and tooltip are rewritten only when the item or its values change.
 * Clicking a slot uses that hotbar item unless HUD edit mode is on.
 */
using System;
using System.Collections.Generic;
using Ixrilio.Core;
using Ixrilio.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Ixrilio.Modules.Hud
{
    public class ActionBarFrame : HudElement
    {
        ModOption<int> SlotSize;
        ModOption<BarLayout> LayoutMode;
        ModOption<bool> ShowKeys;
        ModOption<bool> HideInInventory;
        readonly List<HudSlot> slots = new();
        GridLayoutGroup grid;
        RectTransform frame;
        static readonly string[] KeyLabels = { "1", "2", "3", "4", "5", "6", "7", "8" };
        /// <summary>
        /// Starts at -1 so the first Relayout never matches the cached state and always lays the
        /// grid out.
        /// </summary>
        int laidSize = -1;

        public override string Id => "ActionBar";
        public override string Title => "Action Bar";
        public override Vector2 Anchor => new Vector2(.5f, 0); // bottom-centre

        /// <summary>
        /// Replaces can be called repeatedly, so the HotkeyBar lookup is reused while the Hud stays
        /// the same.
        /// </summary>
        static global::Hud hbOwner; // cache keyed by hud instance
        static HotkeyBar[] hbCache;

        protected override void BindExtra()
        {
            SlotSize = Options.Bind(Mod, "SlotSize", 54, "Slot size in pixels", min: 32, max: 96);
            LayoutMode = Options.Bind(Mod, "Layout", BarLayout.Horizontal, "Bar orientation");
            ShowKeys = Options.Bind(Mod, "ShowKeybinds", true, "Show the hotkey number on each slot");
            HideInInventory = Options.Bind(Mod, "HideWithInventory", true, "Hide the action bar while the inventory is open (its top row already is the hotbar)");
        }
        public override Vector2 DefaultPos => new Vector2(0, 28);

        // suppress vanilla hotbar pieces
        public override IEnumerable<Transform> Replaces(global::Hud h)
        {
            // The cache is rebuilt for a different hud, when there is no cache yet, or when any
            // cached bar has been destroyed (Unity's null check). The true argument also collects
            // inactive children.
            if (hbOwner != h || hbCache == null || Array.Exists(hbCache, x => x == null)) { hbOwner = h; hbCache = h.GetComponentsInChildren<HotkeyBar>(true); }
            foreach (HotkeyBar b in hbCache) yield return b.transform;
        }

        protected override void Build()
        {
            // A rebuild has to start from an empty list; if old slots stayed, Tick would run past
            // the eight key labels.
            slots.Clear();
            frame = Theme.Fill("Frame", Root, -8);
            Theme.Img(frame, Theme.Frame, Color.white, true);
            Theme.Shadow(frame.GetComponent<Image>());

            RectTransform content = Theme.Fill("Grid", Root, 0);
            grid = content.gameObject.AddComponent<GridLayoutGroup>();
            grid.childAlignment = TextAnchor.MiddleCenter;
            grid.spacing = new Vector2(6, 6);
            for (int i = 0; i < 8; i++)
            {
                HudSlot s = new HudSlot(content, SlotSize.Value, true, false);
                // The loop variable is copied so each click handler captures its own slot number
                // rather than the single shared i.
                int idx = i + 1; // 1-indexed like vanilla Player.UseHotbarItem
                Button b = s.Root.gameObject.AddComponent<Button>();
                b.targetGraphic = s.Border;
                b.transition = Selectable.Transition.ColorTint;
                ColorBlock cb = b.colors;
                // ColorTint multiplies the border colour, so components above 1 brighten it on
                // hover.
                cb.highlightedColor = new Color(1.25f, 1.15f, .9f); cb.pressedColor = new Color(1, .85f, .5f);
                b.colors = cb;
                b.onClick.AddListener(() => { if (!HudModule.EditMode) Player.m_localPlayer?.UseHotbarItem(idx); });
                slots.Add(s);
            }
        }

        /// <summary>
        /// The bar is hidden only when the option is on and the inventory is open.
        /// </summary>
        protected override bool VisibleNow() => !HideInInventory.Value || !InventoryGui.IsVisible();

        void Relayout()
        {
            if (grid == laidGrid && laidSize == SlotSize.Value && laidMode == LayoutMode.Value) return;
            laidGrid = grid; laidSize = SlotSize.Value; laidMode = LayoutMode.Value;
            float s = SlotSize.Value;
            grid.cellSize = new Vector2(s, s);
            // Horizontal gives 8 columns and 1 row, Vertical gives 1 column and 8 rows, and any
            // other layout gives 4 columns and 2 rows.
            int cols = LayoutMode.Value == BarLayout.Horizontal ? 8 : LayoutMode.Value == BarLayout.Vertical ? 1 : 4;
            grid.constraint = GridLayoutGroup.Constraint.FixedColumnCount;
            grid.constraintCount = cols;
            int rows = 8 / cols;
            // Cells plus 6 px gaps plus 16 px padding. For example, size 54 in Horizontal gives
            // width 8*54+7*6+16 = 490 and height 54+0+16 = 70.
            Root.sizeDelta = new Vector2(cols * s + (cols - 1) * 6 + 16, rows * s + (rows - 1) * 6 + 16);
        }

        BarLayout laidMode;
        GridLayoutGroup laidGrid;

        public override void Tick(Player p)
        {
            Relayout();
            Inventory inv = p.GetInventory();
            for (int i = 0; i < slots.Count; i++)
            {
                HudSlot s = slots[i];
                // Slot i shows column i of inventory row 0.
                ItemDrop.ItemData it = inv.GetItemAt(i, 0); // hotbar is inventory row 0
                if (s.Key.gameObject.activeSelf != ShowKeys.Value) s.Key.gameObject.SetActive(ShowKeys.Value);
                // The label is written once, the first time it is found empty.
                if (s.Key.text.Length == 0) s.Key.text = KeyLabels[i];
                if (it == null)
                {
                    // Runs only on the change to empty. Setting LastStack to int.MinValue makes
                    // the count refresh when an item comes back.
                    if (!s.LastEmpty) { s.LastEmpty = true; s.LastItem = null; s.LastStack = int.MinValue; s.Icon.enabled = false; s.Count.text = ""; s.Durability.gameObject.SetActive(false); s.Glow.color = Color.clear; s.Border.color = new Color(.8f, .8f, .8f, .8f); s.SetTooltip("", ""); }
                    continue;
                }
                // The item is compared by reference, so a different item object counts as a change
                // even if it is the same kind of item.
                bool dirty = s.LastEmpty || s.LastItem != it || s.LastQuality != it.m_quality;
                s.LastEmpty = false;
                if (dirty)
                {
                    // The sentinel stack and durability values make the count and durability
                    // blocks below run for the new item.
                    s.LastItem = it; s.LastQuality = it.m_quality; s.LastStack = int.MinValue; s.LastDur = -2;
                    s.Icon.enabled = true;
                    s.Icon.sprite = it.GetIcon();
                    s.Border.color = HudSlot.QualityColor(it.m_quality);
                }
                if (s.LastStack != it.m_stack)
                { s.LastStack = it.m_stack; s.Count.text = it.m_shared.m_maxStackSize > 1 ? it.m_stack.ToString() : ""; dirty = true; }
                if (s.LastDur != it.m_durability)
                {
                    s.LastDur = it.m_durability;
                    float max = it.GetMaxDurability();
                    // Items that use durability are tinted red once they reach zero or below.
                    s.Icon.color = it.m_shared.m_useDurability && it.m_durability <= 0 ? new Color(1, .3f, .3f) : Color.white;
                    bool show = it.m_shared.m_useDurability && it.m_durability < max;
                    if (s.Durability.gameObject.activeSelf != show) s.Durability.gameObject.SetActive(show);
                    // For example, durability 50 of a maximum of 200 gives a quarter fill and the
                    // matching theme colour.
                    if (show) { float f = it.m_durability / max; s.Durability.fillAmount = f; s.Durability.color = Theme.Durability(f); }
                    dirty = true;
                }
                // The glow and tooltip are rebuilt whenever anything above changed or the equipped
                // state flipped.
                if (dirty || s.LastEquipped != it.m_equipped)
                {
                    s.LastEquipped = it.m_equipped;
                    s.Glow.color = it.m_equipped ? new Color(1f, .82f, .35f, .75f) : Color.clear;
                    s.SetTooltip(it.m_shared.m_name, it.GetTooltip(-1));
                }
            }
        }
    }
}
