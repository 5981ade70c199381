using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace Ixrilio.Core;

/// <summary>Graceful handling of Knarr ships in worlds where the Knarr is not available.
///  The prefab HF_Knarr only exists in the plugin; while the scene has no such prefab, the Knarr's
///  ZDOs are held back from instantiation. The save data stays untouched, so in a build with the
///  Knarr every ship reappears.</summary>
[HarmonyPatch]
internal static class KnarrGuard
{
    internal const string PrefabName = "HF_Knarr";
    /// <summary>
    /// The stable hash matches the prefab hash stored in ZDOs across runs.
    /// </summary>
    internal static readonly int Hash = PrefabName.GetStableHashCode();
    /// <summary>
    /// Cached so that holding back objects does not allocate a delegate on every call.
    /// </summary>
    static readonly Func<ZDO, int> prefabOfZdo = z => z.GetPrefab();
    static bool logged;

    internal static int Hold<T>(List<T> list, Func<T, int> prefabOf, int hash) => AuditRules.HoldHash(list, prefabOf, hash);

    /// <summary>The guard applies only while the scene has no prefab for the Knarr.</summary>
    internal static bool Active(ZNetScene zs) => zs != null && zs.GetPrefab(Hash) == null;

    /// <summary>
    /// Returns how many ZDOs were held back from the list. It returns 0 while the scene has the
    /// Knarr prefab.
    /// </summary>
    internal static int HoldFor(ZNetScene zs, List<ZDO> list)
    {
        if (!Active(zs)) return 0;
        int n = Hold(list, prefabOfZdo, Hash);
        Held(n);
        return n;
    }

    /// <summary>
    /// True only for a Knarr ZDO while the guard is active.
    /// </summary>
    internal static bool Keep(ZNetScene zs, ZDO z) => z != null && z.GetPrefab() == Hash && Active(zs);

    static void Held(int n)
    {
        // Warns once per session, only when something was actually held.
        if (n <= 0 || logged) return;
        logged = true;
        Plugin.Log.LogWarning("[Knarr] this world has Knarr ship(s) but the Knarr is not in this build: they are kept in the save untouched (not shown, not deleted) and come back in a build with the Knarr");
    }

    /// <summary>
    /// Runs ahead of other prefixes so they see the filtered list. Errors are caught so object
    /// creation still proceeds.
    /// </summary>
    [HarmonyPrefix, HarmonyPriority(Priority.First), HarmonyPatch(typeof(ZNetScene), "CreateObjectsSorted")]
    static void Near(ZNetScene __instance, List<ZDO> currentNearObjects)
    {
        try { HoldFor(__instance, currentNearObjects); }
        catch (Exception e) { Plugin.Log.LogWarning("[Knarr] keep guard (near): " + e.Message); }
    }

    [HarmonyPrefix, HarmonyPriority(Priority.First), HarmonyPatch(typeof(ZNetScene), "CreateDistantObjects")]
    static void Distant(ZNetScene __instance, List<ZDO> objects)
    {
        try { HoldFor(__instance, objects); }
        catch (Exception e) { Plugin.Log.LogWarning("[Knarr] keep guard (distant): " + e.Message); }
    }
}
