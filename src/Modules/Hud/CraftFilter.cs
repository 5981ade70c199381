/*
 * Adds a search line and category tabs above the crafting panel and trims the game's recipe list
 * to match them. Ensure builds the strip once for each crafting panel. Typing or clicking a tab
 * stores the query or category in static state and calls Apply, which retints the tabs and asks
 * InventoryGui to rebuild its crafting panel. A Harmony prefix on UpdateRecipeList then removes
 * recipes that FilterCore.Keep rejects, with Of sorting each recipe into a category. While the
 * search field has focus, two more patches block player input and skip InventoryGui.Update.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Ixrilio.Core;
using Ixrilio.UI;

namespace Ixrilio.Modules.Hud;

/// <summary>
/// Filter the crafting panel's recipes by category and by a search line.
///
/// The recipe list is edited directly in a patch on the game's own list builder. The bar sits in
/// a strip just above the crafting panel.
/// </summary>
internal static class CraftFilter
{
    public enum Cat { All, Armor, Weapons, Tools, Food }

    public const float BarH = 34;

    /// <summary>
    /// The search input. Its focus state drives the input-blocking patches below.
    /// </summary>
    private static TMP_InputField @field;
    private static RectTransform bar;
    private static string lastReport;
    private static Cat cat = Cat.All;
    private static string query = "";
    private static readonly List<(Cat cat, Image img)> tabs = new();
    /// <summary>
    /// Looked up by name once, then invoked with a single false argument whenever the tab or query
    /// changes.
    /// </summary>
    private static readonly MethodInfo refresh = AccessTools.Method(typeof(InventoryGui), "UpdateCraftingPanel");

    public static bool Focused => @field != null && @field.isFocused;

    public static void Ensure(InventoryGui gui)
    {
        if (gui?.m_crafting == null)
        {
            return;
        }
        // The bar is rebuilt only when it is missing or sits under some other crafting panel.
        // Clearing tabs first stops the old panel's images from being tinted.
        if (bar != null && bar.parent == gui.m_crafting)
        {
            return;
        }
        tabs.Clear();
        // Anchored to the top edge with offsets 4 and 38, so the strip stands 34 units tall
        // (matching BarH) just above the panel.
        bar = Theme.Rect("HF_CraftFilter", gui.m_crafting, new Vector2(0, 1), new Vector2(1, 1), new Vector2(6, 4), new Vector2(-6, 38));
        BagFrames.StripBg(bar);
        var row = Theme.Rect("Row", bar, Vector2.zero, Vector2.one, new Vector2(5, 3), new Vector2(-5, -3));
        var layout = row.gameObject.AddComponent<HorizontalLayoutGroup>();
        layout.spacing = 5;
        layout.childForceExpandWidth = false;
        layout.childControlWidth = true;
        layout.childControlHeight = true;
        layout.childForceExpandHeight = true;

        var search = Theme.Rect("Search", row);
        var searchLayout = search.gameObject.AddComponent<LayoutElement>();
        searchLayout.flexibleWidth = 1;
        searchLayout.minWidth = 150;
        @field = Widgets.Input(search, "Search recipes");
        @field.pointSize = 15;
        var back = @field.targetGraphic as Image;
        if (back != null)
        {
            back.color = new Color(1, 0.95f, 0.85f, 1);
        }
        @field.onValueChanged.AddListener(v =>
        {
            query = v ?? "";
            Apply();
        });

        foreach (Cat c in Enum.GetValues(typeof(Cat)))
        {
            var tab = Theme.Rect("Tab_" + c, row);
            var tabLayout = tab.gameObject.AddComponent<LayoutElement>();
            // The fixed widths are 44 for All, 78 for Weapons and 62 for every other tab.
            tabLayout.preferredWidth = tabLayout.minWidth = c == Cat.Weapons ? 78 : c == Cat.All ? 44 : 62;
            // Each button's lambda captures its own loop value of c, so clicking it selects that
            // tab.
            var button = Widgets.Button(tab, c.ToString(), () =>
            {
                cat = c;
                Apply();
            }, 15, false);
            tabs.Add((c, button.targetGraphic as Image));
        }
        Tint();
        Plugin.Log.LogInfo("[Crafting] filter bar added above the crafting panel");
    }

    private static void Tint()
    {
        foreach (var t in tabs)
        {
            if (t.img != null)
            {
                t.img.color = t.cat == cat ? new Color(1, 0.8f, 0.42f) : Color.white;
            }
        }
    }

    private static void Apply()
    {
        Tint();
        var gui = InventoryGui.instance;
        // The rebuild is requested only while the inventory is open. When it is closed, the new
        // tab and query wait for the next time the game builds the list.
        if (gui != null && InventoryGui.IsVisible())
        {
            try
            {
                refresh.Invoke(gui, new object[] { false });
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// The order of the checks matters. Anything with food values or the Consumable type counts as
    /// Food before any station or tool test, so it never lands in Armor or Weapons.
    /// </summary>
    public static Cat Of(Recipe r)
    {
        var item = r?.m_item?.m_itemData;
        if (item == null)
        {
            return Cat.All;
        }
        var shared = item.m_shared;
        var type = shared.m_itemType;
        if (shared.m_food > 0 || shared.m_foodStamina > 0 || type == ItemDrop.ItemData.ItemType.Consumable)
        {
            return Cat.Food;
        }
        // A recipe with no crafting station gets an empty name, which matches none of the station
        // words.
        var station = r.m_craftingStation != null ? r.m_craftingStation.m_name.ToLowerInvariant() : "";
        if (station.Contains("cauldron") || station.Contains("food") || station.Contains("oven"))
        {
            return Cat.Food;
        }
        // Counts as a tool when it is a Tool, carries build pieces, uses the Pickaxes skill, or
        // deals mostly pickaxe damage. For example, pickaxe 20 out of a total of 20 passes, since
        // 20 <= 21.
        if (type == ItemDrop.ItemData.ItemType.Tool || shared.m_buildPieces != null
            || shared.m_skillType == Skills.SkillType.Pickaxes
            || (shared.m_damages.m_pickaxe > 0 && shared.m_damages.GetTotalDamage() <= shared.m_damages.m_pickaxe + 1))
        {
            return Cat.Tools;
        }
        switch (type)
        {
            case ItemDrop.ItemData.ItemType.Helmet:
            case ItemDrop.ItemData.ItemType.Chest:
            case ItemDrop.ItemData.ItemType.Legs:
            case ItemDrop.ItemData.ItemType.Shoulder:
            case ItemDrop.ItemData.ItemType.Shield:
            case ItemDrop.ItemData.ItemType.Utility:
            case ItemDrop.ItemData.ItemType.Trinket:
                return Cat.Armor;
            case ItemDrop.ItemData.ItemType.OneHandedWeapon:
            case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
            case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
            case ItemDrop.ItemData.ItemType.Bow:
            case ItemDrop.ItemData.ItemType.Ammo:
            case ItemDrop.ItemData.ItemType.Torch:
                return Cat.Weapons;
            // Types not listed here, and recipes without an item, fall back to All.
            default:
                return Cat.All;
        }
    }

    private static void Report(int before, int after)
    {
        // Logs one debug line only when the tab, query or counts change, because the prefix runs
        // on every list rebuild.
        var key = $"{cat}|{query}|{before}|{after}";
        if (key == lastReport)
        {
            return;
        }
        lastReport = key;
        Plugin.Log.LogDebug($"[Crafting] recipe list: {after} of {before} shown (tab {cat}, search '{query}')");
    }

    [HarmonyPatch]
    internal static class Patches
    {
        [HarmonyPrefix]
        [HarmonyPatch(typeof(InventoryGui), "UpdateRecipeList")]
        private static void Filter(List<Recipe> recipes)
        {
            if (recipes == null)
            {
                return;
            }
            var before = recipes.Count;
            if (!FilterCore.Active((int)cat, query))
            {
                Report(before, before);
                return;
            }
            // Edits the game's list in place before the game uses it. Recipes without an item are
            // always kept, and the rest are matched on their localized item name.
            recipes.RemoveAll(r => r?.m_item != null
                && !FilterCore.Keep((int)cat, query, (int)Of(r), Util.Loc(r.m_item.m_itemData.m_shared.m_name)));
            Report(before, recipes.Count);
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Player), "TakeInput")]
        private static void NoInput(ref bool __result)
        {
            // While the search field has focus, typed keys do not drive the player.
            if (Focused)
            {
                __result = false;
            }
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(InventoryGui), "Update")]
        private static bool HoldGui()
        {
            // Skipping the whole InventoryGui.Update while typing keeps its key handling from
            // reacting to the text. Escape then only leaves the field instead of closing the
            // inventory.
            if (!Focused)
            {
                return true;
            }
            if (ZInput.GetKeyDown(KeyCode.Escape, false))
            {
                @field.DeactivateInputField(false);
            }
            return false;
        }
    }
}
