/*
 * Two Harmony patches deal with saves that still hold data from removed features. A prefix on
 * ZNetScene.CreateObject checks each ZDO's prefab hash against the hashes of the removed prefab
 * names and cancels creation for matches. A postfix on Container.Load, run on the owning peer
 * only, moves ship inventory items whose grid positions lie outside the current width or height
 * into free cells, or drops them at the hull.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace Ixrilio.Core
{
    /// <summary>
    /// Stops objects of removed features from being instantiated, logging this once. The objects
    /// stay in the save.
    /// </summary>
    [HarmonyPatch]
    internal static class LegacyCleanup
    {
        static readonly string[] Removed =
        {
            "HF_CaveData", "HF_FishFarm", "HF_ThorAltar",
            "HF_KelpBed", "HF_Kelp", "HF_Pearl", "HF_Whale", "HF_Dolphins", "HF_FishSchool",
            "HF_Kraken", "HF_KrakenTentacle", "HF_KrakenLure", "HF_Jormungandr", "HF_SerpentHorn",
            "HF_Wreckage", "HF_TrophyKraken", "HF_TrophyJormungandr", "HF_MjolnirsEcho", "HF_ThorsBlessing",
            "HF_DelverPick_Iron", "HF_DelverPick_Silver", "HF_DelverPick_BlackMetal",
            "HF_DelverPick_Eitr", "HF_DelverPick_Flametal", "HF_DelverPick_Bloodgold",
            "HF_ShipBallista", "HF_AnimalPen"
        };

        /// <summary>
        /// Hashed with GetStableHashCode so that a lookup is a plain int set test against the value
        /// ZDO.GetPrefab returns.
        /// </summary>
        static readonly HashSet<int> hashes = new HashSet<int>(Removed.Select(n => n.GetStableHashCode()));

        [HarmonyPrefix]
        [HarmonyPatch(typeof(ZNetScene), "CreateObject")]
        static bool Skip(ZDO zdo, ref GameObject __result)
        {
            // Returning true lets the original CreateObject run; null ZDOs and other prefabs pass
            // through unchanged.
            if (zdo == null || !hashes.Contains(zdo.GetPrefab())) return true;
            if (!logged)
            {
                logged = true;
                Plugin.Log.LogInfo("[Legacy] this save has objects from removed features (tunnels, fish farm, altar, sea life/bosses, deck ballista, animal pen); they are ignored");
            }
            // Returning false skips the original, and the null result tells the caller that no
            // GameObject exists for this ZDO.
            __result = null;
            return false;
        }
        /// <summary>
        /// Static, so the notice is logged once per game process, not once per world load.
        /// </summary>
        static bool logged;


        /// <summary>
        /// Removing the Cargo Hold shrank ship inventories without any migration, so items kept grid
        /// positions that are now off the grid. On every ship container load the owner moves such items
        /// into free slots, drops any surplus at the hull, and refreshes the inventory.
        /// </summary>
        static readonly System.Reflection.MethodInfo changed = AccessTools.Method(typeof(Inventory), "Changed");

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Container), "Load")]
        static void RescueCargo(Container __instance)
        {
            // Any exception is logged as a warning, so container loading continues.
            try
            {
                // Containers that have no Ship above them in the hierarchy are left alone.
                if (__instance == null || __instance.GetComponentInParent<Ship>() == null) return;
                var nv = __instance.GetComponentInParent<ZNetView>();
                // Only the owner rewrites the inventory; peers that do not own the container
                // return without changes.
                if (nv == null || !nv.IsValid() || !nv.IsOwner()) return;
                var inv = __instance.GetInventory();
                if (inv == null) return;
                int w = inv.GetWidth(), h = inv.GetHeight();
                // An item counts as stranded when either coordinate reaches the limit: with width
                // 6 and height 3, an item at (2,4) is stranded.
                var stranded = inv.GetAllItems().Where(i => i.m_gridPos.y >= h || i.m_gridPos.x >= w).ToList();
                if (stranded.Count == 0) return;
                int moved = 0, dropped = 0;
                foreach (var item in stranded)
                {
                    Vector2i? free = null;
                    // Row-major scan for the first empty cell, restarted from (0,0) for each
                    // stranded item. The break ends the inner loop, and free != null ends the
                    // outer one.
                    for (int y = 0; y < h && free == null; y++)
                        for (int x = 0; x < w; x++)
                            if (inv.GetItemAt(x, y) == null) { free = new Vector2i(x, y); break; }
                    if (free.HasValue)
                    {
                        item.m_gridPos = free.Value;
                        moved++;
                    }
                    else
                    {
                        // The whole stack is dropped 0.6 above and 0.4 to the right of the
                        // container, then removed from the inventory.
                        var t = __instance.transform;
                        ItemDrop.DropItem(item, item.m_stack,
                            t.position + Vector3.up * 0.6f + t.right * 0.4f, Quaternion.identity);
                        inv.RemoveItem(item);
                        dropped++;
                    }
                }
                // Changed is called by reflection, with each parameter filled from its default
                // value, or zero/null if it has none; the call is skipped if the method was not
                // found.
                if (changed != null)
                    changed.Invoke(inv, changed.GetParameters().Select(x => x.HasDefaultValue ? x.DefaultValue
                        : (x.ParameterType.IsValueType ? System.Activator.CreateInstance(x.ParameterType) : null)).ToArray());
                Plugin.Log.LogInfo($"[Legacy] ship cargo had {stranded.Count} item stack(s) in removed Cargo Hold rows: {moved} moved into free slots, {dropped} dropped on the deck");
                // Shown only when something was dropped; ?. skips it when no local player exists.
                if (dropped > 0) Player.m_localPlayer?.Message(MessageHud.MessageType.Center, $"Ship cargo was over capacity: {dropped} stack(s) placed on the deck");
            }
            catch (System.Exception e) { Plugin.Log.LogWarning("[Legacy] ship cargo rescue skipped: " + e.Message); }
        }

    }
}
