using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using Ixrilio.Core;
using UnityEngine;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;

namespace Ixrilio.Modules
{
    // Graphics: client-only look controls on top of the game's own graphics settings
    // (view distance, LOD and vistas stay the game's). Fogginess and Haziness over the
    // weather's fog and the sky's horizon; a starry night sky of crisp pinpoints with a
    // gentle twinkle (its own mesh; the game's depth of field is kept off the stars);
    // sun shaft strength; rain particle density; shadow distance / cascades /
    // resolution; sharper textures and ground texture clarity. All of it restored when off.
    public class GraphicsModule : Module
    {
        public override string Name { get { return "Graphics"; } }
        public override string DisplayName { get { return "Graphics"; } }
        public override string Description { get { return "Client-only look controls on top of the game's own graphics (your settings, never synced). How far you see is the game's own Settings › Graphics (Level of Detail, Simulation Distance)"; } }
        public override bool DefaultEnabled { get { return false; } }
        public override bool ClientOnly { get { return true; } }

        // Settings removed in earlier releases, with their old defaults: stale saved
        // values are put back to these once (Simplify151Once).
        static readonly (string Section, string Key, string Was)[] removed =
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
        static ModOption<float> Haziness, FogScale, ShadowDistance, Clarity,
                                SkyStars, Rain, Shafts;
        static ModOption<int> ShadowCascades, ShadowRes;

        protected override void BindOptions()
        {
            Haziness = Options.Bind(Name, "Haziness", 1f, "Haziness: how strongly the horizon takes on the sun's warm haze colour. 1 = vanilla, 0 = clean neutral distance, 2 = strong glowing haze. Colour only, no cost", false, 0f, 2f);
            FogScale = Options.Bind(Name, "FogDensityScale", 1f, "Fogginess: multiplies the weather's fog density and (down to half) the distant fog banks; the sky's horizon blend and the clouds' fade into the distance stay the game's (higher values add cloud fog). The water is never changed. 1 = vanilla; lower = clearer distance (0.3-0.6 looks natural), higher = foggier. No cost", false, 0.05f, 2f);
            ShadowDistance = Options.Bind(Name, "ShadowDistance", 0f, "Shadows: draw distance in metres. 0 = the game's shadow quality (80 / 120 / 150 m)", false, 0f, 500f);
            ShadowCascades = Options.Bind(Name, "ShadowCascades", 0, "Shadows: cascades (more = sharper near shadows, more GPU). 0 = the game's shadow quality (2 / 3 / 4)", false, 0, 4);
            ShadowRes = Options.Bind(Name, "ShadowResolution", 0, "Shadows: shadow map resolution. 0 = the game's shadow quality, 1 Low, 2 Medium, 3 High, 4 Very High", false, 0, 4);
            Clarity = Options.Bind(Name, "Clarity", 0f, "Clarity: sharper textures at grazing angles (anisotropic filtering) and crisper ground textures. 0 = vanilla. Small GPU cost; very high values can shimmer", false, 0f, 1f);
            SkyStars = Options.Bind(Name, "SkyStars", 0f, "Stars: a starry night sky of crisp pinpoints with a gentle twinkle. 0 = off (vanilla), 1 = clearly visible on a clear night, 2 = brighter. They fade in at night; clouds dim them by up to half. While they show, the game's depth of field leaves them sharp", false, 0f, 2f);
            Rain = Options.Bind(Name, "RainParticles", 100f, "Rain particles: rain, ash, snow and storm particles and their splashes, in percent. 100 = vanilla; lower = lighter-looking and cheaper storms. Look only (the Wet effect and weather are unchanged)", false, 10f, 100f);
            Shafts = Options.Bind(Name, "LightShafts", 0f, "Sun shafts: strength of the god rays through trees and fog (the game's own sun-shaft effect). 0 = vanilla strength; below 1 = softer (0.3 = gentle rays); above 1 = stronger, up to 3. The game's Settings › Graphics › Sun shafts turns them off entirely", false, 0f, 3f);
            // Ocean look options, on this module's page
            OceanLook.Bind(Name);
            Options.KeyNames["Graphics.FogDensityScale"] = "Fogginess";
            Options.KeyNames["Graphics.SkyStars"] = "Stars";
            Options.KeyNames["Graphics.LightShafts"] = "Sun Shafts";
            Options.KeyNames["Graphics.OceanLook"] = "Ocean Reflections & Caustics";
            // Haziness and SkyStars are not in this list because they are read on every SetEnv and
            // LateUpdate anyway.
            foreach (var o in new[] { FogScale, ShadowDistance, Clarity, Shafts })
                o.Changed += _ => { if (!applying) Apply(); };
            ShadowCascades.Changed += _ => { if (!applying) Apply(); };
            ShadowRes.Changed += _ => { if (!applying) Apply(); };
            // Rain re-tunes the weather particle fx (Tick below); no Apply needed.
            Rain.Changed += _ => RainFx.Dirty = true;
            Simplify151Once();
        }

