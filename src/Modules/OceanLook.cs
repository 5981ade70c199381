/*
 * Adjusts the game's water look from a per-frame Tick that takes the current camera: it retunes
 * the two reflection probes, scales shoreline foam values on each instanced water material, and
 * drives one downward spotlight whose cookie cycles through an animated cell pattern. Each part
 * saves what it changes the first time it touches an object, so Restore can put the game's values
 * back when the master option turns off. Reflections and foam apply changes only when a dirty flag
 * is set or on a short timer. The caustic pattern is computed once on a background thread, and its
 * textures are built later on the main thread.
 */
using HarmonyLib;
using Ixrilio.Core;
using System;
using System.Collections.Generic;
using System.Threading;
using UnityEngine;
using UnityEngine.Rendering;

namespace Ixrilio.Modules
{
    // Ocean look: options on the game's own reflection probes, shoreline foam strength
    // of the game's water, and one small spotlight with an animated Worley cookie for
    // shallow seabed caustics. No shader pack, no extra full-screen pass.
    internal static class OceanLook
    {
        internal static ModOption<bool> Master, ReflSmooth, ReflHdr, Caustics;   // ReflSmooth no longer read: kept bound so the config file still loads
        internal static ModOption<float> Foam, CausticsStrength;
        internal static ModOption<int> ReflRes;
        /// <summary>
        /// True while changes may be applied; lets Restore run its work only once after the master
        /// option goes off.
        /// </summary>
        static bool on;

        // Water/sky reflections: the game's two probes get the chosen resolution, HDR,
        // a culling mask without small things and no probe shadows. Everything the probes
        // had is restored on disable.
        internal static void Bind(string mod)
        {
            Master = Options.Bind(mod, "OceanLook", true,
                "Ocean: sharper water/sky reflections, sunlit caustics in shallow water and shoreline foam (fine-tuning under Advanced). Off = the game's own water. No shader pack, no extra full-screen pass");
            ReflRes = Options.Bind(mod, "ReflectionResolution", 512,
                "Water/sky reflection size (0 = game setting). Higher = sharper reflections, GPU cost only", false, 0f, 2048f);
            ReflSmooth = Options.Bind(mod, "ReflectionSmooth", true,
                "No longer used (1.1.154): the reflection always updates the game's own way, because the split-over-frames update could leave square patches on the water");
            ReflHdr = Options.Bind(mod, "ReflectionHdr", false,
                "HDR reflections (brighter sun glints on water; slight look change)");
            Foam = Options.Bind(mod, "WaterFoam", 1f,
                "Shoreline foam strength of the game's water (1 = vanilla). No effect if the water shader has no foam strength", false, 0.5f, 2f);
            Caustics = Options.Bind(mod, "Caustics", true,
                "Sunlit caustics on shallow seabeds and under water (by day). One small spot light, no shader pack");
            CausticsStrength = Options.Bind(mod, "CausticsStrength", 0.5f, "Caustics brightness", false, 0f, 1f);

            // A change is applied on the next tick.
            ReflRes.Changed += _ => reflDirty = true;
            // ReflSmooth still marks the probes dirty, which only makes the next tick reapply the
            // same settings.
            ReflSmooth.Changed += _ => reflDirty = true;
            ReflHdr.Changed += _ => reflDirty = true;
            // foamDirty makes the next FoamTick skip its 0.25 second throttle.
            Foam.Changed += _ => foamDirty = true;
        }

        internal static void Tick(Camera cam)
        {
            // Tick is also the restore path, so turning the master option off takes effect on the
            // next tick.
            if (!Master.Value)
            {
                Restore();
                return;
            }
            on = true;
            // Each part runs in its own try so one failure leaves the others working; reflection
            // and caustic failures latch their broken flags, while a foam failure is swallowed and
            // retried on the next tick.
            try { Reflections(); } catch (Exception e) { Plugin.Log.LogWarning($"[Graphics] reflections: {e.Message}"); reflBroken = true; }
            try { FoamTick(); } catch { }
            try { CausticsTick(cam); } catch (Exception e) { Plugin.Log.LogWarning($"[Graphics] caustics off: {e.Message}"); causticsBroken = true; KillCaustics(); }
        }

