/*
 * Harmony patches around player loading and spawning keep the inventory grid tall enough for the
 * saved items and stop the game from dropping player items that sit outside the grid. The Load
 * prefix stores the item count in beforeCount and raises the height through BackpackModule before
 * the saved items are restored. The Load postfix reads that count back for its log line. The
 * DropInvalidItems prefix replaces the original for players only, and the OnSpawned postfix
 * reapplies the height for the local player.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Ixrilio.Modules;
using UnityEngine;

namespace Ixrilio.Core
{
    // Player.Load restores the saved items and Humanoid.DropInvalidItems would then drop whatever lies outside
    // the current grid; this sizes the grid, keeps every item and logs the counts around the load.
    [HarmonyPatch]
    internal static class BagGuard
    {
        /// <summary>
        /// Priority.First puts this prefix ahead of other patches' Load prefixes, so the grid
        /// height is already raised before they run.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPriority(Priority.First)]
        [HarmonyPatch(typeof(global::Player), "Load")]
        private static void BeforeLoad(global::Player __instance)
        {
            global::Inventory inv = __instance?.GetInventory();
            // A null player or inventory returns early and leaves beforeCount holding the value
            // from the previous load.
            if (inv == null) return;
            beforeCount = inv.GetAllItems().Count;
            BackpackModule.EnsureLoadHeight(__instance);
        }

        /// <summary>
        /// Only this single static links the two Load patches, so it holds the count from the most
        /// recent BeforeLoad that got past its null check.
        /// </summary>
        private static int beforeCount;

        [HarmonyPostfix]
        [HarmonyPatch(typeof(global::Player), "Load")]
        private static void AfterLoad(global::Player __instance)
        {
            global::Inventory inv = __instance?.GetInventory();
            if (inv == null) return;
            List<ItemDrop.ItemData> items = inv.GetAllItems();
            // The lowest row is the largest y among the items. It is logged as -1 when the
            // inventory is empty, because Max throws on an empty sequence.
            Plugin.Log.LogInfo($"[Bags] load: {beforeCount} item(s) before, {items.Count} after (grid {inv.GetWidth()}x{inv.GetHeight()}, lowest row {(items.Count == 0 ? -1 : items.Max(i => i.m_gridPos.y))})");
        }

        // the vanilla size check is skipped for players: items outside the grid are kept, never dropped
        [HarmonyPrefix]
        [HarmonyPatch(typeof(global::Humanoid), "DropInvalidItems")]
        private static bool NoLoginDrop(global::Humanoid __instance)
        {
            // Returning true lets the original run for every Humanoid that is not a Player.
            if (!(__instance is global::Player p)) return true;
            try
            {
                BackpackModule.ApplyHeight(p);
                global::Inventory inv = p.GetInventory();
                // This counts items outside the 0..width-1 and 0..height-1 range. For example, on
                // an 8x4 grid an item at y 5 or x -1 counts, and an item at (7,3) does not.
                int clamped = inv.GetAllItems().Count(i => i.m_gridPos.x < 0 || i.m_gridPos.y < 0
                    || i.m_gridPos.x >= inv.GetWidth() || i.m_gridPos.y >= inv.GetHeight());
                Plugin.Log.LogInfo($"[Bags] vanilla inventory-size check skipped: grid {inv.GetWidth()}x{inv.GetHeight()}, {inv.GetAllItems().Count} item(s) kept"
                    + (clamped > 0 ? $", {clamped} outside the grid kept (not dropped)" : ""));
            }
            catch (System.Exception e) { Plugin.Log.LogWarning("[Bags] size restore failed (items still kept): " + e.Message); }
            // False skips the original even after the catch above, so player items are never
            // dropped here.
            return false;
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(global::Player), "OnSpawned")]
        private static void Spawned(global::Player __instance)
        {
            // OnSpawned for any other player is ignored.
            if (__instance != global::Player.m_localPlayer) return;
            BackpackModule.ApplyHeight(__instance);
            global::Inventory inv = __instance.GetInventory();
            Plugin.Log.LogInfo($"[Bags] spawned: {inv.GetAllItems().Count} item(s), grid {inv.GetWidth()}x{inv.GetHeight()}");
        }
    }
}
