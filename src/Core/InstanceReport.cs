using System;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace Ixrilio.Core;

/// <summary>
/// What is actually sitting in the world near the player, with the game's own names for it:
/// networked instances by prefab, plus our own objects and effect renderers in the loaded scenes.
/// Low rate, log only, off unless the option is set.
/// </summary>
public class InstanceReport : MonoBehaviour
{
    // The world's own list of live networked instances, keyed by ZDO.
    private static readonly AccessTools.FieldRef<ZNetScene, System.Collections.Generic.Dictionary<ZDO, ZNetView>> inst =
        AccessTools.FieldRefAccess<ZNetScene, System.Collections.Generic.Dictionary<ZDO, ZNetView>>("m_instances");

    public static ModOption<bool> On;
    /// <summary>
    /// The first report waits until 30 s of game time have passed. After that, Update schedules
    /// each report 60 s after the previous one.
    /// </summary>
    private float next = 30f;

    // The draw distance the game has applied, read from GraphicsSettingsManager, with the
    // server-synced one added when it differs. Logged once per world scene.
    private int drawLoggedFor;
    private void LogDrawOnce()
    {
        if (ZNetScene.instance == null || Player.m_localPlayer == null) return;
        int id = ZNetScene.instance.GetInstanceID();
        // The ZNetScene instance ID changes when a new world scene loads, so the draw distance is
        // logged once for each load.
        if (id == drawLoggedFor) return;
        drawLoggedFor = id;
        try
        {
            var gm = GraphicsSettingsManager.Instance;
            SimulationDistance d = gm.GetSimulationDistance();
            // Without a ZNet, synced is the same value as d, so the "(synced: …)" suffix never
            // appears.
            SimulationDistance synced = ZNet.instance != null ? ZNet.instance.GetSyncedSimulationDistance() : d;
            Plugin.Log.LogInfo($"[World] draw distance level {gm.ActiveSettings.m_simulationDistance}: near {d.NearSimulationDistance}, far {d.FarSimulationDistance}, total {d.TotalSimulationDistance} zones"
                + (synced.NearSimulationDistance != d.NearSimulationDistance || synced.TotalSimulationDistance != d.TotalSimulationDistance
                    ? $" (synced: near {synced.NearSimulationDistance}, total {synced.TotalSimulationDistance})" : ""));
        }
        catch (Exception e) { Plugin.Log.LogInfo($"[World] draw distance n/a: {e.Message}"); }
    }

    // A root object is ours when its name carries one of our prefixes.
    private static bool Ours(GameObject g)
    {
        var n = g.name;
        return n.StartsWith("HF_") || n.StartsWith("hf_") || n.StartsWith("Ixrilio") || n.Contains("HF_PortalLook");
    }