        internal static void Restore()
        {
            if (!on) return;
            on = false;
            try { RestoreReflections(); } catch { }
            try { RestoreFoam(); } catch { }
            KillCaustics();
        }

        // ---------- reflections ----------

        sealed class ProbeOrig
        {
            /// <summary>
            /// Holds a probe's own values from before the first change, which RestoreReflections
            /// writes back.
            /// </summary>
            public int Res;
            public ReflectionProbeTimeSlicingMode Slice;
            public bool Hdr;
            public int Mask;
            public float Shadow;
        }
        // Layers left out of the reflection probes; names without a matching layer are skipped.
        static readonly string[] probeSkip = new[]
        {
            "character", "character_net", "character_ghost", "character_noenv",
            "character_trigger", "item", "effect", "smoke", "Default_small",
            "piece_nonsolid", "ragdoll", "hitbox", "viewblock", "UI", "Ignore Raycast",
        };

        /// <summary>
        /// Clears one bit per listed layer from the probe's original mask, so layers the game
        /// already left out stay out.
        /// </summary>
        static int ProbeMask(int orig)
        {
            int m = orig;
            foreach (var name in probeSkip)
            {
                int l = LayerMask.NameToLayer(name);
                if (l >= 0) m &= ~(1 << l);
            }
            return m;
        }
        /// <summary>
        /// Keyed by probe; entries are only added the first time a probe is seen, so a later
        /// reapply never saves modified values as originals.
        /// </summary>
        static readonly Dictionary<ReflectionProbe, ProbeOrig> probes = new Dictionary<ReflectionProbe, ProbeOrig>();
        /// <summary>
        /// The ReflectionUpdate instance the saved originals belong to; a new instance starts a
        /// fresh capture.
        /// </summary>
        static ReflectionUpdate reflFor;
        /// <summary>
        /// The last snapped resolution that was logged, so each distinct snap is reported once.
        /// </summary>
        static int reflSnapLogged = -1;
        static bool reflBroken, reflDirty = true;

        static void Reflections()
        {
            if (reflBroken) return;
            var ru = ReflectionUpdate.instance;
            if (ru == null) return;
            if (ru != reflFor)
            {
                // Probes of an earlier instance are dropped from the dictionary without being
                // restored.
                probes.Clear();
                reflFor = ru;
                reflDirty = true;
            }
            if (!reflDirty) return;
            reflDirty = false;
            foreach (var pb in new[] { ru.m_probe1, ru.m_probe2 })
            {
                if (pb == null) continue;
                if (!probes.TryGetValue(pb, out ProbeOrig orig))
                    probes[pb] = orig = new ProbeOrig { Res = pb.resolution, Slice = pb.timeSlicingMode, Hdr = pb.hdr, Mask = pb.cullingMask, Shadow = pb.shadowDistance };
                // A positive setting is clamped to 16..2048 and snapped to a power of two; for
                // example 600 becomes 512. Zero keeps the probe's own resolution.
                int res = ReflRes.Value > 0 ? Mathf.ClosestPowerOfTwo(Mathf.Clamp(ReflRes.Value, 16, 2048)) : orig.Res;
                if (ReflRes.Value > 0 && res != ReflRes.Value && res != reflSnapLogged)
                {
                    reflSnapLogged = res;
                    Plugin.Log.LogInfo($"[Graphics] ReflectionResolution {ReflRes.Value} applied as {res} (nearest power of two; the setting is kept)");
                }
                if (pb.resolution != res) pb.resolution = res;
                // Time slicing is always set back to the probe's original mode.
                var slice = orig.Slice;
                if (pb.timeSlicingMode != slice) pb.timeSlicingMode = slice;
                // The option can only add HDR; a probe that had HDR keeps it when the option is
                // off.
                bool hdr = ReflHdr.Value || orig.Hdr;
                if (pb.hdr != hdr) pb.hdr = hdr;
                int mask = ProbeMask(orig.Mask);
                if (pb.cullingMask != mask) pb.cullingMask = mask;
                // Shadow distance is always forced to 0 while the look is on; the original comes
                // back on restore.
                if (pb.shadowDistance != 0f) pb.shadowDistance = 0f;
            }
            Plugin.Log.LogInfo($"[Graphics] Ocean look reflections: {ru.m_probe1?.resolution} px, {ru.m_probe1?.timeSlicingMode}, hdr {ru.m_probe1?.hdr}, small things skipped, no probe shadows");
        }