        // One time (guarded by the internal Simplify151Once flag): while RainParticles
        // is still at its 100% default it is seeded from the old StormPerf.ParticleDensity
        // (clamped to 10 to 100), and stale saved values of removed keys are put back to
        // their old defaults. Every change and the number of other leftover keys from
        // removed graphics features are logged. On failure the flag stays off and it is
        // tried again next start.
        void Simplify151Once()
        {
            var b = Options.Bind(Name, "Simplify151Once", false,
                "Internal: 1.1.151 one-time graphics simplify done (listed in LogOutput as [Graphics] simplify 1.1.151)");
            if (b.Value) return;
            var log = new List<string>();
            var strays = 0;
            // applying keeps the Changed handlers from running Apply while values are rewritten
            // here.
            applying = true;
            try
            {
                // OrphanedEntries: BepInEx's dictionary of saved lines whose key
                // the active config no longer binds (removed settings).
                var p = AccessTools.Property(typeof(ConfigFile), "OrphanedEntries");
                // Without a config file or without the OrphanedEntries property, orphans stays
                // null and the step only sets its flag.
                var orphans = Options.Cfg != null
                    ? p?.GetValue(Options.Cfg) as Dictionary<ConfigDefinition, string>
                    : null;
                if (orphans != null)
                {
                    // Rain particles: only seeded while RainParticles is at its 100% default.
                    var pd = new ConfigDefinition("StormPerf", "ParticleDensity");
                    // Parsed with the invariant culture, so a saved "50.5" reads the same under
                    // any system locale. A RainParticles value the user already changed is never
                    // overwritten.
                    if (Mathf.Abs(Rain.Value - 100f) < 0.01f && orphans.TryGetValue(pd, out var pds)
                        && float.TryParse(pds, System.Globalization.NumberStyles.Float,
                           System.Globalization.CultureInfo.InvariantCulture, out var d))
                    {
                        // Example: a saved density of 5 is seeded as 10 and one of 150 as 100.
                        d = Mathf.Clamp(d, 10f, 100f);
                        if (Mathf.Abs(d - Rain.Value) > 0.01f)
                        {
                            log.Add("Graphics.RainParticles: " + Rain.Value + " -> " + d
                                + " (from StormPerf.ParticleDensity)");
                            Rain.Value = d;
                        }
                    }
                    // Stale values on removed keys go back to their old defaults
                    foreach (var (s, k, d0) in removed)
                    {
                        var def = new ConfigDefinition(s, k);
                        if (!orphans.TryGetValue(def, out var v)) continue;
                        // Values equal to the old default, ignoring case and surrounding spaces,
                        // are left alone and not logged.
                        if (string.Equals(v?.Trim(), d0, StringComparison.OrdinalIgnoreCase)) continue;
                        log.Add(s + "." + k + ": " + v + " -> " + d0 + " (removed)");
                        // Writing the old default into OrphanedEntries makes the next Save write
                        // that value back to the file for the removed key.
                        orphans[def] = d0;
                    }
                    // Strays are leftover keys in these three sections that the removed list does
                    // not name; they are only counted for the log.
                    foreach (var kv in orphans)
                        if ((kv.Key.Section == "Graphics" || kv.Key.Section == "TreePerf"
                            || kv.Key.Section == "StormPerf")
                            && Array.FindIndex(removed, r => r.Section == kv.Key.Section
                                && r.Key == kv.Key.Key) < 0) strays++;
                }
                // The flag is set before the Save so the same Save persists it along with the
                // reset values.
                b.Value = true;
                try { Options.Cfg?.Save(); } catch { }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("[Graphics] simplify 1.1.151 failed (will retry next start): " + ex.Message);
                // On failure the flag goes back to false so the whole step runs again on the next
                // start.
                b.Value = false;
            }
            finally { applying = false; }
            Plugin.Log.LogInfo("[Graphics] simplify 1.1.151 applied once (" + log.Count + " change(s)): "
                + (log.Count == 0 ? "nothing to reset" : string.Join("; ", log.ToArray()))
                + (strays > 0 ? ". " + strays + " other saved key(s) from removed graphics features are no longer used" : "")
                + ". View distance is the game's own Settings › Graphics › Level of Detail");
        }

        public override IEnumerable<Type> PatchClasses()
        {
            foreach (var t in base.PatchClasses()) yield return t;
        }

        static bool on;
        static bool applying;
        // the game's values, captured before our first/each apply (restored when off)
        static bool haveQuality;
        static float bShadow;
        static int bCasc;
        static ShadowResolution bRes;
        static AnisotropicFiltering bAniso;
        static float nextTexTry;
        // Ground texture mip bias (Clarity), restored on toggle off
        static readonly Dictionary<Texture, float> texBase = new Dictionary<Texture, float>();

        protected override void OnEnable()
        {
            // on must be set before Apply, which returns at once while it is false.
            on = true;
            GraphicsSettingsManager.GraphicsSettingsChanged += OnGameGraphics;
            // Marks the rain particles for a rescale on the next camera tick.
            RainFx.Dirty = true;
            Apply();
        }

        protected override void OnDisable()
        {
            on = false;
            GraphicsSettingsManager.GraphicsSettingsChanged -= OnGameGraphics;
            Restore();
        }

        // The game's graphics settings changed: re-read its shadow values as the
        // new base, then put ours back on top.
        static void OnGameGraphics()
        {
            // Clearing haveQuality makes the next Apply re-read the game's values as the new base.
            haveQuality = false;
            Apply();
        }

        static void CaptureQuality()
        {
            // Capturing only once per base matters: without the guard, the second Apply would read
            // back our own overrides as the game's values.
            if (haveQuality) return;
            bShadow = QualitySettings.shadowDistance;
            bCasc = QualitySettings.shadowCascades;
            bRes = QualitySettings.shadowResolution;
            bAniso = QualitySettings.anisotropicFiltering;
            haveQuality = true;
        }

        // Touches the game's own settings only where this module has an opinion
        // (0 keeps their values). Idempotent, safe to call whenever anything changed.
        internal static void Apply()
        {
            if (!on) return;
            try
            {
                CaptureQuality();
                // A zero option puts back the captured game value, so turning an option down to 0
                // undoes it without a toggle.
                QualitySettings.shadowDistance = ShadowDistance.Value > 0f ? ShadowDistance.Value : bShadow;
                QualitySettings.shadowCascades = ShadowCascades.Value > 0 ? ShadowCascades.Value : bCasc;
                // Option values 1 to 4 map to the enum's Low to Very High by subtracting one: 3
                // gives High.
                QualitySettings.shadowResolution = ShadowRes.Value > 0 ? (ShadowResolution)(ShadowRes.Value - 1) : bRes;
                QualitySettings.anisotropicFiltering = Clarity.Value > 0f ? AnisotropicFiltering.ForceEnable : bAniso;
                ApplyGroundTextures();
                Fx.Apply();
            }
            catch (Exception ex) { Plugin.Log.LogWarning("[Graphics] apply failed: " + ex.Message); }
        }

        static void Restore()
        {
            try { Sky.Restore(); } catch { }
            try { SkyFog.Restore(); } catch { }
            try { OceanLook.Restore(); } catch { }
            try { RainFx.Restore(); } catch { }
            try { Fx.Restore(); } catch { }
            try
            {
                if (haveQuality)
                {
                    QualitySettings.shadowDistance = bShadow;
                    QualitySettings.shadowCascades = bCasc;
                    QualitySettings.shadowResolution = bRes;
                    QualitySettings.anisotropicFiltering = bAniso;
                }
                foreach (var t in texBase)
                    if ((Object)t.Key != null) t.Key.mipMapBias = t.Value;
                texBase.Clear();
            }
            catch (Exception ex) { Plugin.Log.LogWarning("[Graphics] restore failed: " + ex.Message); }
            // Cleared even after a failed restore, so the next enable captures the game's values
            // afresh.
            haveQuality = false;
        }

