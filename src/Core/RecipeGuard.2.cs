using System;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace Ixrilio.Core
{
    // Two ways a recipe breaks the crafting list: no item, or an HF_ recipe with a requirement
    // whose resource the ObjectDB can't resolve. This pass runs after every DB build: drop the
    // bad recipe, keep the rest, and report it by name. Prefabs and saves are untouched.
    [HarmonyPatch]
    static class RecipeGuard
    {
        [HarmonyPostfix, HarmonyPriority(Priority.Last)]
        [HarmonyPatch(typeof(ObjectDB), nameof(ObjectDB.Awake))]
        static void AfterAwake(ObjectDB __instance) => Clean(__instance);

        // Merges from OTHER plugins mutate the DB after their own load — re-check on every merge.
        [HarmonyPostfix, HarmonyPriority(Priority.Last)]
        [HarmonyPatch(typeof(ObjectDB), nameof(ObjectDB.CopyOtherDB))]
        static void AfterCopy(ObjectDB __instance) => Clean(__instance);

        // Read-only report of our recipes: craftable, station and cost.
        internal static void Report(ObjectDB db)
        {
            // Reporting failures are logged and swallowed so a bad recipe cannot stop loading.
            try
            {
                if (db?.m_recipes == null) return;
                foreach (var r in db.m_recipes.Where(r => r != null && r.name != null && r.name.Contains("HF_")))
                {
                    bool materials = r.m_item != null && r.m_resources != null && r.m_resources.All(req => req != null && req.m_resItem != null);
                    string station = r.m_craftingStation != null
                        ? $"{Util.PrefabName(r.m_craftingStation.gameObject)} lvl {r.m_minStationLevel}"
                        : "no station (hand)";
                    string cost = r.m_resources == null ? "" :
                        string.Join(", ", r.m_resources.Where(q => q != null && q.m_resItem != null)
                                                       .Select(q => $"{q.m_resItem.name} x{q.m_amount}"));
                    // Fixed text, not derived from the recipe.
                    string unlock = "discovered when you carry the materials (vanilla rule)";
                    Plugin.Log.LogInfo($"[Recipes] {r.name}: craftable={materials}, station={station}, cost=[{cost}], unlock: {unlock}");
                }
            }
            catch (Exception ex) { Plugin.Log.LogWarning("Recipe report failed: " + ex.Message); }
        }

        static void Clean(ObjectDB db)
        {
            try
            {
                if (db == null || db.m_recipes == null) return;
                // && binds tighter than ||, so a null recipe or missing item is removed for any
                // recipe, but unresolved requirements only for HF_ recipes.
                var bad = db.m_recipes.Where(r => r == null || r.m_item == null ||
                    (r.name != null && r.name.Contains("HF_")) &&
                    r.m_resources != null && r.m_resources.Any(q => q == null || q.m_resItem == null)).ToList();
                if (bad.Count == 0) return;
                // Removal happens after collecting the list, since m_recipes cannot change while
                // being enumerated.
                foreach (var r in bad) db.m_recipes.Remove(r);
                Plugin.Log.LogInfo("Removed broken recipe(s) so the crafting list can build: " +
                    string.Join(", ", bad.Select(r => r == null ? "null" : r.name)) +
                    (bad.All(r => r != null && !r.name.Contains("HF_")) ? " (vanilla recipes for unreleased items with no item prefab; not Ixrilio)" : ""));
            }
            catch (Exception ex) { Plugin.Log.LogWarning("Recipe check failed: " + ex.Message); }
        }
    }
}
