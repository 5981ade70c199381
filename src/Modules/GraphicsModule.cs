/*
 * Applies client-side look adjustments on top of the game's graphics and puts the game's values
 * back when switched off. BindOptions registers the options and hooks their change events to
 * Apply. Apply captures the game's shadow and filtering values once, then writes raised overrides,
 * sharpens the ground textures and scales the sun-shaft intensity. Harmony postfixes on the game's
 * quality, camera, camera-effect and environment code rerun Apply or scale the fog, and the
 * GameCamera.LateUpdate postfix drives the per-frame work: star dome, sky and cloud fog floats,
 * depth-texture guard, ocean look and weather particles. Shadow, filtering, texture, particle,
 * material and fog-bank originals are kept in static state, Restore writes them back on disable,
 * and the static on flag stops every postfix from writing while the module is off.
 */
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Linq;
using Ixrilio.Core;
using UnityEngine;
using UnityEngine.Rendering;

namespace Ixrilio.Modules
{
    /// <summary>
    /// Graphics controls for the client (everything here is your own setting; never synced):
    /// Fogginess scales the game's fog density, the fog floats of the sky and cloud materials
    /// and the distant fog banks; Haziness blends the horizon towards the sun's haze colour;
    /// shadow overrides that only ever raise the game's own quality; Clarity (anisotropic
    /// filtering and a sharper ground mipmap bias); a dome of pinpoint stars at night with a
    /// gentle twinkle (the game's depth of field is kept off them); the sun-shaft strength;
    /// and fewer rain / storm particles. The view distance is the game's own
    /// Settings › Graphics › Level of Detail — nothing here touches it.
    /// </summary>
    public class GraphicsModule : Core.Module
    {
        public override string Name => "Graphics";
        public override string DisplayName => "Graphics";
        public override string Description => "Client-only look controls on top of the game's own graphics (your settings, never synced). How far you see is the game's own Settings › Graphics (Level of Detail, Simulation Distance)";
        public override bool DefaultEnabled => false;
        public override bool ClientOnly => true;

        // --- config ---
        private static ModOption<float> Haziness, FogScale, ShadowDistance, Clarity, SkyStars, Rain, Shafts;
        /// <summary>
        /// Both use 0 for the game's own value; for ShadowRes, option n corresponds to
        /// ShadowResolution enum value n - 1, which is how Apply compares it with the captured game
        /// value.
        /// </summary>
        private static ModOption<int> ShadowCascades, ShadowRes;

        // --- state ---
        private static bool on;
        /// <summary>
        /// Set while the one-time reset assigns several options in a row, so their Changed handlers
        /// skip Apply and a single Apply runs afterwards.
        /// </summary>
        private static bool applying;
        /// <summary>
        /// Limits the note about below-game shadow overrides to a single log line; it is never
        /// reset.
        /// </summary>
        private static bool lowLogged;
        /// <summary>
        /// Whether the b fields hold a captured baseline; cleared when the game rewrites its
        /// quality settings and by Restore, so the next Apply captures again.
        /// </summary>
        private static bool haveQuality;
        /// <summary>
        /// The game's shadow distance, cascades, resolution and anisotropic mode as read before any
        /// override; the raise-only rules and Restore both start from these.
        /// </summary>
        private static float bShadow;
        private static int bCasc;
        private static ShadowResolution bRes;
        private static AnisotropicFiltering bAniso;
        /// <summary>
        /// Next unscaled time at which the LateUpdate postfix may retry the ground textures while
        /// none have been recorded.
        /// </summary>
        private static float nextTexTry;
        /// <summary>
        /// Limits the depth-texture warning to one line.
        /// </summary>
        private static bool depthLogged;

        // Saved keys of removed features and their vanilla values.
        private static readonly (string, string, string)[] removed =
        {
            ("Graphics", "Preset", "Custom"),
            ("Graphics", "LodBias", "0"),
            ("Graphics", "MaxLodLevel", "0"),
            ("Graphics", "FarClip", "0"),
            ("Graphics", "ClearDayVistas", "false"),
            ("Graphics", "GrassDistance", "0"),
            ("Graphics", "GrassDensity", "1"),
            ("Graphics", "DistTerrain", "0"),
            ("Graphics", "DistTreesVegetation", "0"),
            ("Graphics", "DistRocksStatic", "0"),
            ("Graphics", "DistWater", "0"),
            ("Graphics", "DistBuildings", "0"),
            ("Graphics", "DistSmallPieces", "0"),
            ("Graphics", "DistMobs", "0"),
            ("Graphics", "DistTames", "0"),
            ("Graphics", "DistItems", "0"),
            ("Graphics", "DistEffects", "0"),
            ("Graphics", "UnityTerrainPixelError", "0"),
            ("Graphics", "UnityTerrainBasemapDistance", "0"),
            ("Graphics", "SkyCloudThickness", "1"),
            ("Graphics", "SkyCloudSpeed", "1"),
            ("Graphics", "SkySunriseSunsetColor", "1"),
            ("Graphics", "SkySunGlow", "1"),
            ("Graphics", "SkyYggdrasilAzimuth", "0"),
            ("Graphics", "SkyYggdrasilElevation", "0"),
            ("Graphics", "SkyYggdrasilScale", "1"),
            ("Graphics", "FarTerrainEnabled", "false"),
            ("Graphics", "FarOceanEnabled", "false"),
            ("Graphics", "FarTerrainReplaceVanillaLod", "false"),
            ("Graphics", "FarTerrainTerraformMemory", "false"),
            ("Graphics", "FarForestTint", "false"),
            ("Graphics", "FarCanopy", "false"),
            ("Graphics", "FarTerrainVista", "false"),
            ("Graphics", "FarTerrainGroundTrees", "false"),
            ("Graphics", "FarTerrainCastShadows", "Off"),
            ("Graphics", "FarForests", "false"),
            ("Graphics", "FarForestExactTest", "false"),
            ("Graphics", "CloudShadows", "false"),
            ("Graphics", "CloudShadowDebug", "false"),
            ("Graphics", "ClearDaySky", "false"),
            ("Graphics", "AmbientOcclusionHigh", "false"),
            ("Graphics", "SharperNearShadows", "false"),
            ("Graphics", "SharpTextures", "false"),
            ("Graphics", "TerrainTextureSharpness", "0"),
            ("Graphics", "CascadeSplitMode", "Auto"),
            ("Graphics", "CascadeEndsAuto", "true"),
            ("Graphics", "LoadSpawnPerFrame", "0"),
            ("Graphics", "LoadShaderWarmup", "false"),
            ("Graphics", "LoadGcSliceMs", "0"),
            ("TreePerf", "Enabled", "false"),
            ("StormPerf", "Enabled", "false"),
            ("StormPerf", "CheapLightning", "false"),
            ("StormPerf", "CheapParticleCollision", "false"),
            ("StormPerf", "WetSurfaces", "true"),
            ("ShadowCull", "Enabled", "false"),
            ("Streaming", "Enabled", "false"),
            ("Pulses", "Enabled", "false"),
            ("SmoothMotion", "Enabled", "false"),
            ("ZonePregen", "Enabled", "false"),
            ("PerfStats", "Enabled", "false"),
        };

        // Ground textures we changed and their original mipmap bias.
        private static readonly Dictionary<Texture, float> texBase = new Dictionary<Texture, float>();