        // Ground textures: at Clarity, the textures of the first terrain material
        // found get a lower mip bias (sharper in the distance). Retried while no
        // terrain is loaded yet.
        static void ApplyGroundTextures()
        {
            // With Clarity off and nothing changed yet, there is nothing to apply or undo.
            if (Clarity.Value <= 0f && texBase.Count == 0) return;
            foreach (var hm in Heightmap.GetAllHeightmaps())
            {
                var mr = hm != null ? hm.GetComponentInChildren<MeshRenderer>() : null;
                var mat = mr != null ? mr.sharedMaterial : null;
                if (mat == null) continue;
                foreach (var prop in mat.GetTexturePropertyNames())
                {
                    var tex = mat.GetTexture(prop);
                    if (tex == null) continue;
                    // Only the first-seen bias is kept, so repeated applies do not stack the
                    // offset.
                    if (!texBase.ContainsKey(tex)) texBase[tex] = tex.mipMapBias;
                    // Example: Clarity 1 lowers the bias by 0.75 and Clarity 0.5 by 0.375; Clarity
                    // 0 writes the base back.
                    tex.mipMapBias = texBase[tex] - 0.75f * Clarity.Value;
                }
                // Only the first heightmap that has a material is processed.
                return;
            }
        }

        static Camera MainCam()
        {
            var gc = GameCamera.instance;
            return gc != null ? gc.GetComponent<Camera>() : null;
        }

        // Something can strip the DepthNormals flag off the main camera; the water's
        // soft shore edge needs it. Put the flag back if we find it gone.
        static bool depthLogged;

        static void DepthGuard(Camera cam)
        {
            // Acts only when DepthNormals is missing; other depth modes on the camera are kept.
            if (cam == null || (cam.depthTextureMode & DepthTextureMode.DepthNormals) != 0) return;
            var was = cam.depthTextureMode;
            cam.depthTextureMode |= DepthTextureMode.DepthNormals;
            // Warned once per session, though the flag is put back each time it goes missing.
            if (depthLogged) return;
            depthLogged = true;
            Plugin.Log.LogWarning("[Graphics] main camera had lost the game's depth texture (" + was
                + "); DepthNormals put back (the water's soft shore edge needs it)");
        }

        // Sun shafts the game's own way: the rays live on the CameraEffects object as
        // a 'SunShafts' script, enabled per the game's own Sun shafts setting. We keep
        // that toggle and scale its 'sunShaftIntensity' by LightShafts.
        static class Fx
        {
            static Component shafts;              // the game's SunShafts script
            static object bShaftI;                // its intensity, captured from there
            static bool have;
            static CameraEffects forCe;           // the CameraEffects the lookup was made on

            static bool GameOn()
            {
                var mgr = GraphicsSettingsManager.Instance;
                if (mgr != null) return mgr.ActiveSettings.m_sunShafts;
                // without a GraphicsSettingsManager: keep whatever state it has
                return shafts != null && ((Behaviour)shafts).enabled;
            }

            public static void Apply()
            {
                var ce = CameraEffects.instance;
                if (ce == null) return;
                try
                {
                    // The lookup is redone when the CameraEffects instance changes, and the
                    // intensity is recaptured from the new script.
                    if (!have || ce != forCe)
                    {
                        forCe = ce;
                        shafts = ce.GetComponent("SunShafts");
                        // The base intensity is captured once per lookup, so each Apply multiplies
                        // the game's value and never a value already scaled.
                        if (shafts != null) bShaftI = Get(shafts, "sunShaftIntensity");
                        have = true;
                    }
                    if (shafts == null) return;
                    ((Behaviour)shafts).enabled = GameOn();
                    // Only a float intensity is scaled. Example: a base of 1.2 at LightShafts 0.3
                    // gives 0.36; LightShafts 0 keeps the factor at 1.
                    if (bShaftI is float bi)
                        Set(shafts, "sunShaftIntensity", bi * (Shafts.Value > 0f ? Shafts.Value : 1f));
                }
                catch (Exception ex) { Plugin.Log.LogWarning("[Graphics] sun shafts: " + ex.Message); }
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
                catch { }
                // Clearing the lookup makes the next Apply find the script and capture its
                // intensity again.
                have = false;
                shafts = null;
                bShaftI = null;
            }

            public static void OnGameCamera()
            {
                if (!on) return;
                Apply();
            }

            static object Get(object o, string n)
            {
                var t = o.GetType();
                var f = AccessTools.Field(t, n);
                // Fields are tried before properties; with neither, Get returns null and Set does
                // nothing.
                if (f != null) return f.GetValue(o);
                return AccessTools.Property(t, n)?.GetValue(o, null);
            }

            static void Set(object o, string n, object v)
            {
                var t = o.GetType();
                var f = AccessTools.Field(t, n);
                if (f != null) { f.SetValue(o, v); return; }
                AccessTools.Property(t, n)?.SetValue(o, v, null);
            }
        }

        // Rain and storm particles: the particle systems of every environment's
        // weather effects (and their sub-emitters), each scaled by the same factor
        // (RainParticles percent, default 100 = vanilla). Look and cost only; the
        // wet effect and weather are the game's own. Re-tunes when dirty or when a
        // new EnvMan appears.
        static class RainFx
        {
            public static bool Dirty = true;

            sealed class Orig
            {
                public float Rate, RateDist;
                public int Max;
                public float[] SubProb;
            }

            static readonly Dictionary<ParticleSystem, Orig> ps = new Dictionary<ParticleSystem, Orig>();
            static EnvMan seen;
            static float applied = -1f;

