using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Ixrilio.Core;
using UnityEngine;

namespace Ixrilio.Modules
{
    /// <summary>
    /// Production stations at a smaller size.
    ///
    /// Scales the windmill, blast furnace, charcoal kiln, smelter and eitr refinery prefabs and their
    /// live instances. Particles follow the hierarchy's scale, light ranges and smoke test radii shrink
    /// with the model, and effect areas other than fire keep their size. Live pieces rebuild their
    /// colliders and drop their cached support.
    /// </summary>
    public class StationScaleModule : Core.Module
    {
        public override string Name => "StationScale";
        public override string DisplayName => "Compact Stations";
        public override string Description =>
            "Windmill, blast furnace, charcoal kiln, smelter and eitr refinery at a smaller size "
            + "(default half). Same recipe, fuel, capacity and speed; inputs, outputs, fire and smoke move "
            + "with the model. Server-synced so everyone sees the same size; 1.0 = vanilla size";

        private static readonly string[] Prefabs =
        {
            "windmill", "blastfurnace", "charcoal_kiln", "smelter", "eitrrefinery",
        };
        private static readonly string[] Keys =
        {
            "WindmillScale", "BlastFurnaceScale", "CharcoalKilnScale", "SmelterScale", "EitrRefineryScale",
        };
        private static readonly string[] Names =
        {
            "Windmill", "Blast furnace", "Charcoal kiln", "Smelter", "Eitr refinery",
        };
        /// <summary>
        /// Indexed like Prefabs, Keys and Names. All four arrays must keep the same length and
        /// order.
        /// </summary>
        private static readonly ModOption<float>[] Scale = new ModOption<float>[5];

        protected override void BindOptions()
        {
            for (int i = 0; i < Prefabs.Length; i++)
            {
                Scale[i] = Options.Bind(
                    Name, Keys[i], 0.5f,
                    Names[i] + " size (1 = vanilla, 0.5 = half). Function is unchanged",
                    true, 0.25f, 1f);
                // A change applies at once only while the module is on. When it is off, Target
                // gives 1 whatever the option says.
                Scale[i].Changed += _ => { if (on) ApplyAll(); };
            }
        }

        private static bool on;
        protected override void OnEnable() { on = true; ApplyAll(); }
        /// <summary>
        /// Re-applying while off drives every station back to its captured original values.
        /// </summary>
        protected override void OnDisable() { on = false; ApplyAll(); }

        private sealed class Orig
        {
            public GameObject Prefab;
            public Vector3 Scale;
            public ParticleSystemScalingMode[] Ps;
            public float[] Light;
            public float[] Smoke;          // SmokeSpawner m_testRadius
            public float[] Area;           // EffectArea sphere collider; negative = not sized
            public bool[] AreaKeep;        // false for fire and burning areas, which are left alone
            public bool SyncScale;
            /// <summary>
            /// A fresh capture sits at vanilla size, and ApplyAll skips any station whose Applied
            /// already equals its target.
            /// </summary>
            public float Applied = 1f;
        }
        private static readonly Dictionary<int, Orig> orig = new Dictionary<int, Orig>();
        private static readonly MethodInfo mSetup = AccessTools.Method(typeof(WearNTear), "SetupColliders");
        private static readonly MethodInfo mClear = AccessTools.Method(typeof(WearNTear), "ClearCachedSupport");

        private static float Target(int i)
        {
            if (!on || Scale[i] == null) return 1f;
            // Clamped again to the option's range, so the scale never drops below a quarter.
            return Mathf.Clamp(Scale[i].Value, 0.25f, 1f);
        }

        private static Orig Capture(GameObject p)
        {
            // These must be the prefab's unscaled values, because Set always works from them. That
            // is why a capture is taken only for a prefab object not seen before.
            var o = new Orig
            {
                Prefab = p,
                Scale = p.transform.localScale,
                SyncScale = p.GetComponent<ZNetView>() is ZNetView nv && nv.m_syncInitialScale,
            };
            var ps = p.GetComponentsInChildren<ParticleSystem>(true);
            o.Ps = new ParticleSystemScalingMode[ps.Length];
            for (int i = 0; i < ps.Length; i++) o.Ps[i] = ps[i].main.scalingMode;
            var lights = p.GetComponentsInChildren<Light>(true);
            o.Light = new float[lights.Length];
            for (int i = 0; i < lights.Length; i++) o.Light[i] = lights[i].range;
            var smoke = p.GetComponentsInChildren<SmokeSpawner>(true);
            o.Smoke = new float[smoke.Length];
            for (int i = 0; i < smoke.Length; i++) o.Smoke[i] = smoke[i].m_testRadius;
            var area = p.GetComponentsInChildren<EffectArea>(true);
            o.Area = new float[area.Length];
            o.AreaKeep = new bool[area.Length];
            for (int i = 0; i < area.Length; i++)
            {
                SphereCollider s = area[i].GetComponent<SphereCollider>();
                o.Area[i] = s != null ? s.radius : -1f;
                // AreaKeep is true only for areas that are neither Fire nor Burning.
                o.AreaKeep[i] = (area[i].m_type & (EffectArea.Type.Fire | EffectArea.Type.Burning)) == 0;
            }
            return o;
        }