        protected override void BindOptions()
        {
            Haziness = Core.Options.Bind(Name, "Haziness", 1f, "Haziness: how strongly the horizon takes on the sun's warm haze colour. 1 = vanilla, 0 = clean neutral distance, 2 = strong glowing haze. Colour only, no cost", min: 0f, max: 2f);
            FogScale = Core.Options.Bind(Name, "FogDensityScale", 1f, "Fogginess: multiplies the weather's fog density and (down to half) the distant fog banks; the sky's horizon blend and the clouds' fade into the distance stay the game's (higher values add cloud fog). The water is never changed. 1 = vanilla; lower = clearer distance (0.3-0.6 looks natural), higher = foggier. No cost", min: 0.05f, max: 2f);
            // Shadow options default to 0, meaning the game's own value; the min and max passed to
            // Bind set the slider ranges.
            ShadowDistance = Core.Options.Bind(Name, "ShadowDistance", 0f, "Shadows: draw distance in metres. 0 = the game's shadow quality (80 / 120 / 150 m)", min: 0f, max: 500f);
            ShadowCascades = Core.Options.Bind(Name, "ShadowCascades", 0, "Shadows: cascades (more = sharper near shadows, more GPU). 0 = the game's shadow quality (2 / 3 / 4)", min: 0, max: 4);
            ShadowRes = Core.Options.Bind(Name, "ShadowResolution", 0, "Shadows: shadow map resolution. 0 = the game's shadow quality, 1 Low, 2 Medium, 3 High, 4 Very High", min: 0, max: 4);
            Clarity = Core.Options.Bind(Name, "Clarity", 0f, "Clarity: sharper textures at grazing angles (anisotropic filtering) and crisper ground textures. 0 = vanilla. Small GPU cost; very high values can shimmer", min: 0f, max: 1f);
            SkyStars = Core.Options.Bind(Name, "SkyStars", 0f, "Stars: a starry night sky of crisp pinpoints with a gentle twinkle. 0 = off (vanilla), 1 = clearly visible on a clear night, 2 = brighter. They fade in at night; clouds dim them by up to half. While they show, the game's depth of field leaves them sharp", min: 0f, max: 2f);
            Rain = Core.Options.Bind(Name, "RainParticles", 100f, "Rain particles: rain, ash, snow and storm particles and their splashes, in percent. 100 = vanilla; lower = lighter-looking and cheaper storms. Look only (the Wet effect and weather are unchanged)", min: 10f, max: 100f);
            Shafts = Core.Options.Bind(Name, "LightShafts", 0f, "Sun shafts: strength of the god rays through trees and fog (the game's own sun-shaft effect). 0 = vanilla strength; below 1 = softer (0.3 = gentle rays); above 1 = stronger, up to 3. The game's Settings › Graphics › Sun shafts turns them off entirely", min: 0f, max: 3f);
            OceanLook.Bind(Name); // the river & ocean sub-section
            Core.Options.KeyNames["Graphics.FogDensityScale"] = "Fogginess";
            Core.Options.KeyNames["Graphics.SkyStars"] = "Stars";
            Core.Options.KeyNames["Graphics.LightShafts"] = "Sun Shafts";
            Core.Options.KeyNames["Graphics.OceanLook"] = "Ocean Reflections & Caustics";
            // Apply reruns when these change; the applying check keeps the one-time reset, which
            // assigns several options in a row, from running Apply for each of them.
            foreach (var o in new[] { FogScale, ShadowDistance, Clarity, Shafts })
                o.Changed += _ => { if (!applying) Apply(); };
            ShadowCascades.Changed += _ => { if (!applying) Apply(); };
            ShadowRes.Changed += _ => { if (!applying) Apply(); };
            // Rain only sets the dirty flag; RainFx.Tick rescales the weather particles on the
            // next camera LateUpdate.
            Rain.Changed += _ => RainFx.Dirty = true;
            // Keeps the retired flag bound so its saved value stays a regular config entry.
            Core.Options.Bind(Name, "Simplify151Once", false, "Internal: retired in b30r6 (1.1.151 one-time clean-up of removed graphics keys; never runs again)");
            // Called after every option above is bound, because the reset reads and writes those
            // options.
            QualityReset30r6();
        }

        // One-time reset of saved values that lowered the game's own quality.
        private void QualityReset30r6()
        {
            // The flag is saved in the config file, so once it is true the reset is not scheduled
            // again.
            var done = Core.Options.Bind(Name, "QualityResetB30r6", false,
                "Internal: b30r6 one-time reset of quality-lowering Graphics values (logged as [Graphics] quality reset b30r6)");
            if (done.Value) return;
            // The work is queued with Core.DefaultMigration.Later and re-checks the flag when it
            // runs, so a second scheduling still resets only once.
            Core.DefaultMigration.Later(() =>
            {
                if (done.Value) return;
                var reset = new System.Collections.Generic.List<string>();
                applying = true;
                try
                {
                    // Values below the game's highest setting — exactly these need one reset.
                    if (ShadowCascades.Value > 0 && ShadowCascades.Value < 4)
                    { reset.Add($"ShadowCascades {ShadowCascades.Value} -> 0 (game)"); ShadowCascades.Value = 0; }
                    // Example: a saved ShadowResolution of 2 (Medium) goes to 0 so the game's
                    // value applies; 4 (Very High) and 0 are left as they are.
                    if (ShadowRes.Value > 0 && ShadowRes.Value < 4)
                    { reset.Add($"ShadowResolution {ShadowRes.Value} -> 0 (game)"); ShadowRes.Value = 0; }
                    // Saved distances below the game's High shadow distance (150 m) are lowers;
                    // any longer value stays exactly as typed.
                    if (ShadowDistance.Value > 0f && ShadowDistance.Value < 150f)
                    { reset.Add($"ShadowDistance {ShadowDistance.Value:F0} -> 0 (game)"); ShadowDistance.Value = 0f; }
                    // Any rain percentage below 100 is put back to 100; the 99.99 bound lets a
                    // saved 100 with float noise pass.
                    if (Rain.Value < 99.99f)
                    { reset.Add($"RainParticles {Rain.Value:F0} -> 100 (every particle; 1.1.151 had carried it over from StormPerf.ParticleDensity)"); Rain.Value = 100f; }
                    // The flag is set before saving so the save writes it; a failed save is only
                    // logged quietly, and the in-memory flag still stops a second run until
                    // restart.
                    done.Value = true;
                    try { Core.Options.Cfg?.Save(); } catch (Exception e) { Diag.Quiet("GraphicsModule:reset30r6", e); }
                }
                finally { applying = false; }
                Plugin.Log.LogInfo("[Graphics] quality reset b30r6 (once; Ixrilio never lowers the game's graphics): " +
                    (reset.Count == 0 ? "nothing below the game's quality" : string.Join("; ", reset)) +
                    ". Kept: values that raise quality (e.g. a longer shadow distance, Clarity) and look choices (haze, fog)");
                // One Apply picks up every shadow value changed above, and only while the module
                // is enabled; the dirty flag makes RainFx rescale to the reset percentage.
                if (on) Apply();
                RainFx.Dirty = true;
            });
        }