            public static void Tick()
            {
                var em = EnvMan.instance;
                if (em == null)
                {
                    // With no EnvMan, cached systems belong to an old scene and are dropped.
                    if (seen != null) { seen = null; ps.Clear(); applied = -1f; }
                    return;
                }
                if (em != seen) { seen = em; ps.Clear(); Dirty = true; }
                if (!Dirty) return;
                Dirty = false;
                // The factor is between 0.1 and 1.
                var f = Mathf.Clamp(Rain.Value, 10f, 100f) / 100f;
                // At 100% with nothing collected yet, nothing is collected or touched, so vanilla
                // stays untouched.
                if (f >= 0.999f && ps.Count == 0) return;
                // Originals are collected once per EnvMan, so every later scale starts from the
                // game's values and never compounds.
                if (ps.Count == 0) Collect(em);
                foreach (var kv in ps)
                {
                    var p = kv.Key;
                    var o = kv.Value;
                    if (p == null) continue;
                    var e = p.emission;
                    e.rateOverTimeMultiplier = o.Rate * f;
                    e.rateOverDistanceMultiplier = o.RateDist * f;
                    var m = p.main;
                    // Example: a cap of 1000 at 25% gives 250; a cap of 3 at 10% gives ceil(0.3) =
                    // 1, the floor that keeps every system able to emit.
                    m.maxParticles = Mathf.Max(1, Mathf.CeilToInt(o.Max * f));
                    var se = p.subEmitters;
                    // Bounded by both counts in case the sub-emitter list changed since the
                    // originals were captured.
                    for (int i = 0; i < o.SubProb.Length && i < se.subEmittersCount; i++)
                        se.SetSubEmitterEmitProbability(i, o.SubProb[i] * f);
                }
                // Logged only when the factor actually changes.
                if (Mathf.Abs(applied - f) > 0.001f)
                {
                    applied = f;
                    Plugin.Log.LogInfo("[Graphics] rain particles at " + (f * 100f).ToString("0")
                        + "% (" + ps.Count + " weather particle system(s))");
                }
            }

            static void Collect(EnvMan em)
            {
                foreach (var env in em.m_environments)
                {
                    if (env?.m_psystems == null) continue;
                    foreach (var go in env.m_psystems)
                    {
                        if (go == null) continue;
                        // The true argument includes inactive children, so systems of weathers not
                        // showing now are captured too.
                        foreach (var p in go.GetComponentsInChildren<ParticleSystem>(true))
                        {
                            // A system reachable from more than one environment is captured only
                            // once, with its untouched values.
                            if (p == null || ps.ContainsKey(p)) continue;
                            var se = p.subEmitters;
                            var o = new Orig
                            {
                                Rate = p.emission.rateOverTimeMultiplier,
                                RateDist = p.emission.rateOverDistanceMultiplier,
                                Max = p.main.maxParticles,
                                SubProb = new float[se.subEmittersCount],
                            };
                            for (int i = 0; i < o.SubProb.Length; i++)
                                o.SubProb[i] = se.GetSubEmitterEmitProbability(i);
                            ps[p] = o;
                        }
                    }
                }
            }

            public static void Restore()
            {
                foreach (var kv in ps)
                {
                    var p = kv.Key;
                    var o = kv.Value;
                    if (p == null) continue;
                    var e = p.emission;
                    e.rateOverTimeMultiplier = o.Rate;
                    e.rateOverDistanceMultiplier = o.RateDist;
                    var m = p.main;
                    m.maxParticles = o.Max;
                    var se = p.subEmitters;
                    for (int i = 0; i < o.SubProb.Length && i < se.subEmittersCount; i++)
                        se.SetSubEmitterEmitProbability(i, o.SubProb[i]);
                }
                ps.Clear();
                applied = -1f;
                // Dirty is set so that a later enable rescales from freshly collected originals.
                Dirty = true;
            }
        }

        // Stars: a single pre-built dome (2 000 textured quads with vertex colours),
        // placed at the camera and scaled inside the far clip. Cloud opacity dims
        // them by up to half; twinkle varies the vertex colours every third frame;
        // the pinpoint size is refit when the camera's per-pixel angle changes.
        // Hidden when the stars are off or the night is gone.
        static class Sky
        {
            static readonly int sOpacity = Shader.PropertyToID("_Opacity");
            static readonly int sSunFog = Shader.PropertyToID("_SunFogColor");
            static float night, cloudAlpha;
            static GameObject dome;
            static Material mat;
            static Mesh mesh;
            static Texture2D starTex;
            const int StarCount = 2000;
            // per star, on the dome: unit direction, tangent basis, size in pixels, twinkle parameters
            static Vector3[] sDir, sR, sU;
            static Vector3[] verts;
            static float[] sPx, sPhase, sSpeed, sTw;
            static Color32[] sBase, cols;
            static int twFrame;
            static float fitFor = -1f;
            static Material queueFor;            // the cloud dome material the queue was last set above

            public static void AfterEnv(EnvMan em, float nightInt, float morning, float evening)
            {
                cloudAlpha = em.m_clouds != null && em.m_clouds.material != null
                    ? em.m_clouds.material.GetFloat(sOpacity) : 0f;
                // Haziness = how strongly the horizon takes on the sun's haze colour:
                // the sun fog colour is moved toward (0) or away from (2) the plain
                // fog colour, clamped at zero per channel.
                var h = GraphicsModule.Haziness.Value;
                if (Mathf.Abs(h - 1f) > 0.001f)
                {
                    var fogC = RenderSettings.fogColor;
                    var v = (Vector4)Shader.GetGlobalColor(sSunFog);
                    var hazeC = (Color)v;
                    // Haziness moves the sun fog colour along the line from the fog colour: h 0
                    // gives the fog colour, h 2 gives twice the haze colour minus the fog colour.
                    // Example, one channel: fog 0.5 and haze 0.7 at h 2 give 0.9; haze 0.2 gives
                    // -0.1, clamped to 0.
                    var outC = fogC + (hazeC - fogC) * h;
                    outC.r = Mathf.Max(0f, outC.r);
                    outC.g = Mathf.Max(0f, outC.g);
                    outC.b = Mathf.Max(0f, outC.b);
                    Shader.SetGlobalColor(sSunFog, outC);
                }
                // Dawn and dusk add 35% of their intensity. Example: night 0.5 and morning 0.4
                // give 0.64, capped at 1.
                night = Mathf.Clamp01(nightInt + 0.35f * (morning + evening));
            }

