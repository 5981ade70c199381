using System;
using System.Collections.Generic;
using System.Text;
using Ixrilio.Core;
using HarmonyLib;
using UnityEngine;

namespace Ixrilio.Modules.Knarr
{
    /// <summary>
    /// The hold water surface. Inside a hold the inner-skin shell draws in two passes around the water:
    /// a near-depth pass at water queue - 3 and a depth-restore pass at water queue - 1, while the water
    /// volumes are moved to queue - 2 for as long as the camera stays in the hold. Outside a hold the +0.03
    /// cap and the 1.48 m mask are used; without a usable shell only the 1.48 m mask is drawn.
    /// </summary>
    public class KnarrHoldShell : MonoBehaviour
    {
        // -1 unknown; 0 mask only, 1 cap + mask, 2 shell (camera inside)
        [NonSerialized] private int state = -1;

        // every registered hold in this world; Start/OnEnable register once the ZDO exists, OnDisable unregisters
        private static readonly List<KnarrHoldShell> s_live = new List<KnarrHoldShell>();

        private bool started;  // Start ran: OnEnable after this is a re-enable and registers again

        // inner-skin shell near-depth and depth-restore draws, the +0.03 cap, the 1.48 m mask (fallback)
        public MeshRenderer near;
        public MeshRenderer restore;
        public MeshRenderer cap;
        public MeshRenderer mask148;
        // inside test for the camera
        private KnarrHoldVolume vol;
        private static KnarrHoldShell s_inside;  // the hold the camera is inside (at most one)
        private static KnarrHoldShell s_want;    // the hold the camera was found in this frame
        private static int s_W;            // observed water surface queue; near s_W-3, water s_W-2 inside, restore s_W-1
        private static int s_path = -1;    // -1 untested, 0 fallback everywhere, 1 shell
        private static int s_noDepth;
        private static bool s_noDepthLogged;
        private static bool s_histDone;    // queue histogram printed once per session (first time inside)
        private static bool s_waterMoved;  // the water queue was moved for the current hold visit
        private static int s_depthFrame = -1;              // Time.frameCount of the first frame with camera depth; the shell waits one frame
        private static readonly List<WaterVolume> s_moved = new List<WaterVolume>(16);  // exactly the volumes whose renderQueue this module moved, for restore
        private static Material s_near;
        private static Material s_restore;
        // caustics exclusion: per nearby hold a world-to-box matrix, up to four, closest kept
        private static readonly int idExcl = Shader.PropertyToID("_HFCausticExcl");
        private static readonly int idExclCount = Shader.PropertyToID("_HFCausticExclCount");
        private static readonly int idTaper = Shader.PropertyToID("_HFCausticTaper");
        private static readonly Matrix4x4[] s_excl = new Matrix4x4[4];
        private static readonly float[] s_d2 = new float[4];  // parallel to s_excl: squared camera distance of each slot
        private static int s_exclLast = -1;                   // -1 unknown, 0 published off, else published count

        // unit cube to hold-local box; half-x is refitted from the model in FitCausticBox
        private static Matrix4x4 s_box = Matrix4x4.TRS(new Vector3(0f, 2.425f, 0f), Quaternion.identity,
            new Vector3(6.71f, 2.375f, 12.91f));

        private bool HasShell => near != null && restore != null;

        void Awake()
        {
            vol = GetComponent<KnarrHoldVolume>();
        }

        // registration needs the ZNetView's ZDO, so it happens at Start and on later re-enables
        private void Start()
        {
            started = true;
            Register();
        }

        // pool re-enable; never before Start (Start's own Register handles the first enable)
        private void OnEnable()
        {
            // On the first enable Start has not run yet, so only later re-enables register here.
            if (started) Register();
        }

        private void Register()
        {
            ZNetView nv = GetComponent<ZNetView>();
            // Without a ZDO the hold stays unregistered until a later re-enable.
            if (nv == null || nv.GetZDO() == null) return;
            state = -1;
            // Start and re-enables can both call Register; Contains keeps one entry per hold.
            if (!s_live.Contains(this)) s_live.Add(this);
        }