        static void RestoreReflections()
        {
            // Destroyed probes are skipped; every entry is dropped afterwards, and the dirty flag
            // makes a later enable capture originals again.
            foreach (var kv in probes)
                if (kv.Key != null)
                {
                    kv.Key.resolution = kv.Value.Res;
                    kv.Key.timeSlicingMode = kv.Value.Slice;
                    kv.Key.hdr = kv.Value.Hdr;
                    kv.Key.cullingMask = kv.Value.Mask;
                    kv.Key.shadowDistance = kv.Value.Shadow;
                }
            probes.Clear();
            reflFor = null;
            reflDirty = true;
        }

        // ---------- shoreline foam ----------

        static readonly Dictionary<Material, float[]> foamTiles = new Dictionary<Material, float[]>();   // per instanced tile: the values it was born with
        /// <summary>
        /// Property ids found on the water shader; found once, then reused for all tiles.
        /// </summary>
        static int[] foamIds;
        static string foamList;
        /// <summary>
        /// foamNone is set when the shader has no matching property and stops all foam work; foamAt
        /// is the unscaled time of the next allowed run.
        /// </summary>
        static bool foamNone, foamDirty = true;
        static float foamAt;

        static Material WaterMaterial()
        {
            var list = WaterVolume.Instances;
            WaterVolume wv = list != null && list.Count > 0 ? list[0] : null;
            return wv != null && wv.m_waterSurface != null ? wv.m_waterSurface.sharedMaterial : null;
        }

        static Material CloudMaterial()
        {
            var env = EnvMan.instance;
            return env != null && env.m_clouds != null ? env.m_clouds.sharedMaterial : null;
        }

        // Foam strength properties are looked up on the water shader: float or range
        // properties named with "foam", leaving out textures, speeds and tiling.
        static void FoamTick()
        {
            // Runs at most four times a second unless a change marked it dirty.
            if (Time.unscaledTime < foamAt && !foamDirty) return;
            foamAt = Time.unscaledTime + 0.25f;
            foamDirty = false;
            var sources = WaterVolume.Instances;
            if (sources == null || sources.Count == 0) return;

            // The water shader is searched only once, on the first water material seen.
            if (foamIds == null)
            {
                Material m = WaterMaterial();
                if (m == null || m.shader == null) return;
                var ids = new List<int>();
                var names = new List<string>();
                Shader sh = m.shader;
                for (int i = 0; i < sh.GetPropertyCount(); i++)
                {
                    var t = sh.GetPropertyType(i);
                    var nm = sh.GetPropertyName(i);
                    if (t != ShaderPropertyType.Float && t != ShaderPropertyType.Range) continue;
                    if (nm.IndexOf("foam", StringComparison.OrdinalIgnoreCase) < 0) continue;
                    if (nm.IndexOf("tex", StringComparison.OrdinalIgnoreCase) >= 0) continue;
                    if (nm.IndexOf("speed", StringComparison.OrdinalIgnoreCase) >= 0) continue;
                    if (nm.IndexOf("tiling", StringComparison.OrdinalIgnoreCase) >= 0) continue;
                    ids.Add(Shader.PropertyToID(nm));
                    names.Add(nm);
                }
                foamIds = ids.ToArray();
                foamList = string.Join(", ", names);
                foamNone = foamIds.Length == 0;
                if (foamNone) Plugin.Log.LogInfo("[Graphics] WaterFoam: the game's water shader has no foam strength property; WaterFoam has no effect");
            }
            if (foamNone) return;

            // A factor within 0.001 of 1 counts as vanilla and puts back every tracked tile's
            // values.
            float k = Foam.Value;
            if (Mathf.Abs(k - 1f) < 0.001f)
            {
                if (foamTiles.Count > 0) RestoreFoam();
                return;
            }
            int before = foamTiles.Count;
            foreach (var wv in sources)
            {
                var rend = wv != null ? wv.m_waterSurface : null;
                var mat = rend != null ? rend.sharedMaterial : null;
                // Only per-renderer instances, whose names end in "(Instance)", are changed, which
                // leaves the shared material asset alone; tiles without the first foam property
                // are skipped.
                if (mat == null || !mat.name.EndsWith("(Instance)", StringComparison.Ordinal) || !mat.HasProperty(foamIds[0])) continue;
                // A tile's values are captured the first time it is seen, and every target is
                // computed from them, so repeated ticks do not compound the factor.
                if (!foamTiles.TryGetValue(mat, out float[] born))
                {
                    born = new float[foamIds.Length];
                    for (int i = 0; i < born.Length; i++) born[i] = mat.GetFloat(foamIds[i]);
                    foamTiles[mat] = born;
                }
                for (int i = 0; i < foamIds.Length; i++)
                {
                    // Example: a captured value of 0.8 at factor 1.5 targets 1.2; the write
                    // happens only when the current value differs by more than 0.0001.
                    float want = born[i] * k;
                    if (Mathf.Abs(mat.GetFloat(foamIds[i]) - want) > 0.0001f) mat.SetFloat(foamIds[i], want);
                }
            }
            // Logs once, when the first tile becomes tracked.
            if (before == 0 && foamTiles.Count > 0)
                Plugin.Log.LogInfo($"[Graphics] WaterFoam x{k:0.##} on every water tile ({foamList})");
            if (foamTiles.Count > 256)   // instanced tiles are recreated over a session; never let dead keys pile up
            {
                var dead = new List<Material>();
                // Destroyed materials compare equal to null through Unity's operator, which is how
                // dead keys are found.
                foreach (var kv in foamTiles) if (kv.Key == null) dead.Add(kv.Key);
                foreach (var m in dead) foamTiles.Remove(m);
            }
        }