        [Obsolete("b30r6: retired, never called")]
        private void Simplify151Once()
        {
            var done = Core.Options.Bind(Name, "Simplify151Once", false,
                "Internal: 1.1.151 one-time graphics simplify done (listed in LogOutput as [Graphics] simplify 1.1.151)");
            if (done.Value) return;

            var changes = new List<string>();
            int orphans = 0;
            applying = true; // don't let the config events re-trigger Apply mid-update
            try
            {
                // OrphanedEntries is a non-public ConfigFile property read by reflection; it holds
                // saved values no Bind has claimed, keyed by section and key, and values written
                // into it go out with the next Save.
                var orphanProp = AccessTools.Property(typeof(ConfigFile), "OrphanedEntries");
                var orphanList = (Core.Options.Cfg != null) ? orphanProp?.GetValue(Core.Options.Cfg) as Dictionary<ConfigDefinition, string> : null;
                if (orphanList != null)
                {
                    // Carry a saved rain density of the removed feature into the rain-particles
                    // slider, clamped to the slider range.
                    var rk = new ConfigDefinition("StormPerf", "ParticleDensity");
                    // The old density is carried over only while RainParticles is still at its
                    // default 100, so a value the player chose is kept. Example: a saved 45
                    // becomes RainParticles 45, a saved 5 clamps to 10, and a saved 100 matches
                    // and logs nothing.
                    if (Mathf.Abs(Rain.Value - 100f) < 0.01f && orphanList.TryGetValue(rk, out var rv)
                        && float.TryParse(rv, NumberStyles.Float, CultureInfo.InvariantCulture, out var rd))
                    {
                        rd = Mathf.Clamp(rd, 10f, 100f);
                        if (Mathf.Abs(rd - Rain.Value) > 0.01f)
                        {
                            changes.Add($"Graphics.RainParticles: {Rain.Value} -> {rd} (from StormPerf.ParticleDensity)");
                            Rain.Value = rd;
                        }
                    }
                    // Put the saved values of removed keys back to vanilla.
                    foreach (var (sec, key, bad) in removed)
                    {
                        var def = new ConfigDefinition(sec, key);
                        // The comparison trims and ignores case, so a saved False or a padded
                        // false already counts as the vanilla value and is not rewritten.
                        if (orphanList.TryGetValue(def, out var cur) && !string.Equals(cur?.Trim(), bad, StringComparison.OrdinalIgnoreCase))
                        {
                            changes.Add($"{sec}.{key}: {cur} -> {bad} (removed)");
                            orphanList[def] = bad;
                        }
                    }
                    // Tally the other saved keys belonging to the removed features (reported only).
                    foreach (var kv in orphanList)
                        if (kv.Key.Section == "Graphics" || kv.Key.Section == "TreePerf" || kv.Key.Section == "StormPerf")
                            if (Array.FindIndex(removed, r => r.Item1 == kv.Key.Section && r.Item2 == kv.Key.Key) < 0) orphans++;
                }
                // Marking done before Save persists it; if any step above throws, the catch clears
                // the flag so the next start runs the clean-up again.
                done.Value = true;
                try { Core.Options.Cfg?.Save(); } catch (Exception e) { Diag.Quiet("GraphicsModule:112", e); }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[Graphics] simplify 1.1.151 failed (will retry next start): " + e.Message);
                done.Value = false;
            }
            finally { applying = false; }

            Plugin.Log.LogInfo($"[Graphics] simplify 1.1.151 applied once ({changes.Count} change(s)): " +
                (changes.Count == 0 ? "nothing to reset" : string.Join("; ", changes)) +
                (orphans > 0 ? $". {orphans} other saved key(s) from removed graphics features are no longer used" : "") +
                ". View distance is the game's own Settings › Graphics › Level of Detail");
        }

        // --- load / lifecycle ---
        public override IEnumerable<Type> PatchClasses()
        {
            foreach (var t in base.PatchClasses()) yield return t;
        }

        protected override void OnEnable()
        {
            // on is set first because Apply returns immediately while it is false.
            on = true;
            // The handler lets a change in the game's graphics menu drop the captured baseline and
            // reapply over the new values.
            GraphicsSettingsManager.GraphicsSettingsChanged += OnGameGraphics;
            // Forces RainFx to rescan and rescale on the next LateUpdate.
            RainFx.Dirty = true;
            Apply();
        }

        protected override void OnDisable()
        {
            on = false;
            // Unsubscribing keeps each later enable from adding a second handler.
            GraphicsSettingsManager.GraphicsSettingsChanged -= OnGameGraphics;
            Restore();
        }

        /// <summary>
        /// Any game graphics change is taken as new game values: the baseline is dropped so Apply
        /// captures again before writing overrides.
        /// </summary>
        private static void OnGameGraphics() { haveQuality = false; Apply(); }

        // --- apply ---
        private static void CaptureQuality()
        {
            // Captures only once: reading again after Apply has written would take this module's
            // own overrides for the game's values.
            if (haveQuality) return;
            bShadow = QualitySettings.shadowDistance;
            bCasc = QualitySettings.shadowCascades;
            bRes = QualitySettings.shadowResolution;
            bAniso = QualitySettings.anisotropicFiltering;
            haveQuality = true;
        }

        internal static void Apply()
        {
            if (!on) return;
            // A failure anywhere logs a warning and skips the remaining steps; the next trigger
            // (option change, game settings, camera awake) runs the whole sequence again.
            try
            {
                CaptureQuality();
                // A 0 follows the game; values lower than the game's own are ignored (raise-only).
                QualitySettings.shadowDistance = QualityRules.Distance(ShadowDistance.Value, bShadow);
                QualitySettings.shadowCascades = QualityRules.Cascades(ShadowCascades.Value, bCasc);
                QualitySettings.shadowResolution = (ShadowResolution)QualityRules.Resolution(ShadowRes.Value, (int)bRes);
                // The log check mirrors the raise-only rule. Example: game High shadows (bRes 2)
                // and a saved ShadowResolution of 2 (Medium) gives 2 - 1 = 1 < 2, so the note is
                // logged once.
                if (!lowLogged && ((ShadowCascades.Value > 0 && ShadowCascades.Value < bCasc)
                    || (ShadowRes.Value > 0 && ShadowRes.Value - 1 < (int)bRes)
                    || (ShadowDistance.Value > 0 && ShadowDistance.Value < bShadow)))
                {
                    lowLogged = true;
                    Plugin.Log.LogInfo($"[Graphics] a saved shadow override is below the game's own setting and is ignored " +
                        $"(raise-only, b30r6): cascades {ShadowCascades.Value} vs game {bCasc}, resolution {ShadowRes.Value} vs game {(int)bRes + 1}, " +
                        $"distance {ShadowDistance.Value:F0} vs game {bShadow:F0}");
                }
                // Clarity: forced anisotropic filtering here, mip bias on the ground.
                QualitySettings.anisotropicFiltering = Clarity.Value > 0f ? AnisotropicFiltering.ForceEnable : bAniso;
                ApplyGroundTextures();
                Fx.Apply();
            }
            catch (Exception e) { Plugin.Log.LogWarning("[Graphics] apply failed: " + e.Message); }
        }

        private static void Restore()
        {
            // Each step independent: one failing restore must never skip the others.
            try { Sky.Restore(); } catch (Exception e) { Diag.Quiet("GraphicsModule:153", e); }
            try { SkyFog.Restore(); } catch (Exception e) { Diag.Quiet("GraphicsModule:154", e); }
            try { OceanLook.Restore(); } catch (Exception e) { Diag.Quiet("GraphicsModule:155", e); }
            try { RainFx.Restore(); } catch (Exception e) { Diag.Quiet("GraphicsModule:156", e); }
            try { Fx.Restore(); } catch (Exception e) { Diag.Quiet("GraphicsModule:157", e); }
            try
            {
                // Only a captured baseline is written back; each Apply captures one before
                // writing, so no overrides exist without it.
                if (haveQuality)
                {
                    QualitySettings.shadowDistance = bShadow;
                    QualitySettings.shadowCascades = bCasc;
                    QualitySettings.shadowResolution = bRes;
                    QualitySettings.anisotropicFiltering = bAniso;
                }
                // Textures destroyed since are skipped by the null check; clearing the map lets
                // the next Clarity run record fresh biases.
                foreach (var kv in texBase) if (kv.Key != null) kv.Key.mipMapBias = kv.Value;
                texBase.Clear();
            }
            catch (Exception e) { Plugin.Log.LogWarning("[Graphics] restore failed: " + e.Message); }
            // Cleared last so the next enable captures the game's values anew.
            haveQuality = false;
        }

        private static void ApplyGroundTextures()
        {
            // Nothing to do while Clarity is off and nothing was changed before.
            if (Clarity.Value <= 0f && texBase.Count == 0) return;
            // Ground materials are reached through each heightmap's child MeshRenderer;
            // sharedMaterial is used, which creates no per-renderer material instance.
            foreach (var hm in Heightmap.GetAllHeightmaps())
            {
                var mr = hm != null ? hm.GetComponentInChildren<MeshRenderer>() : null;
                var mat = mr != null ? mr.sharedMaterial : null;
                if (mat == null) continue;
                foreach (var tex in mat.GetTexturePropertyNames())
                {
                    var t = mat.GetTexture(tex);
                    if (t == null) continue;
                    // The first bias seen per texture is the base. Example: base 0 and Clarity 0.4
                    // give -0.3; setting Clarity back to 0 still runs because texBase is not
                    // empty, and writes the base 0 again.
                    if (!texBase.ContainsKey(t)) texBase[t] = t.mipMapBias;
                    t.mipMapBias = texBase[t] - 0.75f * Clarity.Value; // negative = sharper
                }
                return;
            }
        }

