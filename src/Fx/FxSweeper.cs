/*
 * Periodically inspects enabled mesh, particle, line and trail renderers within 300 m of the main
 * camera. It logs those with a missing, erroring, unsupported, Sprites or Unlit shader or
 * oversized particle bounds, and disables some of the flagged ones this mod created. Update
 * registers the hf_fx console command, then every 2 s while On is set (60 s otherwise) snapshots
 * all renderers into pending and checks 500 per frame until done. Dump runs the same Check at once
 * in report-only mode. Our objects are recognised by roots passed to Track or by HF_, hf_ or
 * Ixrilio name prefixes.
 */
using System.Linq;
using UnityEngine;
using Ixrilio.Core;

namespace Ixrilio.Fx;

// Backstop sweep: flags renderers near the camera with broken shaders or oversized
// particles, and disables offending effects of ours.
public class FxSweeper : MonoBehaviour
{
    public static ModOption<bool> On;
    float next;
    /// <summary>
    /// Instance ids already warned about, so each renderer is logged at most once; cmd marks the
    /// console command as registered.
    /// </summary>
    static bool cmd; static readonly System.Collections.Generic.HashSet<int> logged = new();
    static readonly System.Collections.Generic.HashSet<int> tracked = new(); // ids of roots WE built
    /// <summary>
    /// Records the root object of go, so everything under that root counts as ours in Check.
    /// </summary>
    public static void Track(GameObject go) { if (go != null) tracked.Add(go.transform.root.gameObject.GetInstanceID()); }

    void Update()
    {
        // On failure cmd is reset and registration is retried next frame.
        if (!cmd) { cmd = true; try { new Terminal.ConsoleCommand("hf_fx", "Ixrilio: dump flagged visual effects near you", a => Dump(a.Context)); } catch (System.Exception ex) { Diag.Quiet("FxSweeper:25", ex); cmd = false; } }   // retry next frame
        if (On == null) return;
        // Walking every renderer is costly. Never start a new walk on top of an unfinished
        // one, and spread the per-renderer part over later frames.
        if (pending != null)
        {
            try
            {
                var cam = Camera.main;
                // With no camera the half-done walk is dropped and a fresh snapshot waits for the
                // timer.
                if (cam == null) { pending = null; return; }
                // At most SlicePerFrame renderers per frame; renderers destroyed since the
                // snapshot compare equal to null and Check skips them.
                int stop = Mathf.Min(pending.Length, pendingAt + SlicePerFrame);
                while (pendingAt < stop) { Check(pending[pendingAt], true, null, cam.transform.position); pendingAt++; }
            }
            catch (System.Exception ex) { Plugin.Log.LogWarning("[FX] sweep failed: " + ex.Message); pendingAt = int.MaxValue; }
            // A failure sets pendingAt past the end, so the snapshot is dropped here instead of
            // retrying the same renderer.
            if (pendingAt >= pending.Length) pending = null;
            return;
        }
        if (Time.unscaledTime < next) return;
        // The timer advances before the snapshot, so a missing camera or an exception waits a full
        // interval.
        next = Time.unscaledTime + (On.Value ? 2f : 60f);
        try
        {
            if (Camera.main == null) return;
            pending = Object.FindObjectsByType<Renderer>(FindObjectsSortMode.None);
            pendingAt = 0;
        }
        catch (System.Exception ex) { Plugin.Log.LogWarning("[FX] sweep failed: " + ex.Message); }
    }

    // hf_fx debug dump: the complete list goes to the log, the first 15 lines to the console.
    static void Dump(Terminal t)
    {
        var lines = new System.Collections.Generic.List<string>();
        Sweep(false, lines);
        Plugin.Log.LogInfo($"[FX] hf_fx: {lines.Count} flagged renderer(s)\n" + string.Join("\n", lines));
        t?.AddString($"Ixrilio FX: {lines.Count} flagged renderer(s) (full list in the BepInEx log)");
        foreach (var l in lines.Take(15)) t?.AddString(l);
    }

