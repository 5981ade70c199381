/*
 * Writes diagnostic reports to the plugin log. Each frame, Update logs the draw distance once for
 * each ZNetScene instance, whether or not the option is on. When the On option is true, it also
 * reports every 60 seconds, first at 30 seconds of game time. That report counts networked objects
 * by prefab name, read from ZNetScene's private m_instances dictionary, and then runs
 * AuditObjects. AuditObjects scans the root objects of the active scene and the plugin's scene,
 * plus every enabled particle, line and trail renderer. Each report step catches and logs its own
 * exceptions, so one failure does not stop the next step.
 */
namespace Ixrilio.Core;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;

/// <summary>Diagnostic (enable only to investigate): logs the draw distance once per world, and
/// once a minute counts networked instances by prefab name (top ten and Ixrilio ones), then
/// audits Ixrilio objects in the loaded scenes and large or sprite-shaded effect renderers.</summary>
public class InstanceReport : MonoBehaviour
{
    public static ModOption<bool> On;
    /// <summary>
    /// Time.time at which the next periodic report may run: first at 30 s, then 60 s after each
    /// report.
    /// </summary>
    private float next = 30f;
    /// <summary>
    /// Instance ID of the ZNetScene last logged; it changes when ZNetScene.instance is replaced,
    /// which triggers one new log line.
    /// </summary>
    private int drawLoggedFor;
    /// <summary>
    /// Field accessor built once and reused each report to reach the private instance dictionary.
    /// </summary>
    private static readonly AccessTools.FieldRef<ZNetScene, Dictionary<ZDO, ZNetView>> inst =
        AccessTools.FieldRefAccess<ZNetScene, Dictionary<ZDO, ZNetView>>("m_instances");
    private void LogDrawOnce()
    {
        if (ZNetScene.instance == null || Player.m_localPlayer == null) return;
        int id = ZNetScene.instance.GetInstanceID();
        if (id == drawLoggedFor) return;
        drawLoggedFor = id;
        try
        {
            var prof = GraphicsSettingsManager.Instance;
            var local = prof.GetSimulationDistance();
            // Without a ZNet instance the synced values fall back to the local ones, so the synced
            // suffix is left out.
            var synced = ZNet.instance != null ? ZNet.instance.GetSyncedSimulationDistance() : local;
            Plugin.Log.LogInfo($"[World] draw distance level {prof.ActiveSettings.m_simulationDistance}: " +
                $"near {local.NearSimulationDistance}, far {local.FarSimulationDistance}, total {local.TotalSimulationDistance} zones" +
                ((synced.NearSimulationDistance != local.NearSimulationDistance || synced.TotalSimulationDistance != local.TotalSimulationDistance)
                    ? $" (synced: near {synced.NearSimulationDistance}, total {synced.TotalSimulationDistance})" : ""));
        }
        catch (System.Exception e) { Plugin.Log.LogInfo("[World] draw distance n/a: " + e.Message); }
    }

