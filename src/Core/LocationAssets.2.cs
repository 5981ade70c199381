using System.Collections.Generic;
using UnityEngine;

namespace Ixrilio.Core
{
    /// <summary>
    /// Loads location prefabs the vanilla way, through the SoftReference that each
    /// ZoneSystem.ZoneLocation holds in m_prefab, and caches them by name.
    /// </summary>
    public static class LocationAssets
    {
        static readonly Dictionary<string, GameObject> cache = new Dictionary<string, GameObject>();

        public static IEnumerable<string> Names()
        {
            if (ZoneSystem.instance == null) yield break;
            foreach (var z in ZoneSystem.instance.m_locations)
                if (z != null) yield return z.m_prefabName ?? z.m_name;
        }

        public static GameObject Load(System.Func<string, bool> match)
        {
            if (ZoneSystem.instance == null) return null;
            foreach (var z in ZoneSystem.instance.m_locations)
            {
                if (z == null) continue;
                // Locations without a prefab name fall back to m_name, then to an empty string,
                // before matching.
                var n = z.m_prefabName ?? z.m_name ?? "";
                if (!match(n)) continue;
                // Cached per prefab name; a destroyed cached object compares equal to null and is
                // reloaded.
                if (cache.TryGetValue(n, out var hit) && hit != null) return hit;
                try
                {
                    if (!z.m_prefab.IsValid) continue;
                    // HoldReference keeps the loaded asset from being released while it is cached.
                    if (!z.m_prefab.IsLoaded) { z.m_prefab.Load(); z.m_prefab.HoldReference(); }
                    var go = z.m_prefab.Asset;
                    if (go != null) { cache[n] = go; return go; }
                }
                catch (System.Exception e)
                {
                    Plugin.Log.LogWarning("Location " + n + " failed to load: " + e.Message);
                }
            }
            return null;
        }

        /// <summary>
        /// Copies a prefab without its network components. The clone is made under an inactive
        /// holder so it stays inactive while ZSyncTransform, ZSyncAnimation and ZNetView are
        /// stripped, then it is moved under the real parent and the holder is destroyed.
        /// </summary>
        public static GameObject Detached(GameObject src, Transform parent)
        {
            // An inactive holder keeps the clone from running Awake on network components before
            // they are removed.
            var hold = new GameObject("hf_hold");
            hold.SetActive(false);
            var copy = Object.Instantiate(src, hold.transform, false);
            foreach (var s in copy.GetComponentsInChildren<ZSyncTransform>(true)) Object.DestroyImmediate(s);
            foreach (var sa in copy.GetComponentsInChildren<ZSyncAnimation>(true)) Object.DestroyImmediate(sa);
            foreach (var nv in copy.GetComponentsInChildren<ZNetView>(true)) Object.DestroyImmediate(nv);
            copy.transform.SetParent(parent, false);
            Object.Destroy(hold);
            return copy;
        }
    }
}
