using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace Ixrilio.Core {
    /// <summary>Removes recipes with no item, and Ixrilio recipes whose cost
    ///  references no item. A recipe that dereferences null while the crafting
    ///  list recomputes blocks the whole panel, so a bad recipe must not survive
    ///  to reach it.</summary>
    [HarmonyPatch]
    internal static class RecipeGuard {
        /// <summary>
        /// The last logged removal set, so a repeat of the same set is not logged again.
        /// </summary>
        static string lastRemoved;
        /// <summary>
        /// Priority.Last runs after other postfixes, so recipes they add are checked too.
        /// </summary>
        [HarmonyPostfix, HarmonyPriority(Priority.Last), HarmonyPatch(typeof(ObjectDB), "Awake")]
        static void AfterAwake(ObjectDB __instance) { Clean(__instance); }
        [HarmonyPostfix, HarmonyPriority(Priority.Last), HarmonyPatch(typeof(ObjectDB), "CopyOtherDB")]
        static void AfterCopy(ObjectDB __instance) { Clean(__instance); }

        /// <summary>One line per Ixrilio recipe: craftable, station and every
        ///  requirement.</summary>
        internal static void Report(ObjectDB db) {
            try {
                if (db?.m_recipes == null) return;
                // Only recipes named with HF_ are reported.
                foreach (var r in db.m_recipes.Where(r => r != null && r.name != null && r.name.Contains("HF_"))) {
                        bool craftable = r.m_item != null && r.m_resources != null && r.m_resources.All(q => q != null && q.m_resItem != null);
                        string station = r.m_craftingStation != null ? $"{Util.PrefabName(r.m_craftingStation.gameObject)} lvl {r.m_minStationLevel}" : "no station (hand)";
                        string req = r.m_resources == null ? "" : string.Join(", ", r.m_resources.Where(q => q?.m_resItem != null).Select(q => $"{q.m_resItem.name} x{q.m_amount}"));
                        string unlock = "discovered when you carry the materials (vanilla rule)";
                        Plugin.Log.LogInfo($"[Recipes] {r.name}: craftable={craftable}, station={station}, cost=[{req}], unlock: {unlock}");
                }
            } catch (Exception e) { Plugin.Log.LogWarning($"Recipe report failed: {e.Message}"); }
        }

        static void Clean(ObjectDB db) {
            try {
                if (db == null || db.m_recipes == null) return;
                // Null items remove any recipe. Null cost items remove only HF_ recipes.
                var bad = db.m_recipes.Where(r => r == null || r.m_item == null || (r.name != null && r.name.Contains("HF_") && r.m_resources != null && r.m_resources.Any(q => q == null || q.m_resItem == null))).ToList();
                if (bad.Count == 0) return;
                // ToList above is needed because removing from the list while the Where enumerates
                // it would throw.
                foreach (var r in bad) db.m_recipes.Remove(r);
                // Every ObjectDB awake re-finds a recipe with a null m_item (a vanilla entry
                // for an item the game no longer ships); log distinct sets, not spam.
                string sig = string.Join(",", bad.Select(r => r == null ? "null" : r.name));
                if (sig == lastRemoved) return;
                lastRemoved = sig;
                Plugin.Log.LogInfo("Removed broken recipe(s) so the crafting list can build: "
                    + string.Join(", ", bad.Select(r => r == null ? "null" : r.name))
                    + (bad.All(r => r != null && !r.name.Contains("HF_")) ? " (vanilla recipes for unreleased items with no item prefab; not Ixrilio)" : ""));
            } catch (Exception e) { Plugin.Log.LogWarning($"Recipe check failed: {e.Message}"); }
        }
    }
}