        // The gameplay camera (the distance fog and the sky render with it).
        private static Camera MainCam()
        {
            // Null while no GameCamera exists; Sky.Late and DepthGuard both return early on a null
            // camera.
            GameCamera gc = GameCamera.instance;
            return gc ? gc.GetComponent<Camera>() : null;
        }

        // Put the depth-normals texture back on the camera when it was lost; logged once.
        private static void DepthGuard(Camera c)
        {
            // Runs every frame but writes only when DepthNormals is missing; the OR keeps any
            // other depth modes already set on the camera.
            if (!c || ((c.depthTextureMode & DepthTextureMode.DepthNormals) != 0)) return;
            DepthTextureMode before = c.depthTextureMode;
            c.depthTextureMode |= DepthTextureMode.DepthNormals;
            if (!depthLogged)
            {
                depthLogged = true;
                Plugin.Log.LogWarning($"[Graphics] main camera had lost the game's depth texture ({before}); DepthNormals put back (the water's soft shore edge needs it)");
            }
        }

        // Sun-shaft strength on the game's own SunShafts component (reflected).
        private static class Fx
        {
            /// <summary>
            /// The SunShafts component on the current CameraEffects, held as Component because its
            /// type is matched only by name.
            /// </summary>
            private static Component shafts;
            /// <summary>
            /// The game's intensity captured when the component was found, boxed as read by
            /// reflection; null when neither a field nor a property of that name exists.
            /// </summary>
            private static object bShaftI;
            private static bool have;
            /// <summary>
            /// The CameraEffects instance the cache belongs to; a different instance forces a fresh
            /// lookup and capture.
            /// </summary>
            private static CameraEffects forCfx;

            // The game's preference lives on GraphicsSettingsManager.
            private static bool GameOn()
            {
                var gm = GraphicsSettingsManager.Instance;
                // Falls back to the component's current enabled state while the settings manager
                // is absent.
                return gm != null ? gm.ActiveSettings.m_sunShafts : (shafts != null && ((Behaviour)shafts).enabled);
            }

            public static void Apply()
            {
                var cfx = CameraEffects.instance;
                if (!cfx) return;
                try
                {
                    // The base intensity is captured only on the first lookup for a given
                    // CameraEffects, so later Apply calls multiply the game's value and never
                    // their own result.
                    if (!have || cfx != forCfx)
                    {
                        forCfx = cfx;
                        shafts = cfx.GetComponent("SunShafts"); // match by type name
                        if (shafts != null) bShaftI = Get(shafts, "sunShaftIntensity");
                        have = true;
                    }
                    if (shafts == null) return;
                    ((Behaviour)shafts).enabled = GameOn();
                    // Example: a base of 1.5 with LightShafts 0.3 gives 0.45, with 2 gives 3.0,
                    // and LightShafts 0 writes 1.5 back.
                    if (bShaftI is float bsi)
                    {
                        // Starts from the game's own intensity; 0 keeps vanilla.
                        Set(shafts, "sunShaftIntensity", bsi * (Shafts.Value > 0 ? Shafts.Value : 1f));
                    }
                }
                catch (Exception e) { Plugin.Log.LogWarning("[Graphics] sun shafts: " + e.Message); }
            }

            public static void Restore()
            {
                try
                {
                    if (shafts != null)
                    {
                        ((Behaviour)shafts).enabled = GameOn();
                        if (bShaftI != null) Set(shafts, "sunShaftIntensity", bShaftI);
                    }
                }
                catch (Exception e) { Diag.Quiet("GraphicsModule:208", e); }
                // Clearing the cache makes the next Apply find the component and capture its
                // intensity again.
                have = false; shafts = null; bShaftI = null;
            }

            // Called from the CameraEffects.ApplySettings postfix: the game's settings tab
            // rewrites its own effect component.
            public static void OnGameCamera() { if (on) Apply(); }

            /// <summary>
            /// Looks for a field first, then a property, by name on the runtime type; returns null
            /// when neither exists.
            /// </summary>
            private static object Get(object o, string n)
            {
                Type t = o.GetType();
                FieldInfo f = AccessTools.Field(t, n);
                if (f != null) return f.GetValue(o);
                return AccessTools.Property(t, n)?.GetValue(o, null);
            }
            /// <summary>
            /// Same lookup order as Get and does nothing when neither member exists; a value of the
            /// wrong type throws, which the callers' catch blocks log.
            /// </summary>
            private static void Set(object o, string n, object v)
            {
                Type t = o.GetType();
                FieldInfo f = AccessTools.Field(t, n);
                if (f != null) { f.SetValue(o, v); return; }
                AccessTools.Property(t, n)?.SetValue(o, v, null);
            }
        }

        // Scales the emission of the weather particle systems (rain, ash, snow, storm) and
        // their sub-emitters.
        private static class RainFx
        {
            public static bool Dirty = true; // set by config changes and on enable
            /// <summary>
            /// Authored emission values per particle system, taken once per EnvMan instance; every
            /// rescale multiplies these, never the live values.
            /// </summary>
            private static readonly Dictionary<ParticleSystem, Orig> ps = new Dictionary<ParticleSystem, Orig>();
            private static EnvMan seen;      // the live instance we collected from
            /// <summary>
            /// Last factor logged; -1 forces the next rescale to log.
            /// </summary>
            private static float applied = -1f;
            /// <summary>
            /// Rate and RateDist are the emission multipliers, Max is the main module's particle
            /// cap, and SubProb holds one emit probability per sub-emitter.
            /// </summary>
            private sealed class Orig { public float Rate, RateDist; public int Max; public float[] SubProb; }

            public static void Tick()
            {
                var em = EnvMan.instance;
                // With no EnvMan, the collected systems are forgotten so a later instance starts
                // from a clean collection.
                if (!em) { if (seen != null) { seen = null; ps.Clear(); applied = -1f; } return; }
                // A different live instance = the same settle as a config change: full collection.
                if (em != seen) { seen = em; ps.Clear(); Dirty = true; }
                if (!Dirty) return;
                Dirty = false;
                // Example: RainParticles 40 gives f = 0.4; a config value of 5 clamps to 10 and
                // gives 0.1.
                float f = Mathf.Clamp(Rain.Value, 10f, 100f) / 100f;
                // 100 = the game's own authored values: nothing to do until something was collected.
                if (f >= 0.999f && ps.Count == 0) return;
                // Collects only while the cache is empty, so originals are read before the first
                // rescale and never from systems already scaled.
                if (ps.Count == 0) Collect(em);
                foreach (var kv in ps)
                {
                    var p = kv.Key; var o = kv.Value;
                    if (p == null) continue;
                    var emission = p.emission;
                    emission.rateOverTimeMultiplier = o.Rate * f;
                    emission.rateOverDistanceMultiplier = o.RateDist * f;
                    var main = p.main;
                    // Example: a cap of 1000 at f = 0.4 becomes 400; the cap is rounded up and
                    // kept at least 1.
                    main.maxParticles = Mathf.Max(1, Mathf.CeilToInt(o.Max * f));
                    var subs = p.subEmitters;
                    // The loop stops at the shorter of the saved and live sub-emitter counts, so
                    // it never indexes past either.
                    for (int i = 0; i < o.SubProb.Length && i < subs.subEmittersCount; i++)
                        subs.SetSubEmitterEmitProbability(i, o.SubProb[i] * f);
                }
                // Logs only when the factor has moved by more than 0.001 since the last log.
                if (Mathf.Abs(applied - f) > 0.001f)
                {
                    applied = f;
                    Plugin.Log.LogInfo($"[Graphics] rain particles at {f * 100f:0}% ({ps.Count} weather particle system(s))");
                }
            }

