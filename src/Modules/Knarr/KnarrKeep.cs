/*
 * Adds a Harmony postfix to ZNetScene.Awake. When no real prefab holds the Knarr name hash and the
 * plugin with ProtoGuid is not loaded, the postfix registers a placeholder under that hash. The
 * placeholder is built once, carries a persistent ZNetView and sits under a hidden
 * DontDestroyOnLoad root, so it is reused across scenes. Release takes the hash back when the real
 * prefab is registered.
 */
using System;
using System.Collections.Generic;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace Ixrilio.Modules.Knarr
{
    // When the Knarr prefab is not available this session, a placeholder
    // takes its hash so existing Knarrs in the save are skipped, not deleted.
    internal static class KnarrKeep
    {
        /// <summary>
        /// Only changes the wording of the warning; it stays false until replaced.
        /// </summary>
        internal static Func<bool> ModuleActive = () => false;
        private static bool patched;
        private static GameObject placeholder;
        private const string PrefabName = "HF_Knarr";
        private const string ProtoGuid = "ixrilio.knarrproto";

        private static Transform s_root;
        private static Transform Root
        {
            get
            {
                if (s_root == null)
                {
                    var go = new GameObject("HF_KnarrKeep");
                    // The root is kept inactive so the placeholder under it never becomes active
                    // in a scene.
                    go.SetActive(false);
                    UnityEngine.Object.DontDestroyOnLoad(go);
                    s_root = go.transform;
                }
                return s_root;
            }
        }

        internal static void Install()
        {
            if (patched) return;
            // The flag is set before patching, so a failed patch is not attempted again.
            patched = true;
            try
            {
                // Priority.Last lets other postfixes that register prefabs run first, so the check
                // sees them.
                new Harmony("obvovik.ixrilio.knarr.keep").Patch(
                    AccessTools.Method(typeof(ZNetScene), "Awake"),
                    postfix: new HarmonyMethod(typeof(KnarrKeep), "Post") { priority = Priority.Last });
            }
            catch (Exception e)
            {
                Log?.LogError("[Knarr] could not install the keep-existing-Knarrs guard: " + e.Message);
            }
        }

        private static void Post(ZNetScene __instance)
        {
            // Errors are logged here instead of escaping into ZNetScene.Awake.
            try { EnsurePlaceholder(__instance); }
            catch (Exception e) { Log?.LogError("[Knarr] keep guard failed: " + e.Message); }
        }

        internal static bool IsPlaceholder(GameObject go)
        {
            return go != null && go == placeholder;
        }

        private static BepInEx.Logging.ManualLogSource Log { get { return Plugin.Log; } }

        internal static void EnsurePlaceholder(ZNetScene zns)
        {
            if (zns == null) return;
            if (Chainloader.PluginInfos.ContainsKey(ProtoGuid)) return;
            // The private map from name hash to prefab is read by reflection.
            var named = (Dictionary<int, GameObject>)AccessTools.Field(typeof(ZNetScene), "m_namedPrefabs").GetValue(zns);
            int hash = StringExtensionMethods.GetStableHashCode(PrefabName);
            // A live real prefab under the hash means nothing needs guarding.
            if (named.TryGetValue(hash, out var existing) && existing != null) return;

            if (placeholder == null)
            {
                placeholder = new GameObject(PrefabName);
                placeholder.transform.SetParent(Root, false);
                var znv = placeholder.AddComponent<ZNetView>();
                var karve = zns.GetPrefab("VikingShip_Ashlands");
                var kzv = karve ? karve.GetComponent<ZNetView>() : null;
                znv.m_persistent = true;
                // Network type and distance flags are copied from the Ashlands longship when that
                // prefab exists; otherwise they stay at their defaults.
                if (kzv != null) { znv.m_type = kzv.m_type; znv.m_distant = kzv.m_distant; }
            }
            // The Contains check prevents duplicate entries when Awake runs again in a new scene;
            // the hash entry below is simply overwritten.
            if (!zns.m_prefabs.Contains(placeholder)) zns.m_prefabs.Add(placeholder);
            named[hash] = placeholder;
            Log?.LogWarning("[Knarr] the Knarr is not available this session (" +
                (ModuleActive() ? "build failed" : "module off or not in this build") +
                "): existing Knarrs are skipped, not deleted, and come back the next time the world loads with it on.");
        }

        // The real prefab arrived: the placeholder registration gives way.
        internal static void Release(ZNetScene zns, Dictionary<int, GameObject> named, int hash)
        {
            if (placeholder == null) return;
            // The hash is removed only while it still points at the placeholder, so a real prefab
            // already there is kept. The placeholder object itself is kept for later reuse.
            if (named.TryGetValue(hash, out var cur) && cur == placeholder) named.Remove(hash);
            zns.m_prefabs.Remove(placeholder);
        }
    }
}
