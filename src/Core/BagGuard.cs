using HarmonyLib;
using Ixrilio.Modules;

namespace Ixrilio.Core {
// Worn backpack height vs the grid: items beyond the vanilla height are KEPT (never dropped) — removal
// requires an explicit drop. Diagnostics are log-only.
[HarmonyPatch]
static class BagGuard {
    /// <summary>
    /// Holds the prefix's item count for the postfix log of the same load.
    /// </summary>
    static int beforeCount;

    /// <summary>
    /// First priority sizes the grid before later prefixes on Load run.
    /// </summary>
    [HarmonyPriority(Priority.First), HarmonyPrefix, HarmonyPatch(typeof(Player), nameof(Player.Load))]
    static void BeforeLoad(Player __instance) {
        var inv = ((Humanoid)__instance)?.GetInventory(); if (inv == null) return;
        beforeCount = inv.GetAllItems().Count;
        // size the grid before Load places the items
        BackpackModule.EnsureLoadHeight(__instance);
    }
    [HarmonyPostfix, HarmonyPatch(typeof(Player), nameof(Player.Load))]
    static void AfterLoad(Player __instance) {
        var inv = ((Humanoid)__instance)?.GetInventory(); if (inv == null) return;
        var all = inv.GetAllItems();
        Plugin.Log.LogInfo($"[Bags] load: {beforeCount} item(s) before, {all.Count} after (grid {inv.GetWidth()}x{inv.GetHeight()}, lowest row {(all.Count == 0 ? -1 : System.Linq.Enumerable.Max(all, i => i.m_gridPos.y))})");
    }

    // Vanilla DropInvalidItems drops items outside the fixed grid — for a wearer that is exactly the
    // worn-pack overflow. For players it is skipped: the grid is resized and nothing is dropped.
    [HarmonyPrefix, HarmonyPatch(typeof(Humanoid), "DropInvalidItems")]
    static bool NoLoginDrop(Humanoid __instance) {
        // Non-players fall through to the vanilla drop.
        if (__instance is not Player player) return true;
        try {
            BackpackModule.ApplyHeight(player);
            var inv = player.GetInventory();
            var beyond = System.Linq.Enumerable.Count(inv.GetAllItems(),
                i => i.m_gridPos.x < 0 || i.m_gridPos.y < 0
                     || i.m_gridPos.x >= inv.GetWidth() || i.m_gridPos.y >= inv.GetHeight());
            Plugin.Log.LogInfo($"[Bags] vanilla inventory-size check skipped: grid {inv.GetWidth()}x{inv.GetHeight()}, {inv.GetAllItems().Count} item(s) kept"
                               + (beyond > 0 ? $", {beyond} outside the grid kept (not dropped)" : ""));
        } catch (System.Exception e) { Plugin.Log.LogWarning("[Bags] size restore failed (items still kept): " + e.Message); }
        // For players the vanilla drop never runs.
        return false;
    }
    [HarmonyPostfix, HarmonyPatch(typeof(Player), "OnSpawned")]
    static void Spawned(Player __instance) {
        // Only the local player's grid is resized here.
        if (__instance != Player.m_localPlayer) return;
        BackpackModule.ApplyHeight(__instance);
        var inv = __instance.GetInventory();
        Plugin.Log.LogInfo($"[Bags] spawned: {inv.GetAllItems().Count} item(s), grid {inv.GetWidth()}x{inv.GetHeight()}");
    }
}
}