            private static void Collect(EnvMan em)
            {
                // Walks every environment's particle prefabs, including inactive children (the
                // true argument), so systems not currently playing are collected too.
                foreach (var e in em.m_environments)
                {
                    if (e == null || e.m_psystems == null) continue;
                    foreach (var prefab in e.m_psystems)
                    {
                        if (!prefab) continue;
                        foreach (var p in prefab.GetComponentsInChildren<ParticleSystem>(true))
                        {
                            // A system reached from several environments is recorded once.
                            if (!p || ps.ContainsKey(p)) continue;
                            var subs = p.subEmitters;
                            var o = new Orig { Rate = p.emission.rateOverTimeMultiplier,
                                RateDist = p.emission.rateOverDistanceMultiplier, Max = p.main.maxParticles,
                                SubProb = new float[subs.subEmittersCount] };
                            for (int i = 0; i < o.SubProb.Length; i++) o.SubProb[i] = subs.GetSubEmitterEmitProbability(i);
                            ps[p] = o;
                        }
                    }
                }
            }

            // Mod-off: put the authored emission back.
            public static void Restore()
            {
                foreach (var kv in ps)
                {
                    var p = kv.Key; var o = kv.Value;
                    // Destroyed systems are skipped.
                    if (!p) continue;
                    var emission = p.emission;
                    emission.rateOverTimeMultiplier = o.Rate;
                    emission.rateOverDistanceMultiplier = o.RateDist;
                    var main = p.main;
                    main.maxParticles = o.Max;
                    var subs = p.subEmitters;
                    for (int i = 0; i < o.SubProb.Length && i < subs.subEmittersCount; i++)
                        subs.SetSubEmitterEmitProbability(i, o.SubProb[i]);
                }
                ps.Clear();
                applied = -1f;
                // Dirty stays set so the next enable rescans and rescales.
                Dirty = true;
            }
        }

        private static class Sky
        {
            private static float night; // 0..1 for the star fade
            private static float cloudAlpha; // live cloud opacity (0..1): clouds dim the stars

            // A dome of pinpoint stars drawn just after the clouds: one mesh, one Sprites/Default
            // material, colours rebuilt every third frame; the dome follows the camera.
            private const int StarCount = 2000;
            private static GameObject dome;
            private static Material mat;
            private static Mesh mesh;
            private static Texture2D starTex;
            private static Vector3[] sDir, sR, sU;
            private static Vector3[] verts;
            private static float[] sPx, sPhase, sSpeed, sTw;
            private static Color32[] sBase, cols;
            private static int twFrame;
            private static float fitFor = -1f;
            /// <summary>
            /// Property ids looked up once: _Opacity is read from the cloud material, _SunFogColor
            /// is the global colour that Haziness blends.
            /// </summary>
            private static readonly int sOpacity = Shader.PropertyToID("_Opacity");
            private static readonly int sSunFog = Shader.PropertyToID("_SunFogColor");

            public static void AfterEnv(EnvMan em, float nightInt, float morning, float evening)
            {
                // Cloud opacity is sampled on each environment update and used by Late every
                // frame; 0 when there is no cloud material.
                cloudAlpha = (em.m_clouds && em.m_clouds.material) ? em.m_clouds.material.GetFloat(sOpacity) : 0f;
                float haze = Haziness.Value;
                if (Mathf.Abs(haze - 1f) > 0.001f)
                {
                    // 0 = the fog colour (neutral distance), 1 = the game's sun haze, above 1 = stronger.
                    Color a = RenderSettings.fogColor, s = Shader.GetGlobalColor(sSunFog);
                    // Example: a channel with fog colour 0.5 and haze colour 0.9 gives 0.5 at
                    // Haziness 0 and 1.3 at 2; channels the extrapolation pushes below 0 are
                    // clamped.
                    Color c = a + (s - a) * haze;
                    c.r = Mathf.Max(0, c.r); c.g = Mathf.Max(0, c.g); c.b = Mathf.Max(0, c.b);
                    Shader.SetGlobalColor(sSunFog, c);
                }
                // Example: at dawn with nightInt 0.2 and morning 0.6 the star fade is 0.2 + 0.21 =
                // 0.41; full night clamps at 1.
                night = Mathf.Clamp01(nightInt + 0.35f * (morning + evening));
            }

            public static void Late(Camera cam)
            {
                if (!cam) return;
                // Clouds dim the night sky by up to half.
                float effective = SkyStars.Value * night * (1f - 0.5f * Mathf.Clamp01(cloudAlpha));
                // Example: SkyStars 1, full night and cloud opacity 0.6 give 1 x 1 x 0.7 = 0.7; at
                // or below 0.01 the dome is hidden and the depth of field released.
                if (effective > 0.01f)
                {
                    // Built on first need and then kept, surviving scene loads through
                    // DontDestroyOnLoad.
                    if (dome == null) BuildDome();
                    if (!dome.activeSelf) dome.SetActive(true);
                    // The dome is a unit sphere scaled to 90% of the far clip, at most 2500 m, and
                    // centred on the camera, so the stars stay inside the clip range and show no
                    // parallax as the camera moves.
                    float dDist = Mathf.Min(cam.farClipPlane * 0.9f, 2500f);
                    dome.transform.position = cam.transform.position;
                    dome.transform.localScale = Vector3.one * dDist;
                    FixQueue();
                    // Angle per screen pixel is 2 tan(fov/2) / height, with height floored at 240.
                    // Example: fov 65 at 1080 px gives about 0.00118, so a 2.4 px star gets a
                    // half-size of about 0.0014 on the unit dome.
                    Fit(2f * Mathf.Tan(cam.fieldOfView * 0.5f * Mathf.Deg2Rad) / Mathf.Max(240, cam.pixelHeight));
                    Twinkle();
                    // Gain runs from 0.9 at SkyStars 1 and below up to 1 at 2; the alpha carries
                    // the night and cloud fade.
                    float gain = Mathf.Lerp(0.9f, 1f, Mathf.Clamp01(SkyStars.Value - 1f));
                    mat.color = new Color(gain, gain, gain, Mathf.Clamp01(effective));
                    DofGuard.Hold(cam, Mathf.Clamp01(effective * 2f)); // keep the game's depth of field off the stars
                    return;
                }
                if (dome != null && dome.activeSelf) dome.SetActive(false);
                DofGuard.Release();
            }

            public static void Restore() { if (dome != null) dome.SetActive(false); DofGuard.Release(); }