        private static void Set(GameObject g, Orig o, float s, bool live)
        {
            // The scale is always taken from the original rather than the current value, so
            // repeated applies never compound. Example: original 1, set to 0.5 and then 0.75, ends
            // at 0.75.
            g.transform.localScale = o.Scale * s;
            var ps = g.GetComponentsInChildren<ParticleSystem>(true);
            // Components are matched to the capture by index in hierarchy order, and both lengths
            // bound the loop.
            for (int i = 0; i < ps.Length && i < o.Ps.Length; i++)
            {
                ParticleSystem.MainModule main = ps[i].main;
                // Below full size, particles follow the hierarchy's scale so they shrink with the
                // model. At full size, each system's captured mode is restored.
                main.scalingMode = s < 0.999f
                    ? ParticleSystemScalingMode.Hierarchy : o.Ps[i];
            }
            var lights = g.GetComponentsInChildren<Light>(true);
            for (int i = 0; i < lights.Length && i < o.Light.Length; i++)
                lights[i].range = o.Light[i] * s;
            // The smoke spawners' test radius shrinks with the model.
            var smoke = g.GetComponentsInChildren<SmokeSpawner>(true);
            for (int i = 0; i < smoke.Length && i < o.Smoke.Length; i++)
                smoke[i].m_testRadius = o.Smoke[i] * s;
            // Effect areas other than fire keep their world size at any scale.
            var area = g.GetComponentsInChildren<EffectArea>(true);
            for (int i = 0; i < area.Length && i < o.Area.Length; i++)
            {
                if (o.Area[i] < 0f || !o.AreaKeep[i]) continue;
                SphereCollider sc = area[i].GetComponent<SphereCollider>();
                // The collider's world size follows the object's scale, so dividing by s keeps it.
                // Example: radius 4 at scale 0.5 becomes 8 locally, which is still 4 in the world.
                if (sc != null) sc.radius = o.Area[i] / s;
            }
            // Scaled-down objects don't sync their initial scale; at full size the original flag is back.
            if (g.GetComponent<ZNetView>() is ZNetView nv)
                nv.m_syncInitialScale = !(s < 0.999f) && o.SyncScale;
            // Only scene instances get colliders rebuilt and cached support cleared; the prefab
            // itself is set with live false. If either method wasn't found, its call is skipped.
            if (live)
            {
                if (g.GetComponent<WearNTear>() is WearNTear wnt)
                {
                    // Rebuild the piece's colliders for the new size and drop its cached support.
                    try { mSetup?.Invoke(wnt, null); mClear?.Invoke(wnt, null); } catch (System.Exception ex) { Diag.Quiet("StationScaleModule:85", ex); }
                }
            }
        }

        private static void ApplyAll()
        {
            ZNetScene scene = ZNetScene.instance;
            if (scene == null) return;   // re-applied when the scene loads (prefabs load only then)
            var log = new List<string>();
            for (int i = 0; i < Prefabs.Length; i++)
            {
                int id = Prefabs[i].GetStableHashCode();
                GameObject prefab = scene.GetPrefab(id);
                if (prefab == null)
                {
                    // Only worth saying when the module is on.
                    if (on) Plugin.Log.LogWarning($"[StationScale] prefab '{Prefabs[i]}' not found; {Names[i]} left at vanilla size");
                    continue;
                }
                // The same hash can come back with a different prefab object, and a new object
                // gets a new capture.
                if (!orig.TryGetValue(id, out Orig o) || !ReferenceEquals(o.Prefab, prefab))
                {
                    o = Capture(prefab);
                    orig[id] = o;
                }
                float s = Target(i);
                // Approximately is used so that float noise in the option value doesn't trigger a
                // re-apply.
                if (Mathf.Approximately(o.Applied, s)) continue;   // already there
                try
                {
                    Set(prefab, o, s, live: false);
                    // Recorded once the prefab is set, before the live instances are walked.
                    o.Applied = s;
                    log.Add($"{Prefabs[i]} {s:0.##}");
                    System.Collections.IDictionary inst =
                        Traverse.Create(scene).Field("m_instances").GetValue() as System.Collections.IDictionary;
                    if (inst != null)
                        foreach (System.Collections.DictionaryEntry e in inst)
                        {
                            // m_instances maps each ZDO to its ZNetView. Only entries whose ZDO
                            // prefab hash matches this station are resized.
                            if (!(e.Value is ZNetView nv) || !(e.Key is ZDO z) || z.GetPrefab() != id) continue;
                            Set(nv.gameObject, o, s, live: true);
                        }
                }
                catch (System.Exception ex) { Plugin.Log.LogWarning($"[StationScale] {Prefabs[i]}: {ex.Message}"); }
            }
            if (log.Count > 0) Plugin.Log.LogInfo($"[StationScale] sizes: {string.Join(", ", log)}");
        }

        // Prefabs load with the scene, so the sizes are applied once it has woken.
        [HarmonyPatch(typeof(ZNetScene), "Awake")]
        private static class Load
        {
            /// <summary>
            /// Low priority makes this postfix run after others on ZNetScene.Awake.
            /// </summary>
            [HarmonyPriority(Priority.Low)]
            private static void Postfix()
            {
                orig.Clear();   // fresh prefabs after a reconnect must be captured fresh too
                if (on) ApplyAll();
            }
        }
    }
}