            static void BuildDome()
            {
                // A fixed seed draws the same sky every time the dome is built.
                var rnd = new System.Random(1234);
                int count = StarCount;
                sDir = new Vector3[count];
                sR = new Vector3[count];
                sU = new Vector3[count];
                sPx = new float[count];
                sPhase = new float[count];
                sSpeed = new float[count];
                sTw = new float[count];
                sBase = new Color32[count];
                verts = new Vector3[count * 4];
                cols = new Color32[count * 4];
                var uvs = new Vector2[count * 4];
                var tris = new int[count * 6];
                for (int i = 0; i < count; i++)
                {
                    Vector3 d;
                    // Rejection sampling inside the unit sphere with y of at least 0.04 keeps
                    // every star above the horizon (normalised y at least 0.04, about 2.3
                    // degrees). The lower bound keeps Normalize away from near-zero vectors.
                    do { d = new Vector3((float)rnd.NextDouble() * 2f - 1f, 0.04f + (float)rnd.NextDouble() * 0.96f, (float)rnd.NextDouble() * 2f - 1f); }
                    while (d.sqrMagnitude < 0.01f || d.sqrMagnitude > 1f);
                    d.Normalize();
                    var r = Vector3.Cross(d, Vector3.up);
                    // At the zenith the cross product with up vanishes, so a fixed right vector is
                    // used there.
                    r = r.sqrMagnitude < 1e-4f ? Vector3.right : r.normalized;
                    var u = Vector3.Cross(r, d);
                    sDir[i] = d;
                    sR[i] = r;
                    sU[i] = u;
                    // a few very bright, some bright, the rest dimmer; size follows brightness
                    double bucket = rnd.NextDouble();
                    // About 0.6% of stars are at full brightness, 3.4% at 0.85 to 1, and the rest
                    // at 0.35 to 0.8, weighted toward dim by the product of two randoms.
                    float brightNorm = bucket < 0.006 ? 1f
                        : bucket < 0.04 ? 0.85f + 0.15f * (float)rnd.NextDouble()
                        : 0.35f + 0.45f * (float)(rnd.NextDouble() * rnd.NextDouble());
                    // Sizes in pixels: 4.8, 3.6, or 2.4 to 3.36 following brightness.
                    float px = bucket < 0.006 ? 4.8f
                        : bucket < 0.04 ? 3.6f
                        : 2.4f + 1.2f * brightNorm;
                    sPx[i] = px;
                    double c = rnd.NextDouble();
                    Color col = c < 0.12 ? new Color(0.78f, 0.86f, 1f)
                        : c < 0.20 ? new Color(1f, 0.92f, 0.78f)
                        : c < 0.24 ? new Color(1f, 0.80f, 0.66f)
                        : new Color(0.96f, 0.97f, 1f);
                    sBase[i] = (Color32)new Color(col.r * brightNorm, col.g * brightNorm, col.b * brightNorm, 1f);
                    sPhase[i] = (float)rnd.NextDouble() * 6.2832f;
                    sSpeed[i] = 1.2f + (float)rnd.NextDouble() * 2.6f;
                    // Example: a star at the zenith (y 1) twinkles by up to 12%, one at y 0.04 by
                    // up to about 33%.
                    sTw[i] = 0.12f + 0.22f * (1f - d.y); // less twinkle overhead, more toward the horizon
                    int v = i * 4;
                    uvs[v] = new Vector2(0f, 0f);
                    uvs[v + 1] = new Vector2(1f, 0f);
                    uvs[v + 2] = new Vector2(1f, 1f);
                    uvs[v + 3] = new Vector2(0f, 1f);
                    int t6 = i * 6;
                    // two triangles per quad
                    tris[t6] = v; tris[t6 + 1] = v + 2; tris[t6 + 2] = v + 1;
                    tris[t6 + 3] = v; tris[t6 + 4] = v + 3; tris[t6 + 5] = v + 2;
                    for (int k = 0; k < 4; k++) cols[v + k] = sBase[i];
                }
                // Resetting fitFor makes the following Fit lay out every quad; 0.0025 is only a
                // starting pixel angle until the first Late refits it.
                fitFor = -1f;
                Fit(0.0025f);
                mesh = new Mesh { name = "HF_Stars" };
                mesh.vertices = verts;
                mesh.uv = uvs;
                mesh.colors32 = cols;
                mesh.triangles = tris;
                // The dome has radius 1 and the quads reach a little past it; a cube of side 4
                // covers them with margin, and the bounds scale with the transform.
                mesh.bounds = new Bounds(Vector3.zero, Vector3.one * 4f);
                // Vertices and colours are rewritten at run time by Fit and Twinkle.
                mesh.MarkDynamic();
                // round soft point: white with a smooth alpha falloff
                const int TexSize = 16;
                var t = new Texture2D(TexSize, TexSize, TextureFormat.RGBA32, false) { name = "HF_StarPoint" };
                t.wrapMode = TextureWrapMode.Clamp;
                t.filterMode = FilterMode.Bilinear;
                starTex = t;
                var px2 = new Color32[TexSize * TexSize];
                for (int y = 0; y < TexSize; y++)
                    for (int x = 0; x < TexSize; x++)
                    {
                        // full alpha near the centre, smooth fade to zero at 62 percent
                        // of the half size
                        float dx = (x + 0.5f) / (TexSize * 0.5f) - 1f;
                        float dy = (y + 0.5f) / (TexSize * 0.5f) - 1f;
                        float rr = Mathf.Sqrt(dx * dx + dy * dy);
                        // Full alpha out to 0.32 of the half size, then a fade over 0.30 to zero
                        // at 0.62.
                        float z = Mathf.Clamp01((0.62f - rr) / 0.30f);
                        // Smoothstep, so the edge has no hard ring.
                        z = z * z * (3f - 2f * z);
                        px2[y * TexSize + x] = new Color32(255, 255, 255, (byte)Mathf.RoundToInt(z * 255f));
                    }
                starTex.SetPixels32(px2);
                // No mip update, and the CPU copy is released because the pixels are never read
                // again.
                starTex.Apply(false, true);
                dome = new GameObject("HF_StarDome");
                // Built once and kept across scene loads; Restore only hides it.
                UnityEngine.Object.DontDestroyOnLoad(dome);
                dome.AddComponent<MeshFilter>().sharedMesh = mesh;
                var mr = dome.AddComponent<MeshRenderer>();
                mr.shadowCastingMode = ShadowCastingMode.Off;
                mr.receiveShadows = false;
                mr.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
                mr.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;
                // Sprites/Default: unlit, textured, vertex colour
                mat = new Material(Shader.Find("Sprites/Default")) { mainTexture = starTex };
                mr.sharedMaterial = mat;
                queueFor = null; // force the ordering pass
                FixQueue();
            }

            // Re-lay pinpoints for a new per-pixel angle so their on-screen size stays
            // constant; skipped when it changed by less than 3 percent.
            static void Fit(float pixAngle)
            {
                // Refits are skipped for changes under 3%: at 0.001, a new angle of 0.00102 is
                // kept as is.
                if (fitFor > 0f && Mathf.Abs(pixAngle - fitFor) < fitFor * 0.03f) return;
                fitFor = pixAngle;
                for (int i = 0; i < sDir.Length; i++)
                {
                    // Half the quad size in dome units; since the dome is scaled by the far
                    // distance, a star keeps its pixel size at any distance.
                    float hs = 0.5f * sPx[i] * pixAngle;
                    var o = sDir[i];
                    var a = sR[i] * hs;
                    var b = sU[i] * hs;
                    int v = i * 4;
                    verts[v] = o - a - b;
                    verts[v + 1] = o + a - b;
                    verts[v + 2] = o + a + b;
                    verts[v + 3] = o - a + b;
                }
                // Fit runs once before the mesh exists, during BuildDome.
                if (mesh != null)
                {
                    mesh.vertices = verts;
                    mesh.bounds = new Bounds(Vector3.zero, Vector3.one * 4f);
                }
            }