            private static void BuildDome()
            {
                // A fixed seed gives the same star field each time the dome is built.
                var rng = new System.Random(1234);
                int n = StarCount;
                sDir = new Vector3[n]; sR = new Vector3[n]; sU = new Vector3[n];
                sPx = new float[n]; sPhase = new float[n]; sSpeed = new float[n]; sTw = new float[n];
                sBase = new Color32[n];
                verts = new Vector3[n * 4];
                cols = new Color32[n * 4];
                var uvs = new Vector2[n * 4];
                var tris = new int[n * 6];
                for (int i = 0; i < n; i++)
                {
                    Vector3 d;
                    // Rejection sampling: y from 0.04 upward keeps every star above the horizon,
                    // and points outside the unit sphere or near its centre are drawn again before
                    // normalising.
                    do { d = new Vector3((float)rng.NextDouble() * 2f - 1f, 0.04f + (float)rng.NextDouble() * 0.96f, (float)rng.NextDouble() * 2f - 1f); }
                    while (d.sqrMagnitude < 0.01f || d.sqrMagnitude > 1f);
                    d.Normalize();
                    // r and u span the plane facing the star; near the zenith the cross product
                    // vanishes and r falls back to world right.
                    Vector3 r = Vector3.Cross(d, Vector3.up);
                    r = r.sqrMagnitude < 1e-4f ? Vector3.right : r.normalized;
                    Vector3 u = Vector3.Cross(r, d);
                    sDir[i] = d; sR[i] = r; sU[i] = u;
                    // A few bright stars, some medium, most faint.
                    double k = rng.NextDouble();
                    // Split of k: below 0.006 a star is bright at 1 and 4.8 px, below 0.04 medium
                    // at 0.85 to 1 and 3.6 px, and the rest faint, where the product of two draws
                    // pulls brightness toward 0.35.
                    float lum = k < 0.006 ? 1f
                        : k < 0.04 ? 0.85f + 0.15f * (float)rng.NextDouble()
                        : 0.35f + 0.45f * (float)(rng.NextDouble() * rng.NextDouble());
                    sPx[i] = k < 0.006 ? 4.8f : k < 0.04 ? 3.6f : 2.4f + 1.2f * lum; // size in pixels
                    double tcDraw = rng.NextDouble();
                    Color baseFull = tcDraw < 0.12 ? new Color(0.78f, 0.86f, 1f) : tcDraw < 0.2 ? new Color(1f, 0.92f, 0.78f) : tcDraw < 0.24 ? new Color(1f, 0.8f, 0.66f) : new Color(0.96f, 0.97f, 1f);
                    sBase[i] = (Color32)new Color(baseFull.r * lum, baseFull.g * lum, baseFull.b * lum, 1f);
                    sPhase[i] = (float)rng.NextDouble() * 6.2832f;
                    sSpeed[i] = 1.2f + (float)rng.NextDouble() * 2.6f;
                    sTw[i] = 0.12f + 0.22f * (1f - d.y); // stars near the horizon twinkle more
                    // Each star is a quad of four consecutive vertices and two triangles, with the
                    // base colour on all four corners.
                    int vi = i * 4;
                    uvs[vi] = new Vector2(0f, 0f); uvs[vi + 1] = new Vector2(1f, 0f);
                    uvs[vi + 2] = new Vector2(1f, 1f); uvs[vi + 3] = new Vector2(0f, 1f);
                    int ti = i * 6;
                    tris[ti] = vi; tris[ti + 1] = vi + 2; tris[ti + 2] = vi + 1;
                    tris[ti + 3] = vi; tris[ti + 4] = vi + 3; tris[ti + 5] = vi + 2;
                    for (int q = 0; q < 4; q++) cols[vi + q] = sBase[i];
                }
                // fitFor is reset so Fit cannot skip the first layout; 0.0025 is a provisional
                // pixel angle until Late fits to the real camera.
                fitFor = -1f; // force a first fit
                Fit(0.0025f);
                mesh = new Mesh { name = "HF_Stars" };
                mesh.vertices = verts;
                mesh.uv = uvs;
                mesh.colors32 = cols;
                mesh.triangles = tris;
                // Bounds of 4 units enclose the unit dome in mesh space, so the renderer is not
                // culled once the transform scales it.
                mesh.bounds = new Bounds(Vector3.zero, Vector3.one * 4f);
                // Marked dynamic because vertices and colours are rewritten while the stars show.
                mesh.MarkDynamic();
                starTex = new Texture2D(16, 16, TextureFormat.RGBA32, false) { name = "HF_StarPoint", wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear };
                var px = new Color32[256];
                for (int y = 0; y < 16; y++) for (int x = 0; x < 16; x++)
                {
                    // The 16x16 texture is a soft disc: fx and fy run from -0.94 to 0.94, alpha is
                    // full within 0.32 of the centre, falls off with a smoothstep, and is zero
                    // from 0.62 outward.
                    float fx = (x + 0.5f) / 8f - 1f, fy = (y + 0.5f) / 8f - 1f;
                    float d = Mathf.Sqrt(fx * fx + fy * fy);
                    float a = Mathf.Clamp01((0.62f - d) / 0.3f); a = a * a * (3f - 2f * a);
                    px[y * 16 + x] = new Color32(255, 255, 255, (byte)Mathf.RoundToInt(a * 255f));
                }
                starTex.SetPixels32(px);
                // No mipmaps are built, and the second argument makes the texture non-readable
                // after upload.
                starTex.Apply(false, true);
                dome = new GameObject("HF_StarDome");
                UnityEngine.Object.DontDestroyOnLoad(dome);
                dome.AddComponent<MeshFilter>().sharedMesh = mesh;
                var mr = dome.AddComponent<MeshRenderer>();
                mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                mr.receiveShadows = false;
                mr.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
                mr.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;
                mat = ShaderPick.Mat("Sprites/Default");
                if (mat == null) { mr.enabled = false; return; }
                mat.mainTexture = starTex;
                mr.sharedMaterial = mat;
                // queueFor is cleared so FixQueue sorts and logs for the new material.
                queueFor = null;
                FixQueue();
            }

            // Sizes every star quad so it stays about its pixel size on screen.
            private static void Fit(float pixAngle)
            {
                // Skips the rewrite while the pixel angle stays within 3% of the last fit, so
                // ordinary frames do not re-upload all 8000 vertices.
                if (fitFor > 0f && Mathf.Abs(pixAngle - fitFor) < fitFor * 0.03f) return;
                fitFor = pixAngle;
                for (int i = 0; i < sDir.Length; i++)
                {
                    // Corners sit at the star direction plus or minus h along r and u, so each
                    // quad spans sPx pixels on screen.
                    float h = 0.5f * sPx[i] * pixAngle;
                    Vector3 d = sDir[i], r = sR[i] * h, u = sU[i] * h;
                    int vi = i * 4;
                    verts[vi] = d - r - u; verts[vi + 1] = d + r - u;
                    verts[vi + 2] = d + r + u; verts[vi + 3] = d - r + u;
                }
                if (mesh != null) { mesh.vertices = verts; mesh.bounds = new Bounds(Vector3.zero, Vector3.one * 4f); }
            }

            // A gentle per-star brightness pulse, rebuilt every third frame.
            private static void Twinkle()
            {
                twFrame++;
                // Colours update every third frame, which cuts the cost of rewriting 8000 vertex
                // colours.
                if (twFrame % 3 != 0) return;
                float t = Time.time;
                for (int i = 0; i < sBase.Length; i++)
                {
                    // The factor ranges from 1 - sTw to 1. Example: a zenith star (sTw 0.12) dips
                    // to 0.88, a star at the horizon (sTw about 0.33) to about 0.67; vertex alpha
                    // stays 255 because the fade is on the material colour.
                    float a = 1f - sTw[i] * (0.5f + 0.5f * Mathf.Sin(t * sSpeed[i] + sPhase[i]));
                    Color32 c = sBase[i];
                    Color32 cp = new Color32((byte)(c.r * a), (byte)(c.g * a), (byte)(c.b * a), 255);
                    int vi = i * 4;
                    cols[vi] = cp; cols[vi + 1] = cp; cols[vi + 2] = cp; cols[vi + 3] = cp;
                }
                mesh.colors32 = cols;
            }

            // Sorts the dome just after the cloud material; one log line per cloud material.
            private static Material queueFor;
            private static void FixQueue()
            {
                var em = EnvMan.instance;
                var clouds = (em != null && em.m_clouds != null) ? em.m_clouds.sharedMaterial : null;
                // Returns once the stars are sorted for the current cloud material.
                if (mat == null || (clouds != null && clouds == queueFor)) return;
                int cloudQ = clouds != null ? clouds.renderQueue : -1;
                // Example: clouds at queue 3000 put the stars at 3001; with no cloud material, or
                // one below 2000, they go to 2999; the result is clamped to 2001 through 4999.
                mat.renderQueue = Mathf.Clamp(cloudQ >= 2000 ? cloudQ + 1 : 2999, 2001, 4999);
                if (clouds != null) queueFor = clouds;
                var sky = RenderSettings.skybox;
                Plugin.Log.LogInfo($"[Graphics] stars: render queue {mat.renderQueue} (cloud dome {(clouds != null ? clouds.shader.name + " queue " + cloudQ : "not found")}; sky {(sky != null ? sky.shader.name + " queue " + sky.renderQueue : "none")}); shader {mat.shader.name}, no fog, pinpoints");
            }
        }