    // Logs the zone radius, every root object that is ours, every other renderer that draws with an
    // HF_ material or sits on an HF_ object, and every enabled particle, line or trail renderer that
    // uses a Sprites/ shader, has no material, or is larger than 80 m.
    public static void AuditObjects()
    {
        var zs = ZoneSystem.instance;
        if (zs != null)
        {
            var sd = AccessTools.Field(typeof(ZoneSystem), "m_simulationDistance")?.GetValue(zs);
            // Reads the member as a property first, then as a field, and gives "?" when neither
            // exists or the setting object is missing.
            object Prop(string n) => sd == null ? "?" : (AccessTools.Property(sd.GetType(), n)?.GetValue(sd) ?? AccessTools.Field(sd.GetType(), n)?.GetValue(sd) ?? "?");
                Plugin.Log.LogInfo($"[Objects] zone radius (game setting, Ixrilio never changes it): near={Prop("NearSimulationDistance")} total={Prop("TotalSimulationDistance")} classic={Prop("IsClassic")}");
        }
        var found = new System.Collections.Generic.List<string>();
        // The plugin's own object may live in another scene than the active one, so walk both.
        var scenes = new System.Collections.Generic.List<UnityEngine.SceneManagement.Scene>
            { UnityEngine.SceneManagement.SceneManager.GetActiveScene() };
        if (Plugin.Instance != null)
        {
            var ps = Plugin.Instance.gameObject.scene;
            if (ps.IsValid()) scenes.Add(Plugin.Instance.gameObject.scene);
        }
        // Distinct stops the scene from being walked twice when the plugin object is already in
        // the active scene.
        foreach (var sc in scenes.Distinct())
        foreach (var root in sc.GetRootGameObjects())
        {
            if (root == null) continue;
            if (Ours(root)) found.Add(Describe(root));
            foreach (var r in root.GetComponentsInChildren<Renderer>(false))
            {
                var m = r.sharedMaterial;
                if (m == null) continue;
                if (!m.name.StartsWith("HF_") && !r.gameObject.name.StartsWith("HF_")) continue;
                // Our own roots are already listed whole by Describe, so their renderers are
                // skipped here to avoid duplicate lines.
                if (Ours(root)) continue;
                // Skips renderers whose bounds diagonal is 1 m or less.
                if (r.bounds.size.magnitude <= 1f) continue;
                found.Add($"  {Path(r.transform)} renderer {r.GetType().Name} mat={m.name} at {r.bounds.center:F0} size {r.bounds.size.magnitude:F0}m");
            }
        }

        // Effect renderers only: particle systems, line renderers and trail renderers.
        foreach (var r in UnityEngine.Object.FindObjectsByType<Renderer>(FindObjectsSortMode.InstanceID))
        {
            if (!(r is ParticleSystemRenderer || r is LineRenderer || r is TrailRenderer)) continue;
            if (!r.enabled) continue;
            var m = r.sharedMaterial;
            var sh = m != null && m.shader != null ? m.shader.name : "none";
            float sz = r.bounds.size.magnitude;
            // Keeps the renderer only when its shader is Sprites/, it has no material or shader,
            // or its bounds diagonal is over 80 m.
            if (!sh.StartsWith("Sprites/") && sh != "none" && sz <= 80f) continue;
            found.Add($"  FX {Path(r.transform)} {r.GetType().Name} shader={sh} at {r.bounds.center:F0} size {sz:F0}m" + (sz > 80f ? "  <-- LARGE" : ""));
        }
        // The count covers every entry found, but only the first 80 lines are printed.
        Plugin.Log.LogInfo($"[Objects] {found.Count} Ixrilio object(s):\n" + string.Join("\n", found.Take(80)));
    }

    private static string Path(Transform t)
    {
        string p = t.name;
        // Builds the path root-first, for example "Root/Child/Leaf".
        while (t.parent != null) { t = t.parent; p = t.name + "/" + p; }
        return p;
    }

    private static string Describe(GameObject g)
    {
        // World bounds of everything that draws, so the log shows where each object is and how big it is.
        var rs = g.GetComponentsInChildren<Renderer>(false).Where(r => r.enabled).ToList();
        Bounds b = default; bool any = false;
        // The first bounds seeds b. The default Bounds sits at the origin, so encapsulating it
        // would stretch the box out to the world origin.
        foreach (var r in rs) { if (!any) { b = r.bounds; any = true; } else b.Encapsulate(r.bounds); }
        float dia = any ? b.size.magnitude : 0f;
        return $"  {g.name} active={g.activeInHierarchy} renderers={rs.Count} pos={g.transform.position:F0}"
            + (any ? $" size={dia:F0}m" : "") + (dia > 60f ? "  <-- LARGE" : "");
    }

    private void Update()
    {
        LogDrawOnce();
        // LogDrawOnce runs before the option check, so the draw distance is logged even when the
        // report is off.
        if (On == null || !On.Value || ZNetScene.instance == null || Player.m_localPlayer == null || Time.time < next) return;
        // The next time is set before the work runs, so a report that throws still waits 60 s
        // before trying again.
        next = Time.time + 60f;
        try
        {
            // Drops views that are null or already destroyed, since Unity's null check covers
            // both.
            var views = inst(ZNetScene.instance).Values.Where(v => v != null).ToList();
            var byPrefab = views.GroupBy(v => Util.PrefabName(v.gameObject))
                .Select(g => (name: g.Key, n: g.Count())).OrderByDescending(g => g.n).ToList();
            var hf = byPrefab.Where(g => g.name != null && g.name.StartsWith("HF_")).ToList();
            Plugin.Log.LogInfo($"[Instances] {views.Count} networked | top: " + string.Join(", ", byPrefab.Take(10).Select(g => $"{g.name}={g.n}")));
            Plugin.Log.LogInfo($"[Instances] HF networked: " + (hf.Count == 0 ? "none" : string.Join(", ", hf.Select(g => $"{g.name}={g.n}"))));
        }
        catch (Exception e) { Plugin.Log.LogWarning($"[Instances] report failed: {e.Message}"); }
        // The audit has its own try, so a failed instance report does not stop it.
        try
        {
            AuditObjects();
        }
        catch (Exception e) { Plugin.Log.LogWarning($"[Objects] audit failed: {e.Message}"); }
    }
}
