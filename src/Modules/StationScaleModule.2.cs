/*
 * Resizes five crafting-station prefabs, and the copies already placed in the scene, to a size set
 * separately for each station. BindOptions creates one option per station; when an option changes
 * while the module is enabled, ApplyAll runs again, and OnEnable and OnDisable flip the shared
 * static flag before reapplying. ApplyAll captures each prefab's original values once into the
 * orig map, then calls Set on the prefab and on every scene instance built from it. A postfix on
 * scene Awake drops those captures so that replaced prefabs are captured afresh.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Ixrilio.Core;
using UnityEngine;

namespace Ixrilio.Modules;

/// <summary>
/// Five stations, each at a size of its own. Recipe, fuel, capacity and speed are
/// untouched; only the model and what belongs to it are resized. Every station of that
/// kind follows its own setting, both the prefab and the ones already placed.
///
/// <para>Particles, lights, smoke test radius and fire or burning areas move with the
/// model. All other effect areas keep their world radius, and the initial scale is not
/// synced while a station is resized.</para>
/// </summary>
public class StationScaleModule : Module
{
    /// <summary>
    /// These arrays and Scale are parallel: index i in each describes the same station, so all must
    /// keep five entries in the same order.
    /// </summary>
    private static readonly string[] Prefabs = { "windmill", "blastfurnace", "charcoal_kiln", "smelter", "eitrrefinery" };
    private static readonly string[] Keys = { "WindmillScale", "BlastFurnaceScale", "CharcoalKilnScale", "SmelterScale", "EitrRefineryScale" };
    private static readonly string[] Names = { "Windmill", "Blast furnace", "Charcoal kiln", "Smelter", "Eitr refinery" };
    private static readonly ModOption<float>[] Scale = new ModOption<float>[5];
    private static bool on;

    public override string Name => "StationScale";
    public override string DisplayName => "Compact Stations";
    public override string Description =>
        "Windmill, blast furnace, charcoal kiln, smelter and eitr refinery at a smaller size (default half). " +
        "Same recipe, fuel, capacity and speed; inputs, outputs, fire and smoke move with the model. Server-synced so everyone sees the same size; 1.0 = vanilla size";

    protected override void BindOptions()
    {
        for (int i = 0; i < 5; ++i)
        {
            Scale[i] = Options.Bind(Name, Keys[i], 0.5f,
                Names[i] + " size (1 = vanilla, 0.5 = half). Function is unchanged", true, 0.25f, 1f);
            Scale[i].Changed += _ => { if (on) ApplyAll(); };
        }
    }

    protected override void OnEnable() { on = true; ApplyAll(); }
    protected override void OnDisable() { on = false; ApplyAll(); }
    /// <summary>
    /// Returns 1 when the module is off or the option is unbound, which restores vanilla size;
    /// otherwise it clamps the option, so a value of 0.1 becomes 0.25.
    /// </summary>
    private static float Target(int i) => on && Scale[i] != null ? Mathf.Clamp(Scale[i].Value, 0.25f, 1f) : 1f;

    // ---- capture and resize --------------------------------------------------

    private sealed class Orig
    {
        public GameObject Prefab;
        public Vector3 Scale;
        public bool SyncScale;
        public ParticleSystemScalingMode[] Ps;
        public float[] Light;
        public float[] Smoke;
        public float[] Area;          // -1 where the area has no sphere collider
        /// <summary>
        /// True means Set rescales the collider radius so that the area's world radius stays at its
        /// vanilla value.
        /// </summary>
        public bool[] AreaKeep;
        /// <summary>
        /// This is the scale last set on the prefab. It starts at 1, so a target of 1 on a fresh
        /// capture is skipped because nothing needs to change.
        /// </summary>
        public float Applied = 1f;
    }

    /// <summary>
    /// Keyed by the prefab name's stable hash; the stored Prefab reference shows whether the scene
    /// now holds a different prefab object under that hash.
    /// </summary>
    private static readonly Dictionary<int, Orig> orig = new();

    /// <summary>
    /// Must run before Set ever changes the prefab, because Set reads only these saved values. Each
    /// array follows GetComponentsInChildren order, inactive children included, and Set relies on
    /// getting the same order back.
    /// </summary>
    private static Orig Capture(GameObject p)
    {
        var o = new Orig { Prefab = p, Scale = p.transform.localScale };
        var nv = p.GetComponent<ZNetView>();
        o.SyncScale = nv != null && nv.m_syncInitialScale;

        var ps = p.GetComponentsInChildren<ParticleSystem>(true);
        o.Ps = new ParticleSystemScalingMode[ps.Length];
        for (int i = 0; i < ps.Length; ++i) o.Ps[i] = ps[i].main.scalingMode;

        var lights = p.GetComponentsInChildren<Light>(true);
        o.Light = new float[lights.Length];
        for (int i = 0; i < lights.Length; ++i) o.Light[i] = lights[i].range;

        var smoke = p.GetComponentsInChildren<SmokeSpawner>(true);
        o.Smoke = new float[smoke.Length];
        for (int i = 0; i < smoke.Length; ++i) o.Smoke[i] = smoke[i].m_testRadius;

        var areas = p.GetComponentsInChildren<EffectArea>(true);
        o.Area = new float[areas.Length];
        o.AreaKeep = new bool[areas.Length];
        for (int i = 0; i < areas.Length; ++i)
        {
            var sc = areas[i].GetComponent<SphereCollider>();
            o.Area[i] = sc != null ? sc.radius : -1f;
            // Fire and burning areas shrink with the model; every other area
            // keeps its world radius
            o.AreaKeep[i] = (areas[i].m_type & (EffectArea.Type.Fire | EffectArea.Type.Burning)) == 0;
        }
        return o;
    }

    private static void Set(GameObject g, Orig o, float s, bool live)
    {
        // Multiplying the captured scale rather than the current one stops repeated applies from
        // compounding: a captured scale of 1 set to 0.5 twice stays 0.5.
        g.transform.localScale = o.Scale * s;

        var ps = g.GetComponentsInChildren<ParticleSystem>(true);
        for (int i = 0; i < ps.Length && i < o.Ps.Length; ++i)
        {
            var m = ps[i].main;
            // Below full size, particles switch to Hierarchy mode so they shrink with the
            // transform; at full size the captured mode comes back.
            m.scalingMode = s < 0.999f ? ParticleSystemScalingMode.Hierarchy : o.Ps[i];
        }
        var lights = g.GetComponentsInChildren<Light>(true);
        for (int i = 0; i < lights.Length && i < o.Light.Length; ++i) lights[i].range = o.Light[i] * s;

        var smoke = g.GetComponentsInChildren<SmokeSpawner>(true);
        for (int i = 0; i < smoke.Length && i < o.Smoke.Length; ++i) smoke[i].m_testRadius = o.Smoke[i] * s;

        var areas = g.GetComponentsInChildren<EffectArea>(true);
        for (int i = 0; i < areas.Length && i < o.Area.Length; ++i)
        {
            // Skips areas that have no sphere collider, and fire or burning areas, which simply
            // shrink with the transform.
            if (o.Area[i] < 0f || !o.AreaKeep[i]) continue;
            var sc = areas[i].GetComponent<SphereCollider>();
            // Dividing by s cancels the smaller transform: a radius of 10 at s 0.5 becomes 20
            // locally, which is still 10 in world space.
            if (sc != null) sc.radius = o.Area[i] / s;
        }

        var nv = g.GetComponent<ZNetView>();
        // Initial-scale sync stays off while the station is resized and returns to its captured
        // setting at full size.
        if (nv != null) nv.m_syncInitialScale = s >= 0.999f && o.SyncScale;

        if (live)
        {
            var wnt = g.GetComponent<WearNTear>();
            // On placed objects, the reflected WearNTear methods rebuild colliders and cached
            // support after the resize. A method that was not found is skipped, and exceptions are
            // swallowed.
            if (wnt != null) try { mSetup?.Invoke(wnt, null); mClear?.Invoke(wnt, null); } catch { }
        }
    }

    private static void ApplyAll()
    {
        var scene = ZNetScene.instance;
        // With no scene there is nothing to apply; the Awake postfix applies the sizes once a
        // scene exists.
        if (scene == null) return;
        var done = new List<string>();
        for (int i = 0; i < Prefabs.Length; ++i)
        {
            int h = Prefabs[i].GetStableHashCode();
            var prefab = scene.GetPrefab(h);
            if (prefab == null) { if (on) Plugin.Log.LogWarning($"[StationScale] prefab '{Prefabs[i]}' not found; {Names[i]} left at vanilla size"); continue; }
            // Captures again if no entry exists yet or if the prefab object under this hash has
            // been replaced.
            if (!orig.TryGetValue(h, out var o) || o.Prefab != prefab) { o = Capture(prefab); orig[h] = o; }
            float s = Target(i);
            // Stations already at their target are skipped, so changing one option leaves the
            // other stations untouched.
            if (Mathf.Approximately(o.Applied, s)) continue;
            try
            {
                Set(prefab, o, s, live: false);
                o.Applied = s;
                done.Add($"{Prefabs[i]} {s:0.##}");
                // objects that already exist in this client's scene follow the prefab
                if (Traverse.Create(scene).Field("m_instances").GetValue() is System.Collections.IDictionary im)
                    foreach (DictionaryEntry e in im)
                        if (e.Value is ZNetView nview && e.Key is ZDO zdo && nview != null && zdo.GetPrefab() == h)
                            Set(nview.gameObject, o, s, live: true);
            }
            catch (System.Exception e) { Plugin.Log.LogWarning($"[StationScale] {Prefabs[i]}: {e.Message}"); }
        }
        if (done.Count > 0) Plugin.Log.LogInfo("[StationScale] sizes: " + string.Join(", ", done));
    }

    /// <summary>
    /// Resolved once, when the type initializes. Either value may be null, and Set tolerates that
    /// through the null-conditional calls.
    /// </summary>
    private static readonly System.Reflection.MethodInfo mSetup = AccessTools.Method(typeof(WearNTear), "SetupColliders");
    private static readonly System.Reflection.MethodInfo mClear = AccessTools.Method(typeof(WearNTear), "ClearCachedSupport");

    // ---- prefabs replaced by a new scene -----------------------------------------
    // The originals captured against the previous prefabs are dropped and captured anew
    [HarmonyPatch(typeof(ZNetScene), "Awake")]
    private static class Load
    {
        /// <summary>
        /// Low priority makes this postfix run after postfixes of higher priority on the same
        /// Awake.
        /// </summary>
        [HarmonyPriority(Priority.Low)]
        private static void Postfix()
        {
            // Each new capture starts with Applied at 1, so ApplyAll resizes every station found
            // in the new scene that has a target other than 1.
            orig.Clear();
            if (on) ApplyAll();
        }
    }
}
