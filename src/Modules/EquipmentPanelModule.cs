using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Ixrilio.Core;
using Ixrilio.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Ixrilio.Modules
{
    /// <summary>
    /// Warband Gear: the character panel beside the inventory. It lists what you wear, holds three ammo
    /// slots, the coin purse and the Hearthstone, and shows your stats. Its own cells are a row of the
    /// player's inventory below the bag (<see cref="GearRow"/>): the ammo slots at 0-2 and the coin purse
    /// at 4 (CoinPurseModule's PurseCell). New items never land in that row by themselves, and the bag grid
    /// shows only the rows items may use (<see cref="BackpackModule.BagRows"/>).
    /// The active ammo slot (HF_AmmoSlot) is shot first; when it runs dry the next one that fits the
    /// weapon is put on (AmmoRules).
    /// </summary>
    public class EquipmentPanelModule : Core.Module
    {
        public override string Name => "EquipmentPanel";
        public override string DisplayName => "Warband Gear";
        public override string Description => "The character gear panel beside the inventory: what you wear, three ammo slots, the coin purse, the Hearthstone and your stats";

        /// <summary>The inventory row holding the panel's own cells.</summary>
        internal const int GearRow = 9;
        private const string AmmoData = "HF_AmmoSlot";

        private static ModOption<float> Scale, OffX, OffY;
        private static ModOption<bool> ShowStats;
        private static bool on;

        /// <summary>The panel takes the place of the Hearthstone and coin slots shown beside the inventory.</summary>
        public static new bool Active => on;

        /// <summary>The panel is on screen.</summary>
        public static bool PanelShown => panel != null && panel.activeInHierarchy;

        private static GameObject panel;
        private static TextMeshProUGUI worn, stats, purse, hearth;
        private static Button purseBtn, hearthBtn;
        private static readonly GearWindow.Cell[] ammo = new GearWindow.Cell[AmmoRules.Slots];
        private static float nextAmmo;

        protected override void BindOptions()
        {
            Scale = Options.Bind(Name, "CharacterPanelScale", 1f, "Size of the character gear panel", false, 0.5f, 1.5f);
            ShowStats = Options.Bind(Name, "ShowStats", true, "Show health, stamina and carry weight at the bottom of the panel", false);
            OffX = Options.Bind(Name, "PanelOffsetX", 0f, "Moves the panel sideways from its place beside the inventory", false, -3000f, 3000f);
            OffY = Options.Bind(Name, "PanelOffsetY", 0f, "Moves the panel up or down from its place beside the inventory", false, -2000f, 2000f);
        }

        protected override void OnEnable() { on = true; BackpackModule.ApplyHeight(Player.m_localPlayer); }
        protected override void OnDisable()
        {
            on = false;
            if (panel != null) panel.SetActive(false);
            BackpackModule.ApplyHeight(Player.m_localPlayer);
        }

        /// <summary>Back beside the inventory (Frames › Reset).</summary>
        public static void ResetPosition()
        {
            OffX?.Reset();
            OffY?.Reset();
        }

        private static ItemDrop.ItemData Cell(Inventory inv, int x) => inv.GetItemAt(x, GearRow);

        private static bool IsAmmo(ItemDrop.ItemData it) =>
            it != null && (it.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Ammo || it.m_shared.m_itemType == ItemDrop.ItemData.ItemType.AmmoNonEquipable);

        // Puts the ammo the rules pick on, when a weapon that shoots is held.
        private static void PickAmmo(Player p)
        {
            Inventory inv = p.GetInventory();
            ItemDrop.ItemData weapon = p.GetCurrentWeapon();
            if (weapon == null || string.IsNullOrEmpty(weapon.m_shared.m_ammoType) || inv.GetHeight() <= GearRow) return;
            bool[] has = new bool[AmmoRules.Slots], fits = new bool[AmmoRules.Slots];
            for (int i = 0; i < AmmoRules.Slots; i++)
            {
                ItemDrop.ItemData it = Cell(inv, i);
                has[i] = IsAmmo(it);
                fits[i] = has[i] && it.m_shared.m_ammoType == weapon.m_shared.m_ammoType;
            }
            int k = AmmoRules.Pick(AmmoRules.Clamp(Util.PlayerData(p, AmmoData, "0")), has, fits);
            if (k >= 0 && fits[k] && !Cell(inv, k).m_equipped) p.EquipItem(Cell(inv, k));
        }

        // A click on an ammo slot: with ammo on the cursor it goes into that slot; without, the slot becomes the active one.
        private static void AmmoClick(int i)
        {
            Player p = Player.m_localPlayer;
            if (p == null) return;
            ItemDrop.ItemData held = GearWindow.Dragged(out Inventory from);
            if (held != null)
            {
                if (!IsAmmo(held)) { Util.Msg("Only ammo goes into an ammo slot"); return; }
                if (p.GetInventory().MoveItemToThis(from, held, held.m_stack, i, GearRow)) GearWindow.ClearDrag();
                return;
            }
            Util.SetPlayerData(p, AmmoData, i.ToString());
            ItemDrop.ItemData it = Cell(p.GetInventory(), i);
            if (it != null && it.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Ammo) p.EquipItem(it);
        }

        private static void Build(RectTransform parent)
        {
            if (panel != null) UnityEngine.Object.Destroy(panel);
            RectTransform root = Theme.Rect("HF_EquipmentPanel", parent);
            root.anchorMin = root.anchorMax = new Vector2(1f, 1f);
            root.pivot = new Vector2(0f, 1f);
            root.sizeDelta = new Vector2(300f, 470f);
            panel = root.gameObject;
            Gilded.WindowBg(root);
            PanelOpacity.Attach(panel, "Character", false);
            GearWindow.Text(root, "Title", 20f, 14f, 260f, 30f, 20f, Theme.Gold).text = "WARBAND GEAR";
            worn = GearWindow.Text(root, "Worn", 20f, 50f, 260f, 170f, 14f, Theme.Text);
            GearWindow.Text(root, "AmmoTitle", 20f, 226f, 260f, 22f, 14f, Theme.GoldDim).text = "AMMO";
            for (int i = 0; i < AmmoRules.Slots; i++)
            {
                int k = i;
                ammo[i] = GearWindow.MakeCell(root, "HF_AmmoSlot" + i, 20f + i * 66f, 250f, 60f, () => AmmoClick(k));
            }
            // A valuable dropped on the purse is sold into it (Coin Purse); the Hearth button casts the Hearthstone.
            purseBtn = GearWindow.Btn(root, "Purse", "", 20f, 320f, 125f, 40f, CoinPurseModule.TakeDragged);
            purse = purseBtn.GetComponentInChildren<TextMeshProUGUI>();
            hearthBtn = GearWindow.Btn(root, "Hearth", "", 155f, 320f, 125f, 40f, () => { InventoryGui.instance?.Hide(); HearthModule.TryCast(); });
            hearth = hearthBtn.GetComponentInChildren<TextMeshProUGUI>();
            stats = GearWindow.Text(root, "Stats", 20f, 372f, 260f, 80f, 14f, Theme.TextDim);
        }

        private static void Refresh(Player p)
        {
            Inventory inv = p.GetInventory();
            worn.text = string.Join("\n", inv.GetEquippedItems().Select(i => i.m_shared.m_itemType + ": " + Util.Loc(i.m_shared.m_name)));
            if (worn.text.Length == 0) worn.text = "Nothing worn";
            int active = AmmoRules.Clamp(Util.PlayerData(p, AmmoData, "0"));
            for (int i = 0; i < AmmoRules.Slots; i++)
            {
                ammo[i].Show(Cell(inv, i));
                ammo[i].Frame.color = i == active ? Theme.Gold : Color.white;
            }
            purseBtn.gameObject.SetActive(CoinPurseModule.On);
            ItemDrop.ItemData c = Cell(inv, 4);
            purse.text = "Coins " + (c != null && c.m_shared.m_name == "$item_coins" ? c.m_stack.ToString("N0") : "0");
            purse.color = CoinPurseModule.HoldingValuable() ? Theme.GoldHi : Theme.Gold;
            bool hearthOn = Plugin.Instance.Modules.IsEnabled<HearthModule>();
            hearthBtn.gameObject.SetActive(hearthOn);
            float left = hearthOn ? HearthModule.CooldownLeft : 0f;
            hearth.text = left > 0f ? "Hearth " + HearthModule.FormatTime(left) : "Hearth";
            stats.gameObject.SetActive(ShowStats.Value);
            if (ShowStats.Value)
                stats.text = $"Health {p.GetHealth():0}/{p.GetMaxHealth():0}\nStamina {p.GetStamina():0}/{p.GetMaxStamina():0}\n"
                    + $"Weight {inv.GetTotalWeight():0}/{p.GetMaxCarryWeight():0}";
        }

        private static readonly AccessTools.FieldRef<Inventory, int> invHeight = AccessTools.FieldRefAccess<Inventory, int>("m_height");
        private static readonly AccessTools.FieldRef<InventoryGrid, Inventory> gridInv = AccessTools.FieldRefAccess<InventoryGrid, Inventory>("m_inventory");
        private static readonly AccessTools.FieldRef<InventoryGrid, List<InventoryElement>> gridEls = AccessTools.FieldRefAccess<InventoryGrid, List<InventoryElement>>("m_elements");

        // While an item is added to the local player's inventory without a cell of its own, the grid
        // stops at the bag rows, so nothing falls into the gear row or rows the pack no longer gives.
        private static int BagOnly(Inventory inv)
        {
            Player p = Player.m_localPlayer;
            if (!on || p == null || inv != p.GetInventory()) return 0;
            int bag = BackpackModule.BagRows(p), was = inv.GetHeight();
            if (was <= bag) return 0;
            invHeight(inv) = bag;
            return was;
        }

        [HarmonyPatch]
        private static class Patches
        {
            [HarmonyPrefix, HarmonyPriority(Priority.Low), HarmonyPatch(typeof(Inventory), "AddItem", new[] { typeof(ItemDrop.ItemData) })]
            private static void Add(Inventory __instance, out int __state) { __state = BagOnly(__instance); }

            [HarmonyFinalizer, HarmonyPatch(typeof(Inventory), "AddItem", new[] { typeof(ItemDrop.ItemData) })]
            private static Exception AddDone(Inventory __instance, int __state, Exception __exception)
            {
                if (__state > 0) invHeight(__instance) = __state;
                return __exception;
            }

            [HarmonyPrefix, HarmonyPriority(Priority.Low), HarmonyPatch(typeof(Inventory), "AddItem", new[] { typeof(string), typeof(int), typeof(int), typeof(int), typeof(long), typeof(string), typeof(Vector2i), typeof(bool), typeof(bool), typeof(bool) })]
            private static void AddNamed(Inventory __instance, Vector2i position, out int __state) { __state = position.x < 0 ? BagOnly(__instance) : 0; }

            [HarmonyFinalizer, HarmonyPatch(typeof(Inventory), "AddItem", new[] { typeof(string), typeof(int), typeof(int), typeof(int), typeof(long), typeof(string), typeof(Vector2i), typeof(bool), typeof(bool), typeof(bool) })]
            private static Exception AddNamedDone(Inventory __instance, int __state, Exception __exception)
            {
                if (__state > 0) invHeight(__instance) = __state;
                return __exception;
            }

            // The bag grid shows the rows items may use; the gear row is shown by the panel.
            [HarmonyPostfix, HarmonyPatch(typeof(InventoryGrid), "UpdateGui")]
            private static void Rows(InventoryGrid __instance)
            {
                Player p = Player.m_localPlayer;
                if (!on || p == null || gridInv(__instance) != p.GetInventory()) return;
                List<InventoryElement> els = gridEls(__instance);
                int w = p.GetInventory().GetWidth(), bag = BackpackModule.BagRows(p);
                for (int i = 0; els != null && i < els.Count; i++)
                    if (els[i] != null) els[i].gameObject.SetActive(i / w < bag || p.GetInventory().GetItemAt(i % w, i / w) != null && i / w != GearRow);
            }

            [HarmonyPostfix, HarmonyPatch(typeof(InventoryGui), "Update")]
            private static void Tick(InventoryGui __instance)
            {
                try
                {
                    Player p = Player.m_localPlayer;
                    if (on && p != null && Time.time >= nextAmmo) { nextAmmo = Time.time + 0.5f; PickAmmo(p); }
                    bool show = on && p != null && InventoryGui.IsVisible() && __instance.m_player != null;
                    if (!show) { if (panel != null && panel.activeSelf) panel.SetActive(false); return; }
                    if (panel == null || panel.transform.parent != __instance.m_player) Build(__instance.m_player);
                    if (!panel.activeSelf) panel.SetActive(true);
                    RectTransform rt = (RectTransform)panel.transform;
                    rt.anchoredPosition = new Vector2(10f + OffX.Value, -6f + OffY.Value);
                    rt.localScale = Vector3.one * Scale.Value;
                    Refresh(p);
                }
                catch (Exception e) { Diag.Quiet("EquipmentPanel.Tick", e); }
            }
        }
    }

    /// <summary>
    /// What the gear modules' windows (<see cref="PlainWindow"/>) share: placed labels and buttons, item
    /// cells, and the item held on the inventory's cursor.
    /// </summary>
    internal static class GearWindow
    {
        private static readonly AccessTools.FieldRef<InventoryGui, ItemDrop.ItemData> dragItem = AccessTools.FieldRefAccess<InventoryGui, ItemDrop.ItemData>("m_dragItem");
        private static readonly AccessTools.FieldRef<InventoryGui, Inventory> dragInv = AccessTools.FieldRefAccess<InventoryGui, Inventory>("m_dragInventory");
        private static readonly MethodInfo setupDrag = AccessTools.Method(typeof(InventoryGui), "SetupDragItem");

        private static RectTransform Box(Transform p, string name, float x, float y, float w, float h)
        {
            RectTransform rt = Theme.Rect(name, p);
            Theme.Place(rt, new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(x, -y), new Vector2(w, h));
            return rt;
        }

        /// <summary>A label whose top-left corner sits x, y below the parent's top-left.</summary>
        internal static TextMeshProUGUI Text(Transform p, string name, float x, float y, float w, float h, float size, Color c)
        {
            TextMeshProUGUI t = Theme.Label(Box(p, name, x, y, w, h), "", size, c, TextAlignmentOptions.TopLeft, false);
            t.raycastTarget = false;
            return t;
        }

        internal static Button Btn(Transform p, string name, string text, float x, float y, float w, float h, Action a) =>
            Widgets.Button(Box(p, name, x, y, w, h), text, a, 15f);

        /// <summary>An item cell: the frame, the item's icon and its stack count.</summary>
        internal sealed class Cell
        {
            public Image Frame, Icon;
            public TextMeshProUGUI Count;

            public void Show(ItemDrop.ItemData it)
            {
                Icon.enabled = it != null;
                if (it != null) Icon.sprite = it.GetIcon();
                Count.text = it != null && it.m_stack > 1 ? it.m_stack.ToString() : "";
            }
        }

        internal static Cell MakeCell(Transform p, string name, float x, float y, float size, Action click)
        {
            RectTransform rt = Box(p, name, x, y, size, size);
            var c = new Cell { Frame = Theme.Img(rt, Theme.Slot, Color.white, true, true) };
            c.Icon = Theme.Img(Theme.Fill("Icon", rt, 6f), Theme.White, Color.white, false, false);
            c.Icon.preserveAspect = true;
            c.Icon.enabled = false;
            c.Count = Theme.Label(Theme.Fill("Count", rt, 4f), "", 13f, Theme.Parchment, TextAlignmentOptions.BottomRight, false);
            c.Count.raycastTarget = false;
            Button b = rt.gameObject.AddComponent<Button>();
            b.targetGraphic = c.Frame;
            b.onClick.AddListener(() => click());
            return c;
        }

        /// <summary>The item held on the inventory's cursor and the inventory it came from.</summary>
        internal static ItemDrop.ItemData Dragged(out Inventory from)
        {
            InventoryGui gui = InventoryGui.instance;
            from = gui != null ? dragInv(gui) : null;
            return gui != null && from != null ? dragItem(gui) : null;
        }

        internal static void ClearDrag()
        {
            if (InventoryGui.instance != null) setupDrag.Invoke(InventoryGui.instance, new object[] { null, null, 1 });
        }
    }
}