        private void OnDisable()
        {
            s_live.Remove(this);
            if (ReferenceEquals(s_want, this)) s_want = null;
            // Disabling the hold the camera is in undoes the water queues, fire state and depth
            // request at once rather than on the next Tick.
            if (ReferenceEquals(s_inside, this))
            {
                s_inside = null;
                MoveWater(false);
                FireFx.SetInside(false, s_W);
                KnarrGfx.HoldNeedsDepth = false;
            }
        }

        // ShellActiveOn: camera inside THIS ship's hold. ShellStaysOn: same, plus the sticky inside test.
        internal static bool ShellActiveOn(Transform ship) => s_inside != null && s_inside.transform == ship;

        internal static bool ShellStaysOn(Transform ship, Vector3 cam, float nearClip) =>
            s_inside != null && s_inside.transform == ship && s_inside.vol != null
            && s_inside.vol.CameraInside(cam, true, nearClip);

        // state-driven so the every-frame Tick costs nothing in steady state
        private void Set(int st)
        {
            // Register resets state to -1, so a re-registered hold gets its renderers reapplied on
            // the next Tick even if the target state is unchanged.
            if (st == state) return;
            state = st;
            // the shell draws get the queue-ordered shell materials
            if (st == 2 && HasShell)
            {
                // The shell materials exist only after PathOk succeeds, so they are assigned here
                // on entering state 2 rather than in Setup.
                if (near.sharedMaterial != s_near) near.sharedMaterial = s_near;
                if (restore.sharedMaterial != s_restore) restore.sharedMaterial = s_restore;
            }
            bool shellOn = st == 2 && HasShell;
            if (near != null) near.enabled = shellOn;
            if (restore != null) restore.enabled = shellOn;
            if (cap != null) cap.enabled = st == 1;
            // mask148 stays on in every state except an actual shell draw; state 2 without a shell
            // still shows it.
            if (mask148 != null) mask148.enabled = st != 2 || !HasShell;
        }

        internal static void Setup(GameObject go, KnarrModel.Result res, KnarrHoldVolume vol, HfmModel model)
        {
            // s_box is static, so the most recently fitted model sets the box used for every hold.
            FitCausticBox(model);
            KnarrHoldShell t = go.AddComponent<KnarrHoldShell>();
            t.near = res.maskShell;
            t.restore = res.maskShellRestore;
            t.cap = res.maskCap;
            t.mask148 = res.mask148;
            // The shell renderers are switched off before the fallback nulls their references.
            // After that, Set cannot reach them, so they stay off for good.
            if (t.near != null) t.near.enabled = false;
            if (t.restore != null) t.restore.enabled = false;
            if (t.cap != null) t.cap.enabled = false;
            string why = res.simpleMask ? "Simple Hold Water Mask on (shell not used)"
                : !t.HasShell ? "no watermask_shell in this pack"
                : vol == null ? "no dry-hold volume (inside test unavailable)"
                : !KnarrGfx.HoldShellAvailable ? "shader pack has no HoldNearDepth + HoldDepthRestore pair"
                : null;
            if (why != null)
            {
                // fallback: only the 1.48 m mask stays in use
                t.near = t.restore = null;
                t.cap = null;
            }
            K.Log.LogInfo("[Knarr] hold shell: " + (why == null
                ? "v2c path armed (shell inside, cap + 1.48 m mask outside; queues set once the water queue is known)"
                : "1.48 m mask fallback: " + why));
        }

        // the first water volume with a surface material gives the water queue
        private static Material WaterMat()
        {
            List<WaterVolume> list = WaterVolume.Instances;
            if (list == null) return null;
            for (int i = 0; i < list.Count; i++)
            {
                WaterVolume w = list[i];
                if (w != null && w.m_waterSurface != null && w.m_waterSurface.sharedMaterial != null)
                    return w.m_waterSurface.sharedMaterial;
            }
            return null;
        }