    static bool HfName(string n) => n.StartsWith("HF_") || n.StartsWith("hf_") || n.StartsWith("Ixrilio");
    /// <summary>
    /// Checks every current renderer within a single frame; only Dump calls it.
    /// </summary>
    static void Sweep(bool act, System.Collections.Generic.List<string> outList)
    {
        var cam = Camera.main; if (cam == null) return;
        var cp = cam.transform.position;
        var rends = Object.FindObjectsByType<Renderer>(FindObjectsSortMode.None);
        foreach (var r in rends) Check(r, act, outList, cp);
    }
    // The per-renderer test, given a renderer. Sweep walks every live renderer in the
    // scene, so even a trivial test costs real time at thousands of renderers.
    static void Check(Renderer r, bool act, System.Collections.Generic.List<string> outList, Vector3 cp)
    {
        if (r == null || !r.enabled || !r.gameObject.activeInHierarchy) return;
        bool particles = r is ParticleSystemRenderer || r is LineRenderer || r is TrailRenderer;
        if (!particles && !(r is MeshRenderer)) return;
        var b = r.bounds;
        // Renderers whose bounds come no closer than 300 m (90000 squared) to the camera are
        // ignored.
        if ((b.ClosestPoint(cp) - cp).sqrMagnitude > 90000f) return;
        var mat = r.sharedMaterial;

        string sname = mat == null ? "<no material>" : mat.shader == null ? "<no shader>" : mat.shader.name;
        string mname = mat != null ? mat.name : "<none>";
        // Bad shader means no material or shader, the error shader, a Sprites/ or Unlit shader, or
        // one the platform reports unsupported.
        bool badShader = mat == null || mat.shader == null || sname == "Hidden/InternalErrorShader"
            || sname.StartsWith("Sprites/") || sname.Contains("Unlit")
            || (mat.shader != null && !mat.shader.isSupported);
        bool largeBig = particles && b.size.magnitude > 60f;

        var rootTr = r.transform.root; var rootGo = rootTr.gameObject;
        // Ours when the root was tracked, the root or any ancestor has one of our prefixes, or the
        // material name starts with HF_.
        bool hf = tracked.Contains(rootGo.GetInstanceID()) || HfName(rootTr.name) || mname.StartsWith("HF_") || HfInPath(r.transform);
        // Foreign meshes with a working shader leave early, so the Sprites/ and Unlit tests only
        // matter for particles and our own meshes.
        if (!particles && !hf && mat != null && mat.shader != null && sname != "Hidden/InternalErrorShader" && mat.shader.isSupported) return;
        if (!(badShader || largeBig || hf)) return;
        // Foreign renderers are reported only into Dump's list or while On is set.
        if (!hf && outList == null && !On.Value) return;
        // With On off, our renderers pass on the periodic walk only when oversized or when their
        // shader is missing, erroring or unsupported.
        if (hf && outList == null && !On.Value && !largeBig && mat != null && mat.shader != null && sname != "Hidden/InternalErrorShader" && mat.shader.isSupported) return;

        // Only our renderers on the periodic walk are disabled: particles with a bad shader,
        // oversized particles, or meshes whose shader name contains Particle or whose bounds
        // exceed 30 m, unless IsIntended spares them.
        bool kill = act && hf && (badShader && particles || largeBig || (!particles && (sname.Contains("Particle") || b.size.magnitude > 30f))) && !IsIntended(r);
        string name = $"{(hf ? "HF " : "")}{r.GetType().Name} {Path(r.transform)} | root={rootGo.name} | shader={sname} | mat={mname} | center={b.center:F0} size={b.size:F0} ({b.size.magnitude:F0} m)"
            + (badShader ? " [shader]" : "") + (largeBig ? " [LARGE]" : "") + (kill ? " -> DISABLED" : "");
        outList?.Add(name);
        // The warning is written only on the periodic walk, not by Dump.
        if (act && logged.Add(r.GetInstanceID())) Plugin.Log.LogWarning($"[FX] {name}");
        if (kill) r.enabled = false;
    }

    /// <summary>
    /// Spares the two named marker roots and anything under an object with a Ship component from
    /// being disabled.
    /// </summary>
    static bool IsIntended(Renderer r)
    {
        var root = r.transform.root.name;
        if (root == "HF_TargetRing" || root == "HF_ResetRing") return true;   // visible-on-purpose markers
        return r.transform.root.GetComponent<Ship>() != null;                 // the ship itself, incl. sails
    }

    // any HF_ object anywhere up the parent chain => it's ours
    static bool HfInPath(Transform t)
    {
        while (t != null) { if (HfName(t.name)) return true; t = t.parent; }
        return false;
    }
    /// <summary>
    /// Slash-separated hierarchy path from the root down to t, used in the log line.
    /// </summary>
    static string Path(Transform t) { var s = t.name; while (t.parent != null) { t = t.parent; s = t.name + "/" + s; } return s; }

    /// <summary>
    /// Renderers checked per frame while a snapshot is pending.
    /// </summary>
    const int SlicePerFrame = 500;
    /// <summary>
    /// The snapshot in progress and the next index to check; pending is null when no walk is
    /// running.
    /// </summary>
    static int pendingAt;
    static Renderer[] pending;
}
