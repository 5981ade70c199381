/*
 * Tunes a hearth's lights and particle systems, and moves effect materials into a render queue set
 * relative to a mask queue by swapping in cached clones. Tune keeps the strongest light as a
 * shadowed point light with a generated cube cookie, and caps or strips the particle systems.
 * QueueBelowMask swaps in clones for the materials that HoldFxRules.NeedsClone picks and can
 * record the originals for Restore to put back. SetInside later re-queues every live clone when
 * the camera goes in or out, so all of these methods share the static caches below.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;

namespace Ixrilio.Modules.Knarr
{
    internal static class FireFx
    {
        /// <summary>
        /// One clone per (source material, mask queue) pair, reused across calls and renderers.
        /// </summary>
        private static readonly Dictionary<(Material, int), Material> s_cache = new();
        /// <summary>
        /// Lets NeedsClone recognise a material that is already one of these clones.
        /// </summary>
        private static readonly HashSet<Material> s_isClone = new();
        /// <summary>
        /// Original trail materials, filled only when the caller passes an orig dictionary, and
        /// read back by Restore.
        /// </summary>
        private static readonly Dictionary<ParticleSystemRenderer, Material> s_trailOrig = new();
        /// <summary>
        /// Labels other than "hearth" that have already logged once.
        /// </summary>
        private static readonly HashSet<string> s_logged = new();
        // Active clones + the base queue each was made for (mask - 1).
        private static readonly List<(Material m, int q)> s_clones = new();
        /// <summary>
        /// Built once by Cookie and reused by every later Tune.
        /// </summary>
        private static Cubemap s_cookie;
        private static int s_insideW; // the shell-path water rank while a hold camera is inside; 0 outside
        private static int s_shellW;

        internal static void Tune(GameObject hearth, Transform ship, Vector3 mouthWorld)
        {
            if (hearth == null)
            {
                return;
            }
            bool cookie = SystemInfo.graphicsDeviceType != GraphicsDeviceType.Null;
            // Strongest light first, inactive children included; intensity 2 with range 10 (score
            // 20) outranks intensity 3 with range 5 (score 15).
            List<Light> lights = hearth.GetComponentsInChildren<Light>(true)
                .OrderByDescending(l => l.intensity * l.range)
                .ToList();
            int flames = 0;
            int sparks = 0;
            int other = 0;
            if (lights.Count > 0)
            {
                // Only the top light survives; the rest are disabled, not destroyed.
                Light keep = lights[0];
                for (int i = 1; i < lights.Count; i++)
                {
                    lights[i].enabled = false;
                }
                keep.type = LightType.Point;
                keep.range = 16f;
                keep.color = new Color(1f, 0.58f, 0.27f);
                keep.shadows = LightShadows.Soft;
                keep.shadowNearPlane = 0.3f;
                keep.shadowBias = 0.05f;
                keep.shadowNormalBias = 0.4f;
                keep.transform.position = mouthWorld;
                // The cookie is bright towards local +Z, so this rotation points the lit side
                // along the ship's forward axis.
                keep.transform.rotation = ship.rotation;
                // Without a graphics device there is nothing to render, so the cookie texture is
                // not built.
                if (cookie)
                {
                    keep.cookie = Cookie();
                }
                // Reuses an existing LightLod component and adds one only when none exists.
                LightLod lod = keep.GetComponent<LightLod>() ?? keep.gameObject.AddComponent<LightLod>();
                lod.m_lightLod = true;
                lod.m_lightDistance = 40f;
                lod.m_shadowLod = true;
                lod.m_shadowDistance = 20f;
            }
            foreach (ParticleSystem ps in hearth.GetComponentsInChildren<ParticleSystem>(true))
            {
                string pname = ps.gameObject.name.ToLowerInvariant();
                // Spark wins over flame, so "fire_embers" counts as a spark. Names matching
                // neither, such as smoke, keep their simulation space and particle limit.
                bool spark = pname.Contains("spark") || pname.Contains("ember");
                bool flame = !spark && (pname.Contains("flame") || pname.Contains("fire"));
                ParticleSystem.MainModule main = ps.main;
                if (spark || flame)
                {
                    main.simulationSpace = ParticleSystemSimulationSpace.Local;
                }
                if (spark)
                {
                    // Only lowers the limit; a system already at 20 stays at 20.
                    main.maxParticles = Mathf.Min(main.maxParticles, 30);
                    sparks++;
                }
                else if (flame)
                {
                    main.maxParticles = Mathf.Min(main.maxParticles, 40);
                    flames++;
                }
                else
                {
                    other++;
                }
                // Applies to every system, including the ones counted as other.
                ParticleSystem.CollisionModule col = ps.collision;
                col.enabled = false;
                ParticleSystem.LightsModule lgt = ps.lights;
                lgt.enabled = false;
                ParticleSystem.SubEmittersModule sub = ps.subEmitters;
                sub.enabled = false;
            }
            K.Log.LogInfo($"[Knarr] hearth fx: {lights.Count} light(s) -> 1 shadowed point light r16 + cube cookie, LightLod 40/20 m; flames {flames} systems <= 40, sparks {sparks} systems <= 30, other {other}; flames/sparks local space, smoke unchanged, no collision/lights/sub-emitters");
        }

        /// <summary>
        /// Returns how many renderers got clone arrays. It returns 0 for null objects, a mask queue
        /// of zero or less, a NaN height or no graphics device. The top value is compared in
        /// ship-local space.
        /// </summary>
        internal static int QueueBelowMask(GameObject fx, Transform ship, int maskQueue, float top,
            Dictionary<Renderer, Material[]> orig = null, string what = "hearth", bool carried = false)
        {
            if (fx == null || ship == null || maskQueue <= 0 || float.IsNaN(top) ||
                SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null)
            {
                return 0;
            }
            int n = 0;
            int above = 0;
            int before = s_cache.Count;
            foreach (Renderer r in fx.GetComponentsInChildren<Renderer>(true))
            {
                // Disabled mesh renderers are skipped, but particle renderers are handled even
                // while disabled.
                if (r is not ParticleSystemRenderer && !r.enabled)
                {
                    continue;
                }
                float y = ship.InverseTransformPoint(r.transform.position).y;
                // Unless carried, anything above top in ship space is left alone and only counted.
                if (!carried && y > top)
                {
                    above++;
                    continue;
                }
                // The getter hands back an array copy, so edits below reach the renderer only when
                // it is assigned back.
                Material[] mats = r.sharedMaterials;
                bool touched = false;
                for (int i = 0; i < mats.Length; i++)
                {
                    Material m = mats[i];
                    if (m == null || !HoldFxRules.NeedsClone(carried, y, top, m.renderQueue, maskQueue, s_isClone.Contains(m)))
                    {
                        continue;
                    }
                    mats[i] = Clone(m, maskQueue);
                    touched = true;
                }
                if (touched)
                {
                    // Must read the renderer before the assignment below, so the stored array
                    // holds its pre-swap materials. The first record of a renderer is kept on
                    // later calls.
                    if (orig != null && !orig.ContainsKey(r))
                    {
                        orig[r] = r.sharedMaterials;
                    }
                    r.sharedMaterials = mats;
                    n++;
                }
                // The trail material is a separate property, so it is tested with the same rule
                // and swapped on its own.
                if (r is ParticleSystemRenderer { trailMaterial: { } tm } pr && tm != null &&
                    HoldFxRules.NeedsClone(carried, y, top, tm.renderQueue, maskQueue, s_isClone.Contains(tm)))
                {
                    if (orig != null)
                    {
                        s_trailOrig[pr] = pr.trailMaterial;
                    }
                    pr.trailMaterial = Clone(tm, maskQueue);
                }
            }
            // && binds tighter than ||, so "hearth" always logs and other labels log only the
            // first time they swap something.
            if (what == "hearth" || n > 0 && s_logged.Add(what))
            {
                K.Log.LogInfo($"[Knarr] hold fx render queue ({what}): {s_cache.Count - before} new clone(s) (cache {s_cache.Count}, per source material) at {maskQueue - 1} (mask {maskQueue} - 1; while the camera is in a hold on the shell path: the water queue W, after the depth restore) on {n} renderer(s) {(carried ? "carried (no height threshold)" : $"up to y {top:F2}, {above} above it untouched")}; shared vanilla materials unchanged");
            }
            return n;
        }

        /// <summary>
        /// Puts back the recorded arrays and trail materials, then empties the dictionary. The
        /// clones stay cached for reuse.
        /// </summary>
        internal static void Restore(Dictionary<Renderer, Material[]> orig)
        {
            foreach (var kv in orig)
            {
                if (kv.Key == null)
                {
                    continue; // renderer destroyed under us
                }
                kv.Key.sharedMaterials = kv.Value;
                if (kv.Key is ParticleSystemRenderer pr && s_trailOrig.TryGetValue(pr, out Material trail))
                {
                    pr.trailMaterial = trail;
                    s_trailOrig.Remove(pr);
                }
            }
            orig.Clear();
        }

        private static Material Clone(Material src, int maskQueue)
        {
            // A cached clone that Unity has since destroyed compares equal to null and is rebuilt.
            if (s_cache.TryGetValue((src, maskQueue), out Material c) && c != null)
            {
                return c;
            }
            c = new Material(src)
            {
                name = src.name + " (hf_knarr_hold)",
                renderQueue = HoldFxRules.CloneQueue(s_insideW > 0, s_insideW, maskQueue - 1)
            };
            s_cache[(src, maskQueue)] = c;
            s_isClone.Add(c);
            // Stores the base queue so SetInside can recompute it when the inside state changes.
            s_clones.Add((c, maskQueue - 1));
            return c;
        }

        internal static void ShellPath(int w)
        {
            s_shellW = w;
            K.Log.LogInfo($"[Knarr] hold fx render queue: shell path, clones move to {w} (water W) while the camera is in a hold and back to mask - 1 outside");
        }

        internal static void SetInside(bool inside, int w)
        {
            // Being inside with w of zero or less counts as outside (0). An unchanged state
            // returns before touching any clone.
            int queue = inside && w > 0 ? w : 0;
            if (queue == s_insideW)
            {
                return;
            }
            s_insideW = queue;
            // Drops destroyed clones before re-queuing the rest.
            s_clones.RemoveAll(e => e.m == null);
            foreach ((Material m, int q) in s_clones)
            {
                m.renderQueue = HoldFxRules.CloneQueue(queue > 0, queue, q);
            }
            K.Log.LogDebug($"[Knarr] hold fx render queue: {s_clones.Count} clone(s) -> {(queue > 0 ? $"{queue} (inside, water W)" : "mask - 1 (outside)")}");
        }

        // Alpha cube cookie: full light towards +Z, fading out below the mouth.
        private static Cubemap Cookie()
        {
            if (s_cookie != null)
            {
                return s_cookie;
            }
            // 128 pixels per face, alpha only, with no mip chain.
            var cube = new Cubemap(128, TextureFormat.Alpha8, false)
            {
                name = "hf_knarr_hearth_cookie",
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Bilinear
            };
            // One buffer serves all six faces; each face overwrites all 16384 entries before
            // SetPixels.
            var pixels = new Color[128 * 128];
            CubemapFace[] faces =
            {
                CubemapFace.PositiveX, CubemapFace.NegativeX, CubemapFace.PositiveY,
                CubemapFace.NegativeY, CubemapFace.PositiveZ, CubemapFace.NegativeZ
            };
            foreach (CubemapFace face in faces)
            {
                for (int row = 0; row < 128; row++)
                {
                    for (int col = 0; col < 128; col++)
                    {
                        // Maps pixel centres to -1..1: column 0 gives -0.9921875 and column 127
                        // gives 0.9921875.
                        float s = (col + 0.5f) / 128f * 2f - 1f;
                        float tc = (row + 0.5f) / 128f * 2f - 1f;
                        Vector3 dir;
                        // Turns face coordinates into a direction from the cube's centre; the sign
                        // pattern per face sets which way rows and columns run on that face.
                        switch (face)
                        {
                            case CubemapFace.PositiveX:
                                dir = new Vector3(1f, -tc, -s);
                                break;
                            case CubemapFace.NegativeX:
                                dir = new Vector3(-1f, -tc, s);
                                break;
                            case CubemapFace.PositiveY:
                                dir = new Vector3(s, 1f, tc);
                                break;
                            case CubemapFace.NegativeY:
                                dir = new Vector3(s, -1f, -tc);
                                break;
                            case CubemapFace.PositiveZ:
                                dir = new Vector3(s, -tc, 1f);
                                break;
                            default:
                                dir = new Vector3(-s, -tc, -1f);
                                break;
                        }
                        dir.Normalize();
                        // z of -0.2 or less gives 0 and z of 0.15 or more gives 1. At z = -0.025
                        // InverseLerp gives 0.5 and SmoothStep keeps 0.5.
                        float alpha = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(-0.2f, 0.15f, dir.z));
                        pixels[row * 128 + col] = new Color(1f, 1f, 1f, alpha);
                    }
                }
                cube.SetPixels(pixels, face);
            }
            // No mip update, and the CPU copy is released, so these pixels cannot be read or set
            // again.
            cube.Apply(false, true);
            return s_cookie = cube;
        }
    }
}
