using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace Ixrilio.Core;

/// <summary>Removed features leave their ZDOs behind in old saves ("Could not find ZNetView ..." at
///  world load); skip instantiation of those names for good.
///  Cargo Hold (removed 1.1.143): ships built in those builds carry items in inventory rows whose
///  grid position is outside the live ship inventory. The owner of such a ship fixes its container
///  right after Container.Load has filled it: each affected stack moves into the first free slot,
///  anything that does not fit is dropped on the deck.</summary>
[HarmonyPatch]
internal static class LegacyCleanup
{
    static readonly string[] Removed = new[] { "HF_CaveData", "HF_FishFarm", "HF_ThorAltar",
        "HF_KelpBed", "HF_Kelp", "HF_Pearl", "HF_Whale", "HF_Dolphins", "HF_FishSchool", "HF_Kraken", "HF_KrakenTentacle", "HF_KrakenLure", "HF_Jormungandr",
        "HF_SerpentHorn", "HF_Wreckage", "HF_TrophyKraken", "HF_TrophyJormungandr", "HF_MjolnirsEcho", "HF_ThorsBlessing",
        "HF_DelverPick_Iron", "HF_DelverPick_Silver", "HF_DelverPick_BlackMetal", "HF_DelverPick_Eitr", "HF_DelverPick_Flametal", "HF_DelverPick_Bloodgold",
        "HF_ShipBallista", "HF_AnimalPen" };
    /// <summary>
    /// Stable hashes match the prefab hash that old saves stored in their ZDOs.
    /// </summary>
    static readonly HashSet<int> hashes = new(Removed.Select(n => n.GetStableHashCode()));
    static bool logged;
    /// <summary>
    /// Looked up by reflection and may be null. It is called with default arguments for whatever
    /// parameters it declares.
    /// </summary>
    static readonly MethodInfo changed = AccessTools.Method(typeof(Inventory), "Changed");
    [HarmonyPrefix, HarmonyPatch(typeof(ZNetScene), "CreateObject")]
    static bool Skip(ZDO zdo, ref GameObject __result)
    {
        // Returning true lets the game create the object. Returning false skips the original, and
        // the null __result leaves no object.
        if (zdo == null || !hashes.Contains(zdo.GetPrefab())) return true;
        if (!logged) { logged = true; Plugin.Log.LogInfo("[Legacy] this save has objects from removed features (tunnels, fish farm, altar, sea life/bosses, deck ballista, animal pen); they are skipped, and the host removes them from the save"); }
        __result = null;
        return false;
    }

    [HarmonyPostfix, HarmonyPatch(typeof(Container), "Load")]
    static void RescueCargo(Container __instance)
    {
        try
        {
            // Only containers on a ship are repaired.
            if (__instance == null || __instance.GetComponentInParent<Ship>() == null) return;
            var zv = __instance.GetComponentInParent<ZNetView>();
            // Only the owner rewrites the inventory, so several clients never repair the same
            // container at once.
            if (zv == null || !zv.IsValid() || !zv.IsOwner()) return;
            var inv = __instance.GetInventory();
            if (inv == null) return;
            int w = inv.GetWidth(), h = inv.GetHeight();
            // Only positions past the right or bottom edge of the live grid count as strays.
            var strays = inv.GetAllItems().Where(i => i.m_gridPos.y >= h || i.m_gridPos.x >= w).ToList();
            if (strays.Count == 0) return;
            int moved = 0, dropped = 0;
            foreach (var item in strays)
            {
                Vector2i? slot = null;
                // Scans row by row from the top-left and takes the first empty cell.
                for (var y = 0; y < h && slot == null; y++)
                    for (var x = 0; x < w; x++)
                        if (inv.GetItemAt(x, y) == null) { slot = new Vector2i(x, y); break; }
                if (slot != null) { item.m_gridPos = slot.Value; moved++; continue; }
                var t = __instance.transform;
                // Drops the whole stack 0.6 m above and 0.4 m to the side of the container. The
                // stack is then removed so it is not also kept in the inventory.
                ItemDrop.DropItem(item, item.m_stack, t.position + Vector3.up * 0.6f + t.right * 0.4f, Quaternion.identity);
                inv.RemoveItem(item);
                dropped++;
            }
            // tell the inventory it changed so the new layout is saved
            if (changed != null) changed.Invoke(inv, changed.GetParameters().Select(x =>
                x.HasDefaultValue ? x.DefaultValue : x.ParameterType.IsValueType ? Activator.CreateInstance(x.ParameterType) : null).ToArray());
            Plugin.Log.LogInfo($"[Legacy] ship cargo had {strays.Count} item stack(s) in removed Cargo Hold rows: {moved} moved into free slots, {dropped} dropped on the deck");
            // Shown on screen only to the local player, and only when something was dropped.
            if (dropped > 0) Player.m_localPlayer?.Message(MessageHud.MessageType.Center, $"Ship cargo was over capacity: {dropped} stack(s) placed on the deck", 0, null);
        }
        catch (Exception e) { Plugin.Log.LogWarning("[Legacy] ship cargo rescue skipped: " + e.Message); }
    }
}
