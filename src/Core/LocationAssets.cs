using System;
using System.Collections.Generic;
using UnityEngine;
using static ZoneSystem;

namespace Ixrilio.Core;

/// <summary>Borrow a real game location as an asset: its ZoneLocation prefab is loaded once
/// through Valheim's own asset loader and cached; Detached() makes a copy without network
/// components; the running scene is never touched.</summary>
public static class LocationAssets
{
    /// <summary>
    /// Keyed by location name for the whole session. Entries for destroyed assets are ignored on
    /// lookup.
    /// </summary>
    static readonly Dictionary<string, GameObject> cache = new();

    /// <summary>
    /// Empty before ZoneSystem exists. The prefab name is preferred over m_name, matching the keys
    /// Load uses.
    /// </summary>
    public static IEnumerable<string> Names()
    {
        if (ZoneSystem.instance == null) yield break;
        foreach (var l in ZoneSystem.instance.m_locations)
            if (l != null) yield return l.m_prefabName ?? l.m_name;
    }

    /// <summary>
    /// Returns the first matching location whose prefab loads, or null. match receives "" when a
    /// location has neither name.
    /// </summary>
    public static GameObject Load(System.Func<string, bool> match)
    {
        if (ZoneSystem.instance == null) return null;
        foreach (var loc in ZoneSystem.instance.m_locations)
        {
            if (loc == null) continue;
            var name = loc.m_prefabName ?? loc.m_name ?? "";
            if (!match(name)) continue;
            // The Unity null check skips a cached asset that has since been destroyed.
            if (cache.TryGetValue(name, out var hit) && hit != null) return hit;
            try
            {
                // An invalid prefab reference is passed over, and later matches are tried.
                if (!loc.m_prefab.IsValid) continue;
                // Holding a reference keeps the loaded asset from being released while it sits in
                // the cache.
                if (!loc.m_prefab.IsLoaded) { loc.m_prefab.Load(); loc.m_prefab.HoldReference(); }
                var asset = loc.m_prefab.Asset;
                if (asset != null) { cache[name] = asset; return asset; }
            }
            catch (Exception e) { Plugin.Log.LogWarning($"Location {name} failed to load: {e.Message}"); }
        }
        return null;
    }

    /// <summary>A copy of src moved under parent. It is instantiated under an inactive holder so
    /// none of its components wakes up there; its sync components and ZNetViews are removed,
    /// then it is re-rooted under parent and the holder is destroyed.</summary>
    public static GameObject Detached(GameObject src, Transform parent)
    {
        // While the holder is inactive, the copy's components do not wake with their network
        // components still attached.
        var hold = new GameObject("hf_hold"); hold.SetActive(false);
        var copy = UnityEngine.Object.Instantiate(src, hold.transform, false);
        // Removed immediately so they are gone before SetParent can activate the copy.
        foreach (var sync in copy.GetComponentsInChildren<ZSyncTransform>(true))
            UnityEngine.Object.DestroyImmediate(sync);
        foreach (var anim in copy.GetComponentsInChildren<ZSyncAnimation>(true))
            UnityEngine.Object.DestroyImmediate(anim);
        foreach (var zv in copy.GetComponentsInChildren<ZNetView>(true))
            UnityEngine.Object.DestroyImmediate(zv);
        copy.transform.SetParent(parent, false);
        // The holder is empty by now, so a deferred destroy is enough.
        UnityEngine.Object.Destroy(hold);
        return copy;
    }
}