        static void RestoreFoam()
        {
            // foamIds is set whenever tiles are tracked, since a tile is tracked only after the
            // property search.
            foreach (var kv in foamTiles)
                if (kv.Key != null)
                    for (int i = 0; i < foamIds.Length && i < kv.Value.Length; i++)
                        kv.Key.SetFloat(foamIds[i], kv.Value[i]);
            foamTiles.Clear();
            // Marks foam dirty so a later enable reapplies without waiting for the throttle.
            foamDirty = true;
        }

        // ---------- caustics ----------

        static GameObject cGo;
        /// <summary>
        /// The spotlight on cGo; both are created lazily and destroyed by KillCaustics.
        /// </summary>
        static Light cLight;
        static Texture2D[] frames;
        static byte[][] framePx;                 // precomputed; textures are made on the main thread
        /// <summary>
        /// Written by the worker thread and read on the main thread, hence volatile; it is set only
        /// after framePx holds every frame.
        /// </summary>
        static volatile bool genDone;
        static bool genStarted, causticsBroken;
        /// <summary>
        /// nextCheck is the unscaled time of the next shallow-water test; frameT is scaled time
        /// since the last cookie change.
        /// </summary>
        static float nextCheck, frameT;
        /// <summary>
        /// Result of the last shallow-water test, reused between checks.
        /// </summary>
        static bool want;
        static int frame;
        /// <summary>
        /// CN is the cookie size in pixels per side and CF the number of animation frames.
        /// </summary>
        const int CN = 256, CF = 16;
        static readonly int sOpacity = Shader.PropertyToID("_Opacity");