        // once, when a water material is known: create the shell materials BELOW the observed water queue,
        // or latch the 1.48 m fallback for the whole session
        private static bool PathOk()
        {
            if (s_path >= 0) return s_path == 1;
            if (!KnarrGfx.HoldShellAvailable) { s_path = 0; K.Log.LogInfo("[Knarr] hold shell: shaders unavailable; every Knarr uses the 1.48 m mask + camera floor"); return false; }
            Material m = WaterMat();
            // No water material yet: return without latching s_path, so the test runs again next
            // frame.
            if (m == null) return false;
            s_W = m.renderQueue;
            // The first two comparisons only fail if the subtraction wraps; the real bound is
            // near-depth above 2500. For example, a water queue of 3000 gives near 2997, water
            // 2998 and restore 2999. A water queue of 2503 or lower latches the fallback for the
            // session.
            if (!(s_W - 1 > s_W - 2 && s_W - 2 > s_W - 3 && s_W - 3 > 2500))
            {
                s_path = 0;
                K.Log.LogWarning("[Knarr] hold shell: water queue " + s_W + " leaves near-depth " + (s_W - 3)
                    + " <= 2500 (must stay after opaques/AlphaTest/skybox); 1.48 m mask + camera floor fallback");
                return false;
            }
            s_near = new Material(KnarrGfx.HoldNearDepthShader()) { name = "hf_knarr_hold_near", renderQueue = s_W - 3 };
            s_restore = new Material(KnarrGfx.HoldDepthRestoreShader()) { name = "hf_knarr_hold_restore", renderQueue = s_W - 1 };
            // log the water asset's ZWrite so a pack whose water writes no depth is visible in one line
            int zw = m.HasProperty("_ZWrite") ? (int)m.GetFloat("_ZWrite") : -1;
            K.Log.LogInfo("[Knarr] hold shell queues: near-depth " + (s_W - 3) + ", water " + (s_W - 2) + " while the camera is in a hold (else " + s_W
                + "), depth-restore " + (s_W - 1) + "; assert " + (s_W - 1) + " > " + (s_W - 2) + " > " + (s_W - 3) + " > 2500 ok; water '"
                + m.shader.name + "' ZWrite " + (zw < 0 ? "n/a" : zw.ToString()));
            s_path = 1;
            FireFx.ShellPath(s_W);
            return true;
        }

        // per-volume surface material instance (destroyed with the volume)
        private static Material VolMat(WaterVolume w)
        {
            if (w == null || w.m_waterSurface == null) return null;
            // Renderer.material gives this volume its own material instance, so moving its queue
            // leaves the shared water asset untouched.
            try { return w.m_waterSurface.material; } catch (Exception e) { Diag.Quiet("HoldShell:109", e); return null; }
        }

        private static void MoveOne(WaterVolume w)
        {
            Material m = VolMat(w);
            if (m != null) m.renderQueue = s_W - 2;
        }

        private static void MoveWater(bool inside)
        {
            // move the water volumes only while the camera is in a hold, restore them once it leaves
            if (inside)
            {
                s_waterMoved = true;
                List<WaterVolume> list = WaterVolume.Instances;
                s_moved.Clear();
                // s_moved is rebuilt in list order, which is the order WaterNeedsMove compares
                // against.
                if (list != null)
                    for (int i = 0; i < list.Count; i++) { WaterVolume w = list[i]; if (w != null) { MoveOne(w); s_moved.Add(w); } }
            }
            else if (s_waterMoved)
            {
                s_waterMoved = false;
                for (int i = 0; i < s_moved.Count; i++)
                {
                    Material m = s_moved[i] != null ? VolMat(s_moved[i]) : null;
                    if (m != null) m.renderQueue = s_W;
                }
                // volumes added later: restore stragglers
                List<WaterVolume> list = WaterVolume.Instances;
                // Volumes that started after the move but were never added to s_moved are also put
                // back to s_W.
                if (list != null)
                    for (int i = 0; i < list.Count; i++)
                    {
                        Material m = VolMat(list[i]);
                        if (m != null && m.renderQueue != s_W) m.renderQueue = s_W;
                    }
                s_moved.Clear();
            }
        }

