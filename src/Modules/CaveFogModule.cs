/*
 * Removes fog and pauses the particle mist while the local player is outside interiors and the
 * environment is named VoxelUnderground, by postfixing EnvMan.SetEnv. A weight eased between 0 and
 * 1 scales down the fog density the game has just set, so the fog fades rather than switching at
 * once. The mist emitter is paused once the weight passes one half. It is re-enabled on leaving,
 * when the module is disabled, or after an error.
 */
using System;
using BepInEx.Configuration;
using HarmonyLib;
using Ixrilio.Core;
using UnityEngine;

namespace Ixrilio.Modules
{
    public class CaveFogModule : Module
    {
        public override string Name => "CaveFog";
        public override string DisplayName => "No Cave Fog";
        public override string Description => "No fog or mist inside caves you dig with Voxheim (vanilla caves and dungeons keep theirs)";

        const string VoxEnv = "VoxelUnderground";

        static bool on;
        static float weight;
        static ParticleMist pausedMist;

        protected override void BindOptions() { }
        protected override void OnEnable() { on = true; }
        protected override void OnDisable()
        {
            on = false;
            weight = 0f;
            // In case it's switched off while the mist is paused, put it back
            RestoreMist();
        }

        /// <summary>
        /// Null if the field is missing; its use is guarded.
        /// </summary>
        static AccessTools.FieldRef<ParticleMist> SafeStaticRef()
        {
            try { return AccessTools.StaticFieldRefAccess<ParticleMist>(AccessTools.Field(typeof(ParticleMist), "m_instance")); }
            catch { return null; }
        }

        static readonly AccessTools.FieldRef<ParticleMist> mistInstance = SafeStaticRef();

        /// <summary>
        /// Interiors always count as not in a dug cave; the environment passed to SetEnv is checked
        /// before the current one.
        /// </summary>
        static bool InDugCave(EnvMan em, EnvSetup env)
        {
            var p = Player.m_localPlayer;
            if (p == null || p.InInterior()) return false;
            if (env != null && env.m_name == VoxEnv) return true;
            var e = em.GetCurrentEnvironment();
            return e != null && e.m_name == VoxEnv;
        }

        // Re-enables the mist emitter paused while in a dug cave.
        static void RestoreMist()
        {
            try { if (pausedMist != null) pausedMist.enabled = true; } catch { }
            pausedMist = null;
        }

        [HarmonyPatch]
        static class Patches
        {
            [HarmonyPostfix]
            [HarmonyPatch(typeof(EnvMan), nameof(EnvMan.SetEnv))]
            static void AfterSetEnv(EnvMan __instance, EnvSetup env, float dt)
            {
                try
                {
                    bool dug = on && InDugCave(__instance, env);
                    // Moves at 1.5 per second, so a full fade takes about 0.67 s.
                    weight = Mathf.MoveTowards(weight, dug ? 1f : 0f, Mathf.Max(dt, 0.001f) * 1.5f);
                    // Density is scaled after the game set it: weight 0.5 halves it, weight 1
                    // makes it zero.
                    if (weight > 0f) RenderSettings.fogDensity *= 1f - weight;

                    // Pause the mist once the fog fade is past halfway, and clear its particles
                    if (dug && weight > 0.5f)
                    {
                        var m = mistInstance != null ? mistInstance.Invoke() : null;
                        // Only an enabled emitter is paused, so pausedMist only ever holds one
                        // that was turned off here.
                        if (m != null && m.enabled)
                        {
                            m.enabled = false;
                            pausedMist = m;
                            var ps = m.GetComponent<ParticleSystem>();
                            if (ps != null) ps.Clear();
                        }
                    }
                    else if (pausedMist != null) RestoreMist();
                }
                catch (Exception ex)
                {
                    // An error turns the effect off until the module is enabled again.
                    on = false; RestoreMist();
                    Plugin.Log.LogWarning("[CaveFog] disabled after error: " + ex.Message);
                }
            }
        }
    }
}