        // While the stars show, the game's depth of field is eased off (higher bokeh threshold,
        // smaller far blur); the game's values return when they fade.
        private static class DofGuard
        {
            /// <summary>
            /// The camera's DepthOfField effect, matched by type name and reached through
            /// reflection.
            /// </summary>
            private static Component dof;
            private static Camera forCam;
            private static FieldInfo fThr, fBlur;
            private static float origThr, origBlur;
            /// <summary>
            /// held means originals are captured and overrides may be in place; broken means an
            /// error switched the guard off for good; logged means the notice has been written.
            /// </summary>
            private static bool held, broken, logged;
            /// <summary>
            /// Last weight written; -1 forces the next Hold to write.
            /// </summary>
            private static float lastW = -1f;

            public static void Hold(Camera cam, float w)
            {
                if (broken) return;
                try
                {
                    // A different camera first gets the old camera's values released, then its own
                    // effect looked up; if either field is missing, dof stays null and the guard
                    // does nothing.
                    if (cam != forCam)
                    {
                        Release();
                        forCam = cam;
                        dof = null;
                        foreach (var mb in cam.GetComponents<MonoBehaviour>())
                        {
                            if (mb != null && mb.GetType().Name == "DepthOfField") { dof = mb; break; }
                        }
                        if (dof != null)
                        {
                            Type t = dof.GetType();
                            fThr = t.GetField("dx11BokehThreshold");
                            fBlur = t.GetField("maxBlurSize");
                            if (fThr == null || fBlur == null) dof = null;
                        }
                    }
                    if (dof == null) return;
                    if (!held)
                    {
                        // Originals are captured at the start of each hold, after the previous
                        // Release has written the game's values back.
                        origThr = (float)fThr.GetValue(dof);
                        origBlur = (float)fBlur.GetValue(dof);
                        held = true;
                        if (!logged)
                        {
                            logged = true;
                            Plugin.Log.LogInfo($"[Graphics] stars: depth of field kept off the stars at night (bokeh threshold {origThr:0.##} -> 10, far blur {origBlur:0.##} -> {Mathf.Min(origBlur, 0.35f):0.##}); the game's values return by day");
                        }
                    }
                    // Weights within 0.02 of the last one are skipped, which saves reflection
                    // writes on most frames.
                    if (Mathf.Abs(w - lastW) < 0.02f) return;
                    lastW = w;
                    // Example: threshold 0.5 and blur 1.0 at w 0.5 become 5.25 and 0.675, and at w
                    // 1 reach 10 and 0.35; a value already past its target stays as it is.
                    fThr.SetValue(dof, Mathf.Lerp(origThr, Mathf.Max(origThr, 10f), w));
                    fBlur.SetValue(dof, Mathf.Lerp(origBlur, Mathf.Min(origBlur, 0.35f), w));
                }
                catch (Exception e)
                {
                    // broken stops every later Hold; Release still writes back any values captured
                    // before the error.
                    broken = true;
                    Plugin.Log.LogWarning("[Graphics] stars: depth of field guard off: " + e.Message);
                    Release();
                }
            }

            public static void Release()
            {
                // Does nothing unless a hold is active, so calling it on every starless frame
                // costs only this check.
                if (!held) return;
                held = false;
                lastW = -1f;
                try
                {
                    if (dof != null)
                    {
                        fThr.SetValue(dof, origThr);
                        fBlur.SetValue(dof, origBlur);
                    }
                }
                catch (Exception e) { Diag.Quiet("GraphicsModule:435", e); }
            }
        }

        // Fogginess and Haziness on the fog/haze floats of the sky and cloud materials, and
        // Fogginess on the distant fog banks.
        private static class SkyFog
        {
            /// <summary>
            /// Set by the LateUpdate postfix after an exception; Tick then does nothing until
            /// Restore clears it.
            /// </summary>
            internal static bool Broken;
            /// <summary>
            /// Next unscaled time for a rescan; scans run at most once every 2 s.
            /// </summary>
            private static float nextScan;
            private static readonly List<Prop> props = new List<Prop>();
            /// <summary>
            /// Materials already examined, so Consider registers each one only once.
            /// </summary>
            private static readonly HashSet<Material> seenMats = new HashSet<Material>();
            /// <summary>
            /// Fog emitters with their original particle cap and water spawn chance.
            /// </summary>
            private static readonly Dictionary<DistantFogEmitter, (int, float)> emitters = new Dictionary<DistantFogEmitter, (int, float)>();
            /// <summary>
            /// Settings last applied; a difference from the current options triggers a rewrite.
            /// </summary>
            private static float lastFog = 1f;
            private static float lastHaze = 1f;
            /// <summary>
            /// Role and shader pairs already logged, one log line per pair.
            /// </summary>
            private static readonly HashSet<string> logged = new HashSet<string>();

            /// <summary>
            /// Base is the game's value and Last the value written here; MinScale 1 lets clouds
            /// only get foggier; Inverse marks distance-like floats that are divided instead of
            /// multiplied; Haze picks Haziness as the scale.
            /// </summary>
            private sealed class Prop
            {
                public Material M;
                public int Id;
                public string Name;
                public float Base;
                public float Last;
                public float MinScale;
                public bool Inverse;
                public bool Haze;
            }

            public static void Tick()
            {
                if (Broken) return;
                float fog = Mathf.Clamp(FogScale.Value, 0.05f, 2f);
                float haze = Mathf.Clamp(Haziness.Value, 0f, 2f);
                bool changed = Mathf.Abs(fog - lastFog) > 0.0005f || Mathf.Abs(haze - lastHaze) > 0.0005f;
                // At vanilla for both settings everything held is restored and tracking stops; a
                // later non-vanilla value picks the materials up again on the next scan.
                if (Mathf.Abs(fog - 1f) < 0.001f && Mathf.Abs(haze - 1f) < 0.001f)
                {
                    if (props.Count > 0 || emitters.Count > 0) Restore();
                    lastFog = fog;
                    lastHaze = haze;
                    return;
                }
                if (Time.unscaledTime >= nextScan)
                {
                    nextScan = Time.unscaledTime + 2f;
                    Scan();
                    changed = true;
                }
                if (!changed) return;
                lastFog = fog;
                lastHaze = haze;
                for (int i = props.Count - 1; i >= 0; i--)
                {
                    var p = props[i];
                    if (p.M == null) { props.RemoveAt(i); continue; }
                    float cur = p.M.GetFloat(p.Id);
                    if (Mathf.Abs(cur - p.Last) > 1e-05f) p.Base = cur; // the game wrote a new value
                    float scale = p.Haze ? haze : Mathf.Max(fog, p.MinScale);
                    // Example: a distance float of 100 at Fogginess 0.5 becomes 200, pushing the
                    // fog out, while a density float of 0.02 becomes 0.01; on clouds MinScale 1
                    // keeps Fogginess 0.5 at x1 but lets 1.5 give x1.5.
                    float v = p.Inverse ? p.Base / Mathf.Max(0.05f, scale) : p.Base * scale;
                    // Writes only when the value moves, so an unchanged float is not set again.
                    if (Mathf.Abs(v - cur) > 1e-06f) p.M.SetFloat(p.Id, v);
                    p.Last = v;
                }
                foreach (var kv in emitters)
                {
                    if (kv.Key == null) continue;
                    // Fog banks are always recomputed from the captured originals through
                    // QualityRules, never from their current values.
                    kv.Key.m_particles = QualityRules.FogBankCap(kv.Value.Item1, fog);
                    kv.Key.m_waterSpawnChance = QualityRules.FogBankWater(kv.Value.Item2, fog);
                }
            }