        // cheap per-frame probe: did the volume list change since the queues were last applied?
        private static bool WaterNeedsMove()
        {
            List<WaterVolume> list = WaterVolume.Instances;
            if (list == null) return false;
            // Any count or order difference counts as a change and triggers a full
            // MoveWater(true), which rebuilds s_moved.
            if (list.Count != s_moved.Count) return true;
            for (int i = 0; i < list.Count; i++) if (!ReferenceEquals(list[i], s_moved[i])) return true;
            return false;
        }

        // a volume starting mid-hold gets the moved queue too
        internal static void OnWaterVolumeStart(WaterVolume w)
        {
            // A volume starting while the water is moved gets the moved queue right away. The
            // Contains check keeps a later WaterNeedsMove comparison from seeing duplicates.
            if (!s_waterMoved || s_inside == null || w == null) return;
            MoveOne(w);
            if (!s_moved.Contains(w)) s_moved.Add(w);
        }

        // per camera frame: find the hold the camera is in and drive the three-pass state
        internal static void Tick(Camera cam)
        {
            KnarrTorch.Tick();
            if (KnarrGfx.DepthAddedByHf)
            {
                // drop the depth texture we added when no hold is alive or the camera changed
                if (s_live.Count == 0 || !ReferenceEquals(KnarrGfx.DepthAddedOn, cam)) KnarrGfx.DropDepth(KnarrGfx.DepthAddedOn);
            }
            if (s_live.Count == 0)
            {
                // no hold anywhere: drop a latched visit at once
                if (s_inside != null || KnarrGfx.HoldNeedsDepth || s_waterMoved)
                { s_inside = null; MoveWater(false); FireFx.SetInside(false, s_W); KnarrGfx.HoldNeedsDepth = false; }
                return;
            }
            if (cam == null) return;
            bool shellOk = PathOk();
            // the hold found last frame is tested first with the sticky test, then every live hold
            GameCamera gc = GameCamera.instance;
            // 0.5 is used as the near clip when there is no GameCamera.
            float nearClip = gc != null ? gc.m_nearClipPlaneMax : 0.5f;
            KnarrHoldShell want = null;
            if (shellOk)
            {
                Vector3 camPos = cam.transform.position;
                // The hold found last frame is re-tested with the sticky flag (true), while other
                // holds use the strict test (false). This keeps the choice from flickering at the
                // hold's boundary.
                if (s_want != null && s_want.HasShell && s_want.vol != null && s_want.vol.CameraInside(camPos, true, nearClip)) want = s_want;
                else for (int i = 0; i < s_live.Count; i++)
                {
                    KnarrHoldShell z = s_live[i];
                    if (z != null && z.HasShell && z.vol != null && z.vol.CameraInside(camPos, false, nearClip)) { want = z; break; }
                }
            }
            s_want = want;
            KnarrGfx.HoldNeedsDepth = want != null;
            // camera depth texture while in a hold; only the one we added is ever dropped
            if (want != null && (cam.depthTextureMode & DepthTextureMode.Depth) == 0)
            { cam.depthTextureMode |= DepthTextureMode.Depth; KnarrGfx.DepthAddedOn = cam; }
            else if (want == null && KnarrGfx.DepthAddedByHf) KnarrGfx.DropDepth(cam);
            bool depthOn = want != null && (cam.depthTextureMode & DepthTextureMode.Depth) != 0;
            if (!depthOn) s_depthFrame = -1;
            else if (s_depthFrame < 0) s_depthFrame = Time.frameCount;
            if (want != null && !depthOn)
            {
                // Logged once per session, after 120 consecutive frames inside a hold without
                // camera depth. Any frame with depth or outside a hold resets the count.
                if (++s_noDepth == 120 && !s_noDepthLogged)
                {
                    s_noDepthLogged = true;
                    K.Log.LogInfo("[Knarr] hold shell: no camera depth texture (Graphics module off?); 1.48 m mask + camera floor in the hold");
                }
            }
            else s_noDepth = 0;
            // The shell engages only on a frame after camera depth first appeared. For example,
            // depth turning on at frame 100 gives s_depthFrame 100, and the hold counts as inside
            // from frame 101. Until then the hold stays in cap + mask state.
            KnarrHoldShell inside = want != null && depthOn && Time.frameCount > s_depthFrame ? want : null;
            if (inside != s_inside)
            {
                // move the water volumes only while the camera is IN a hold, restore them the moment it leaves
                bool wasInside = s_inside != null;
                s_inside = inside;
                // Entering a hold re-queues carried items and switches fires to inside.
                if (!wasInside && inside != null) { MoveWater(true); KnarrTorch.ReapplyAll(); FireFx.SetInside(true, s_W); }
                else if (wasInside && inside == null) { MoveWater(false); FireFx.SetInside(false, s_W); }
                if (inside != null && !s_histDone)
                {
                    s_histDone = true;
                    Histogram(inside, cam.transform.position);
                }
            }
            else if (inside != null && WaterNeedsMove()) MoveWater(true);  // the volume list changed mid-hold
            int act = shellOk ? 1 : 0;
            for (int i = 0; i < s_live.Count; i++)
            {
                KnarrHoldShell h = s_live[i];
                // The hold the camera is in gets 2. Other holds with a shell get cap + mask (1)
                // only while the shell path is confirmed, and mask only (0) otherwise.
                if (h != null) h.Set(ReferenceEquals(h, inside) ? 2 : h.HasShell ? act : 0);
            }
        }