            static void Twinkle()
            {
                // Colours are rewritten only every third frame to keep the 8 000-vertex upload
                // down.
                if ((twFrame = twFrame + 1) % 3 != 0) return;
                float t = Time.time;
                int n = sBase.Length;
                for (int i = 0; i < n; i++)
                {
                    // The colour scale runs from 1 - sTw up to 1: a star with sTw 0.3 dims to 70%
                    // at its faintest.
                    float s = 1f - sTw[i] * (0.5f + 0.5f * Mathf.Sin(t * sSpeed[i] + sPhase[i])); // dims the colour
                    var b = sBase[i];
                    var c = new Color32((byte)(b.r * s), (byte)(b.g * s), (byte)(b.b * s), 255);
                    int v = i * 4;
                    cols[v] = c;
                    cols[v + 1] = c;
                    cols[v + 2] = c;
                    cols[v + 3] = c;
                }
                mesh.colors32 = cols;
            }

            // The dome's render queue goes just after the game's cloud dome material
            // (re-read when that material changes), 2999 without one.
            static void FixQueue()
            {
                var em = EnvMan.instance;
                var cm = em != null && em.m_clouds != null ? em.m_clouds.sharedMaterial : null;
                // The queue is set once per cloud dome material; a new material, or a queueFor
                // cleared by BuildDome, runs the pass and its log line again.
                if (mat == null || (cm != null && cm == queueFor)) return;
                int cq = cm != null ? cm.renderQueue : -1;
                // The queue rule in numbers: a cloud dome queue of 2000 or more gives that queue
                // plus one (3000 gives 3001), a lower queue or no cloud dome gives 2999, and the
                // result is always held within 2001 to 4999.
                mat.renderQueue = Mathf.Clamp(cq >= StarCount ? cq + 1 : 2999, 2001, 4999);
                if (cm != null) queueFor = cm;
                var sky = RenderSettings.skybox;
                Plugin.Log.LogInfo("[Graphics] stars: render queue " + mat.renderQueue + " (cloud dome "
                    + (cm != null ? cm.shader.name + " queue " + cq : "not found") + "; sky "
                    + (sky != null ? sky.shader.name + " queue " + sky.renderQueue : "none")
                    + "); shader " + mat.shader.name + ", no fog, pinpoints");
            }

            // Visibility = Stars x night x (1 - half the cloud opacity). The dome
            // follows the camera at 90 percent of the far clip (at most 2500 m), is
            // refit and twinkled, and the depth of field guard is held; hidden
            // (inactive) when faint.
            public static void Late(Camera cam)
            {
                if (cam == null) return;
                // Example: Stars 1 on a full night under full cloud gives 0.5.
                float alpha = GraphicsModule.SkyStars.Value * night * (1f - 0.5f * Mathf.Clamp01(cloudAlpha));
                if (alpha > 0.01f)
                {
                    if (dome == null) BuildDome();
                    if (!dome.activeSelf) dome.SetActive(true);
                    // each star a fixed size on screen: per-pixel angle from the camera's frustum
                    float farD = Mathf.Min(cam.farClipPlane * 0.9f, 2500f);
                    dome.transform.position = cam.transform.position;
                    dome.transform.localScale = Vector3.one * farD;
                    FixQueue();
                    // Per-pixel angle is 2 tan(fov/2) divided by the height in pixels, with the
                    // height held at 240 or more. Example: 60 degrees at 1080 px gives about
                    // 0.00107.
                    Fit(2f * Mathf.Tan(cam.fieldOfView * 0.5f * Mathf.Deg2Rad) / Mathf.Max(240, cam.pixelHeight));
                    Twinkle();
                    // tint from 0.9 at Stars 1 up to full white at Stars 2
                    float core = Mathf.Lerp(0.9f, 1f, Mathf.Clamp01(GraphicsModule.SkyStars.Value - 1f));
                    mat.color = new Color(core, core, core, Mathf.Clamp01(alpha));
                    // The depth of field guard is at full weight from a star alpha of 0.5.
                    DofGuard.Hold(cam, Mathf.Clamp01(alpha * 2f));
                }
                else
                {
                    // Below 0.01 the dome is hidden and the depth of field values go back.
                    if (dome != null && dome.activeSelf) dome.SetActive(false);
                    DofGuard.Release();
                }
            }

            public static void Restore()
            {
                if (dome != null) dome.SetActive(false);
                DofGuard.Release();
            }
        }

        // The game's depth of field with stars showing: the bokeh pass would smear
        // the pinpoints. While stars show, raise its 'dx11BokehThreshold' toward 10
        // and lower its 'maxBlurSize' toward 0.35 by the stars' weight, and put both
        // back when the stars fade or are off. The component is found by type name
        // and its fields by reflection.
        static class DofGuard
        {
            static Component dof;
            static Camera forCam;
            static FieldInfo fThr, fBlur;
            static float origThr, origBlur, lastW = -1f;
            static bool held, broken, logged;