            private static void Scan()
            {
                // New emitters are recorded once with their current values; destroyed ones are
                // dropped after this loop.
                foreach (var d in UnityEngine.Object.FindObjectsByType<DistantFogEmitter>(FindObjectsSortMode.None))
                {
                    if (d != null && !emitters.ContainsKey(d))
                    {
                        emitters[d] = (d.m_particles, d.m_waterSpawnChance);
                        Plugin.Log.LogInfo($"[Graphics] fog: distant fog emitter '{d.name}' cap {d.m_particles} particles x Fogginess, sea points {d.m_waterSpawnChance:0.##} x Fogginess^2 (b30r7 #23: the banks follow the air fog)");
                    }
                }
                foreach (var dead in emitters.Keys.Where(x => x == null).ToList())
                    emitters.Remove(dead);
                var em = EnvMan.instance;
                // Only the skybox may take Haziness (hazeOk true); the clouds get Fogginess only.
                Consider(RenderSettings.skybox, "sky", true);
                if (em != null && em.m_clouds != null)
                    Consider(em.m_clouds.sharedMaterial, "clouds", false);
                // Destroyed materials are pruned only once the set grows past 512 entries.
                if (seenMats.Count > 512)
                    seenMats.RemoveWhere(m => m == null);
            }

            private static void Consider(Material m, string what, bool hazeOk)
            {
                // seenMats.Add fails for a material already examined, so each material's
                // properties are registered once.
                if (m == null || m.shader == null || !seenMats.Add(m)) return;
                Shader sh = m.shader;
                var found = new List<string>();
                for (int i = 0; i < sh.GetPropertyCount(); i++)
                {
                    ShaderPropertyType type = sh.GetPropertyType(i);
                    // Only float and range properties are scaled; colours, vectors and textures
                    // are never touched.
                    if (type != ShaderPropertyType.Float && type != ShaderPropertyType.Range) continue;
                    string name = sh.GetPropertyName(i);
                    string low = name.ToLowerInvariant();
                    bool isFog = low.Contains("fog");
                    // A name containing fog counts as fog even if it also says haze or horizon;
                    // haze and horizon names count only on the sky.
                    bool isHaze = hazeOk && !isFog && (low.Contains("haze") || low.Contains("horizon"));
                    if (!isFog && !isHaze) continue;
                    // Names with any of these words are skipped before scaling, so, for example, a
                    // fog colour or a soft shore depth keeps the game's value.
                    if (low.Contains("depth") || low.Contains("shore") || low.Contains("foam") || low.Contains("edge")
                        || low.Contains("fade") || low.Contains("soft") || low.Contains("color") || low.Contains("colour")
                        || low.Contains("tex") || low.Contains("toggle") || low.Contains("enable") || low.Contains("mode"))
                        continue;
                    // Height-shaped floats are only listed in the log and left alone.
                    if (low.Contains("height"))
                    {
                        found.Add(name + " kept (horizon blend shape)");
                        continue;
                    }
                    int id = Shader.PropertyToID(name);
                    float v = m.GetFloat(id);
                    // A name containing start, dist, end, far or range is treated as a distance
                    // and divided by the scale, so a lower Fogginess pushes it further out.
                    bool inverse = low.Contains("start") || low.Contains("dist") || low.Contains("end") || low.Contains("far") || low.Contains("range");
                    bool cloud = what == "clouds";
                    props.Add(new Prop { M = m, Id = id, Name = name, Base = v, Last = v, Inverse = inverse, Haze = isHaze, MinScale = cloud ? 1f : 0f });
                    found.Add($"{name}={v:0.####}" + (inverse ? " (distance: / setting)" : isHaze ? " (x Haziness)" : cloud ? " (x Fogginess above 1 only: soft cloud rim)" : " (x Fogginess)"));
                }
                // One log line per role and shader name, even when several materials share the
                // shader.
                if (logged.Add(what + "|" + sh.name))
                {
                    Plugin.Log.LogInfo($"[Graphics] fog: {what} material '{m.name}' shader {sh.name} queue {m.renderQueue}: " +
                        (found.Count > 0 ? string.Join(", ", found) : "no fog/haze floats (only the fog density applies)"));
                }
            }

            /// <summary>
            /// Writes back the latest base values, including ones the game set while scaled, and
            /// the original fog-bank values, then forgets everything and clears Broken so tracking
            /// can restart.
            /// </summary>
            public static void Restore()
            {
                foreach (var p in props)
                    if (p.M != null) p.M.SetFloat(p.Id, p.Base);
                foreach (var kv in emitters)
                {
                    if (kv.Key == null) continue;
                    kv.Key.m_particles = kv.Value.Item1;
                    kv.Key.m_waterSpawnChance = kv.Value.Item2;
                }
                props.Clear();
                seenMats.Clear();
                emitters.Clear();
                lastFog = lastHaze = 1f;
                Broken = false;
            }
        }

        /// <summary>
        /// Postfixes into the game's quality, camera, camera-effect and environment code; each one
        /// ends up doing nothing while the module is off.
        /// </summary>
        [HarmonyPatch]
        private static class Patches
        {
            [HarmonyPostfix]
            [HarmonyPatch(typeof(GraphicsSettingsManager), "ApplyQualitySettings")]
            private static void AfterQuality()
            {
                if (!on) return;
                // The game has just applied its quality settings, so the baseline is dropped and
                // captured again before the overrides go back on.
                haveQuality = false;
                Apply();
            }

            [HarmonyPostfix]
            [HarmonyPatch(typeof(GameCamera), "Awake")]
            private static void CamAwake()
            {
                // A newly woken game camera triggers a full Apply.
                if (on) Apply();
            }

            [HarmonyPostfix]
            [HarmonyPatch(typeof(CameraEffects), "ApplySettings")]
            private static void CamFx()
            {
                Fx.OnGameCamera();
            }

            [HarmonyPostfix]
            [HarmonyPatch(typeof(EnvMan), "SetEnv")]
            private static void Fog(EnvMan __instance, float dayInt, float nightInt, float morningInt, float eveningInt)
            {
                if (!on) return;
                // Scales RenderSettings.fogDensity as it stands after SetEnv returns; at Fogginess
                // 1 nothing is written. Example: 0.01 at Fogginess 0.5 becomes 0.005.
                if (Mathf.Abs(FogScale.Value - 1f) > 0.001f)
                    RenderSettings.fogDensity *= FogScale.Value;
                try { Sky.AfterEnv(__instance, nightInt, morningInt, eveningInt); }
                catch (Exception e) { Plugin.Log.LogWarning("[Graphics] sky: " + e.Message); }
            }

            [HarmonyPostfix]
            [HarmonyPatch(typeof(GameCamera), "LateUpdate")]
            private static void Late()
            {
                if (!on) return;
                // One camera lookup serves every step; each step has its own try so one failure
                // does not stop the others.
                Camera cam = MainCam();
                try { Sky.Late(cam); }
                catch (Exception e) { Diag.Quiet("GraphicsModule:562", e); }
                try { SkyFog.Tick(); }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning("[Graphics] sky fog: " + e.Message);
                    // A sky fog failure switches SkyFog off until the next Restore instead of
                    // warning every frame.
                    SkyFog.Broken = true;
                }
                try { DepthGuard(cam); }
                catch (Exception e) { Diag.Quiet("GraphicsModule:564", e); }
                try { OceanLook.Tick(cam); }
                catch (Exception e) { Plugin.Log.LogWarning("[Graphics] ocean: " + e.Message); }
                try { RainFx.Tick(); }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning("[Graphics] rain particles: " + e.Message);
                    // Clearing Dirty stops a failing rescale from retrying every frame; the next
                    // option change or enable sets it again.
                    RainFx.Dirty = false;
                }
                // Ground textures may load after Apply: retry every 5 s until some are found.
                if (Clarity.Value > 0f && texBase.Count == 0 && Time.unscaledTime > nextTexTry)
                {
                    // The 5 s delay is set before the attempt, so a throwing attempt also waits
                    // before the next try.
                    nextTexTry = Time.unscaledTime + 5f;
                    try { ApplyGroundTextures(); }
                    catch (Exception e) { Diag.Quiet("GraphicsModule:567", e); }
                }
            }
        }
    }
}