        // first time inside, once per session: every particle / transparent material slot in and near the
        // hold counted by queue; the ones between near and restore are marked
        private static void Histogram(KnarrHoldShell h, Vector3 camPos)
        {
            SortedDictionary<int, int> hist = new SortedDictionary<int, int>();
            int n = 0;
            HashSet<Renderer> seen = new HashSet<Renderer>();
            void Count(Renderer r)
            {
                // The hold's own shell renderers are left out, and seen.Add skips a renderer
                // already counted.
                if (r == null || !r.enabled || ReferenceEquals(r, h.near) || ReferenceEquals(r, h.restore) || !seen.Add(r)) return;
                bool isPs = r is ParticleSystemRenderer;
                Material[] ms = r.sharedMaterials;
                for (int i = 0; i < ms.Length; i++)
                {
                    Material m = ms[i];
                    // Particle renderers count at any queue; other renderers count only above
                    // 2500.
                    if (m == null || !(isPs || m.renderQueue > 2500)) continue;
                    hist.TryGetValue(m.renderQueue, out int c); hist[m.renderQueue] = c + 1; n++;
                }
            }
            foreach (Renderer r in h.GetComponentsInChildren<Renderer>(false)) Count(r);
            foreach (ParticleSystemRenderer pr in UnityEngine.Object.FindObjectsByType<ParticleSystemRenderer>(FindObjectsSortMode.None))
            {
                if (pr == null) continue;
                // Only particle systems within 10 m of the camera are counted (100 is the squared
                // distance).
                if ((pr.transform.position - camPos).sqrMagnitude > 100f) continue;
                Count(pr);
            }
            StringBuilder sb = new StringBuilder();
            foreach (KeyValuePair<int, int> kv in hist)
                sb.Append(" " + kv.Key + "x" + kv.Value + (kv.Key >= s_W - 3 && kv.Key <= s_W - 1 ? "(!)" : ""));
            K.Log.LogInfo("[Knarr] hold shell inside (first time): " + n + " particle/transparent material slot(s) in the hold by queue:"
                + (n == 0 ? " none" : sb.ToString()) + "; near " + (s_W - 3) + ", water " + (s_W - 2) + ", restore " + (s_W - 1)
                + "; (!) = between near and restore (hidden on shell pixels)");
        }