            public static void Hold(Camera cam, float w)
            {
                if (broken) return;
                try
                {
                    // A different camera: the old camera's values go back first, then the new one
                    // is searched.
                    if (cam != forCam)
                    {
                        Release();
                        forCam = cam;
                        dof = null;
                        foreach (var mb in cam.GetComponents<MonoBehaviour>())
                            if (mb != null && mb.GetType().Name == "DepthOfField") { dof = mb; break; }
                        if (dof != null)
                        {
                            var t = dof.GetType();
                            fThr = t.GetField("dx11BokehThreshold");
                            fBlur = t.GetField("maxBlurSize");
                            // Both fields are needed; if either is missing the guard leaves this
                            // camera alone.
                            if (fThr == null || fBlur == null) dof = null;
                        }
                    }
                    if (dof == null) return;
                    // The originals are read on the first Hold after each Release, so values the
                    // game changes by day become the new base for the next night.
                    if (!held)
                    {
                        origThr = (float)fThr.GetValue(dof);
                        origBlur = (float)fBlur.GetValue(dof);
                        held = true;
                        if (!logged)
                        {
                            logged = true;
                            Plugin.Log.LogInfo("[Graphics] stars: depth of field kept off the stars at night (bokeh threshold "
                                + origThr.ToString("0.##") + " -> 10, far blur " + origBlur.ToString("0.##") + " -> "
                                + Mathf.Min(origBlur, 0.35f).ToString("0.##") + "); the game's values return by day");
                        }
                    }
                    // Changes in weight under 0.02 are skipped to avoid a reflection write every
                    // frame.
                    if (Mathf.Abs(w - lastW) < 0.02f) return;
                    lastW = w;
                    // Lerp toward max(original, 10) and min(original, 0.35), so the threshold is
                    // never lowered and the blur never raised. At w 0 the game's values stand; at
                    // w 1 the targets apply fully.
                    fThr.SetValue(dof, Mathf.Lerp(origThr, Mathf.Max(origThr, 10f), w));
                    fBlur.SetValue(dof, Mathf.Lerp(origBlur, Mathf.Min(origBlur, 0.35f), w));
                }
                catch (Exception ex)
                {
                    // Any failure, including a field that is not a float, turns the guard off for
                    // the rest of the session.
                    broken = true;
                    Plugin.Log.LogWarning("[Graphics] stars: depth of field guard off: " + ex.Message);
                    Release();
                }
            }

            public static void Release()
            {
                // Release without a Hold is a no-op, so it can be called every frame the stars are
                // hidden.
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
                catch { }
            }
        }

        // Sky fog: rescale the sky and cloud materials' own fog / haze floats, found
        // by name on the live material. Fogginess scales the fog floats (distance
        // floats inversely; cloud floats only above 1) and the distant fog emitters'
        // particle caps (down to half); Haziness scales the sky's haze / horizon
        // floats. Re-scans every 2 seconds; both knobs at 1 = everything restored.
        static class SkyFog
        {
            sealed class Prop
            {
                public Material M;
                public int Id;
                public string Name;
                public float Base, Last;
                public float MinScale; // clouds: only scaled above 1.0
                public bool Inverse, Haze;
            }

            static readonly List<Prop> props = new List<Prop>();
            static readonly HashSet<Material> seenMats = new HashSet<Material>();
            static readonly Dictionary<DistantFogEmitter, int> emitters = new Dictionary<DistantFogEmitter, int>();
            static float lastFog = 1f, lastHaze = 1f, nextScan;
            internal static bool Broken;
            const float MinFogBanks = 0.5f; // the distant banks may be held no lower

            public static void Tick()
            {
                if (Broken) return;
                var fog = Mathf.Clamp(GraphicsModule.FogScale.Value, 0.05f, 2f);
                var haze = Mathf.Clamp(GraphicsModule.Haziness.Value, 0f, 2f);
                bool changed = Mathf.Abs(fog - lastFog) > 0.0005f || Mathf.Abs(haze - lastHaze) > 0.0005f;
                // With both knobs at 1, everything touched is put back and scanning stops, so the
                // vanilla look costs nothing per frame.
                if (Mathf.Abs(fog - 1f) < 0.001f && Mathf.Abs(haze - 1f) < 0.001f)
                {
                    if (props.Count > 0 || emitters.Count > 0) Restore();
                    lastFog = fog;
                    lastHaze = haze;
                    return;
                }
                // Unscaled time keeps the 2 second rescan running while the game is paused.
                // Forcing changed after a scan makes new material instances get the current scale
                // at once.
                if (Time.unscaledTime >= nextScan)
                {
                    nextScan = Time.unscaledTime + 2f;
                    Scan();
                    changed = true; // catch material instances that appeared
                }
                if (!changed) return;
                lastFog = fog;
                lastHaze = haze;
                for (int i = props.Count - 1; i >= 0; i--)
                {
                    var p = props[i];
                    if (p.M == null) { props.RemoveAt(i); continue; }
                    float cur = p.M.GetFloat(p.Id);
                    // A live value that differs from the one last written means the game set it,
                    // so it becomes the new base; without this the next write would undo the
                    // game's change.
                    if (Mathf.Abs(cur - p.Last) > 1e-5f) p.Base = cur; // the game changed it: retake as base
                    // Cloud floats carry a MinScale of 1, so Fogginess below 1 leaves them at
                    // their base and only values above 1 scale them.
                    float scale = p.Haze ? haze : Mathf.Max(fog, p.MinScale);
                    // Distance-like floats are divided so that less fog pushes them further out: a
                    // base of 500 at Fogginess 0.5 becomes 1000. The 0.05 floor keeps a zero
                    // Haziness from dividing by zero (at most 20 times the base).
                    float want = p.Inverse ? p.Base / Mathf.Max(0.05f, scale) : p.Base * scale;
                    if (Mathf.Abs(want - cur) > 1e-6f) p.M.SetFloat(p.Id, want);
                    p.Last = want;
                }
                // distant fog emitter particle caps, scaled by Fogginess down to MinFogBanks
                foreach (var kv in emitters)
                    if (kv.Key != null)
                        kv.Key.m_particles = Mathf.Max(0, Mathf.RoundToInt(kv.Value * Mathf.Max(fog, MinFogBanks)));
            }

            static void Scan()
            {
                foreach (var em in UnityEngine.Object.FindObjectsByType<DistantFogEmitter>(FindObjectsSortMode.None))
                {
                    if (em != null && !emitters.ContainsKey(em))
                    {
                        emitters[em] = em.m_particles;
                        Plugin.Log.LogInfo("[Graphics] fog: distant fog emitter '" + em.name + "' cap " + em.m_particles
                            + " particles, x Fogginess (at least x " + MinFogBanks.ToString("0.#")
                            + ": keeps the far shoreline soft)");
                    }
                }
                // Iterating over a copy of the keys, because removing from emitters while
                // enumerating it would throw.
                foreach (var gone in new List<DistantFogEmitter>(emitters.Keys))
                    if (gone == null) emitters.Remove(gone);
                var em2 = EnvMan.instance;
                Consider(RenderSettings.skybox, "sky", true);
                if (em2 != null && em2.m_clouds != null)
                    Consider(em2.m_clouds.sharedMaterial, "clouds", false);
                // Destroyed materials are pruned only once the set grows past 512 entries.
                if (seenMats.Count > 512)
                    seenMats.RemoveWhere(m => m == null);
            }