        static void CausticsTick(Camera cam)
        {
            // Any missing prerequisite or a latched failure removes the light and textures.
            if (!Caustics.Value || causticsBroken || cam == null || ZoneSystem.instance == null || EnvMan.instance == null)
            { KillCaustics(); return; }
            if (!genStarted)
            {
                genStarted = true;
                // Started once; a background thread so a failure or slow run does not block the
                // game.
                new Thread(Generate) { IsBackground = true, Name = "HF_Caustics" }.Start();
            }
            if (!genDone) return;
            if (frames == null)
            {
                frames = new Texture2D[CF];
                for (int i = 0; i < CF; i++)
                {
                    var t = new Texture2D(CN, CN, TextureFormat.Alpha8, false) { name = "HF_Caustics" + i };
                    t.wrapMode = TextureWrapMode.Clamp;
                    t.filterMode = FilterMode.Bilinear;
                    // Alpha8 uses one byte per pixel, matching each generated frame of CN by CN
                    // bytes.
                    t.LoadRawTextureData(framePx[i]);
                    // The second argument makes the texture non-readable, which drops the CPU-side
                    // copy.
                    t.Apply(false, true);
                    frames[i] = t;
                }
                framePx = null;   // bytes moved into GPU memory; nothing on the CPU side needs them again
            }

            float waterY = ZoneSystem.instance.m_waterLevel;
            Vector3 camp = cam.transform.position;
            Light sun = EnvMan.instance.m_dirLight;

            // cloud cover dims the caustics; no sun above the horizon means none at all
            float overcast = 0f;
            var cl = CloudMaterial();
            if (cl != null && cl.HasProperty(sOpacity)) overcast = Mathf.Clamp01(cl.GetFloat(sOpacity));
            // The sun counts only when enabled and pointing downward; its intensity becomes the
            // day factor, otherwise 0.
            float dayOff = sun != null && sun.enabled && sun.transform.forward.y < -0.05f ? sun.intensity : 0f;

            if (Time.unscaledTime >= nextCheck)
            {
                nextCheck = Time.unscaledTime + 0.25f;
                want = false;
                // Wanted only by day, with the camera within 50 m above or below the water, and
                // with at least one of five ground samples (the camera spot and 15 m along each
                // axis) more than 0.2 below the water level.
                if (dayOff > 0.05f && Mathf.Abs(camp.y - waterY) < 50f && WorldGenerator.instance != null)
                    foreach (var o in probeOffsets)
                        if (WorldGenerator.instance.GetHeight(camp.x + o.x, camp.z + o.y) < waterY - 0.2f)
                        { want = true; break; }
            }

            // Example: strength 0.5, sun intensity 1 and clear sky give 0.5 × 1.6 = 0.8; full
            // cloud opacity cuts that to 0.12.
            float k = CausticsStrength.Value * 1.6f * dayOff * (1f - overcast * 0.85f);
            if (!want || k <= 0.01f)
            {
                // Hidden rather than destroyed, so it can come back without rebuilding.
                if (cGo != null) cGo.SetActive(false);
                return;
            }
            if (cGo == null)
            {
                cGo = new GameObject("HF_Caustics");
                UnityEngine.Object.DontDestroyOnLoad(cGo);
                cLight = cGo.AddComponent<Light>();
                cLight.type = LightType.Spot;
                cLight.spotAngle = 120f;
                cLight.range = 40f;
                cLight.shadows = LightShadows.None;
                cLight.renderMode = LightRenderMode.ForcePixel;
                // A 120 degree spot pointing straight down from the water surface, lighting
                // only ground and static layers.
                cLight.cullingMask = LayerMask.GetMask("terrain", "static_solid", "Default", "Default_small", "piece");
                // A 90 degree turn about x points the spot straight down.
                cGo.transform.rotation = Quaternion.Euler(90f, 0f, 0f);
            }
            if (!cGo.activeSelf) cGo.SetActive(true);
            // Snapped to a 2 m grid; for example camera x 13.2 gives round(6.6) × 2 = 14.
            cGo.transform.position = new Vector3(Mathf.Round(camp.x / 2f) * 2f, waterY, Mathf.Round(camp.z / 2f) * 2f);
            cLight.color = sun != null ? sun.color : Color.white;
            cLight.intensity = k;
            frameT += Time.deltaTime;
            // Advances a frame every 1/20 s, so the 16 frames loop in 0.8 s; a missing cookie is
            // filled at once.
            if (frameT >= 1f / 20f || cLight.cookie == null)
            {
                frameT = 0f;
                frame = (frame + 1) % CF;
                cLight.cookie = frames[frame];
            }
        }

        static void KillCaustics()
        {
            if (cGo != null) UnityEngine.Object.Destroy(cGo);
            cGo = null;
            cLight = null;
            if (frames != null)
                foreach (var t in frames)
                    if (t) UnityEngine.Object.Destroy(t);
            frames = null;
            // Only when the bytes were already turned into textures are the flags reset; if
            // generation finished but textures were never built, the bytes are kept for reuse.
            if (genDone && framePx == null) { genDone = false; genStarted = false; }   // re-enable regenerates the cookie from scratch
        }