        // fit the caustics hold box half-x and taper to the model; without hold stations the box stays at x 6.71 untapered
        private static void FitCausticBox(HfmModel model)
        {
            HfmSeal.CausticTaperFit(model, out HfmSeal.CausticTaper fit);
            if (fit.Stations == 0)
            {
                Shader.SetGlobalVector(idTaper, Vector4.zero);
                K.Log.LogWarning("[Knarr] caustics hold box (Thor §13): no hold stations in the model, keeping x 6.71 without taper");
                return;
            }
            s_box = Matrix4x4.TRS(new Vector3(0f, 2.425f, 0f), Quaternion.identity,
                new Vector3(Mathf.Max(fit.HalfX, 0.5f), 2.375f, 12.91f));
            // Taper is published as zero when the fit is not Ok; the box width still uses the
            // fitted half-x.
            Shader.SetGlobalVector(idTaper, fit.Ok ? new Vector4(fit.ZStart, fit.InvRange, fit.EndScale, 0f) : Vector4.zero);
            K.Log.LogInfo(string.Format("[Knarr] caustics hold box (Thor §13): half-x {0:F3} (widest {1:F3} at z {2:F2}: inner skin {3:F3}, collider walls {4:F3}, rendered {5:F3}; + {6:F2}), ",
                    fit.HalfX, fit.MaxInner, fit.MaxInnerZ, fit.MaxSkin, fit.MaxWall, fit.MaxRender, 0.03f)
                + (fit.Ok
                    ? string.Format("taper zStart {0:F4} invRange {1:F4} endScale {2:F4}, worst margin {3:F1} cm at z {4:F2}",
                        fit.ZStart, fit.InvRange, fit.EndScale, fit.Worst * 100f, fit.WorstZ)
                    : string.Format("taper off (fit margin {0:F1} cm)", fit.Worst * 100f))
                + string.Format(", {0} stations, {1} wall rays", fit.Stations, fit.WallLines));
        }

        /// <summary>
        /// Publish the caustics exclusion boxes of the holds within range + 15 m of the camera; at most four,
        /// the closest ones kept.
        /// </summary>
        internal static void PublishCausticExcl(Vector3 cam, float range)
        {
            List<KnarrHoldVolume> live = KnarrHoldVolume.Live;
            int cnt = 0;
            // Range is widened by 15 m and squared to match sqrMagnitude. For example, range 20
            // gives 35 squared, 1225.
            float r2 = (range + 15f) * (range + 15f);
            for (int i = 0; i < live.Count; i++)
            {
                KnarrHoldVolume v = live[i];
                if (v == null) continue;
                float d = (v.Tr.position - cam).sqrMagnitude;
                if (d > r2) continue;
                // The first four holds in range fill the slots in order. s_d2 is written for each
                // slot before any replacement compares against it, so values from earlier calls
                // are never read.
                int slot = cnt < 4 ? cnt++ : -1;
                if (slot < 0)
                {
                    // all slots used: replace the farthest if this hold is closer
                    int far2 = 0;
                    for (int j = 1; j < 4; j++) if (s_d2[j] > s_d2[far2]) far2 = j;
                    // A hold no closer than the farthest kept one is dropped.
                    if (d >= s_d2[far2]) continue;
                    slot = far2;
                }
                s_d2[slot] = d;
                // The inverse maps world space into the unit box of this hold.
                s_excl[slot] = (v.Tr.localToWorldMatrix * s_box).inverse;
            }
            if (cnt == 0) { ResetCausticExcl(); return; }
            // All four matrices are published every time; slots at or past cnt may hold older
            // boxes, and the count bounds what is used.
            Shader.SetGlobalMatrixArray(idExcl, s_excl);
            Shader.SetGlobalFloat(idExclCount, cnt);
            s_exclLast = cnt;
        }