            static readonly HashSet<string> logged = new HashSet<string>();

            static void Consider(Material m, string what, bool hazeOk)
            {
                // seenMats.Add makes each material considered once until Restore clears the set;
                // without it every scan would add duplicate Props for the same float.
                if (m == null || m.shader == null || !seenMats.Add(m)) return;
                var sh = m.shader;
                var seen = new List<string>();
                for (int i = 0; i < sh.GetPropertyCount(); i++)
                {
                    var ty = sh.GetPropertyType(i);
                    if (ty != UnityEngine.Rendering.ShaderPropertyType.Float && ty != UnityEngine.Rendering.ShaderPropertyType.Range) continue;
                    string name = sh.GetPropertyName(i);
                    string ln = name.ToLowerInvariant();
                    bool fog = ln.Contains("fog");
                    bool hz = hazeOk && !fog && (ln.Contains("haze") || ln.Contains("horizon"));
                    if (!fog && !hz) continue;
                    // Names for colours, textures, toggles, modes and shore or edge shaping are
                    // skipped so that only plain fog or haze amounts get scaled.
                    if (ln.Contains("depth") || ln.Contains("shore") || ln.Contains("foam")
                        || ln.Contains("edge") || ln.Contains("fade") || ln.Contains("soft")
                        || ln.Contains("color") || ln.Contains("colour") || ln.Contains("tex")
                        || ln.Contains("toggle") || ln.Contains("enable") || ln.Contains("mode")) continue;
                    // Floats with height in the name shape the horizon blend and are listed in the
                    // log but never scaled.
                    if (ln.Contains("height")) { seen.Add(name + " kept (horizon blend shape)"); continue; }
                    int id = Shader.PropertyToID(name);
                    float v = m.GetFloat(id);
                    // Names holding start, dist, end, far or range count as distances and are
                    // scaled inversely.
                    bool inv = ln.Contains("start") || ln.Contains("dist") || ln.Contains("end") || ln.Contains("far") || ln.Contains("range");
                    bool hidden = what == "clouds";
                    props.Add(new Prop { M = m, Id = id, Name = name, Base = v, Last = v, Inverse = inv, Haze = hz,
                        MinScale = hidden ? 1f : 0f });
                    seen.Add(name + "=" + v.ToString("0.####") + (inv ? " (distance: / setting)" : hz ? " (x Haziness)" : hidden ? " (x Fogginess above 1 only: soft cloud rim)" : " (x Fogginess)"));
                }
                // One log line per material kind and shader name, however many instances show up.
                if (logged.Add(what + "|" + sh.name))
                    Plugin.Log.LogInfo("[Graphics] fog: " + what + " material '" + m.name + "' shader " + sh.name
                        + " queue " + m.renderQueue + ": " + (seen.Count > 0 ? string.Join(", ", seen.ToArray())
                            : "no fog/haze floats (only the fog density applies)"));
            }

            public static void Restore()
            {
                foreach (var p in props)
                    if (p.M != null) p.M.SetFloat(p.Id, p.Base);
                foreach (var kv in emitters)
                    if (kv.Key != null) kv.Key.m_particles = kv.Value;
                props.Clear();
                // Clearing seenMats lets the next scan capture the materials again with fresh
                // bases.
                seenMats.Clear();
                emitters.Clear();
                lastFog = lastHaze = 1f;
                // Restore also lifts Broken, so turning the module off and on retries a sky fog
                // pass that failed.
                Broken = false;
            }
        }

        [HarmonyPatch]
        static class Patches
        {
            // The game reapplies its quality settings: re-read its values, put ours back on top
            [HarmonyPostfix, HarmonyPatch(typeof(GraphicsSettingsManager), "ApplyQualitySettings")]
            static void AfterQuality()
            {
                if (!on) return;
                haveQuality = false; // the game's values may have changed
                Apply();
            }

            // A new game camera: put ours back on top
            [HarmonyPostfix, HarmonyPatch(typeof(GameCamera), "Awake")]
            static void CamAwake()
            {
                if (on) Apply();
            }

            // The game's camera effects settings were applied: our sun shafts state
            // and intensity go back on top after them.
            [HarmonyPostfix, HarmonyPatch(typeof(CameraEffects), "ApplySettings")]
            static void CamFx()
            {
                Fx.OnGameCamera();
            }

            // Fog: the game refreshes its weather fog every EnvMan.SetEnv; we
            // rescale the final density at the same point and update the sky.
            [HarmonyPostfix, HarmonyPatch(typeof(EnvMan), "SetEnv")]
            static void Fog(EnvMan __instance, float dayInt, float nightInt, float morningInt, float eveningInt)
            {
                if (!on) return;
                // The density the game set in this SetEnv is scaled in place; at 1 it is left
                // alone.
                if (Mathf.Abs(FogScale.Value - 1f) > 0.001f)
                    RenderSettings.fogDensity *= FogScale.Value;
                try { Sky.AfterEnv(__instance, nightInt, morningInt, eveningInt); }
                catch (Exception ex) { Plugin.Log.LogWarning("[Graphics] sky: " + ex.Message); }
            }

            // After the game camera's LateUpdate: the stars, the sky fog, the depth
            // texture guard, the ocean look and the rain particle pass.
            [HarmonyPostfix, HarmonyPatch(typeof(GameCamera), "LateUpdate")]
            static void Late()
            {
                if (!on) return;
                var cam = MainCam();
                // Star errors are swallowed so one bad frame cannot stop the rest of this pass.
                try { Sky.Late(cam); } catch { }
                try { SkyFog.Tick(); }
                catch (Exception ex)
                {
                    Plugin.Log.LogWarning("[Graphics] sky fog: " + ex.Message);
                    // After a sky fog failure the pass stays off until its Restore runs.
                    SkyFog.Broken = true;
                }
                try { DepthGuard(cam); } catch { }
                try { OceanLook.Tick(cam); }
                catch (Exception ex) { Plugin.Log.LogWarning("[Graphics] ocean: " + ex.Message); }
                try { RainFx.Tick(); }
                catch (Exception ex) { Plugin.Log.LogWarning("[Graphics] rain particles: " + ex.Message); RainFx.Dirty = false; }
                // ground textures: retried every 5 seconds until terrain exists
                if (Clarity.Value > 0f && texBase.Count == 0 && Time.unscaledTime > nextTexTry)
                {
                    nextTexTry = Time.unscaledTime + 5f;
                    try { ApplyGroundTextures(); } catch { }
                }
            }
        }
    }
}
