/*
 * Draws, inside each linked portal's archway, a picture of what lies at the partner portal, faded
 * by the viewer's distance and viewing angle. Update runs a quarter-second Tick that measures the
 * player's distance, may start the Capture coroutine when the player stands still nearby, and
 * picks the window's mode; Draw then renders every frame while the window is shown. Capture
 * renders five faces from the opening's centre, reads them back to the CPU and saves them through
 * PortalViewKit as a Snap keyed by this portal's ZDO. Snapshot mode rebuilds those faces as quads
 * on a distant stage rig and renders it through an off-axis frustum that follows the eye; Live
 * mode renders the real scene at the partner with the same frustum. Static lists are shared by
 * every window, and Tick starts a capture only while PortalViewKit.Capturing is false.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using SoftReferenceableAssets;
using Unity.Collections;
using UnityEngine;
using UnityEngine.LowLevel;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;
using Ixrilio.Core;
using PR = Ixrilio.Core.PortalRules;

namespace Ixrilio.Modules
{
// One window per open portal over the archway's hole. The counterpart's picture is five captured faces,
// re-lit on a dome in an isolated stage; optionally a live view of the far side. Faded by proximity x grazing angle.
internal sealed class PortalWindow : MonoBehaviour
{
    /// <summary>
    /// Registry of every window, added in Awake and removed in OnDestroy; used for the MaxWin cap,
    /// for stage-slot lookup and to hide every window quad during renders.
    /// </summary>
    private static readonly List<PortalWindow> all = new List<PortalWindow>();
    internal static IEnumerable<PortalWindow> All => all;
    /// <summary>
    /// Renderers switched off for a single RenderHidden call and switched back on in its finally
    /// block; that call renders synchronously, so one shared list serves all windows.
    /// </summary>
    private static readonly List<Renderer> offList = new List<Renderer>();
    private static readonly List<Renderer> tmpR = new List<Renderer>();
    private static readonly List<Light> tmpL = new List<Light>();
    private static readonly List<Light> offLights = new List<Light>();
    /// <summary>
    /// Shared by all windows; DrawLive asks it before each live render, passing the frame number,
    /// the window's instance id and the time since that window's last live frame.
    /// </summary>
    private static readonly PR.LiveTurns liveTurns = new PR.LiveTurns();
    /// <summary>
    /// Reused buffer of 32 cull distances, one per Unity layer, filled in DrawLive before it is
    /// assigned to the live camera.
    /// </summary>
    private static readonly float[] liveCull = new float[32];

    // the platform's portal flame/particles, plus any mesh of the target effect drawn at a transparent
    // render queue. Never touches the frame or the rune stones. Lights are left alone.
    private string myKey = "";
    /// <summary>
    /// Time.time at which the player became still near this portal; -1 while the player moves.
    /// </summary>
    private float idleStart = -1f;
    /// <summary>
    /// Seconds from UTC ticks divided by 1e7; the large negative start means no known capture,
    /// which Tick seeds once from a stored Snap.
    /// </summary>
    private double lastShot = -1e9;
    private string partnerKey = "";
    private ZDOID partner = ZDOID.None;
    /// <summary>
    /// Time.time of the last Relight; Tick re-lights a snapshot at most once per second.
    /// </summary>
    private float envAt = -9f;
    /// <summary>
    /// Side of the opening the UVs were last mapped for; Draw remaps when the eye crosses the
    /// plane.
    /// </summary>
    private bool front = true;
    /// <summary>
    /// Forces DrawStage to render again even when the eye has not moved, e.g. after Relight or a
    /// mode change.
    /// </summary>
    private bool dirty = true;
    /// <summary>
    /// Rig position of the last stage render; the far-off start makes the first comparison fail.
    /// </summary>
    private Vector3 lastEs = new Vector3(999, 999, 999);
    private float lastLive = -9f;
    /// <summary>
    /// One material per captured face, in the same order as Snap.Rot.
    /// </summary>
    private readonly Material[] faceMat = new Material[5];
    /// <summary>
    /// One glow material per captured light, paired with its record so Relight can retint it.
    /// </summary>
    private readonly List<(Material m, LightRec r)> glows = new List<(Material, LightRec)>();
    /// <summary>
    /// Which of the eight stage rig slots this window holds, or -1.
    /// </summary>
    private int stageIndex = -1;
    /// <summary>
    /// Renderers this window itself disabled, so RestoreFx enables only those and not ones that
    /// were already off.
    /// </summary>
    private readonly List<Renderer> fxOff = new List<Renderer>();
    private static readonly List<Renderer> s_fxScan = new List<Renderer>();
    private static readonly List<Renderer> s_fxList = new List<Renderer>();
    /// <summary>
    /// Limits the hidden-effects log line to two windows overall.
    /// </summary>
    private static int fxLogged;
    /// <summary>
    /// Partner ZDO the picReady flag refers to; a change of partner resets the flag.
    /// </summary>
    private ZDOID picFor = ZDOID.None;
    private bool picReady;

    // renderers are found by type and renderQueue, not by name: particle systems always get hidden;
    // a mesh of the target effect only if one of its materials renders at queue 2500 or later.
    private Renderer[] fxAll;
    /// <summary>
    /// Time.time before which FxRenderers returns the cached array without rescanning.
    /// </summary>
    private float fxScanAt;
    /// <summary>
    /// Hash of the child renderer count and instance ids from the last scan.
    /// </summary>
    private int fxSig;
    /// <summary>
    /// Returns the renderers HideFx disables. The hierarchy is rescanned at most every 2 s; if the
    /// count and instance ids hash to the same value, the cached array is kept, otherwise the list
    /// is rebuilt.
    /// </summary>
    private Renderer[] FxRenderers()
    {
        if (fxAll != null && Time.time < fxScanAt) return fxAll;
        fxScanAt = Time.time + 2.0f;
        GetComponentsInChildren(true, s_fxScan);
        int sig = s_fxScan.Count;
        // Rolling hash, e.g. two renderers with ids a and b give (2 * 486187739 + a) * 486187739 +
        // b; integer overflow simply wraps.
        for (int i = 0; i < s_fxScan.Count; i++) sig = sig * 486187739 + (s_fxScan[i] != null ? s_fxScan[i].GetInstanceID() : 0);
        if (fxAll != null && sig == fxSig) { s_fxScan.Clear(); return fxAll; }  // unchanged hierarchy: keep the cached list
        fxSig = sig;
        var list = s_fxList; list.Clear();
        var tgt = tw != null && tw.m_target_found != null ? tw.m_target_found.transform : null;
        foreach (var r in s_fxScan)
        {
            // Skips this window's own quad and its stage so the window never hides itself.
            if (r == null || (winGo != null && r.transform.IsChildOf(winGo.transform))
                || (stage != null && r.transform.IsChildOf(stage.transform))) continue;
            bool onTgt = tgt != null && r.transform.IsChildOf(tgt);
            bool emis = false;
            if (onTgt && (r is MeshRenderer || r is SkinnedMeshRenderer))
                foreach (var m in r.sharedMaterials)
                    if (m != null && m.renderQueue >= 2500) emis = true;
            // Under the target effect any renderer that is neither a MeshRenderer nor a
            // SkinnedMeshRenderer is treated like particles and hidden.
            bool particles = r is ParticleSystemRenderer || (onTgt && !(r is MeshRenderer) && !(r is SkinnedMeshRenderer));
            if (particles || emis) list.Add(r);
        }
        s_fxScan.Clear();
        // The log line is written only when the first array is built, not on later rebuilds.
        bool first = fxAll == null;
        fxAll = list.ToArray(); list.Clear();
        if (!first) return fxAll;
        if (fxLogged++ < 2) Plugin.Log.LogInfo($"[PortalView] vanilla fire/swirl/sparks hidden on {Utils.GetPrefabName(gameObject)}: {fxAll.Length} particle renderer(s); frame and runes untouched");
        return fxAll;
    }
    private void HideFx()
    {
        // Disables each enabled renderer and records it once; the Contains check keeps fxOff free
        // of duplicates across repeated calls.
        foreach (var r in FxRenderers())
        {
            if (r != null && r.enabled) { r.enabled = false; if (!fxOff.Contains(r)) fxOff.Add(r); }
        }
    }
    internal void RestoreFx()
    {
        foreach (var r in fxOff) if (r != null) r.enabled = true;
        fxOff.Clear();
    }
    /// <summary>
    /// Distance from the local player, updated each Tick; other windows read it for the MaxWin cap,
    /// and 9999 keeps an unticked window out of that count.
    /// </summary>
    internal float dist = 9999;

    private TeleportWorld tw;
    private ZNetView nv;
    /// <summary>
    /// Time.time of the next Tick.
    /// </summary>
    private float tick;
    /// <summary>
    /// Player position at the previous tick, used to judge whether the player stood still.
    /// </summary>
    private Vector3 lastPlayer;
    private Snap snap;
    private Opening open;
    private GameObject winGo;
    private MeshRenderer quad;
    private Mesh quadMesh;
    private Material quadMat;
    private RenderTexture rt;
    /// <summary>
    /// shown: the window object exists; uvSet: UVs have been mapped; hasFrame: the render texture
    /// holds a picture for the current mode.
    /// </summary>
    private bool shown, uvSet, hasFrame;
    private PR.Mode mode;
    /// <summary>
    /// Content fade-in from 0 to 1, raised only once a frame exists; SetMode lowers it to at most
    /// 0.3.
    /// </summary>
    private float fade;
    /// <summary>
    /// Slot the next stage search starts from, so rigs rotate through the eight slots.
    /// </summary>
    private static int nextStage;
    private Transform far;
    private bool farLoaded;
    private GameObject stage;
    private Transform stageRoot;
    /// <summary>
    /// Time.time of the last live resize check.
    /// </summary>
    private float sizeAt = -9f;
    /// <summary>
    /// Set from outside; Update then tears the window down and the capture coroutine aborts.
    /// </summary>
    internal bool Dying;
    /// <summary>
    /// Log limits shared by all windows.
    /// </summary>
    private static int errs;
    private static int shots;
    private static int windows;
    private static int blackWarn;

    // set when the far side is loaded and the window is on screen
    internal bool LiveCandidate;
    /// <summary>
    /// Whether the window bounds were on screen at the last Draw.
    /// </summary>
    private bool visible;
    /// <summary>
    /// Unregisters first so other windows stop counting this one, frees the window and restores
    /// hidden effects, then frees the shared capture objects if this window still owns the capture.
    /// </summary>
    private void OnDestroy() { all.Remove(this); Teardown(); RestoreFx(); if (PortalViewKit.CapOwner == this) PortalViewKit.CapCleanup(); }

    private void Awake()
    {
        // TeleportWorld and ZNetView sit on the same object; Update does nothing while either is
        // missing.
        tw = GetComponent<TeleportWorld>();
        nv = GetComponent<ZNetView>();
        all.Add(this);
    }

    private void Update()
    {
        // When disabled, dying or without a valid network view, the window is removed and any
        // hidden effects come back, every frame until the state changes.
        if (Dying || !PortalViewModule.On || tw == null || nv == null || !nv.IsValid()) { if (shown) Teardown(); if (fxOff.Count > 0) RestoreFx(); return; }
        if (PR.FxHidden(PortalViewModule.On)) HideFx();
        // Tick runs four times a second; errs is shared by Tick and Draw, so only three warnings
        // are ever logged in total.
        if (Time.time >= tick) { tick = Time.time + 0.25f; try { Tick(); } catch (Exception e) { if (errs++ < 3) Plugin.Log.LogWarning("[PortalView] " + e.Message); } }
        // A Draw failure tears the window down; the next Tick may build it again.
        if (shown) { try { Draw(); } catch (Exception e) { if (errs++ < 3) Plugin.Log.LogWarning("[PortalView] draw: " + e); Teardown(); } }
    }

    /// <summary>
    /// Decides per tick whether to start a capture, whether this window shows, which snapshot it
    /// uses and which mode it draws in.
    /// </summary>
    private void Tick()
    {
        var plr = Player.m_localPlayer;
        if (plr == null) { if (shown) Teardown(); return; }
        var pz = nv.GetZDO(); if (pz == null) return;
        // Key under which this portal's own snapshot is stored.
        myKey = PortalViewKit.KeyOf(pz.m_uid);
        dist = Vector3.Distance(plr.transform.position, transform.position);

        // --- drifting capture: a player lingers near an active, unseen portal => it takes the shot itself ---
        if (dist <= PortalViewModule.CaptureRange.Value && !PortalViewKit.Capturing && transform.position.y < 3000f
            && GetComponentInParent<Ship>() == null)
        {
            var delta = plr.transform.position - lastPlayer;
            // Still means moving under 0.2 m (0.04 is 0.2 squared) between quarter-second ticks,
            // and not teleporting, attacking or dead.
            bool still = delta.sqrMagnitude < 0.04f && !plr.IsTeleporting() && !plr.InAttack() && !plr.IsDead();
            lastPlayer = plr.transform.position;
            if (!still) idleStart = -1;
            else if (idleStart < 0) idleStart = Time.time;
            // Stamp is in 100 ns ticks, so dividing by 1e7 gives seconds; the stored shot counts
            // only if it was taken at the current resolution.
            if (lastShot < 0) { var p = PortalViewKit.Get(myKey); if (p != null && p.Res == Res()) lastShot = p.Stamp / 1e7; }
            // E.g. RefreshMin 10 makes a picture stale after 600 s; with no known shot, lastShot
            // is hugely negative and the picture is always stale.
            bool stale = DateTime.UtcNow.Ticks / 1e7 - lastShot > PortalViewModule.RefreshMin.Value * 60;
            // The player must stay still 1 s before a first picture and 3 s before a refresh.
            double settle = lastShot < 0 ? 1.0 : 3.0;
            // Also needs frames under 50 ms and the player outside an interior; lastShot is set
            // before the coroutine starts, so a failed capture does not retry on the next tick.
            if (still && idleStart > 0 && Time.time - idleStart > settle && stale && Time.unscaledDeltaTime < 0.05f && !plr.InInterior())
            { lastShot = DateTime.UtcNow.Ticks / 1e7; StartCoroutine(Capture()); }
        }
        else lastPlayer = plr.transform.position;

        var cam = Utils.GetMainCamera();
        // Reset every tick; the branch below sets them again only while within view range.
        bool want = false; Snap ns = null; LiveCandidate = false; farLoaded = false; far = null;
        if (cam != null && dist <= PortalViewModule.ViewRange.Value)
        {
            partner = pz.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal);
            if (partner != ZDOID.None)
            {
                partnerKey = PortalViewKit.KeyOf(partner);
                // With a zone system present, the window needs the NoMap key unset and the player
                // able to carry their items through this portal.
                if (ZoneSystem.instance == null || (!ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoMap) && plr.IsTeleportable(tw.m_allowAllItems)))
                {
                    var pd = ZDOMan.instance?.GetZDO(partner);
                    ns = PortalViewKit.Get(partnerKey);
                    // The partner's snapshot is ignored when it is empty or the partner now stands
                    // 3 m or more (9 is 3 squared) from where it was captured.
                    if (ns != null && (ns.Res <= 0 || (pd != null && (pd.GetPosition() - ns.Pos).sqrMagnitude >= 9))) ns = null;
                    farLoaded = FarLoaded(pd);
                    want = ns != null || farLoaded;
                }
            }
            if (want)  // cap: only the nearest MaxWin windows show, the rest keep the plain portal
            {
                // Counts shown windows closer to the player; e.g. MaxWin 2 with two nearer shown
                // windows keeps this one plain.
                int front = 0;
                foreach (var o in all) if (o != this && o.shown && o.dist < dist) front++;
                if (front >= PortalViewModule.MaxWin.Value) want = false;
            }
        }

        {
        // Out of view range partner is not refreshed, so the connection is read directly for the
        // picture bookkeeping.
        bool shotOk = cam != null && dist <= PortalViewModule.ViewRange.Value;
        var want2 = shotOk ? partner : pz.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal);
        if (want2 != picFor) { picFor = want2; picReady = false; }
        picReady = PR.PictureReady(shotOk, want2 != ZDOID.None, want && shown, ns != null, hasFrame, picReady);
        // Returns before any mode work when no window is wanted; Show can fail, and the next tick
        // tries again.
        if (!want) { if (shown) Teardown(); return; }
        if (!shown && !Show()) return;
        // A new snapshot while in Snapshot mode drops the stage first, so the SetMode below
        // rebuilds it with the new textures.
        if (mode == PR.Mode.Snapshot && ns != snap) { snap = ns; SetMode(PR.Mode.None); }

        snap = ns;
        LiveCandidate = farLoaded && visible;
        var desired = PR.Choose(PortalViewModule.Live.Value, farLoaded, snap != null);
        // Off screen the current mode is kept, except Live whose far side unloaded, which falls
        // back to the snapshot or to nothing.
        if (!visible && mode != PR.Mode.None)
            desired = mode == PR.Mode.Live && !farLoaded ? (snap != null ? PR.Mode.Snapshot : PR.Mode.None) : mode;
        if (desired != mode) SetMode(desired);
        if (mode == PR.Mode.Snapshot && Time.time - envAt > 1f) { envAt = Time.time; Relight(); }
        }  // end shot/picture reuse scope
    }

    /// <summary>
    /// Quality clamped to the largest texture size, rounded down to a multiple of 4 and at least
    /// 128; e.g. 1030 gives 1028 and 100 gives 128.
    /// </summary>
    private int Res() => Mathf.Max(128, Mathf.Min((int)PortalViewModule.Quality.Value, SystemInfo.maxTextureSize) / 4 * 4);

    // Only if the far portal is instantiated, not up in the sky, and the zones ahead of it are loaded.
    private bool FarLoaded(ZDO pz)
    {
        // Also sets far when the partner object exists, which DrawLive needs; far stays set even
        // if a later check fails.
        if (pz == null || ZNetScene.instance == null || ZoneSystem.instance == null) return false;
        var go = ZNetScene.instance.FindInstance(partner); if (go == null) return false;
        far = go.transform;
        var p = far.position;
        if (p.y > 3000f) return false;
        float probe = PR.LiveZoneProbe(PortalViewModule.LiveRange.Value);
        var f = far.forward; var r = far.right;
        // Four sample points: the portal and, at the probe distance, straight ahead and ahead to
        // the left and right of its facing.
        var probes = new[] { p, p + f * probe, p + f * probe + r * probe, p + f * probe - r * probe };
        foreach (var q in probes) if (!ZoneSystem.instance.IsZoneLoaded(q)) return false;
        return true;
    }

    // =================================================== capture
    private IEnumerator Capture()
    {
        // the whole capture is read back to the CPU; no capture result lives in a GPU texture
        PortalViewKit.Capturing = true;
        // Ownership lets CapCleanup and the abort checks tell whether this coroutine still holds
        // the shared capture objects.
        PortalViewKit.CapOwner = this;
        Texture2D tex = null;
        var done = new Snap { Key = myKey };
        bool ok = false;
        // Restored in the finally block, since the ReadPixels path switches RenderTexture.active.
        var prevActive = RenderTexture.active;
        try
        {
            int res = Res();
            var main = Utils.GetMainCamera();
            // Each early yield break still runs the finally block, which frees the capture
            // objects.
            if (main == null || EnvMan.instance == null) yield break;
            var env = PortalViewKit.Live();
            if (!env.Ok) yield break;

            var open = PortalViewKit.OpeningOf(tw, winGo != null ? winGo.transform : null);
            // Captures are rendered from the middle height of the opening; DrawStage uses CapY to
            // line the stage up with it.
            done.CapY = (open.Y0 + open.Y1) * 0.5f;
            var goCap = new GameObject("HF_PortalCapture");
            // Registered with the kit so CapCleanup frees the object on success, on abort or from
            // OnDestroy.
            PortalViewKit.CapGo = goCap;
            var cam = goCap.AddComponent<Camera>();
            cam.enabled = false;
            bool hdr = PortalViewKit.Hdr(main);
            bool lin = PortalViewKit.Linear;
            // Square texture of Res pixels with 24-bit depth; linear read/write only for HDR.
            var crt = new RenderTexture(res, res, 24, PortalViewKit.RtFormat(hdr),
                hdr ? RenderTextureReadWrite.Linear : RenderTextureReadWrite.Default){ antiAliasing = 1, name = "HF_PortalCaptureRT" };
            PortalViewKit.CapRt = crt;
            // Scale 2 for HDR is passed to the pixel repack and multiplies the relight tint.
            done.Scale = hdr ? 2f : 1f; done.Lin = lin;
            done.Res = res; done.Amb = env.Amb; done.Sun = env.Sun; done.Fog = env.Fog; done.FogD = env.FogD;
            done.Day = EnvMan.instance.GetDayFraction(); done.Stamp = DateTime.UtcNow.Ticks;
            done.Pos = transform.position; done.Yaw = transform.eulerAngles.y;
            // 0.15 m in front of the opening plane; DrawStage subtracts the same 0.15 from the eye
            // depth.
            var center = transform.TransformPoint(new Vector3(0, done.CapY, open.Z + 0.15f));
            if (PortalViewModule.Lights.Value) FindLights(done, center, transform.rotation);

            // render -> async readback where supported, ReadPixels otherwise. A face with too many
            // error-shader pixels is retaken once without effect layers, else the capture is discarded.
            bool noFx = false;
            double lumSum = 0; int lumN = 0;
            // Five faces, each rotated from the portal's facing by Snap.Rot[i].
            for (int i = 0; i < 5; i++)
            {
                // A frame slower than 120 ms is followed by a one-frame wait before the next face.
                if (Time.unscaledDeltaTime > 0.12f) yield return null;
                // Aborts once the module is off, the window is dying or another window took
                // ownership.
                if (!PortalViewModule.On || Dying || PortalViewKit.CapOwner != this || cam == null) yield break;
                main = Utils.GetMainCamera();
                if (main == null) yield break;
                float badFrac = 0; byte[] rgb = null;
                // At most two attempts: the second, if needed, renders without effect layers.
                for (int attempt = 0; attempt < 2; attempt++)
                {
                    if (attempt > 0) { yield return null; if (!PortalViewModule.On || Dying || PortalViewKit.CapOwner != this || cam == null) yield break; main = Utils.GetMainCamera(); if (main == null) yield break; }
                    // The copy brings the main camera's settings; the square 90 degree view then
                    // covers one cube face.
                    cam.CopyFrom(main);
                    cam.enabled = false;
                    cam.targetTexture = crt;
                    cam.fieldOfView = 90; cam.aspect = 1f; cam.nearClipPlane = 0.1f;
                    cam.allowHDR = hdr; cam.allowMSAA = false; cam.depthTextureMode = PortalViewKit.DepthMode(main);
                    PortalViewKit.Fx(cam, main);
                    cam.cullingMask = PortalViewKit.SceneMask(main, noFx);
                    cam.ResetProjectionMatrix(); cam.ResetWorldToCameraMatrix();
                    cam.transform.SetPositionAndRotation(center, transform.rotation * Snap.Rot[i]);
                    PortalViewKit.SkyPass(cam, main, false, 0, 0, 0, 0, 0);
                    // Characters within 120 m and this portal's own renderers are hidden for this
                    // render.
                    RenderHidden(cam, center, 120f, true);
                    // RGBAHalf is 8 bytes per pixel and RGBA32 is 4.
                    int bpp = hdr ? 8 : 4;
                    byte[] px;
                    if (SystemInfo.supportsAsyncGPUReadback)
                    {
                        var format = hdr ? TextureFormat.RGBAHalf : TextureFormat.RGBA32;
                        var req = UnityEngine.Rendering.AsyncGPUReadback.Request(crt, 0, format);
                        float waitFrom = Time.unscaledTime;
                        while (!req.done)
                        {
                            yield return null;
                            if (!PortalViewModule.On || Dying || PortalViewKit.CapOwner != this || cam == null) yield break;
                            // A readback taking over 5 s aborts the capture; the next stale check
                            // starts another.
                            if (Time.unscaledTime - waitFrom > 5f)
                            { Plugin.Log.LogWarning("[PortalView] capture " + myKey + ": GPU readback took over 5 s, retrying later"); yield break; }
                        }
                        if (req.hasError)
                        { Plugin.Log.LogWarning($"[PortalView] capture {myKey} face {i}: GPU readback failed, retrying later"); yield break; }
                        var data = req.GetData<byte>();
                        // E.g. Res 512 with HDR needs 512 * 512 * 8 = 2,097,152 bytes.
                        if (data.Length < res * res * bpp)
                        { Plugin.Log.LogWarning($"[PortalView] capture {myKey} face {i}: short GPU readback ({data.Length} bytes)"); yield break; }
                        px = new byte[res * res * bpp];
                        NativeArray<byte>.Copy(data, px, px.Length);
                    }
                    else
                    {
                        // synchronous fallback: needs an active RT
                        if (tex == null) { tex = new Texture2D(res, res, hdr ? TextureFormat.RGBAHalf : TextureFormat.RGBA32, false, hdr); PortalViewKit.CapTex = tex; }
                        // ReadPixels reads from the active render texture, so crt is made active
                        // only for the read.
                        RenderTexture.active = crt;
                        tex.ReadPixels(new Rect(0, 0, res, res), 0, 0, false);
                        tex.Apply(false, false);
                        RenderTexture.active = prevActive;
                        px = tex.GetRawTextureData();
                        if (px.Length < res * res * bpp)
                        { Plugin.Log.LogWarning($"[PortalView] capture {myKey} face {i}: short read"); yield break; }
                    }
                    // Output is packed to three bytes per pixel (RGB24).
                    rgb = new byte[res * res * 3];
                    int nBad = 0; double fl = 0;
                    int n = res * res;
                    // the repack is sliced: it yields whenever a slice runs over 2 ms
                    var fpSw = System.Diagnostics.Stopwatch.StartNew();
                    // Slices of 16384 pixels; e.g. 512 * 512 pixels make 16 slices, with a frame
                    // yield whenever the running slice time passes 2 ms.
                    for (int k = 0; k < n;)
                    {
                        int e = Math.Min(n, k + 16384);
                        PR.FaceChunk(px, hdr, done.Scale, lin, rgb, k, e, ref nBad, ref fl);
                        k = e;
                        if (k < n && fpSw.Elapsed.TotalMilliseconds > 2.0)
                        { yield return null; if (!PortalViewModule.On || Dying || PortalViewKit.CapOwner != this || cam == null) yield break; fpSw.Reset(); fpSw.Start(); }
                    }
                    badFrac = (float)nBad / n;
                    // Up to 0.2% bad pixels pass; at 512 pixels square that is 524 pixels. The
                    // face's mean luminance is summed for the black test.
                    if (badFrac <= 0.002f) { lumSum += fl / n; lumN++; break; }
                    // Once noFx is set, later faces are also rendered without effect layers.
                    if (noFx) break;
                    noFx = true;
                    Plugin.Log.LogWarning($"[PortalView] capture {myKey} face {i}: {badFrac:P1} error-shader pixels, retaking without effect layers");
                }
                if (badFrac > 0.002f)
                { Plugin.Log.LogWarning($"[PortalView] capture {myKey} discarded: {badFrac:P1} error-shader pixels even without effects"); yield break; }
                done.Fmt = (int)TextureFormat.RGB24;
                done.Raw[i] = rgb;
                // One frame between faces spreads the rendering work.
                yield return null; if (!PortalViewModule.On || Dying || PortalViewKit.CapOwner != this) yield break;
                rgb = null;
            }

            // a near-black picture against this frame's ambient is discarded and retaken later
            var capAmb = RenderSettings.ambientLight; if (lin && hdr) capAmb = capAmb.linear;
            float mLum = lumN > 0 ? (float)(lumSum / lumN) : 0;
            float aLum = PR.Luma(capAmb.r, capAmb.g, capAmb.b);
            if (PR.IsBlackPicture(mLum, aLum))
            {
                // Puts lastShot so the picture turns stale 20 s from now: now minus lastShot
                // equals RefreshMin * 60 - 20.
                lastShot = DateTime.UtcNow.Ticks / 1e7 - PortalViewModule.RefreshMin.Value * 60 + 20;
                if (blackWarn++ < 4) Plugin.Log.LogWarning($"[PortalView] capture {myKey} discarded: the picture came out black (mean {mLum:0.0000} vs ambient {aLum:0.000}); retaking in 20 s");
                yield break;
            }

            done.MeanLum = mLum;
            ok = true;
        }
        finally
        {
            RenderTexture.active = prevActive;
            if (PortalViewKit.CapOwner == this) PortalViewKit.CapCleanup();  // success or early-out, only the live owner frees
        }

        // The result is saved only if the module is still on and the window is not dying.
        if (ok && PortalViewModule.On && !Dying)
        {
            PortalViewKit.Save(done);
            lastShot = DateTime.UtcNow.Ticks / 1e7;
            if (shots++ < 4) Plugin.Log.LogInfo($"[PortalView] captured {myKey}: {done.Res}px x{5} faces ({(TextureFormat)done.Fmt}, uncompressed), mean brightness {done.MeanLum:0.000}, {done.Lights.Count} lights");
        }
    }

    // Characters and their lights near the given point, every window quad and optionally this portal's
    // own renderers are hidden for the one render only and restored afterwards.
    private void RenderHidden(Camera cam, Vector3 at, float charRange, bool hideOwnPortal)
    {
        // Characters and their lights near the point, every window quad and optionally this
        // portal's own renderers are hidden; the finally block turns all of them back on even if
        // Render throws.
        try
        {
            tmpR.Clear(); tmpL.Clear();
            PortalViewKit.CharactersNear(at, charRange, tmpR, tmpL);
            PortalViewKit.Off(offList, tmpR);
            // Only lights that were enabled are switched off and recorded, so restoring leaves
            // lights that were already off untouched.
            foreach (var l in tmpL) if (l != null && l.enabled) { l.enabled = false; offLights.Add(l); }
            // Hides every window's quad so no window appears in a captured or live picture.
            foreach (var w in all)
                if (w.quad != null && w.quad.enabled) { w.quad.enabled = false; offList.Add(w.quad); }
            if (hideOwnPortal) PortalViewKit.Off(offList, GetComponentsInChildren<Renderer>(false));
            cam.Render();
        }
        finally
        {
            PortalViewKit.Restore(offList);
            foreach (var l in offLights) if (l != null) l.enabled = true;
            offLights.Clear(); tmpR.Clear(); tmpL.Clear();
        }
    }



    /// <summary>
    /// Collects point lights that are enabled, active, at least 0.2 in intensity and 2 in range,
    /// not on a character, within 28 m and at least 0.5 m in front of the centre; the nearest 24
    /// are stored in the portal's local frame, relative to the centre.
    /// </summary>
    private static void FindLights(Snap s, Vector3 center, Quaternion rot)
    {
        var cand = new List<(float, LightRec)>();
        var inv = Quaternion.Inverse(rot);
        foreach (var l in UnityEngine.Object.FindObjectsByType<Light>(FindObjectsSortMode.InstanceID))
        {
            if (l == null || !l.enabled || l.type != LightType.Point || l.intensity < 0.2f || l.range < 2f) continue;
            if (!l.gameObject.activeInHierarchy) continue;
            if (l.GetComponentInParent<Character>() != null) continue;
            var v = inv * (l.transform.position - center); float d = v.magnitude;
            if (d > 28 || v.z < 0.5f) continue;
            cand.Add((d, new LightRec { P = v, C = l.color, Range = l.range, Intensity = l.intensity }));
        }
        foreach (var x in cand.OrderBy(c => c.Item1).Take(24)) s.Lights.Add(x.Item2);
    }

    // =================================================== window
    private bool Show()
    {
        // Builds the window mesh from the opening's rows; needs the unlit shader and at least
        // three rows.
        if (PortalViewKit.UnlitShader() == null) return false;
        open = PortalViewKit.OpeningOf(tw, null);
        if (open == null || open.Rows.Count < 3) return false;
        PR.Mesh(open.Rows, 0.12f, 1f, open.OpenTop ? 0f : 1f, out float[] xy, out float[] alpha, out int[] tris);
        quadMesh = new Mesh { name = "HF_PortalWindow" };
        // PR.Mesh returns flat x/y pairs; per-vertex alpha goes into vertex colours, and the UVs
        // stay zero until SetUV.
        var verts = new Vector3[alpha.Length]; var cols = new Color[alpha.Length];
        for (int i = 0; i < alpha.Length; i++)
        {
            verts[i] = new Vector3(xy[i * 2], xy[i * 2 + 1], 0);
            cols[i] = new Color(1, 1, 1, alpha[i]);
        }
        quadMesh.vertices = verts; quadMesh.colors = cols; quadMesh.triangles = tris;
        quadMesh.uv = new Vector2[alpha.Length];
        quadMesh.RecalculateBounds();
        // Render queue 2990 puts the window in the transparent range.
        quadMat = PortalViewKit.Mat(null, 2990);
        winGo = new GameObject("HF_PortalWindow");
        winGo.transform.SetParent(transform, false);
        winGo.transform.localPosition = new Vector3(0, 0, open.Z);
        winGo.layer = gameObject.layer;
        winGo.AddComponent<MeshFilter>().sharedMesh = quadMesh;
        quad = winGo.AddComponent<MeshRenderer>();
        quad.sharedMaterial = quadMat; quad.shadowCastingMode = ShadowCastingMode.Off; quad.receiveShadows = false;
        quad.lightProbeUsage = LightProbeUsage.Off; quad.reflectionProbeUsage = ReflectionProbeUsage.Off;
        // The window starts fully transparent and disabled; Draw enables it once its alpha exceeds
        // 0.01.
        PortalViewKit.Tint(quadMat, new Color(1, 1, 1, 0));
        quad.enabled = false;
        // Resets per-window state so a rebuilt window starts from None and picks its mode on the
        // same tick.
        shown = true; uvSet = false; dirty = true; hasFrame = false; fade = 0; mode = PR.Mode.None; envAt = -9f;
        if (windows++ < 3) Plugin.Log.LogInfo("[PortalView] window up at " + myKey + " -> " + partnerKey + " (" + open.Source + (open.OpenTop ? ", open top faded" : "") + ", shader " + PortalViewKit.ShName + ": the intended built-in unlit vertex-alpha shader, not a fallback)");
        return true;
    }

    private void SetMode(PR.Mode next)
    {
        // Snapshot falls back to None when there is no snapshot or its textures cannot be made.
        if (next == PR.Mode.Snapshot && (snap == null || !snap.MakeTextures())) next = PR.Mode.None;
        // Leaving Snapshot frees the stage, its face materials and its glows.
        if (mode == PR.Mode.Snapshot && next != PR.Mode.Snapshot) DropStage();
        mode = next; hasFrame = false; dirty = true;
        // Capping fade makes each mode change fade back in instead of popping.
        fade = Mathf.Min(fade, 0.3f);
        if (mode == PR.Mode.Snapshot) { BuildStage(); Relight(); }
        if (mode == PR.Mode.None)
        {
            FreeRt();
            if (quad != null) quad.enabled = false;
            return;
        }
        // Live height follows the window's on-screen size; snapshot height is Res, at most 1024.
        EnsureRt(mode == PR.Mode.Live ? LiveHeight() : Mathf.Min(Res(), 1024));
    }

    private void EnsureRt(int rh)
    {
        // E.g. an opening 2 m wide and 3 m tall gives aspect 0.667; with height 512 the width is
        // round(85.3) * 4 = 340.
        float aspect = Mathf.Clamp((open.X1 - open.X0) / Mathf.Max(0.1f, open.Y1 - open.Y0), 0.2f, 3f);
        int rw = Mathf.Max(64, Mathf.RoundToInt(rh * aspect / 4f) * 4);
        var fmt = PortalViewKit.RtFormat(PortalViewKit.Hdr(Utils.GetMainCamera()));
        // Reallocates only when size or format changed, since a new texture must be reassigned to
        // the material.
        if (rt == null || rt.width != rw || rt.height != rh || rt.format != fmt)
        {
            FreeRt();
            rt = new RenderTexture(rw, rh, 24, fmt, fmt == RenderTextureFormat.ARGBHalf ? RenderTextureReadWrite.Linear : RenderTextureReadWrite.Default)
                { antiAliasing = 1, name = "HF_PortalWindowRT", wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear };
            quadMat.mainTexture = rt;
        }
    }

    // the window's on-screen height, rounded up to 128 px steps
    private int LiveHeight()
    {
        int cap = Mathf.Clamp(PortalViewModule.LiveRes.Value, 256, 1440);
        var cam = Utils.GetMainCamera();
        if (cam == null || open == null) return Mathf.Min(512, cap);
        float cx = (open.X0 + open.X1) * 0.5f;
        var lo = cam.WorldToScreenPoint(transform.TransformPoint(new Vector3(cx, open.Y0, open.Z)));
        var hi = cam.WorldToScreenPoint(transform.TransformPoint(new Vector3(cx, open.Y1, open.Z)));
        // A point behind or very near the camera gives the full cap.
        if (lo.z <= 0.05f || hi.z <= 0.05f) return cap;
        // The span is capped at 1.5 times the screen height; e.g. 300 px rounds up to 384, then is
        // clamped between 256 and the cap.
        float px = Mathf.Min(Vector2.Distance(lo, hi), cam.pixelHeight * 1.5f);
        return Mathf.Clamp(Mathf.CeilToInt(px / 128f) * 128, 256, cap);
    }

    private void FreeRt()
    {
        if (rt == null) return;
        // The material is unhooked before the texture is released.
        if (quadMat != null) quadMat.mainTexture = null;
        rt.Release();
        UnityEngine.Object.Destroy(rt);
        rt = null;
    }

    // =================================================== stage
    private void BuildStage()
    {
        DropStage();
        if (snap == null || PortalViewKit.Layer() < 0) return;
        // Searches the eight slots from nextStage; e.g. nextStage 6 tries 6, 7, 0, 1 and so on,
        // skipping slots held by other windows' stages.
        stageIndex = -1;
        // eight stage rigs, 4000 m apart; a window takes the next free one
        for (int k = 0; k < 8 && stageIndex < 0; k++)
        {
            int s = (nextStage + k) % 8;
            bool taken = false;
            foreach (var w in all)
                if (w != this && w.stage != null && w.stageIndex == s) { taken = true; break; }
            if (!taken) stageIndex = s;
        }
        if (stageIndex < 0) return;  // every rig busy: no stage
        nextStage = stageIndex + 1;
        stage = new GameObject("HF_PortalStage");
        stage.layer = PortalViewKit.Layer();
        stageRoot = stage.transform;
        // Slot 0 sits at x = -14000 and slot 7 at x = 14000, all at y = 7000 and z = -14000.
        stageRoot.position = new Vector3(stageIndex * 4000f - 14000f, 7000f, -14000f);
        for (int i = 0; i < 5; i++)
        {
            // Face materials use queue 3000 so the glows at 3010 draw over them.
            faceMat[i] = PortalViewKit.Mat(snap.Tex[i], 3000);
            // Each face sits 30 m out; a 90 degree face at 30 m spans 60 m, so 60.24 leaves a
            // small overlap at the edges.
            var q = Quad(stageRoot, Snap.Rot[i] * new Vector3(0, 0, 30), 60.24f, faceMat[i]);
            q.localRotation = Snap.Rot[i];
        }
        glows.Clear();
        if (PortalViewModule.Lights.Value)
            foreach (var lt in snap.Lights)
            {
                var gm = PortalViewKit.Mat(PortalViewKit.Glow(), 3010);
                // Glow size is 0.9 of the light's range within 1.5 to 12 m; e.g. range 10 gives 9.
                float s = Mathf.Clamp(lt.Range * 0.9f, 1.5f, 12f);
                // The distance is capped at 29 m so the glow stays inside the 30 m face cube.
                Vector3 pos = lt.P.normalized * Mathf.Min(lt.P.magnitude, 29f);
                var q = Quad(stageRoot, pos, s, gm);
                // face the quad away from the rig centre so it is seen face-on from there
                if (pos.sqrMagnitude > 0.01f) q.localRotation = Quaternion.LookRotation(pos);
                glows.Add((gm, lt));
            }
    }

    private void DropStage()
    {
        if (stage != null) UnityEngine.Object.Destroy(stage);
        stage = null; stageRoot = null;
        // Face and glow materials are created per stage, so they are destroyed here rather than
        // left to the shared quad mesh.
        for (int i = 0; i < 5; i++) { if (faceMat[i] != null) UnityEngine.Object.Destroy(faceMat[i]); faceMat[i] = null; }
        foreach (var g in glows) if (g.m != null) UnityEngine.Object.Destroy(g.m);
        glows.Clear();
    }

    private static Mesh unitQuad;  // one shared XY unit quad for all stage and glow quads
    private static Transform Quad(Transform parent, Vector3 pos, float size, Material m)
    {
        var go = new GameObject("q") { layer = parent.gameObject.layer };
        go.transform.SetParent(parent, false);
        go.transform.localPosition = pos; go.transform.localScale = new Vector3(size, size, 1);
        var mf = go.AddComponent<MeshFilter>();
        mf.sharedMesh = UnitQuad();
        var mr = go.AddComponent<MeshRenderer>();
        mr.sharedMaterial = m; mr.shadowCastingMode = ShadowCastingMode.Off; mr.receiveShadows = false;
        return go.transform;
    }

    private static Mesh UnitQuad()
    {
        if (unitQuad != null) return unitQuad;
        unitQuad = new Mesh { name = "HF_PortalUnitQuad" };
        // The shared quad is centred on the origin, 1 by 1; Quad scales it per use.
        unitQuad.vertices = new[] { new Vector3(-0.5f, -0.5f, 0), new Vector3(0.5f, -0.5f, 0), new Vector3(0.5f, 0.5f, 0), new Vector3(-0.5f, 0.5f, 0) };
        unitQuad.uv = new[] { new Vector2(0, 0), new Vector2(1, 0), new Vector2(1, 1), new Vector2(0, 1) };
        unitQuad.triangles = new[] { 0, 2, 1, 0, 3, 2 };
        unitQuad.RecalculateBounds();
        return unitQuad;
    }

    /// <summary>
    /// Maps every window vertex to texture coordinates for the side the eye is on, and marks the
    /// window for a new render.
    /// </summary>
    private void SetUV(bool isFront)
    {
        var VV = quadMesh.vertices; var uv = new Vector2[VV.Length];
        for (int i = 0; i < VV.Length; i++)
        {
            PR.WindowUV(VV[i].x, VV[i].y, isFront, open.X0, open.X1, open.Y0, open.Y1, out float u, out float v);
            uv[i] = new Vector2(u, v);
        }
        quadMesh.uv = uv; front = isFront; uvSet = true; dirty = true;
    }

    private void Relight()
    {
        if (!shown || snap == null || mode != PR.Mode.Snapshot) return;
        // Uses the destination's current environment, or the capture-time values when that is
        // unavailable.
        var e = PortalViewKit.Dest(snap.Pos);
        if (!e.Ok) e = new EnvState { Ok = true, Amb = snap.Amb, Sun = snap.Sun, Fog = snap.Fog, FogD = snap.FogD };
        // Ambient plus 0.55 of the sun colour stands for the overall light level in both
        // environments.
        var sa = snap.Amb + snap.Sun * 0.55f;   // capture-time environment
        var sb = e.Amb + e.Sun * 0.55f;         // destination environment
        var relight = new Color(
            PR.RelightFactor(sb.r, sa.r),
            PR.RelightFactor(sb.g, sa.g),
            PR.RelightFactor(sb.b, sa.b),
            1f) * snap.Scale;
        relight.a = 1f;
        // In linear colour space the tint is converted to gamma before use.
        if (PortalViewKit.Linear) relight = new Color(Mathf.LinearToGammaSpace(relight.r), Mathf.LinearToGammaSpace(relight.g), Mathf.LinearToGammaSpace(relight.b), 1f);
        for (int i = 0; i < 5; i++) PortalViewKit.Tint(faceMat[i], relight);
        // light glows show by how much darker the destination is now than at capture time
        float bright = 1f - Mathf.Clamp01((0.299f * sb.r + 0.587f * sb.g + 0.114f * sb.b) * 1.8f);
        float capb = 1f - Mathf.Clamp01((0.299f * sa.r + 0.587f * sa.g + 0.114f * sa.b) * 1.8f);
        foreach (var g in glows)
        {
            var c = g.r.C; c.a = Mathf.Clamp01((bright - capb) * Mathf.Min(1f, g.r.Intensity) * 0.8f);
            PortalViewKit.Tint(g.m, c);
        }
        dirty = true;
    }

    // =================================================== per-frame composition
    private void Draw()
    {
        var cam = Utils.GetMainCamera(); if (cam == null || quad == null || open == null) return;
        if (mode == PR.Mode.None) { quad.enabled = false; visible = PortalViewKit.OnScreen(WorldBounds()); return; }
        // Eye position in portal space, measured from the opening plane.
        var el = transform.InverseTransformPoint(cam.transform.position) - new Vector3(0, 0, open.Z);
        // a camera within 8 cm of the opening plane sees nothing
        float mid = (open.Y0 + open.Y1) * 0.5f;
        var toW = el - new Vector3(0, mid, 0);
        // Share of the eye vector along the portal normal: 1 looking straight in, near 0 edge-on.
        float zw = Mathf.Abs(toW.z) / Mathf.Max(0.01f, toW.magnitude);
        float userA = Mathf.Abs(el.z) < 0.08f ? 0f : PR.GrazingAlpha(zw, 0.12f, 0.35f);
        float rng = PortalViewModule.ViewRange.Value;
        // Fades over the last fifth of view range; e.g. range 50 and distance 45 give 5 / 10 =
        // 0.5.
        float near = Mathf.Clamp01((rng - dist) / Mathf.Max(1f, rng * 0.2f));
        visible = PortalViewKit.OnScreen(WorldBounds());
        // Reaches full content in 0.6 s once a frame exists.
        if (hasFrame) fade = Mathf.MoveTowards(fade, 1f, Time.deltaTime / 0.6f);  // fade-in only
        // User grazing fade applies from frame one; only the content fade-in waits.
        float a = userA * near * fade;
        PortalViewKit.Tint(quadMat, new Color(1, 1, 1, a));
        quad.enabled = a > 0.01f;
        // Skips rendering when off screen, within 8 cm of the plane or nearly edge-on.
        if (!visible || Mathf.Abs(el.z) < 0.08f || zw < 0.1f) return;
        // Once a frame exists, a fully faded window renders nothing more.
        if (hasFrame && !quad.enabled) return;

        bool side = el.z > 0;
        if (!uvSet || side != front) SetUV(side);

        PR.MapEye(el.x, el.y, el.z, out float ex, out float ey, out float ez);
        PR.MapRect(open.X0, open.X1, side, out float mx0, out float mx1);

        if (mode == PR.Mode.Live) DrawLive(cam, ex, ey, ez, mx0, mx1);
        else if (mode == PR.Mode.Snapshot) DrawStage(ex, ey, ez, mx0, mx1);
    }

    private Bounds WorldBounds()
    {
        var c = transform.TransformPoint(new Vector3((open.X0 + open.X1) * 0.5f, (open.Y0 + open.Y1) * 0.5f, open.Z));
        // the widest span on every axis, so a window at the screen edge still counts as on screen
        float r = Mathf.Max(open.X1 - open.X0, open.Y1 - open.Y0);
        return new Bounds(c, new Vector3(r, r, r));
    }

    private void DrawStage(float ex, float ey, float ez, float mx0, float mx1)
    {
        if (stageRoot == null) return;
        // the picture was taken at the capture height, not at the middle of the live opening
        float capY = snap != null ? snap.CapY : (open.Y0 + open.Y1) * 0.5f;
        // Stage eye: the portal-space eye moved down by the capture height and back by the 0.15 m
        // capture offset.
        var rigPos = new Vector3(ex, ey - capY, ez - 0.15f);
        // Renders again only when dirty or when the eye moved more than 2 cm (0.0004 is 0.02
        // squared).
        if (!dirty && (rigPos - lastEs).sqrMagnitude < 0.0004f) return;
        // depth always measured from the window plane
        float zDist = -ez;
        // Near plane at the window plane, but never beyond 0.5 m.
        float zn = Mathf.Min(0.5f, zDist);
        if (!PR.Frustum(ex, ey - capY, ez, mx0, mx1, open.Y0 - capY, open.Y1 - capY, zn,
            out float l, out float r, out float b, out float t)) return;
        var sc = PortalViewKit.StageCam();
        sc.transform.SetPositionAndRotation(stageRoot.position + rigPos, Quaternion.identity);
        sc.targetTexture = rt; sc.allowHDR = rt.format == RenderTextureFormat.ARGBHalf;
        sc.nearClipPlane = zn; sc.farClipPlane = 400f;
        sc.projectionMatrix = Matrix4x4.Frustum(l, r, b, t, zn, 400f);
        sc.Render(); sc.targetTexture = null;
        // Called after each render of the window texture, both here and in DrawLive.
        PortalViewKit.OpaqueAlpha(rt);
        lastEs = rigPos; dirty = false; hasFrame = true;
    }

    private void DrawLive(Camera main, float ex, float ey, float ez, float mx0, float mx1)
    {
        // Without the far portal, Live falls back to the snapshot or to nothing.
        if (far == null) { SetMode(snap != null ? PR.Mode.Snapshot : PR.Mode.None); return; }
        float capZ = 0f;
        var twTarget = far.GetComponent<TeleportWorld>();
        // The far camera is offset by the far portal's own opening depth.
        if (twTarget != null) capZ = PortalViewKit.OpeningOf(twTarget, null).Z;
        if (!PR.LiveDue(Time.time, lastLive, PortalViewModule.LiveFps.Value)) return;
        // While a capture is running, the live render waits.
        if (PortalViewKit.Capturing) return;  // the capture coroutine owns the GPU work while it runs
        float zc = -ez;
        // The near plane lies 0.45 m past the window plane, so anything nearer to the far opening
        // is clipped.
        float zn = zc + 0.45f;
        float rng = PortalViewModule.LiveRange.Value;
        if (!PR.Frustum(ex, ey, ez, mx0, mx1, open.Y0, open.Y1, zn, out float l, out float r, out float b, out float t)) return;
        if (!liveTurns.Ask(Time.frameCount, GetInstanceID(), Time.time - lastLive)) return;
        lastLive = Time.time;
        // RT sizing resamples every half second (resizing recreates the texture)
        if (Time.time - sizeAt > 0.5f)
        {
            sizeAt = Time.time;
            int rh = LiveHeight();
            // Recreates the texture only when the wanted height differs by 128 px or more.
            if (rt == null || Mathf.Abs(rh - rt.height) >= 128) EnsureRt(rh);
        }
        if (rt == null) return;
        var cam = PortalViewKit.LiveCam();
        // Shadow distance and LOD bias are global settings, so they are saved and put back in the
        // finally block.
        float savedSD = QualitySettings.shadowDistance;
        float savedLod = QualitySettings.lodBias;
        try
        {
            cam.CopyFrom(main);
            cam.enabled = false;
            cam.targetTexture = rt;
            cam.allowHDR = rt.format == RenderTextureFormat.ARGBHalf; cam.allowMSAA = false;
            cam.cullingMask = PortalViewKit.SceneMask(main, false);
            cam.depthTextureMode = PortalViewKit.DepthMode(main);
            PortalViewKit.Fx(cam, main);
            // per-layer cull distances: sky layers never culled, terrain at twice the live range,
            // everything else at the live range; with no live range the main camera's distances apply.
            var cull = liveCull;
            int skyL = LayerMask.NameToLayer("sky"), skyboxL = LayerMask.NameToLayer("skybox"), trL = LayerMask.NameToLayer("terrain");
            bool mainCulls = rng <= 0f;
            var mainCull = mainCulls ? main.layerCullDistances : null;
            // E.g. live range 60 with the eye 3 m from the plane culls most layers at 63 m and
            // terrain at 123 m; a 0 entry falls back to the far plane.
            for (int i = 0; i < 32; i++) cull[i] = mainCulls ? (mainCull != null && i < mainCull.Length ? mainCull[i] : 0f)
                : (i == skyL || i == skyboxL ? 0f : zc + (i == trL ? rng * 2f : rng));
            cam.layerCullDistances = cull;
            cam.layerCullSpherical = mainCulls ? main.layerCullSpherical : true;  // sky dome is a sphere - keep it spherical
            // With a live range, the far plane reaches at least twice the range beyond the window.
            float zf = mainCulls ? main.farClipPlane : Mathf.Max(zc + rng * 2f, main.farClipPlane);
            // Places the camera at the eye's offset relative to the far portal, facing the same
            // way as the far portal.
            cam.transform.SetPositionAndRotation(far.TransformPoint(new Vector3(ex, ey, ez + capZ)), far.rotation);
            cam.nearClipPlane = zn; cam.farClipPlane = zf;
            cam.projectionMatrix = Matrix4x4.Frustum(l, r, b, t, zn, zf);
            // The shadow distance is only ever lowered for the live render, never raised.
            if (PortalViewModule.LiveShadow.Value < savedSD) QualitySettings.shadowDistance = PortalViewModule.LiveShadow.Value;
            if (PortalViewModule.LiveLod.Value < 0.999f) QualitySettings.lodBias = savedLod * PortalViewModule.LiveLod.Value;
            PortalViewKit.SkyPass(cam, main, true, l, r, b, t, zn);
            // Characters are hidden around the far portal within the cull range; the far portal's
            // own renderers stay visible.
            RenderHidden(cam, far.position, (mainCulls ? 120f : rng) + zc, false);
        }
        finally
        {
            if (QualitySettings.shadowDistance != savedSD) QualitySettings.shadowDistance = savedSD;
            if (QualitySettings.lodBias != savedLod) QualitySettings.lodBias = savedLod;
            cam.targetTexture = null;
        }
        PortalViewKit.OpaqueAlpha(rt);
        hasFrame = true;
    }

    /// <summary>
    /// Frees everything Show, SetMode and BuildStage created and resets the window flags; Update,
    /// Tick and OnDestroy call it.
    /// </summary>
    internal void Teardown()
    {
        DropStage();
        if (quadMat != null) UnityEngine.Object.Destroy(quadMat);
        quadMat = null;
        if (winGo != null) UnityEngine.Object.Destroy(winGo);
        winGo = null; quad = null;
        if (quadMesh != null) UnityEngine.Object.Destroy(quadMesh);
        quadMesh = null;
        FreeRt();
        shown = false; uvSet = false; hasFrame = false; mode = PR.Mode.None;
        LiveCandidate = false; far = null; fade = 0;
    }

}
}