        /// <summary>-1 unknown, 0 published off: reset once, then never write.</summary>
        internal static void ResetCausticExcl()
        {
            if (s_exclLast == 0) return;
            // Only the first reset also writes the matrix array; later ones only zero the count,
            // and a reset after an off publish does nothing.
            if (s_exclLast < 0) Shader.SetGlobalMatrixArray(idExcl, s_excl);
            Shader.SetGlobalFloat(idExclCount, 0);
            s_exclLast = 0;
        }
    }

    /// <summary>
    /// Carried items and fireplaces in a Knarr hold: while a player aboard has the hand point inside the hold,
    /// the carried item instances are queued below the hold's mask; fireplaces inside a hold are queued below
    /// the mask when they wake, or once their hold registers.
    /// </summary>
    internal static class KnarrTorch
    {
        private const float HandY = 1.2f;  // height above the player position tested against the hold
        private static readonly Dictionary<Player, Aboard> s_aboard = new Dictionary<Player, Aboard>();
        private static readonly List<Player> s_gone = new List<Player>(4);
        private static readonly AccessTools.FieldRef<VisEquipment, GameObject> fRight =
            AccessTools.FieldRefAccess<VisEquipment, GameObject>("m_rightItemInstance");
        private static readonly AccessTools.FieldRef<VisEquipment, GameObject> fLeft =
            AccessTools.FieldRefAccess<VisEquipment, GameObject>("m_leftItemInstance");

        private sealed class Aboard
        {
            public Ship ship;
            public KnarrHoldInfo info;
            public KnarrHoldVolume vol;
            public bool inHold;
            public readonly Dictionary<Renderer, Material[]> orig = new Dictionary<Renderer, Material[]>();
        }

        // a hold without a mask queue has nothing to queue below
        private static bool Wired(KnarrHoldInfo hi) => hi != null && hi.MaskQueue > 0;

        internal static void Enter(Ship ship, Player p)
        {
            if (ship == null || p == null) return;
            KnarrHoldInfo hi = ship.GetComponent<KnarrHoldInfo>();
            if (!Wired(hi)) return;
            // Boarding another ship first restores the materials changed for the old one.
            if (s_aboard.TryGetValue(p, out Aboard stale) && stale.ship != ship) Exit(stale.ship, p);
            // An existing entry for the same ship is kept along with its saved materials.
            if (!s_aboard.ContainsKey(p)) s_aboard[p] = new Aboard { ship = ship, info = hi, vol = ship.GetComponent<KnarrHoldVolume>() };
            Tick();  // the player may already stand in the hold
        }

        internal static void Exit(Ship ship, Player p)
        {
            if (p == null || !s_aboard.TryGetValue(p, out Aboard a) || a.ship != ship) return;
            FireFx.Restore(a.orig);
            s_aboard.Remove(p);
        }

        // equipment changed: re-queue the new item instances while in the hold
        internal static void Equipped(VisEquipment ve)
        {
            if (s_aboard.Count == 0 || ve == null) return;
            Player p = ve.GetComponent<Player>();
            if (p == null || !s_aboard.TryGetValue(p, out Aboard a)) return;
            if (a.ship == null) { s_aboard.Remove(p); return; }  // ship destroyed under us
            if (a.inHold) Apply(p, a);
        }

        internal static void Tick()
        {
            if (s_aboard.Count == 0) return;
            foreach (KeyValuePair<Player, Aboard> kv in s_aboard)
            {
                Player p = kv.Key;
                Aboard a = kv.Value;
                // Entries cannot be removed while the dictionary is being enumerated, so they are
                // collected and removed after the loop.
                if (p == null || a.ship == null) { s_gone.Add(p); continue; }
                // The tested point is 1.2 m above the player position, in ship-local space.
                bool lit = a.vol != null && a.vol.ContainsLocal(a.ship.transform.InverseTransformPoint(p.transform.position + Vector3.up * HandY));
                // Work is done only when the in-hold state flips.
                if (lit == a.inHold) continue;
                a.inHold = lit;
                if (lit) Apply(p, a); else FireFx.Restore(a.orig);
            }
            if (s_gone.Count > 0)
            {
                for (int i = 0; i < s_gone.Count; i++)
                    if (s_aboard.TryGetValue(s_gone[i], out Aboard x)) FireFx.Restore(x.orig);
                foreach (Player p in s_gone) s_aboard.Remove(p);
                s_gone.Clear();
            }
        }

