/*
 * Adds a trade-in slot to the inventory screen, makes coins weightless while enabled, and keeps
 * one uncapped coin stack at a fixed cell below the player grid. ApplyWeight reads the registered
 * Coins shared data, pins its weight and its 999 cap, and builds a separate uncapped shared copy
 * for the purse; other paths reach it lazily through NormalShared. Harmony prefixes on
 * Inventory.AddItem route incoming coins into the purse, and the InventoryGui update postfix
 * periodically normalizes over-999 stacks in the player inventory, an open container and the pack,
 * then draws the slot. Around saving and loading, CoinPurseLogic stamps stacks before Save,
 * unstamps them afterwards, and restores loaded amounts, which the Load postfix then normalizes
 * once. Dropping a dragged valuable on the slot sells it through an InvTxn that is rolled back if
 * the coins cannot be added in full.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using Ixrilio.Core;
using HarmonyLib;
using Ixrilio.UI;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Ixrilio.Modules;

// One coin line in the Warband Gear panel:
//  * Dropping a valuable ON the slot sells exactly that stack at its TRADER value.
//  * Weightless: coin stacks weigh nothing (their unit weight, while the module is off).
//  * Uncapped (own Unlimited option): the purse cell holds one uncapped coin stack; hf_givecoins adds to it.
//  * Wanderer's Pack: coins above 999 there are split into 999 stacks or moved into the purse.
//    Dropping more than 999 coins drops normal 999 stacks.
public class CoinPurseModule : Core.Module
{
    public override string Name { get { return "CoinPurse"; } }
    public override string DisplayName { get { return "Coin Purse"; } }
    public override string Description { get { return "Trade-in slot in Warband Gear: drop valuables on it to turn them into coins. Coins can be weightless"; } }
    public static bool On { get { return on; } }
    /// <summary>
    /// Set by OnEnable and OnDisable, and also cleared by Tick after an exception.
    /// </summary>
    private static bool on;
    // Unlimited = also show/verify the purse (weight is independent of it)
    private static ModOption<bool> Weightless;
    private static ModOption<bool> Unlimited;

    /// <summary>
    /// All five conditions must hold; until ApplyWeight has built purseShared, purse routing stays
    /// off and AddItem falls through to the game's own logic.
    /// </summary>
    private static bool PurseOn { get { return on && Unlimited != null && Unlimited.Value && EquipmentPanelModule.Active && purseShared != null; } }
    private static int? coinMax; // the game's 999
    private static ItemDrop.ItemData.SharedData purseShared; // the purse stack's own uncapped shared data
    private static ItemDrop.ItemData.SharedData normalShared; // the registered coin shared data
    /// <summary>
    /// Unscaled time before which ApplyWeight skips its work; Tick reads it as one of its own
    /// throttles.
    /// </summary>
    private static float nextWeight;
    private static float? coinWeight; // the unmodified unit weight, kept to restore

    private static GameObject slot;
    private static TextMeshProUGUI countLabel;
    private static Image icon;

    /// <summary>
    /// Any inventory taller than 9 rows is treated as the player's; PurseCell lies in row index 9,
    /// which exists only when the height is at least 10.
    /// </summary>
    private static bool PlayerInv(Inventory inv) { return inv != null && inv.GetHeight() > 9; }

    private static Vector2i PurseCell { get { return new Vector2i(4, 9); } } // the purse's cell below the player grid

    /// <summary>
    /// Both options default to true; the fields stay null until bound, which is why readers
    /// null-check them.
    /// </summary>
    protected override void BindOptions()
    {
        Weightless = Options.Bind(Name, "WeightlessCoins", true, "Coins weigh nothing");
        Unlimited = Options.Bind(Name, "UnlimitedCoinStack", true, "One coin stack can hold any amount (no 999 cap), e.g. in the Valuables coin slot. Traders use the full amount. Dropping more than 999 drops normal 999 stacks. Run hf_prepare_uninstall before removing Ixrilio (vanilla loads at most 999 per stack)");
    }

    /// <summary>
    /// ApplyWeight is throttled, so if it ran less than a second ago with normalShared set, the new
    /// weight is applied by a later Tick instead.
    /// </summary>
    protected override void OnEnable() { on = true; ApplyWeight(); }
    protected override void OnDisable()
    {
        // Clearing the flag first makes ApplyWeight pick the stored game weight instead of 0.
        on = false;
        if (slot != null) slot.SetActive(false);
        ApplyWeight();
    }

    // Weight: game value while the module is off, 0 while it is on - rechecked at most once a second.
    // The registered cap is kept at the game's 999; the purse gets its own uncapped copy.
    private static void ApplyWeight()
    {
        // The throttle only applies once normalShared is known; until the Coins prefab has been
        // read, every call retries.
        if (Time.unscaledTime < nextWeight && normalShared != null) return;
        nextWeight = Time.unscaledTime + 1f;
        // Null before ObjectDB has its items, in which case nothing is set and normalShared stays
        // null.
        var sh = ObjectDB.instance?.GetItemPrefab("Coins")?.GetComponent<ItemDrop>()?.m_itemData?.m_shared;
        if (sh == null) return;
        // Captured on the first successful read only, so zeroing the weight later never overwrites
        // the saved original.
        coinWeight ??= sh.m_weight;
        // Module on with Weightless on gives 0; any other combination gives the saved original
        // weight.
        float want = (on && Weightless != null && Weightless.Value) ? 0f : coinWeight.Value;
        if (!Mathf.Approximately(sh.m_weight, want)) sh.m_weight = want;
        // Captured once; if the registered cap already reads int.MaxValue at that point, 999 is
        // assumed instead.
        coinMax ??= sh.m_maxStackSize == int.MaxValue ? 999 : sh.m_maxStackSize;
        if (sh.m_maxStackSize != coinMax) sh.m_maxStackSize = coinMax.Value; // something else raised the registered cap: pickups are clean 999s again
        normalShared = sh;
        // The purse copy is rebuilt only when its weight no longer matches the current mode, so
        // the same instance is reused between toggles.
        if (purseShared == null || purseShared.m_weight != ((on && Weightless.Value) ? 0f : coinWeight.Value))
            purseShared = CoinPurseLogic.Unlimited(sh, on && Weightless.Value); // rebuilt when the weight mode changes
    }

    /// <summary>
    /// Can still return null when the Coins prefab is not available yet.
    /// </summary>
    public static ItemDrop.ItemData.SharedData NormalShared { get { if (normalShared == null) ApplyWeight(); return normalShared; } }
    // the coin STACK cap for this item: the clean 999 for coins, the item's own cap otherwise
    public static int StackCap(ItemDrop.ItemData it) { return IsCoins(it) && NormalShared != null ? System.Math.Max(1, normalShared.m_maxStackSize) : System.Math.Max(1, it.m_shared.m_maxStackSize); }

    // the Wanderer's Pack as a 999-stack world: over-999 coin stacks are normalized into 999 stacks,
    // and what is still above 999 goes into the purse when it takes it.
    public static int TidyPack(Inventory pk)
    {
        if (pk == null || NormalShared == null) return 0;
        // Early out unless some coin stack is above the registered cap, or uses another shared
        // object whose cap exceeds the registered one.
        if (!InvTxn.Items(pk).Any(i => IsCoins(i) && (i.m_stack > normalShared.m_maxStackSize || i.m_shared != normalShared && i.m_shared.m_maxStackSize > normalShared.m_maxStackSize))) return 0;
        // A (-1,-1) cell and null purse data mean no cell is exempt; the returned count starts the
        // tally of moved coins.
        int n = CoinPurseLogic.Normalize(pk, new Vector2i(-1, -1), null, normalShared);
        var lp = Player.m_localPlayer;
        // The over-cap stacks are collected into a list before any stack is changed.
        if (PurseOn && lp != null) foreach (var it in InvTxn.Items(pk).Where(i => IsCoins(i) && i.m_stack > normalShared.m_maxStackSize).ToList())
        {
            // Example: a pack stack of 1,500 gives extra 501; only when Route accepts them into
            // the purse does the stack drop to 999 and n grow by 501, otherwise the stack stays at
            // 1,500.
            int extra = it.m_stack - normalShared.m_maxStackSize;
            if (CoinPurseLogic.Route(lp.GetInventory(), it, extra, PurseCell, purseShared)) { it.m_stack -= extra; n += extra; InvTxn.Touch(pk); }
        }
        if (n > 0) Plugin.Log.LogInfo($"[CoinPurse] Wanderer's Pack: {n} coin(s) above 999 moved into 999 stacks / the purse");
        return n;
    }

    // coins moved into the pack as 999-stacks
    public static bool PutCoinsInPack(Inventory from, Inventory pk, ItemDrop.ItemData it)
    {
        if (NormalShared == null) return false;
        // Returns true only when at least one coin moved.
        int moved = CoinPurseLogic.MoveAsNormal(from, pk, it, normalShared);
        if (moved > 0) Plugin.Log.LogInfo($"[CoinPurse] {moved} coin(s) moved into the Wanderer's Pack as 999 stacks");
        return moved > 0;
    }

    // hf_givecoins: add coins to your COIN PURSE (admins only)
    private static bool cmdMade;
    private static void GiveCoins(Terminal.ConsoleEventArgs a)
    {
        var term = a.Context; var lp = Player.m_localPlayer;
        if (!Staff.LocalIsAdmin()) { term?.AddString("hf_givecoins: server admins only"); return; }
        if (lp == null) { term?.AddString("hf_givecoins: no player"); return; }
        // Parsing as long lets inputs above int range be rejected rather than wrap; only 1 to
        // 2,147,483,647 pass.
        if (a.Length < 2 || !long.TryParse(a[1], out long amount) || amount <= 0 || amount > int.MaxValue)
        { term?.AddString("Usage: hf_givecoins <amount> (1 to 2147483647)"); return; }
        var inv = lp.GetInventory();
        int before = inv.CountItems("$item_coins", -1, true);
        // before + amount is computed as long; example: 2,000,000,000 held plus 200,000,000
        // requested exceeds int.MaxValue and is refused.
        if (before + amount > int.MaxValue) { term?.AddString("hf_givecoins: that would be more coins than one purse can count"); return; }
        var prefab = ObjectDB.instance?.GetItemPrefab("Coins");
        if (prefab == null) { term?.AddString("hf_givecoins: Coins prefab not found"); return; }
        // A fresh clone of the prefab's item data with its drop prefab set serves as the coin
        // template for Route.
        var item = prefab.GetComponent<ItemDrop>().m_itemData.Clone(); item.m_dropPrefab = prefab;
        if (!(PurseOn && CoinPurseLogic.Route(inv, item, (int)amount, PurseCell, purseShared)))
        { term?.AddString("hf_givecoins: the coin purse isn't available (Coin Purse and Warband Gear on, Unlimited Coin Stack on, and the purse slot free or holding coins)"); return; } // never touches the inventory: coins belong in the purse and nowhere else
        int after = inv.CountItems("$item_coins", -1, true);
        string msg = $"hf_givecoins: added {amount} coins to the purse ({before} -> {after})";
        term?.AddString(msg);
        Plugin.Log.LogInfo("[CoinPurse] " + msg + " by " + lp.GetPlayerName());
    }

    // display-only compact form for the grid's tiny label (never the purse slot's): 12,000 -> 12k, 3,140,000 -> 3.14M
    public static string Compact(int n) { if (n != compactN) { compactN = n; compactS = CompactText(n); } return compactS; }
    /// <summary>
    /// Starting at int.MinValue forces formatting on the first call.
    /// </summary>
    private static int compactN = int.MinValue; private static string compactS = "";
    private static string CompactText(int n)
    {
        if (n < 10000) return n.ToString(); // <10k: exact, no precision loss
        // Example: 3,140,000 gives 3.14M and 1,000,000 gives 1M.
        if (n >= 1000000) return (n / 1000000f).ToString("0.##") + "M";
        // Examples: 12,345 gives 12.3k, 123,456 gives 123k.
        return (n / 1000f).ToString(n < 100000 ? "0.#" : "0") + "k"; // drop the decimal past 100k
    }

    // ---------- shared ----------

    private static readonly AccessTools.FieldRef<InventoryGui, ItemDrop.ItemData> dragItem = AccessTools.FieldRefAccess<InventoryGui, ItemDrop.ItemData>("m_dragItem");
    private static readonly AccessTools.FieldRef<InventoryGui, Inventory> dragInv = AccessTools.FieldRefAccess<InventoryGui, Inventory>("m_dragInventory");
    private static readonly MethodInfo setupDrag = AccessTools.Method(typeof(InventoryGui), "SetupDragItem");

    /// <summary>
    /// Matching on the shared name token means stacks using either the registered or the purse's
    /// shared data count as coins.
    /// </summary>
    private static bool IsCoins(ItemDrop.ItemData it) { return it?.m_shared != null && it.m_shared.m_name == "$item_coins"; }

    public static bool HoldingValuable()
    {
        var gui = InventoryGui.instance;
        return on && gui != null && Valuable(dragItem(gui));
    }

    public static void TakeDragged() { Drop.Take(); }

    /// <summary>
    /// A valuable needs a positive trader value and must not be a quest item or a Coins drop; an
    /// item with no drop prefab still qualifies.
    /// </summary>
    private static bool Valuable(ItemDrop.ItemData it)
    {
        return it?.m_shared != null && it.m_shared.m_value > 0 && !it.m_shared.m_questItem && (it.m_dropPrefab == null || it.m_dropPrefab.name != "Coins");
    }

    // sells the whole stack at its trader value; all-or-nothing through a transaction
    private static void Convert(Player p, ItemDrop.ItemData it)
    {
        var inv = p.GetInventory();
        // Only items actually in the player's inventory list are sold.
        if (!InvTxn.Items(inv).Contains(it)) return;
        if (it.m_equipped) { Util.Msg("Unequip it first", true); return; }
        // Computed in long; example: value 60 × stack 50 = 3,000 coins, while a product above
        // int.MaxValue is refused.
        long value = (long)it.m_shared.m_value * it.m_stack;
        if (ObjectDB.instance?.GetItemPrefab("Coins") == null || value <= 0 || value > int.MaxValue) { Util.Msg("A trader won't buy that", true); return; }
        int coins = (int)value;
        string name = Util.Loc(it.m_shared.m_name);
        int count = it.m_stack;
        // The source stack's cheated flag is carried onto the coins added for it.
        bool cheated = inv.ItemCheated(it.m_shared.m_name, -1, true);
        int before = inv.CountItems("$item_coins", -1, true);
        // Created before the stack is removed; every failure below calls Rollback on it.
        var txn = new InvTxn(new[] { inv });
        bool ok = false;
        try
        {
            // Short-circuits in order: remove the stack, check room, add the coins, then confirm
            // the total grew by exactly coins (e.g. 100 held and 3,000 sold must read 3,100).
            ok = InvTxn.Items(inv).Remove(it) && RoomForCoins(inv, coins)
                && inv.AddItem("Coins", coins, 1, 0, 0L, "", cheated, false) != null
                && inv.CountItems("$item_coins", -1, true) == before + coins;
        }
        catch (Exception e) { Plugin.Log.LogWarning("[CoinPurse] " + e.Message); ok = false; }
        if (!ok) { txn.Rollback(); Util.Msg("No room for the coins", true); return; }
        InvTxn.Touch(inv);
        // The ×count suffix appears only for stacks of more than one.
        p.Message(MessageHud.MessageType.TopLeft, $"+{coins} coins ({name}{(count > 1 ? " ×" + count : "")})");
    }

    /// <summary>
    /// Runs after the sold stack was removed, so its freed cell counts as empty. Example without
    /// the purse: cap 999, one stack of 400 and two empty cells give 599 + 1,998 = 2,597 room.
    /// </summary>
    private static bool RoomForCoins(Inventory inv, int coins)
    {
        var items = InvTxn.Items(inv);
        if (PurseOn)
        {
            var cell = PurseCell;
            var inPurse = items.FirstOrDefault(i => i.m_gridPos.x == cell.x && i.m_gridPos.y == cell.y);
            // An empty purse cell, or one holding coins that can take the amount without passing
            // int.MaxValue, is enough on its own.
            if (inPurse == null || IsCoins(inPurse) && (long)inPurse.m_stack + coins <= int.MaxValue) return true;
        }
        int cap = System.Math.Max(1, normalShared?.m_maxStackSize ?? 999);
        long room = 0;
        foreach (var it in items)
            if (IsCoins(it) && it.m_shared.m_maxStackSize <= cap) room += System.Math.Max(0, cap - it.m_stack);
        // Each item occupies one cell, so width × height minus the item count is the number of
        // empty cells.
        room += (long)System.Math.Max(0, inv.GetWidth() * inv.GetHeight() - items.Count) * cap;
        return room >= coins;
    }

    private static void Build(RectTransform parent)
    {
        // Anchored at the parent's top-left with a top-right pivot, so the 210×58 slot sits 10
        // units to the left of the parent's edge.
        var rt = Theme.Rect("HF_CoinSlot", parent);
        rt.anchorMin = rt.anchorMax = new Vector2(0f, 1f);
        rt.pivot = new Vector2(1f, 1f);
        rt.anchoredPosition = new Vector2(-10f, 0f);
        rt.sizeDelta = new Vector2(210f, 58f);
        Theme.Img(rt, Theme.Slot, Color.white, true, true);
        var iconRt = Theme.Rect("Icon", rt);
        Theme.Place(iconRt, new Vector2(0f, 0.5f), new Vector2(0f, 0.5f), new Vector2(8f, 0f), new Vector2(44f, 44f));
        // The icon starts with the plain Theme.White sprite; Tick swaps in the coin icon while it
        // still holds that sprite.
        icon = Theme.Img(iconRt, Theme.White, Color.white, false, false);
        icon.preserveAspect = true;
        Theme.Label(Theme.Rect("Title", rt, new Vector2(0f, 0.5f), new Vector2(1f, 1f), new Vector2(60f, 0f), new Vector2(-10f, -4f)), "COINS", 13f, Theme.GoldDim, TextAlignmentOptions.BottomLeft, true);
        countLabel = Theme.Label(Theme.Rect("Count", rt, new Vector2(0f, 0f), new Vector2(1f, 0.5f), new Vector2(60f, 4f), new Vector2(-10f, 0f)), "0", 20f, Theme.Gold, TextAlignmentOptions.TopLeft, true);
        // Drop makes clicks and drops on the slot run Take.
        rt.gameObject.AddComponent<Drop>();
        var tipPrefab = Widgets.TooltipPrefab();
        // The tooltip is added only when a tooltip prefab is found.
        if (tipPrefab != null)
        {
            var tip = rt.gameObject.AddComponent<UITooltip>();
            tip.m_tooltipPrefab = tipPrefab;
            tip.m_topic = "Coin Purse";
            tip.m_text = "Drop a valuable here to turn the whole stack into coins at its trader value";
        }
        slot = rt.gameObject;
    }

    private class Drop : MonoBehaviour, IPointerClickHandler, IDropHandler
    {
        /// <summary>
        /// A drop and a click both sell whatever is being dragged.
        /// </summary>
        public void OnDrop(PointerEventData e) { Take(); }
        public void OnPointerClick(PointerEventData e) { Take(); }

        internal static void Take()
        {
            try
            {
                var gui = InventoryGui.instance; var lp = Player.m_localPlayer;
                if (gui == null || lp == null) return;
                var it = dragItem(gui);
                if (it == null) return;
                // Only items dragged from the player's own inventory can be sold.
                if (dragInv(gui) != lp.GetInventory()) { Util.Msg("Put it in your inventory first", true); return; }
                if (!Valuable(it)) { Util.Msg("A trader won't buy that", true); return; }
                // The drag is cleared before the item is converted and removed.
                setupDrag.Invoke(gui, new object[] { null, null, 1 });
                Convert(lp, it);
            }
            catch (Exception e) { Plugin.Log.LogWarning("[CoinPurse] " + e.Message); }
        }
    }

    [HarmonyPatch]
    private static class Patches
    {
        /// <summary>
        /// Re-entrancy guard: SplitDrop calls DropItem itself, which would run this prefix again.
        /// </summary>
        private static bool splitting;
        /// <summary>
        /// Half-second throttle for the normalization pass in Tick.
        /// </summary>
        private static float nextNorm;

        private static readonly AccessTools.FieldRef<InventoryGrid, Inventory> gridInv = AccessTools.FieldRefAccess<InventoryGrid, Inventory>("m_inventory");
        private static readonly AccessTools.FieldRef<InventoryGrid, List<InventoryElement>> gridEls = AccessTools.FieldRefAccess<InventoryGrid, List<InventoryElement>>("m_elements");
        private static readonly AccessTools.FieldRef<InventoryGui, Container> curContainer = AccessTools.FieldRefAccess<InventoryGui, Container>("m_currentContainer");
        /// <summary>
        /// Inventories whose load restored coins; AfterLoad removes each entry, so normalization
        /// runs once per such load.
        /// </summary>
        private static readonly HashSet<Inventory> restored = new HashSet<Inventory>();

        [HarmonyPostfix, HarmonyPatch(typeof(Terminal), "InitTerminal")]
        private static void Cmd()
        {
            if (cmdMade) return;
            cmdMade = true;
            try
            {
                new Terminal.ConsoleCommand("hf_givecoins", "Ixrilio (admins): hf_givecoins <amount> adds coins to your coin purse", a => GiveCoins(a));
            }
            catch (Exception e)
            {
                cmdMade = false;
                Plugin.Log.LogWarning("[CoinPurse] hf_givecoins not registered: " + e.Message);
            }
        }

        [HarmonyPostfix, HarmonyPatch(typeof(ObjectDB), "Awake")]
        private static void DbAwake()
        {
            // ObjectDB.Awake is the earliest point where the Coins prefab can be read.
            try { ApplyWeight(); }
            catch (Exception e) { Plugin.Log.LogWarning("[CoinPurse] weight: " + e.Message); }
        }

        [HarmonyPostfix, HarmonyPatch(typeof(InventoryGrid), "UpdateGui")]
        private static void CoinText(InventoryGrid __instance)
        {
            try
            {
                // Only with the Unlimited option on are coin counts replaced by their compact
                // form.
                if (!on || Unlimited == null || !Unlimited.Value) return;
                var inv = gridInv(__instance);
                var els = gridEls(__instance);
                if (inv == null || els == null) return;
                int w = inv.GetWidth();
                foreach (var it in inv.GetAllItems())
                {
                    if (!IsCoins(it)) continue;
                    // Elements are indexed row by row; example: width 8 and cell (3,2) give index
                    // 19.
                    int idx = it.m_gridPos.y * w + it.m_gridPos.x;
                    if (idx < 0 || idx >= els.Count || els[idx] == null || els[idx].m_amount == null) continue;
                    string s = Compact(it.m_stack);
                    if (els[idx].m_amount.text != s) els[idx].m_amount.text = s;
                }
            }
            catch { }
        }

        // dropping more than 999 coins drops normal 999 stacks
        [HarmonyPrefix, HarmonyPatch(typeof(Humanoid), "DropItem")]
        private static void SplitDrop(Humanoid __instance, Inventory inventory, ItemDrop.ItemData item, ref int amount)
        {
            // Only coin drops above 999 are split, and never during the split itself.
            if (splitting || !on || !IsCoins(item) || inventory == null || amount <= 999) return;
            splitting = true;
            try
            {
                // Example: dropping all of a 2,500 stack makes two 999 drops, leaving stack and
                // amount at 502 for the game's original call.
                while (amount > 999 && inventory.ContainsItem(item) && item.m_stack > 999)
                {
                    int before = item.m_stack;
                    if (!__instance.DropItem(inventory, item, 999)) break;
                    // A drop that did not shrink the stack ends the loop, so it cannot repeat
                    // forever.
                    if (item.m_stack >= before) return;
                    amount -= 999;
                }
            }
            finally { splitting = false; }
        }

        [HarmonyPrefix, HarmonyPriority(Priority.VeryHigh), HarmonyPatch(typeof(Inventory), "AddItem", new[] { typeof(ItemDrop.ItemData) })]
        private static bool AddCoins(Inventory __instance, ItemDrop.ItemData item, ref bool __result)
        {
            // VeryHigh priority lets this run before other prefixes; coins go to the purse only
            // for the player inventory.
            if (!PurseOn || !IsCoins(item) || !PlayerInv(__instance)) return true;
            // When Route declines, the game's AddItem runs as usual; when it accepts, success is
            // reported and the original is skipped.
            if (!CoinPurseLogic.Route(__instance, item, item.m_stack, PurseCell, purseShared)) return true;
            __result = true;
            return false;
        }

        [HarmonyPrefix, HarmonyPriority(Priority.VeryHigh), HarmonyPatch(typeof(Inventory), "AddItem", new[] { typeof(string), typeof(int), typeof(int), typeof(int), typeof(long), typeof(string), typeof(Vector2i), typeof(bool), typeof(bool), typeof(bool) })]
        private static bool AddCoinsByName(Inventory __instance, string name, int stack, Vector2i position, bool cheated, ref ItemDrop.ItemData __result)
        {
            // Only requests without an explicit position (x < 0) are routed; placed adds keep
            // their cell.
            if (!PurseOn || name != "Coins" || position.x >= 0 || !PlayerInv(__instance)) return true;
            var prefab = ObjectDB.instance?.GetItemPrefab("Coins");
            if (prefab == null) return true;
            var item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
            item.m_dropPrefab = prefab;
            item.m_cheated = cheated;
            if (!CoinPurseLogic.Route(__instance, item, stack, PurseCell, purseShared)) return true;
            // The caller receives whatever stack now sits in the purse cell.
            __result = __instance.GetItemAt(PurseCell.x, PurseCell.y);
            return false;
        }

        [HarmonyPostfix, HarmonyPatch(typeof(Inventory), "AddItem", new[] { typeof(int), typeof(ItemDrop.ItemData), typeof(bool) })]
        private static void Loaded(Inventory __instance, int prefabHash, ItemDrop.ItemData itemData)
        {
            try
            {
                // Acts only on coins arriving through the prefab-hash overload; RestoreLoaded's
                // count of restored coins decides whether the inventory is marked.
                if (prefabHash != CoinPurseLogic.CoinsHash || itemData == null) return;
                int saved = CoinPurseLogic.TrueAmount(itemData);
                int back = CoinPurseLogic.RestoreLoaded(__instance, itemData);
                if (back <= 0) return;
                restored.Add(__instance);
                // saved - back is the amount the item held before RestoreLoaded raised it.
                Plugin.Log.LogInfo($"[CoinPurse] restored {back} coin(s) on load at {itemData.m_gridPos} in {InvName(__instance)} (saved {saved}, the game alone would keep {saved - back})");
            }
            catch (Exception e) { Plugin.Log.LogWarning("[CoinPurse] load restore: " + e.Message); }
        }

        private static string InvName(Inventory inv)
        {
            if (PlayerInv(inv)) return "your inventory";
            if (inv == BackpackModule.Pack) return "the Wanderer's Pack";
            return "'" + inv.GetName() + "'";
        }

        private static void AfterLoad(Inventory inv)
        {
            // Remove both tests and clears the mark, so an unmarked inventory is left alone.
            if (inv == null || !restored.Remove(inv)) return;
            try
            {
                if (normalShared == null) ApplyWeight();
                if (normalShared == null) return;
                if (PlayerInv(inv))
                {
                    // The player inventory is normalized with the purse cell exempt, and purse
                    // data passed only while the purse is active.
                    int moved = CoinPurseLogic.Normalize(inv, PurseCell, PurseOn ? purseShared : null, normalShared);
                    var purse = inv.GetItemAt(PurseCell.x, PurseCell.y);
                    Plugin.Log.LogInfo($"[CoinPurse] after load: {moved} coin(s) moved out of over-999 bag stacks; purse holds {(IsCoins(purse) ? purse.m_stack : 0)}; {inv.CountItems("$item_coins", -1, true)} coins in your inventory");
                }
                else if (inv == BackpackModule.Pack)
                {
                    // The pack has no purse cell, so over-999 stacks are only split.
                    int split = CoinPurseLogic.Normalize(inv, new Vector2i(-1, -1), null, normalShared);
                    if (split > 0) Plugin.Log.LogInfo($"[CoinPurse] after load: {split} coin(s) split into 999 stacks in the Wanderer's Pack");
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("[CoinPurse] after load: " + e.Message); }
        }

        /// <summary>
        /// Both Load overloads end in the same once-only normalization.
        /// </summary>
        [HarmonyPostfix, HarmonyPatch(typeof(Inventory), "Load", new[] { typeof(ZPackage) })]
        private static void Load1(Inventory __instance) { AfterLoad(__instance); }

        [HarmonyPostfix, HarmonyPatch(typeof(Inventory), "Load", new[] { typeof(ZPackage), typeof(bool) })]
        private static void Load2(Inventory __instance) { AfterLoad(__instance); }

        [HarmonyPrefix, HarmonyPatch(typeof(Inventory), "Save")]
        private static void BeforeSave(Inventory __instance, out List<ItemDrop.ItemData> __state)
        {
            __state = null;
            // Stamp's returned list travels to the finalizer through __state; on an exception it
            // stays null.
            try { __state = CoinPurseLogic.Stamp(__instance, System.Math.Max(1, normalShared?.m_maxStackSize ?? 999)); }
            catch (Exception e) { Plugin.Log.LogWarning("[CoinPurse] save: " + e.Message); }
        }

        [HarmonyFinalizer, HarmonyPatch(typeof(Inventory), "Save")]
        private static Exception AfterSave(Exception __exception, List<ItemDrop.ItemData> __state)
        {
            // A finalizer runs even when Save throws, so Unstamp always gets the list; returning
            // __exception leaves the original outcome unchanged.
            try { CoinPurseLogic.Unstamp(__state); }
            catch { }
            return __exception;
        }

        [HarmonyPostfix, HarmonyPatch(typeof(ItemDrop.ItemData), "GetWeight")]
        private static void CoinWeight(ItemDrop.ItemData __instance, ref float __result)
        {
            // Zeroing the result per item covers stacks using the purse's shared copy as well as
            // the registered one.
            if (on && Weightless != null && Weightless.Value && IsCoins(__instance)) __result = 0f;
        }

        [HarmonyPostfix, HarmonyPatch(typeof(InventoryGui), "Update")]
        private static void Tick(InventoryGui __instance)
        {
            try
            {
                // Skips all work only when both timers are pending, normalShared is known, the
                // slot is hidden and the inventory screen is closed.
                if (Time.unscaledTime < nextNorm && Time.unscaledTime < nextWeight && normalShared != null
                    && (slot == null || !slot.activeSelf) && !InventoryGui.IsVisible()) return;
                ApplyWeight();
                var lp = Player.m_localPlayer;
                // Every half second with the purse active: the player's stacks, then the open
                // container, then the pack are brought back to 999.
                if (PurseOn && lp != null && Time.unscaledTime >= nextNorm)
                {
                    nextNorm = Time.unscaledTime + 0.5f;
                    int moved = CoinPurseLogic.Normalize(lp.GetInventory(), PurseCell, purseShared, normalShared);
                    if (moved > 0) Plugin.Log.LogInfo($"[CoinPurse] {moved} coin(s) above 999 outside the purse moved back into it");
                    var chest = curContainer(__instance)?.GetInventory();
                    // The player's own inventory is skipped here because it was just normalized
                    // with the purse exempt.
                    if (chest != null && chest != lp.GetInventory())
                    {
                        CoinPurseLogic.Normalize(chest, new Vector2i(-1, -1), null, normalShared);
                        foreach (var it in InvTxn.Items(chest).Where(i => IsCoins(i) && i.m_stack > normalShared.m_maxStackSize).ToList())
                        {
                            // Example: a chest stack of 1,200 sends 201 into the purse and keeps
                            // 999 only if Route accepts.
                            int extra = it.m_stack - normalShared.m_maxStackSize;
                            if (CoinPurseLogic.Route(lp.GetInventory(), it, extra, PurseCell, purseShared))
                            {
                                it.m_stack -= extra;
                                InvTxn.Touch(chest);
                                Plugin.Log.LogInfo($"[CoinPurse] {extra} coin(s) over a chest stack's 999 returned to the purse");
                            }
                        }
                    }
                    TidyPack(BackpackModule.Pack);
                }
                // While the equipment panel is shown, the slot stays hidden and nothing else is
                // drawn.
                if (EquipmentPanelModule.PanelShown)
                {
                    if (slot != null && slot.activeSelf) slot.SetActive(false);
                    return;
                }
                if (!on || !InventoryGui.IsVisible() || __instance.m_player == null)
                {
                    if (slot != null && slot.activeSelf && !InventoryGui.IsVisible()) slot.SetActive(false);
                    return;
                }
                // Rebuilt when missing or when the current player panel is no longer its parent.
                if (slot == null || slot.transform.parent != __instance.m_player) Build(__instance.m_player);
                if (!slot.activeSelf) slot.SetActive(true);
                var player = Player.m_localPlayer;
                if (player == null) return;
                // Shows the full total with thousands separators, not the compact grid form.
                countLabel.text = player.GetInventory().CountItems("$item_coins", -1, true).ToString("N0");
                if (icon.sprite == Theme.White)
                {
                    var coinDrop = ObjectDB.instance?.GetItemPrefab("Coins")?.GetComponent<ItemDrop>();
                    if (coinDrop != null) icon.sprite = coinDrop.m_itemData.GetIcon();
                }
                var held = dragItem(__instance);
                // Tinted gold while the dragged item can be sold.
                icon.color = held != null && Valuable(held) ? new Color(1f, 0.9f, 0.55f) : Color.white;
            }
            catch (Exception e)
            {
                // Only the flag is cleared, so every later check of on in this class fails and
                // purse routing, zero weight and the slot stop.
                on = false;
                Plugin.Log.LogWarning("[CoinPurse] slot off after error: " + e.Message);
            }
        }
    }
}