    /// <summary>Logs the game's zone radius, then lists Ixrilio root objects, other objects
    /// with Ixrilio renderers or materials, and effect renderers that are large or use
    /// sprite or missing shaders.</summary>
    public static void AuditObjects()
    {
        // Zone radius (game setting), read by reflection.
        var zs = ZoneSystem.instance;
        if (zs != null)
        {
            // Read by name through reflection; if the field is missing, p is null and every value
            // prints as "?".
            var p = HarmonyLib.AccessTools.Field(typeof(ZoneSystem), "m_simulationDistance")?.GetValue(zs);
            // Tries a property of that name first, then a field, and falls back to "?" if neither
            // exists or the value is null.
            object g(string n) { if (p == null) return "?";
                var pt = p.GetType(); return HarmonyLib.AccessTools.Property(pt, n)?.GetValue(p)
                    ?? HarmonyLib.AccessTools.Field(pt, n)?.GetValue(p) ?? "?"; }
            Plugin.Log.LogInfo($"[Objects] zone radius (game setting, Ixrilio never changes it): near={g("NearSimulationDistance")} total={g("TotalSimulationDistance")} classic={g("IsClassic")}");
        }
        var rows = new List<string>();
        var scenes = new List<Scene> { SceneManager.GetActiveScene() };
        // Objects kept across scene loads sit in the plugin's scene; Distinct scans it once if it
        // equals the active scene.
        if (Plugin.Instance != null && Plugin.Instance.gameObject.scene.IsValid())
            scenes.Add(Plugin.Instance.gameObject.scene); // DontDestroyOnLoad objects live outside the active scene
        foreach (var sc in scenes.Distinct())
            foreach (var go in sc.GetRootGameObjects())
            {
                if (go == null) continue;
                if (Ours(go)) rows.Add(Describe(go));
                // Also flag other objects carrying HF renderers or materials.
                foreach (var r in go.GetComponentsInChildren<Renderer>(false))
                {
                    var m = r.sharedMaterial;
                    if (m == null) continue;
                    if (m.name.StartsWith("HF_") || r.gameObject.name.StartsWith("HF_"))
                    {
                        if (Ours(go)) continue;
                        // Only report non-trivial ones.
                        if (r.bounds.size.magnitude > 1f)
                            rows.Add($"  {Path(r.transform)} renderer {r.GetType().Name} mat={m.name} at {r.bounds.center:F0} size {r.bounds.size.magnitude:F0}m");
                    }
                }
            }

        // Effects: report enabled particle/line/trail renderers with sprite or missing shaders,
        // or large bounds.
        foreach (var r in Object.FindObjectsOfType<Renderer>())
        {
            // Only effect renderers are checked; mesh and skinned renderers are handled by the
            // scene scan above.
            if (!(r is ParticleSystemRenderer || r is LineRenderer || r is TrailRenderer)) continue;
            if (!r.enabled) continue;
            var m = r.sharedMaterial;
            var sh = m != null && m.shader != null ? m.shader.name : "none";
            var rad = r.bounds.size.magnitude;
            // Rows are added for sprite shaders, a missing material or shader ("none"), or a
            // bounds diagonal over 80 m, and only the last is marked LARGE.
            if (sh.StartsWith("Sprites/") || sh == "none" || rad > 80f)
                rows.Add($"  FX {Path(r.transform)} {r.GetType().Name} shader={sh} at {r.bounds.center:F0} size {rad:F0}m" + (rad > 80f ? "  <-- LARGE" : ""));
        }
        // The count covers every row, FX rows included, but only the first 80 rows are printed.
        Plugin.Log.LogInfo($"[Objects] {rows.Count} Ixrilio object(s):\n" + string.Join("\n", rows.Take(80)));
    }
    private static bool Ours(GameObject g) { var n = g.name; return n.StartsWith("HF_") || n.StartsWith("hf_") || n.StartsWith("Ixrilio") || n.Contains("HF_PortalLook"); }
    private static string Path(Transform t)
    {
        // Walks up to the root, prefixing each parent name, e.g. a transform Mesh under Root/Body
        // gives "Root/Body/Mesh".
        var s = t.name; while (t.parent != null) { t = t.parent; s = t.name + "/" + s; }
        return s;
    }
    private static string Describe(GameObject g)
    {
        // Only enabled renderers on active children count; with none, the size is 0, so the row
        // has no size and is never marked LARGE (threshold 60 m).
        var rends = g.GetComponentsInChildren<Renderer>(false).Where(r => r.enabled).ToList();
        Bounds b = default; bool any = false;
        foreach (var r in rends) { if (!any) { b = r.bounds; any = true; } else b.Encapsulate(r.bounds); }
        var rad = any ? b.size.magnitude : 0f;
        return $"  {g.name} active={g.activeInHierarchy} renderers={rends.Count} pos={g.transform.position:F0}"
            + (any ? $" size={rad:F0}m" : "") + (rad > 60f ? "  <-- LARGE" : "");
    }

    private void Update()
    {
        // Runs before the option check and returns early once the current scene is logged, so the
        // draw distance is reported even with On false.
        LogDrawOnce();
        if (On == null || !On.Value || ZNetScene.instance == null || Player.m_localPlayer == null) return;
        if (Time.time < next) return;
        next = Time.time + 60f;
        try
        {
            // Null views are dropped; the remaining ones are grouped by prefab name and sorted by
            // count, largest first.
            var all = inst.Invoke(ZNetScene.instance).Values.Where(v => v != null).ToList();
            var groups = all.GroupBy(v => Util.PrefabName(v.gameObject)).Select(g => (n: g.Key, c: g.Count()))
                .OrderByDescending(g => g.c).ToList();
            // A null prefab name still appears in the top-ten list but is excluded from the HF
            // list by the null check.
            var hf = groups.Where(g => g.n != null && g.n.StartsWith("HF_")).ToList();
            Plugin.Log.LogInfo($"[Instances] {all.Count} networked | top: " +
                string.Join(", ", groups.Take(10).Select(g => $"{g.n}={g.c}")));
            Plugin.Log.LogInfo("[Instances] HF networked: " + (hf.Count == 0 ? "none" : string.Join(", ", hf.Select(g => $"{g.n}={g.c}"))));
        }
        catch (System.Exception e) { Plugin.Log.LogWarning("[Instances] report failed: " + e.Message); }
        // Kept in its own try, so a failed instance count does not skip the audit.
        try { AuditObjects(); } catch (System.Exception e) { Plugin.Log.LogWarning("[Objects] audit failed: " + e.Message); }
    }
}