        private static void Apply(Player p, Aboard a)
        {
            VisEquipment ve = p.GetComponent<VisEquipment>();
            if (ve == null) return;
            // item switches destroy the instances: prune destroyed renderers from `orig` first
            List<Renderer> dead = null;
            // Destroyed renderers are collected first, because keys cannot be removed while they
            // are being enumerated.
            foreach (Renderer r in a.orig.Keys) if (r == null) (dead ?? (dead = new List<Renderer>())).Add(r);
            if (dead != null) foreach (Renderer r in dead) a.orig.Remove(r);
            Transform hs = a.ship.transform;
            FireFx.QueueBelowMask(fRight(ve), hs, a.info.MaskQueue, a.info.FxTop, a.orig, "carried items", true);
            FireFx.QueueBelowMask(fLeft(ve), hs, a.info.MaskQueue, a.info.FxTop, a.orig, "carried items", true);
        }

        // on entering a hold: re-apply to everyone already in one
        internal static void ReapplyAll()
        {
            if (s_aboard.Count == 0) return;
            // Tick runs first so inHold is current. Apply then runs for everyone in a hold, even
            // if their state did not change this frame.
            Tick();
            foreach (KeyValuePair<Player, Aboard> kv in s_aboard)
                if (kv.Key != null && kv.Value.ship != null && kv.Value.inHold) Apply(kv.Key, kv.Value);
        }

        // a fireplace waking inside a registered hold is queued at once; otherwise it waits for its hold
        // to register (HoldRegistered) for up to PendingSeconds
        internal static void FireplaceAwake(Fireplace f)
        {
            if (f == null) return;
            if (TryHold(f)) return;
            float now = Time.time;
            // Destroyed and expired entries are dropped before each add, so the list cannot grow
            // without bound.
            s_pending.RemoveAll(t => t.Item1 == null || now - t.Item2 > PendingSeconds);
            s_pending.Add((f, now));
        }

        private static bool TryHold(Fireplace f)
        {
            List<KnarrHoldVolume> live = KnarrHoldVolume.Live;
            Vector3 pos = f.transform.position;
            for (int i = 0; i < live.Count; i++)
                if (TryHold(f, live[i], pos)) return true;
            return false;
        }

        private static bool TryHold(Fireplace f, KnarrHoldVolume v, Vector3 pos)
        {
            if (v == null || v.Tr == null) return false;
            KnarrHoldInfo hi = v.GetComponent<KnarrHoldInfo>();
            if (!Wired(hi)) return false;
            // The tolerance is 0, so only a fire strictly inside the box is queued.
            if (!v.ContainsLocal(v.Tr.InverseTransformPoint(pos), 0f)) return false;
            FireFx.QueueBelowMask(f.gameObject, v.Tr, hi.MaskQueue, hi.FxTop, null, "fireplace in the hold", false);
            return true;
        }

        private const float PendingSeconds = 60f;  // give up on a fire whose hold never registers
        private static readonly List<(Fireplace f, float t)> s_pending = new List<(Fireplace f, float t)>();

        // a hold registering after fireplaces already woke: try the pending ones against it
        internal static void HoldRegistered(KnarrHoldVolume v)
        {
            if (s_pending.Count == 0 || v == null) return;
            float now = Time.time;
            // The loop runs backwards so RemoveAt keeps the remaining indices valid.
            for (int i = s_pending.Count - 1; i >= 0; i--)
            {
                (Fireplace f, float t) p = s_pending[i];
                if (p.f == null || now - p.t > PendingSeconds) { s_pending.RemoveAt(i); continue; }
                if (TryHold(p.f, v, p.f.transform.position)) s_pending.RemoveAt(i);
            }
        }
    }
}