        static readonly Vector2[] probeOffsets = new[]
        {
            new Vector2(0f, 0f), new Vector2(15f, 0f), new Vector2(-15f, 0f), new Vector2(0f, 15f), new Vector2(0f, -15f),
        };

        /// <summary>
        /// Builds CF frames of an animated cell-edge pattern on the worker thread. A fixed seed
        /// gives the same pattern on every run. Each of the 6×6 jittered feature points moves on a
        /// small circle with its own phase, and one full circle spans the frames, so the last frame
        /// leads smoothly back to the first.
        /// </summary>
        static void Generate()
        {
            try
            {
                var rnd = new System.Random(4242);
                float[,] px = new float[6, 6], py = new float[6, 6], ph = new float[6, 6];
                for (int cy = 0; cy < 6; cy++)
                    for (int cx = 0; cx < 6; cx++)
                    {
                        px[cx, cy] = (float)rnd.NextDouble();
                        py[cx, cy] = (float)rnd.NextDouble();
                        ph[cx, cy] = (float)rnd.NextDouble() * 6.2832f;
                    }
                var bytesPerFrame = new byte[CF][];
                for (int f = 0; f < CF; f++)
                {
                    var pix = new byte[CN * CN];
                    float phase = f / (float)CF * 6.2832f;
                    for (int y = 0; y < CN; y++)
                    {
                        for (int x = 0; x < CN; x++)
                        {
                            float fx = x / (float)CN * 6f, fy = y / (float)CN * 6f;
                            int cxi = (int)fx, cyi = (int)fy;
                            float d1 = 9f, d2 = 9f;
                            for (int dyi = -1; dyi <= 1; dyi++)
                                for (int dxi = -1; dxi <= 1; dxi++)
                                {
                                    int ccx = cxi + dxi, ccy = cyi + dyi;
                                    // Cell indices wrap modulo 6, mapping −1 to 5, so neighbours
                                    // across the border use the points of the opposite side.
                                    int wx = ((ccx % 6) + 6) % 6, wy = ((ccy % 6) + 6) % 6;
                                    // Each point sits within 0.3 of its cell centre, then moves
                                    // 0.22 along its circle.
                                    float jx = ccx + 0.5f + (px[wx, wy] - 0.5f) * 0.6f, jy = ccy + 0.5f + (py[wx, wy] - 0.5f) * 0.6f;
                                    float a = ph[wx, wy];
                                    jx += 0.22f * (float)System.Math.Cos(phase + a);
                                    jy += 0.22f * (float)System.Math.Sin(phase + a);
                                    float dist = (float)System.Math.Sqrt((jx - fx) * (jx - fx) + (jy - fy) * (jy - fy));
                                    // Keeps the nearest and second-nearest distances among the 3×3
                                    // neighbouring cells.
                                    if (dist < d1) { d2 = d1; d1 = dist; }
                                    else if (dist < d2) d2 = dist;
                                }
                            // Example: equal distances (d2 − d1 = 0) give 1; a gap of 0.3125 or
                            // more gives 0; cubing narrows the bright lines.
                            float edge = System.Math.Max(0f, 1f - (d2 - d1) * 3.2f);   // 1 on cell borders -> thin bright web
                            edge = edge * edge * edge;
                            // round tile: falloff toward the rim kills the square hard edges
                            float ux = x / (CN - 1f) * 2f - 1f, uy = y / (CN - 1f) * 2f - 1f;
                            float rr = (float)System.Math.Sqrt(ux * ux + uy * uy);
                            // Full strength out to radius 0.6 of the tile, fading to zero at 0.95.
                            float fall = Mathf.Clamp01((0.95f - rr) / 0.35f);
                            // Cell interiors keep a 0.12 floor, about 31, and a border pixel near
                            // the centre reaches 255.
                            pix[y * CN + x] = (byte)Mathf.Clamp(Mathf.RoundToInt((0.12f + 0.88f * edge) * fall * 255f), 0, 255);
                        }
                    }
                    bytesPerFrame[f] = pix;
                }
                framePx = bytesPerFrame;
                genDone = true;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"[Graphics] caustics pattern failed: {e.Message}");
                // genDone stays false, and the latched flag makes the next CausticsTick clean up.
                causticsBroken = true;
            }
        }
    }
}
