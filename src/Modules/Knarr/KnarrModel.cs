/*
 * Builds a custom knarr hull onto a ship prefab from a model resource embedded in the assembly.
 * The model is read and decoded once under a lock, either on demand by Get or on a worker thread
 * started by Prewarm, and then patched in place by a chain of fixes (hatch, stem fill, anchor
 * cable, smoke, clearing) whose results are kept for diagnostics. PrebakeConvex waits for that
 * load, builds the convex collider meshes, cooks them on a worker, and caches them by collider
 * name so Apply can reuse the bake. Apply first checks the model and the vanilla ship, then strips
 * the vanilla renderers, colliders, ladders, chairs and helm. It then rebuilds meshes, materials,
 * LODs, water masks, colliders, helm seat, chest, anchor, sail rig and ropes from the model, and
 * returns a Result for the rest of the setup. s_lock guards the load state and s_convex guards the
 * mesh cache.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using BepInEx;
using Ixrilio.Core;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

namespace Ixrilio.Modules.Knarr
{
    /// <summary>
    /// All state is static, so every prefab built in a session shares one decoded model, one convex
    /// cache and the once-per-session log flags.
    /// </summary>
    internal static class KnarrModel
    {
        /// <summary>
        /// Manifest resource name handed to HfRes.Open for the bytes and to HfRes.SourceMd5 for the
        /// logged hash.
        /// </summary>
        private const string Resource = "Ixrilio.assets.knarr_model.png";

        /// <summary>
        /// The decoded and patched model; null before the first load, after a failed load, and
        /// after Release. Read and written only under s_lock.
        /// </summary>
        private static HfmModel s_model;
        /// <summary>
        /// Set at the start of a load attempt, so a failed load is not retried; GetLocked then
        /// returns the null model until Release clears the flag.
        /// </summary>
        private static bool s_tried;

        /// <summary>Why the last load failed, or null.</summary>
        internal static string LoadError;

        /// <summary>Loads the embedded model off the main thread, then pre-cooks its convex colliders.</summary>
        internal static void Prewarm()
        {
            // Taken so that a concurrent Get cannot begin its own load while the background task
            // is being created and stored.
            lock (s_lock)
            {
                // Returns from the whole method, so repeated Prewarm calls start at most one load
                // task and one pre-cook coroutine until Release clears s_tried and s_pre.
                if (s_tried || s_pre != null) return;
                // Get takes s_lock on the worker, so a main-thread Get made during this load
                // blocks until the load finishes and then returns the same model.
                s_pre = Task.Run(() =>
                {
                    // GetLocked already turns load failures into LoadError, so this catch only
                    // sees exceptions that escape it; they are reported quietly and not rethrown.
                    try { Get(); }
                    catch (Exception e) { Diag.Quiet("KnarrModel:28", e); }
                });
            }
            // The coroutine needs the plugin's MonoBehaviour; without one, nothing is pre-cooked
            // and Apply cooks each convex collider on the main thread.
            if (Plugin.Instance != null) Plugin.Instance.StartCoroutine(PrebakeConvex());
        }

        // Cooking options shared by the pre-cook and the MeshColliders, so the colliders reuse the bake.
        internal const MeshColliderCookingOptions Cooking =
            MeshColliderCookingOptions.CookForFasterSimulation | MeshColliderCookingOptions.EnableMeshCleaning
            | MeshColliderCookingOptions.WeldColocatedVertices;

        /// <summary>
        /// Worker task that cooks the cached meshes; Prebaked trusts s_convex only after this task
        /// has completed.
        /// </summary>
        private static Task s_bake;
        /// <summary>
        /// Lets the pre-cook coroutine body run once per session; Release does not reset it, so a
        /// reloaded model is not pre-cooked again.
        /// </summary>
        private static bool s_prebakeRan;
        /// <summary>
        /// Count of successful bakes; the worker increments it with Interlocked and the coroutine
        /// reads it for the log.
        /// </summary>
        private static int s_prebaked;
        /// <summary>
        /// First bake error message only; once any error is recorded, Prebaked refuses every cached
        /// mesh and Apply cooks them all itself.
        /// </summary>
        private static string s_prebakeErr;

        /// <summary>The hatch fix's result for the loaded model, for diagnostics.</summary>
        internal static HfmHatch.Plan HatchPlan;
        /// <summary>What the anchor cable fix did, or null when it was skipped (no chain node or no
        /// bulwark at the hawse), for diagnostics.</summary>
        internal static HfmCable.Result CablePlan;
        /// <summary>
        /// Limits the seal check and the watermask material dump in Apply to the first build of the
        /// session.
        /// </summary>
        private static bool s_sealLogged;
        /// <summary>The helm seat of the last build, ship-local.</summary>
        internal static Vector3 HelmSeatLocal;
        /// <summary>
        /// Limits the helm animation log line to the first build.
        /// </summary>
        private static bool s_animLogged;
        /// <summary>
        /// Limits the missing-occlusion-map warning to the first material that hits it.
        /// </summary>
        private static bool s_aoLogged;

        /// <summary>
        /// Runs in three phases. It waits for Prewarm's load, then creates the convex meshes on the
        /// main thread, since Unity meshes are created there. It then cooks them on a worker with
        /// Physics.BakeMesh, which takes instance IDs rather than Mesh objects.
        /// </summary>
        private static IEnumerator PrebakeConvex()
        {
            // Set before any yield so a second start of the coroutine exits at once even while the
            // first is still waiting.
            if (s_prebakeRan) yield break;
            s_prebakeRan = true;
            // Copied into a local because Release can null s_pre while the coroutine is waiting.
            var pre = s_pre;
            while (pre != null && !pre.IsCompleted) yield return null;   // wait for Prewarm's load
            // The model is read under s_lock because the load may have been written on the worker
            // thread.
            HfmModel m; lock (s_lock) { m = s_model; }
            if (m == null) yield break;    // no model to pre-cook
            // Instance IDs rather than meshes are handed to the worker, because Physics.BakeMesh
            // works on IDs.
            var ids = new List<int>();
            // Locking s_convex keeps the filling consistent with Prebaked, which reads the same
            // dictionary under the same lock.
            lock (s_convex)
                foreach (var c in m.Colliders)
                {
                    // Skips box colliders, the float box (Apply replaces it with a BoxCollider),
                    // and names that are already cached, so a rerun adds nothing twice.
                    if (c.Kind != HfmKind.Mesh || c.Role == "float" || s_convex.ContainsKey(c.Name)) continue;
                    var mesh = ConvexMesh(c);
                    // A convex mesh with the same name is stored before it is cooked; Prebaked
                    // waits for s_bake, so a half-cooked mesh is never handed out.
                    s_convex[c.Name] = mesh;          // cached so Apply's collider reuses the bake
                    ids.Add(mesh.GetInstanceID());
                }
            // The stopwatch starts after the meshes exist, so the logged time covers the worker
            // bake and the frames spent waiting for it.
            var sw = Stopwatch.StartNew();
            // The coroutine polls the task once per frame below, so the main thread never blocks
            // on cooking.
            s_bake = Task.Run(() =>
            {
                // Each ID is cooked independently: one failure records its message (if it is the
                // first) and the loop goes on, but the recorded error still disables the whole
                // cache.
                foreach (var id in ids)
                    try { Physics.BakeMesh(id, true, Cooking); Interlocked.Increment(ref s_prebaked); }
                    catch (Exception e) { s_prebakeErr = s_prebakeErr ?? e.Message; }
            });
            while (!s_bake.IsCompleted) yield return null;
            // Reports successes out of attempts, for example "12/14" when two bakes threw, plus
            // the first error text if there was one.
            K.Log.LogInfo($"[Knarr] convex colliders pre-cooked off the main thread: {s_prebaked}/{ids.Count} in {sw.ElapsedMilliseconds} ms"
                          + (s_prebakeErr != null ? $", error {s_prebakeErr}" : ""));
        }

        /// <summary>
        /// The collider's Verts array is flat x,y,z triples; each vertex is shifted by minus Center
        /// because Apply places the collider's GameObject at Center. For example, vertex (2,1,5)
        /// with centre (1,1,4) becomes (1,0,1). DontUnloadUnusedAsset keeps the cached mesh alive
        /// across unused-asset sweeps even while no collider holds it.
        /// </summary>
        private static Mesh ConvexMesh(HfmCollider c)
        {
            var mesh = new Mesh
            {
                name = "hf_" + c.Name,
                hideFlags = HideFlags.DontUnloadUnusedAsset,
            };
            // Integer division ignores any trailing incomplete triple in Verts.
            var pos = new Vector3[c.Verts.Length / 3];
            for (int i = 0; i < pos.Length; i++)
                pos[i] = new Vector3(c.Verts[i * 3] - c.Center[0], c.Verts[i * 3 + 1] - c.Center[1], c.Verts[i * 3 + 2] - c.Center[2]);
            mesh.vertices = pos;
            // Tris indexes the shifted vertices directly; no normals or UVs are set because the
            // mesh is only used for collision.
            mesh.triangles = c.Tris;
            mesh.RecalculateBounds();
            return mesh;
        }

        /// <summary>The mesh Prewarm pre-cooked for this collider, or null when the pre-cook did not finish,
        /// failed, or the vertex count no longer matches.</summary>
        private static Mesh Prebaked(HfmCollider c)
        {
            // Any worker error, or a bake that has not finished or never started, makes every
            // lookup return null, so Apply falls back to cooking on the main thread.
            if (s_bake == null || !s_bake.IsCompleted || s_prebakeErr != null) return null;
            // The vertex-count check rejects a cached mesh whose name still matches but whose
            // geometry changed after a reload; for example, a cached 36-vertex mesh against a
            // collider now carrying 120 floats (40 vertices) gives null.
            lock (s_convex)
                return s_convex.TryGetValue(c.Name, out var m) && m != null && m.vertexCount == c.Verts.Length / 3 ? m : null;
        }

        /// <summary>
        /// Blocking and callable from any thread: the first caller performs the whole load and
        /// later callers get the cached result, which may be null.
        /// </summary>
        internal static HfmModel Get()
        {
            lock (s_lock) { return GetLocked(); }
        }

        /// <summary>
        /// Clears only the model, the tried flag and the load task, so the next Get decodes and
        /// patches again. LoadError, HatchPlan, CablePlan, AssetMd5 and the convex cache keep their
        /// values.
        /// </summary>
        internal static void Release()
        {
            lock (s_lock)
            {
                s_model = null;
                s_tried = false;
                s_pre = null;
            }
        }

        /// <summary>
        /// Caller must hold s_lock. It reads the whole resource, fixes AssetMd5, decodes the model
        /// and then runs each patch in its own try, so one failing fix only logs a warning and the
        /// later fixes still run on the partly patched model. Failures before or during decoding
        /// set LoadError and leave the model null.
        /// </summary>
        private static HfmModel GetLocked()
        {
            if (s_tried) return s_model;
            // Set before any work so an exception anywhere below still marks the load as
            // attempted.
            s_tried = true;
            try
            {
                using (var stream = HfRes.Open(typeof(KnarrModel).Assembly, Resource))
                {
                    // A missing resource is recorded as a load error and returns null without
                    // throwing.
                    if (stream == null) { LoadError = "model resource missing"; return null; }
                    // The buffer is sized from the stream's full length, so it expects a stream
                    // that reports its length; a stream that cannot do so throws into the outer
                    // catch.
                    var bytes = new byte[stream.Length];
                    int read = 0, n;
                    while (read < bytes.Length && (n = stream.Read(bytes, read, bytes.Length - read)) > 0) read += n;
                    // Stopping early (Read returned 0 before the buffer filled) is recorded as a
                    // truncated resource and nothing is decoded.
                    if (read != bytes.Length) { LoadError = "model resource truncated"; return null; }
                    // The hash of the bytes is used only when SourceMd5 returns null; it is
                    // rendered as 32 lowercase hex digits.
                    using (var md5 = MD5.Create())
                        AssetMd5 = HfRes.SourceMd5(typeof(KnarrModel).Assembly, Resource)
                                   ?? string.Concat(md5.ComputeHash(bytes).Select(b => b.ToString("x2")));
                    // The timer covers decoding and every fix below, and is reported in the final
                    // load line.
                    var sw = Stopwatch.StartNew();
                    s_model = HfmReader.FromPngOrRaw(bytes);
                    // Drops the local reference to the raw bytes once they are decoded.
                    bytes = null;
                    try
                    {
                        // If the hatch fix throws, HatchPlan is not reassigned and keeps whatever
                        // an earlier load left there (null on the first load).
                        HatchPlan = HfmHatch.Apply(s_model);
                        K.Log.LogInfo($"[Knarr] hatch: {HatchPlan.Why}; opening x {HatchPlan.X0:F2}..{HatchPlan.X1:F2} ({HatchPlan.X1 - HatchPlan.X0:F2} m) z {HatchPlan.ZAft:F2}..{HatchPlan.ZFore:F2}; stair floor {HatchPlan.Floor:F2} -> deck {HatchPlan.Deck:F2}; old stair {HatchPlan.CutTris} tris cut, new {HatchPlan.AddedTris} tris");
                        K.Log.LogInfo("[Knarr] rigging: " + HatchPlan.Rig);
                    }
                    catch (Exception e) { K.Log.LogWarning("[Knarr] hatch fix skipped: " + e.Message); }
                    try
                    {
                        // Expected is the count the stem fill aims for, so the log shows, for
                        // example, "6 of 8" when two twins could not be added.
                        int added = HfmStemFill.Apply(s_model);
                        K.Log.LogInfo($"[Knarr] stem/sternpost seam fill: {added} of {HfmStemFill.Expected} inward twins added (LOD0)");
                    }
                    catch (Exception e) { K.Log.LogWarning("[Knarr] stem fill skipped: " + e.Message); }
                    try
                    {
                        // A null result means the cable fix skipped itself; the catch below also
                        // nulls it so diagnostics never show a result from an earlier load.
                        CablePlan = HfmCable.Apply(s_model);
                        K.Log.LogInfo("[Knarr] anchor cable: " + (CablePlan != null ? CablePlan.Why : "skipped (no chain node or no bulwark at the hawse)"));
                    }
                    catch (Exception e)
                    {
                        CablePlan = null;
                        K.Log.LogWarning("[Knarr] anchor cable skipped: " + e.Message);
                    }
                    // The smoke move reports its outcome as text, so the log shows either that
                    // text or the failure message.
                    try { K.Log.LogInfo("[Knarr] smoke: " + HfmHatch.MoveSmoke(s_model)); }
                    catch (Exception e) { K.Log.LogWarning("[Knarr] smoke move skipped: " + e.Message); }
                    try
                    {
                        // The hold frame is read after the hatch, stem and cable fixes, so it
                        // reflects the colliders as they now stand.
                        var frame = HfmSeal.HoldFrame(s_model.Colliders);
                        // Deck heights fall back to 3.8 and 3.5 when the hatch plan is missing or
                        // gives no positive deck, or the frame has no positive deck underside; for
                        // example, HatchPlan.Deck = 0 clears with deck 3.8.
                        K.Log.LogInfo("[Knarr] cleared: " + HfmClear.Apply(s_model,
                            HatchPlan != null && HatchPlan.Deck > 0f ? HatchPlan.Deck : 3.8f,
                            frame.DeckUnder > 0f ? frame.DeckUnder : 3.5f).Why);
                    }
                    catch (Exception e) { K.Log.LogWarning("[Knarr] clear skipped: " + e.Message); }
                    K.Log.LogInfo($"[Knarr] custom model loaded in {sw.ElapsedMilliseconds} ms: {s_model.Meshes.Count} meshes, {s_model.Materials.Count} materials, {s_model.Textures.Count} textures, {s_model.Colliders.Count} colliders");
                }
            }
            catch (Exception e)
            {
                // Kept as the exception type name plus message, for example "InvalidDataException:
                // ...".
                LoadError = e.GetType().Name + ": " + e.Message;
                // A model that decoded before a later exception in this block is discarded, so the
                // caller never gets a half-loaded model.
                s_model = null;
            }
            return s_model;
        }

        /// <summary>
        /// Reads the first three floats as a vector; the array must have at least three entries.
        /// </summary>
        private static Vector3 V(float[] a) => new Vector3(a[0], a[1], a[2]);

        /// <summary>
        /// An all-zero quaternion (no rotation stored) becomes identity; any other value is used as
        /// stored x, y, z, w without normalising.
        /// </summary>
        private static Quaternion Q(float[] a)
        {
            var q = new Quaternion(a[0], a[1], a[2], a[3]);
            return q.x != 0f || q.y != 0f || q.z != 0f || q.w != 0f ? q : Quaternion.identity;
        }

        // Guards s_model, s_tried and s_pre.
        private static readonly object s_lock = new object();
        private static Task s_pre;                                          // Prewarm's background load

        /// <summary>Hull convex collider meshes pre-cooked off-thread, cached by collider name.</summary>
        private static readonly Dictionary<string, Mesh> s_convex = new Dictionary<string, Mesh>();

        /// <summary>MD5 of the model resource (or of its source), logged and written to the material sidecar.</summary>
        internal static string AssetMd5 = "";

        /// <summary>What Apply built, for the rest of the Knarr setup.</summary>
        internal class Result
        {
            public Vector3 floatSize;     // float box size
            public float floorTop;     // hold floor surface
            public float deckUnder;    // underside of the weather deck
            public float deckTop;      // weather deck surface
            /// <summary>
            /// The "hf_model" object that holds every visible model part that has no more specific
            /// parent.
            /// </summary>
            public Transform modelRoot;
            /// <summary>
            /// The last box collider whose name starts with "collider_hold_floor"; haveFloor comes
            /// from the hold frame instead, so the two can disagree.
            /// </summary>
            public BoxCollider floor;
            public bool haveFloor;
            /// <summary>
            /// mask148 is the renderer for the "watermask" group, or the simple mask when that is
            /// built; the shell, its restore twin and the cap are created disabled.
            /// </summary>
            public MeshRenderer mask148, maskShell, maskShellRestore, maskCap;
            public Vector3 stairTop, stairBottom;   // ship-local, for the hatch ladders
            public bool haveStair;
            public Vector3 helmSeat;                 // ship-local helm seat
            public bool simpleMask;                  // the Simple Hold Water Mask setting built the masks this pass
            /// <summary>
            /// Every box collider whose name starts with "collider_side", whether or not it yields
            /// an inner face.
            /// </summary>
            public List<BoxCollider> sides = new List<BoxCollider>();
            /// <summary>
            /// Bow and stern hold limits on z; they stay at plus and minus 13 unless the hold frame
            /// finds the bow or stern bulkhead.
            /// </summary>
            public float bulkBow = 13f, bulkStern = -13f;
            public List<HfmSeal.SideFace> sideFaces = new List<HfmSeal.SideFace>();   // inner faces of every hull-side collider
            public float floorHalf = 5f;                   // floor collider half-depth
            public float maskTop = float.NaN;        // top of the water mask mesh
            public int maskQueue = -1;               // render queue the ground mask draws at
        }

        /// <summary>
        /// Order matters. Every check that can throw InvalidDataException runs before anything is
        /// destroyed, and vanilla references (chest, helm, watermask material, sail, onboard layer)
        /// are gathered before the strip. Attach nodes are built before anything that calls Attach,
        /// and colliders before the anchor is shifted. The GameObject is expected to carry a Ship
        /// component.
        /// </summary>
        internal static Result Apply(ZNetScene zns, GameObject go, HfmModel m)
        {
            var ship = go.GetComponent<Ship>();
            var t = go.transform;
            // With a null graphics device (for example a headless server), GameObjects, colliders,
            // seat and rig are still built, but no meshes, materials, renderers or LODs are
            // created.
            var gfx = SystemInfo.graphicsDeviceType != GraphicsDeviceType.Null;
            // Layer given to most new objects; the onboard collider and the helm seat take the
            // layers of the vanilla objects they replace.
            var L = go.layer;
            var res = new Result();

            // All four attach nodes are required here because later code reads their positions
            // without null checks.
            if (m.Node("attach_mast") == null || m.Node("attach_rudder") == null ||
                m.Node("attach_helm_stand") == null || m.Node("attach_chest") == null)
                throw new InvalidDataException("model lacks the core attach points (mast/rudder/helm/chest)");
            // Apply needs one float-role collider (it becomes the ship's float box) and one
            // onboard-role collider.
            if (!m.Colliders.Any(c => c.Role == "float") || !m.Colliders.Any(c => c.Role == "onboard"))
                throw new InvalidDataException("model lacks the float box or onboard trigger");

            // The first container and helm in hierarchy order, including inactive children, are
            // the ones reused.
            var chest0 = go.GetComponentsInChildren<Container>(true).FirstOrDefault();
            var helm0 = go.GetComponentsInChildren<ShipControlls>(true).FirstOrDefault();
            // Checked before any DestroyImmediate, so a throw here leaves the prefab untouched.
            if (chest0 == null || helm0 == null || ship.m_mastObject == null || ship.m_rudderObject == null)
                throw new InvalidDataException("Drakkar is missing container/helm/mast/rudder");

            // The vanilla watermask material, cloned for the Knarr's masks.
            var waterMat = go.GetComponentsInChildren<Renderer>(true).Select(r => r.sharedMaterial)
                .FirstOrDefault(x => x != null && x.name.ToLowerInvariant().StartsWith("watermask"));

            // The vanilla sail is reused; PlaceRig fits it to the Knarr.
            var sailR = Builder.SailRenderer(ship);

            // The largest vanilla trigger box (the onboard trigger): its layer carries over to the model's onboard collider.
            var onboard0 = go.GetComponentsInChildren<BoxCollider>(true)
                .Where(b => b.isTrigger && b != ship.m_floatCollider && !b.GetComponent<EffectArea>())
                .OrderByDescending(b => b.size.x * b.size.y * b.size.z).FirstOrDefault();
            // Falls back to the ship's own layer when no vanilla trigger box qualifies.
            var onboardLayer = onboard0 ? onboard0.gameObject.layer : L;
            // Captured before the collider sweep so those colliders survive it; they are destroyed
            // later, once the new seat has copied their layer and trigger flag.
            var helmColliders = new HashSet<Collider>(helm0.GetComponentsInChildren<Collider>(true));

            // Set once the Drakkar's parts are gone, below; the local functions read them.
            Mesh[] meshes; GameObject root; Dictionary<string, Transform> attach;
            // Valid only after attach is filled below; it returns null for any node the model
            // lacks.
            Transform Attach(string n) => attach.TryGetValue(n, out var found) ? found : null;
            // Finds a named child or creates it on layer L, so reruns on the same transform reuse
            // existing children.
            Transform Child(Transform p, string n)
            {
                var x = p.Find(n);
                if (x == null) { x = new GameObject(n).transform; x.SetParent(p, false); x.gameObject.layer = L; }
                return x;
            }
            // Builds each model mesh at most once and caches it by index, so nodes that share a
            // mesh share one Mesh. Positions and normals are flat triples and UVs flat pairs. If
            // every normal is zero, normals are recalculated instead of uploaded. Meshes with more
            // than 65000 vertices switch to 32-bit indices; for example, 70000 vertices gives
            // UInt32.
            Mesh BuildMesh(int i)
            {
                if (meshes[i] != null) return meshes[i];
                var hm = m.Meshes[i];
                var built = new Mesh { name = "hf_knarr_" + hm.Name };
                int count = hm.VertexCount;
                var pos = new Vector3[count];
                var nrm = new Vector3[count];
                var uv = new Vector2[count];
                bool hasNormals = false;
                for (int k = 0; k < count; k++)
                {
                    pos[k] = new Vector3(hm.Pos[k * 3], hm.Pos[k * 3 + 1], hm.Pos[k * 3 + 2]);
                    nrm[k] = new Vector3(hm.Nrm[k * 3], hm.Nrm[k * 3 + 1], hm.Nrm[k * 3 + 2]);
                    uv[k] = new Vector2(hm.Uv[k * 2], hm.Uv[k * 2 + 1]);
                    hasNormals |= nrm[k] != Vector3.zero;
                }
                built.indexFormat = count > 65000 ? IndexFormat.UInt32 : IndexFormat.UInt16;
                built.vertices = pos;
                built.uv = uv;
                if (hasNormals) built.normals = nrm;
                built.subMeshCount = hm.SubIndices.Count;
                // Bounds are not computed per submesh here because RecalculateBounds runs once
                // after all submeshes are set.
                for (int k = 0; k < hm.SubIndices.Count; k++) built.SetTriangles(hm.SubIndices[k], k, false);
                if (!hasNormals) built.RecalculateNormals();
                built.RecalculateBounds();
                // Tangents are only computed when a graphics device exists.
                if (gfx) built.RecalculateTangents();
                // UploadMeshData(false) sends the mesh to the GPU and keeps the CPU copy, so the
                // mesh stays readable.
                built.UploadMeshData(false);
                return meshes[i] = built;
            }
            // A pivot at attach point 'at' under the model root, with its rotation axis pointing towards 'axisTo' (else up).
            Transform Pivot(string name, string at, string axisTo, out Vector3 axisLocal)
            {
                // Zero axis and null pivot mean the model has no node for this part; the callers
                // then parent those parts to the model root.
                axisLocal = Vector3.zero;
                var start = Attach(at);
                if (start == null) return null;
                var pivot = new GameObject(name).transform;
                pivot.gameObject.layer = L;
                // The pivot is first placed under the ship at the node's ship-local position, then
                // moved under the model root with its world pose kept.
                pivot.SetParent(t, false);
                pivot.localPosition = start.localPosition;
                pivot.localRotation = Quaternion.identity;
                var end = Attach(axisTo);
                // The rotation axis points from the pivot node to the second node, or straight up
                // when the second node is missing.
                var dir = end != null ? (end.localPosition - start.localPosition).normalized : Vector3.up;
                pivot.SetParent(root.transform, true);
                // The ship-local direction is turned into world space, then into the pivot's own
                // frame, so the axis stays correct under the root's transform.
                axisLocal = Quaternion.Inverse(pivot.rotation) * t.TransformDirection(dir);
                return pivot;
            }
            // Formats a float property with up to two decimals in invariant culture, or "n/a" when
            // the material lacks it; it is only called when waterMat is not null.
            string MatProp(string n) => waterMat.HasProperty(n)
                ? waterMat.GetFloat(n).ToString("0.##", CultureInfo.InvariantCulture) : "n/a";

            // ---- remove Drakkar geometry/colliders but keep the sail cloth, FX and helm ----
            foreach (var lg in go.GetComponentsInChildren<LODGroup>(true)) UnityEngine.Object.DestroyImmediate(lg);
            // Collects the names of skinned renderers left in place because they carry a component
            // whose type is named "Cloth".
            string keep = null;
            int removedR = 0, removedC = 0;
            // Keeps the sail renderer and every particle, trail and line renderer; all other
            // renderers and their MeshFilters are destroyed.
            foreach (var r in go.GetComponentsInChildren<Renderer>(true))
            {
                if (r == sailR || r is ParticleSystemRenderer || r is TrailRenderer || r is LineRenderer)
                    continue;
                if (r is SkinnedMeshRenderer)
                {
                    // The Cloth component is matched by type name, so any component class with
                    // that exact name counts.
                    bool bound = r.GetComponents<Component>().Any(x => x != null && x.GetType().Name == "Cloth");
                    if (bound) { keep = keep == null ? r.name : keep + ", " + r.name; continue; }
                }
                var f = r.GetComponent<MeshFilter>();
                UnityEngine.Object.DestroyImmediate(r);
                if (f) UnityEngine.Object.DestroyImmediate(f);
                removedR++;
            }
            // Remove the vanilla ladders, including their climb triggers.
            foreach (var l in go.GetComponentsInChildren<Ladder>(true))
            {
                // The ladder's colliders go first so its climb trigger does not outlive the Ladder
                // component.
                foreach (var c in l.GetComponents<Collider>()) UnityEngine.Object.DestroyImmediate(c);
                UnityEngine.Object.DestroyImmediate(l);
            }
            // Remove the vanilla benches' Chair components, including their triggers.
            foreach (var ch in go.GetComponentsInChildren<Chair>(true))
            {
                // The bench's colliders are removed with the Chair, as with the ladders above.
                foreach (var c in ch.GetComponents<Collider>()) UnityEngine.Object.DestroyImmediate(c);
                UnityEngine.Object.DestroyImmediate(ch);
            }
            foreach (var c in go.GetComponentsInChildren<Collider>(true))
            {
                // The array was taken after ladders and chairs were removed; the null check skips
                // entries already destroyed.
                if (c == null || helmColliders.Contains(c) || c.GetComponent<EffectArea>() || c == ship.m_floatCollider) continue;
                // Keep only the helm colliders, effect areas and the float collider.
                UnityEngine.Object.DestroyImmediate(c); removedC++;
            }
            // The Cloth-bound list appears in the log only when at least one renderer was kept for
            // that reason.
            K.Log.LogInfo($"[Knarr] custom hull: removed {removedR} Drakkar renderers and {removedC} colliders (kept the sail cloth, FX and helm trigger{(keep != null ? "; Cloth-bound renderers left: " + keep : "")})");

            // Materials are built only with a graphics device; mats stays null otherwise, and
            // every later read of it happens under gfx.
            Material[] mats = gfx ? Materials(zns, m, waterMat) : null;
            meshes = new Mesh[m.Meshes.Count];
            // The model root sits at the ship origin with identity local pose, so ship-local node
            // positions hold directly under it.
            root = new GameObject("hf_model"); root.layer = L; root.transform.SetParent(t, false);
            res.modelRoot = root.transform;
            root.AddComponent<HoldPart>();
            attach = new Dictionary<string, Transform>();
            // Attach nodes become direct children of the ship, not of the model root, each at its
            // authored ship-local position and rotation.
            foreach (var n in m.Nodes.Where(n => n.Group == "attach"))
            {
                var a = new GameObject(n.Name).transform; a.SetParent(t, false);
                a.localPosition = V(n.Pos); a.localRotation = Q(n.Rot);
                a.gameObject.layer = L; attach[n.Name] = a;
            }
            // Anchor: stowed and dropped poses under attach_anchor, the chain under attach_anchor_chain.
            var anchor = Attach("attach_anchor") ?? NewAttach(t, "attach_anchor", new Vector3(3f, 8f, 15f), L, attach);
            var anchorChain = Attach("attach_anchor_chain") ?? NewAttach(t, "attach_anchor_chain", anchor.localPosition + new Vector3(1.0f, -0.5f, 0.3f), L, attach);
            // The stowed and dropped poses and the chain are children of the anchor nodes; dropped
            // and chain start inactive, so only the stowed anchor shows at first.
            var anchorStow = Child(anchor, "stowed");
            var anchorDrop = Child(anchor, "dropped");
            var chainNode = Child(anchorChain, "chain");
            anchorDrop.gameObject.SetActive(false);
            chainNode.gameObject.SetActive(false);

            // The portal point is tagged as a snap point and deactivated.
            var portal = Attach("attach_portal");
            if (portal != null) { portal.gameObject.tag = "snappoint"; portal.gameObject.SetActive(false); }
            // Moves the vanilla rudder in world space onto the model's rudder point; the rudder's
            // mesh nodes are later parented to it.
            ship.m_rudderObject.transform.position = Attach("attach_rudder").position;

            // The helm seat: its own ShipControlls child with a trigger box, replacing the Drakkar's helm.
            var seat = HfmSeal.HelmSeat(m, out string seatSrc, out float seatFloor);
            res.helmSeat = new Vector3(seat[0], seat[1], seat[2]);
            HelmSeatLocal = res.helmSeat;
            // The seat takes the layer of the first helm collider still alive, or L if there is
            // none.
            var seatTrigger = helmColliders.FirstOrDefault(c => c != null);
            var seatGo = new GameObject("hf_helm"); seatGo.layer = seatTrigger ? seatTrigger.gameObject.layer : L;
            seatGo.transform.SetParent(t, false);
            seatGo.transform.localPosition = res.helmSeat;   // identity rotation: local +z is ship forward
            seatGo.transform.localRotation = Quaternion.identity;
            // The seated attach point is placed ship-local first, then moved under the seat with
            // its pose kept.
            var topp = HfmSeal.HelmSeatTop(m, out string topSrc);
            var topv = new Vector3(topp[0], topp[1], topp[2]);
            var att = new GameObject("hf_helm_attach").transform;
            att.SetParent(t, false); att.localPosition = topv; att.localRotation = Quaternion.identity;
            att.SetParent(seatGo.transform, true);
            // The new controls copy hover text, use range and hover offset from the vanilla helm,
            // take their detach offset from HfmSeal.DetachOffset, and use the chair sitting
            // animation.
            var seatGo2 = seatGo.AddComponent<ShipControlls>();
            seatGo2.m_hoverText = helm0.m_hoverText;
            seatGo2.m_ship = ship;
            seatGo2.m_maxUseRange = helm0.m_maxUseRange;
            seatGo2.m_attachPoint = att;
            seatGo2.m_detachOffset = new Vector3(HfmSeal.DetachOffset[0], HfmSeal.DetachOffset[1], HfmSeal.DetachOffset[2]);
            seatGo2.m_attachAnimation = "attach_chair";
            seatGo2.m_hoverOffset = helm0.m_hoverOffset;
            if (!s_animLogged)
            {
                s_animLogged = true;
                K.Log.LogInfo($"[Knarr] helm: Drakkar m_attachAnimation '{helm0.m_attachAnimation}' (detach {helm0.m_detachOffset}) -> 'attach_chair', seat {topv} from {topSrc}, detach {seatGo2.m_detachOffset} (seat-local)");
            }
            var seatBox = seatGo.AddComponent<BoxCollider>();
            // The seat box is a trigger only when the vanilla helm collider it replaces was one.
            seatBox.isTrigger = seatTrigger != null && seatTrigger.isTrigger;
            // The box is 0.9 by 1.6 by 0.9 m; its centre is 0.8 m up, so its bottom sits at the
            // seat origin, and 0.55 m forward.
            seatBox.size = new Vector3(0.9f, 1.6f, 0.9f); seatBox.center = new Vector3(0f, 0.8f, 0.55f);
            // Remove the Drakkar's helm colliders and component once the new seat exists.
            foreach (var c in helmColliders) if (c != null) UnityEngine.Object.DestroyImmediate(c);
            // The ship's controls reference is redirected only when it pointed at the old helm or
            // was unset.
            if (ship.m_shipControlls == helm0 || ship.m_shipControlls == null) ship.m_shipControlls = seatGo2;
            UnityEngine.Object.DestroyImmediate(helm0);
            helm0 = seatGo2;
            // The ship-control hint sits 2.2 m above the seat.
            if (ship.m_controlGuiPos) ship.m_controlGuiPos.position = t.TransformPoint(res.helmSeat + new Vector3(0f, 2.2f, 0f));

            // Checks the seat position and only logs the result. inHold is true when the seat lies
            // between the hold floor top (0.05 m tolerance) and the deck underside, inside the
            // hold's z span. For example, floor 1.0, deck underside 3.5, z -10..10 and a seat at
            // (2,2,0) gives a CHECK warning.
            var frame = HfmSeal.HoldFrame(m.Colliders);
            bool inHold = frame.HaveFloor && res.helmSeat.y >= frame.FloorTop - 0.05f && res.helmSeat.y <= frame.DeckUnder
                          && res.helmSeat.z >= frame.Z0 && res.helmSeat.z <= frame.Z1;
            // onTop fails when no walk top was found (NaN) or the seat is more than 0.01 m below
            // it.
            bool onTop = !float.IsNaN(seatFloor) && res.helmSeat.y >= seatFloor - 0.01f;
            var rudderNode = m.Node("attach_rudder");
            var rudderPos = new Vector3(rudderNode.Pos[0], rudderNode.Pos[1], rudderNode.Pos[2]);
            // Warns when the seat and the rudder point are on opposite x sides, or more than 3 m
            // apart.
            if (Mathf.Sign(res.helmSeat.x) != Mathf.Sign(rudderPos.x) || Vector3.Distance(res.helmSeat, rudderPos) > 3f)
                K.Log.LogWarning($"[Knarr] helm seat {res.helmSeat} is not beside the rudder {rudderPos} (same side, <= 3 m)");
            var seatLine = $"[Knarr] helm seat {res.helmSeat} from {seatSrc} (walk top under it {(float.IsNaN(seatFloor) ? "none" : seatFloor.ToString("F2"))}), facing the bow; trigger there, attach (seated) {topv}, detach {att.TransformPoint(seatGo2.m_detachOffset) - t.position}; old Drakkar helm removed";
            if (inHold || !onTop)
                K.Log.LogWarning(seatLine + " -- CHECK: " + (inHold ? "inside the hold volume" : "") + " " + (!onTop ? "not on a walk top" : ""));
            else
                K.Log.LogInfo(seatLine);

            // Adds up to 160 inactive snap-point objects, ship-local, on the flat deck tops that
            // HfmSeal picks outside its keep-out zones.
            if (K.DeckSnapGrid.Value)
            {
                var snaps = HfmSeal.SnapGrid(m.Colliders, HfmSeal.SnapKeepOut(m), out int flat, 160);
                foreach (var sp in snaps)
                {
                    var sg = new GameObject("hf_snap") { tag = "snappoint", layer = L };
                    sg.transform.SetParent(t, false);
                    sg.transform.localPosition = new Vector3(sp.X, sp.Y, sp.Z);
                    sg.SetActive(false);
                }
                K.Log.LogInfo($"[Knarr] deck snap grid: {snaps.Count} points ({flat} on flat walk tops, cap 160) on {snaps.Select(q => q.Piece).Distinct().Count()} piece(s)");
            }

            // Chest: the Drakkar's container, moved to attach_chest and resized to 8x8.
            var chest = Attach("attach_chest");
            // The vanilla container is reused and keeps its identity; it is moved to the chest
            // point, turned 180 degrees about the ship's up axis, and given an 8 by 8 grid.
            var cont = chest0;
            cont.transform.position = chest.position;
            cont.transform.rotation = t.rotation * Quaternion.Euler(0f, 180f, 0f);
            cont.m_width = 8; cont.m_height = 8; cont.m_name = "$hf_knarr_hold_chest";
            // The sail-cloth point is optional (null when absent), and BodyBeam gives NaN when the
            // model has no LOD0 body mesh.
            PlaceRig(ship, t, Attach("attach_mast").localPosition, Attach("attach_sailcloth")?.localPosition, BodyBeam(m));

            // Simple Hold Water Mask (K.SimpleHoldMask): the authored masks are skipped and one mask is built
            // from the model's hold colliders.
            float[] simpleVerts = null; int[] simpleTris = null;
            // With the setting on, the authored mask nodes are skipped only if a simple mask can
            // actually be built from the hold colliders; otherwise the authored masks stay.
            if (K.SimpleHoldMask.Value)
            {
                if (HfmSeal.SimpleMask(m, HfmSeal.SimpleMaskTop(m), out simpleVerts, out simpleTris, out string mesg))
                {
                    res.simpleMask = true;
                    K.Log.LogInfo($"[Knarr] Simple Hold Water Mask on: Orla's mask skipped, built from the hold colliders: {mesg}");
                }
                else
                    K.Log.LogWarning($"[Knarr] Simple Hold Water Mask on but it can't be built ({mesg}); keeping Orla's mask");
            }
            // Used only for the log line below; authored two-sided shells are built like any other
            // mask node.
            bool twoSidedModel = m.Nodes.Any(n => n.Group == "watermask" && n.Mesh >= 0 && n.Name.StartsWith("watermask_twosided"));
            if (!res.simpleMask) K.Log.LogInfo(twoSidedModel
                ? "[Knarr] watermask: model carries a watermask_twosided shell (older pack); used as authored"
                : "[Knarr] watermask: single shell, no watermask_twosided (not required)");
            // Starts at float.MinValue, so the result becomes NaN when no mask supplies a height.
            float maskTopY = float.MinValue;
            // Both animated helm parts are optional; HelmAnim is added only once per ship object
            // and is initialised only when at least one pivot exists.
            Transform visWheel = Pivot("hf_helm_wheel", "attach_helm_wheel", "attach_helm_wheel_axle", out var wheelAxis);
            Transform visRudder = Pivot("hf_helm_rudder", "attach_helm_rudder", "attach_helm_rudder_top", out var rudderAxis);
            if (visWheel != null || visRudder != null)
            {
                var hull = t.gameObject.GetComponent<HelmAnim>() ?? t.gameObject.AddComponent<HelmAnim>();
                hull.Init(ship, visWheel, wheelAxis, visRudder, rudderAxis);
                K.Log.LogInfo($"[Knarr] helm animation: wheel {(visWheel ? "on attach_helm_wheel" : "none")}, rudder {(visRudder ? "on attach_helm_rudder" : "none")}, from the vanilla rudder value (+-{ship.m_rudderRotationMax:F0} deg rudder, +-{450f:F0} deg wheel), no RPC");
            }

            // One renderer list per LOD level, 0 to 2, filled from each node's LodMask.
            var set = new List<List<Renderer>> { new List<Renderer>(), new List<Renderer>(), new List<Renderer>() };
            int tris0 = 0, drawCalls = 0;
            var noShadow = new List<string>();
            foreach (var n in m.Nodes)
            {
                // Skips nodes with no mesh, attach markers, and the static sail group.
                if (n.Mesh < 0 || n.Group == "attach" || n.Group == "sail_static") continue;
                bool maskOnly = n.Group == "watermask" || n.Group == "watermask_shell" || n.Group == "watermask_cap";
                // Once the simple mask is built, the authored watermask, shell and cap nodes are
                // left out entirely.
                if (maskOnly && res.simpleMask) continue;

                if (n.Group == "watermask")    // 1.48 m cylinder: max y of its verts
                {
                    var wm = m.Meshes[n.Mesh];
                    // Starting at index 1 with a step of 3 visits each vertex's y; the node's y
                    // offset is added, so the maximum is the mask top in ship space.
                    for (int i = 1; i < wm.Pos.Length; i += 3) maskTopY = Mathf.Max(maskTopY, wm.Pos[i] + n.Pos[1]);
                }
                // Moving parts follow their driver: mast and rudder nodes go under the vanilla
                // mast and rudder objects, helm parts under their pivots, and chest, anchor, chain
                // and portal nodes under their objects. Everything else goes under the model root.
                Transform p;
                if (n.Group == "mast_rotating") p = ship.m_mastObject.transform;
                else if (n.Group == "rudder_rotating") p = ship.m_rudderObject.transform;
                else if (n.Group == "helm_wheel") p = visWheel != null ? visWheel : root.transform;
                else if (n.Group == "helm_rudder") p = visRudder != null ? visRudder : root.transform;
                else if (n.Group == "chest") p = cont.transform;
                else if (n.Group == "anchor_stowed") p = anchorStow;
                else if (n.Group == "anchor_dropped") p = anchorDrop;
                else if (n.Group == "chain") p = chainNode;
                else if (n.Group == "portal") p = portal != null ? portal.parent : root.transform;
                else p = root.transform;

                // Each node object is first placed under the ship at its authored position so the
                // reparent below keeps that pose under any parent.
                var go2 = new GameObject(n.Name);
                go2.layer = L;
                go2.transform.SetParent(t, false);
                go2.transform.localPosition = V(n.Pos);
                go2.transform.localRotation = Quaternion.identity;
                go2.transform.SetParent(p, true); // keep the authored ship-local pose under the new parent
                // Without graphics, node objects exist so children and transforms line up, but no
                // mesh or renderer is added.
                if (!gfx) continue;
                var mesh = BuildMesh(n.Mesh);
                var mf = go2.AddComponent<MeshFilter>(); mf.sharedMesh = mesh;
                var mr = go2.AddComponent<MeshRenderer>();
                // SubMaterial maps each submesh to a model material index, which is also the index
                // into mats.
                mr.sharedMaterials = m.Meshes[n.Mesh].SubMaterial.Select(i => mats[i]).ToArray();
                // Shadows are off for mask renderers, and for meshes whose materials are all glow
                // (Special 3) or cutout.
                if (maskOnly || m.Meshes[n.Mesh].SubMaterial.All(i => m.Materials[i].Special == 3 || m.Materials[i].Cutout))
                    mr.shadowCastingMode = ShadowCastingMode.Off;
                if (maskOnly)
                {
                    mr.receiveShadows = false; mr.lightProbeUsage = LightProbeUsage.Off; mr.reflectionProbeUsage = ReflectionProbeUsage.Off;
                    // maskQueue records the first watermask renderer's queue; mask148 ends up
                    // holding the last such renderer.
                    if (n.Group == "watermask") { res.mask148 = mr; if (res.maskQueue < 0 && mr.sharedMaterial != null) res.maskQueue = mr.sharedMaterial.renderQueue; }
                    else if (n.Group == "watermask_cap") { res.maskCap = mr; mr.enabled = false; }
                    else
                    {
                        // The shell is created disabled, together with a disabled child that draws
                        // the same mesh and materials; both are returned so other code can choose
                        // which one to enable.
                        res.maskShell = mr; mr.enabled = false;
                        var restoreRoot = new GameObject(n.Name + "_restore") { layer = L };
                        restoreRoot.transform.SetParent(go2.transform, false);
                        restoreRoot.AddComponent<MeshFilter>().sharedMesh = mesh;
                        var restore = restoreRoot.AddComponent<MeshRenderer>();
                        restore.sharedMaterials = mr.sharedMaterials;
                        restore.shadowCastingMode = ShadowCastingMode.Off;
                        restore.receiveShadows = false; restore.lightProbeUsage = LightProbeUsage.Off; restore.reflectionProbeUsage = ReflectionProbeUsage.Off;
                        restore.enabled = false;
                        res.maskShellRestore = restore;
                    }
                }
                else
                {
                    // Opaque materials without a ShadowCaster pass are missing from the depth texture.
                    foreach (var sm in mr.sharedMaterials)
                        if (sm != null && sm.renderQueue < 2500 && sm.FindPass("ShadowCaster") < 0 && !noShadow.Contains(sm.name))
                            noShadow.Add(sm.name);
                    // Anchor, chain, winch and portal renderers are kept out of the LOD group, so
                    // the LOD levels never hide them.
                    if (n.Group != "anchor_stowed" && n.Group != "anchor_dropped" && n.Group != "chain" && n.Group != "winch" && n.Group != "portal")
                    {
                        // Bit i of LodMask puts the renderer into LOD i; for example, LodMask 5
                        // (binary 101) adds it to LOD0 and LOD2.
                        for (int i = 0; i < 3; i++) if ((n.LodMask & (1 << i)) != 0) set[i].Add(mr);
                        // The draw call and triangle counts cover LOD0 only and are used only in
                        // the LOD log line.
                        if ((n.LodMask & 1) != 0) { drawCalls += mesh.subMeshCount; tris0 += m.Meshes[n.Mesh].Tris; }
                    }
                }
            }
            // The mask object is created even without graphics, but its mesh and renderer only
            // with graphics. It uses the first model material with Special 1, otherwise a
            // two-sided clone of the vanilla mask material, otherwise none.
            if (res.simpleMask)
            {
                maskTopY = HfmSeal.SimpleMaskTop(m);
                var smg = new GameObject("watermask_simple") { layer = L };
                smg.transform.SetParent(root.transform, false);
                if (gfx)
                {
                    var msh = new Mesh { name = "hf_knarr_watermask_simple" };
                    // simpleVerts is flat x,y,z triples, as returned by HfmSeal.SimpleMask.
                    var smv = new Vector3[simpleVerts.Length / 3];
                    for (int i = 0; i < smv.Length; i++) smv[i] = new Vector3(simpleVerts[i * 3], simpleVerts[i * 3 + 1], simpleVerts[i * 3 + 2]);
                    msh.vertices = smv; msh.triangles = simpleTris;
                    // UploadMeshData(true) frees the CPU copy, so this mesh is no longer readable
                    // from scripts.
                    msh.RecalculateNormals(); msh.RecalculateBounds(); msh.UploadMeshData(true);
                    smg.AddComponent<MeshFilter>().sharedMesh = msh;
                    var smr = smg.AddComponent<MeshRenderer>();
                    smr.shadowCastingMode = ShadowCastingMode.Off;
                    smr.receiveShadows = false;
                    int iwater = m.Materials.FindIndex(x => x.Special == 1);
                    smr.sharedMaterial = iwater >= 0 ? mats[iwater] : waterMat != null ? MaskMaterial(waterMat) : null;
                    if (smr.sharedMaterial != null) res.maskQueue = smr.sharedMaterial.renderQueue;
                    res.mask148 = smr;
                }
            }
            // A NaN maskTop tells callers that no mask height was found.
            res.maskTop = maskTopY > float.MinValue ? maskTopY : float.NaN;

            if (gfx)
                K.Log.LogInfo(noShadow.Count == 0
                    ? "[Knarr] hold renderers: every opaque material has a ShadowCaster pass (all in the depth texture HF/HoldDepthRestore reads)"
                    : $"[Knarr] hold renderers: {noShadow.Count} opaque material(s) without a ShadowCaster pass (not in _CameraDepthTexture; a transparent behind them inside the hold may draw over them): {string.Join(", ", noShadow)}");
            if (gfx && !res.simpleMask)
                K.Log.LogInfo($"[Knarr] water masks: 1.48 m watermask {(res.mask148 != null ? "yes" : "NO")}, " +
                    $"watermask_shell {(res.maskShell != null ? "yes (+ restore renderer)" : "no")}, " +
                    $"watermask_cap {(res.maskCap != null ? "yes" : "no")}; " +
                    $"{(res.maskShell != null ? "shell + cap start off, the hold-shell driver picks the path once the water queue is known" : "1.48 m mask + camera floor (no shell in this pack)")}");

            if (gfx)
            {
                // Screen-height thresholds of 0.6, 0.25 and 0.005 with cross-fade; the fixed 37.5
                // m size and zero reference point make the switch distances independent of the
                // renderers' bounds.
                var g = root.AddComponent<LODGroup>(); g.fadeMode = LODFadeMode.CrossFade; g.animateCrossFading = true;
                g.SetLODs(new[] {
                    new LOD(0.6f, set[0].ToArray()) { fadeTransitionWidth = 0.1f },
                    new LOD(0.25f, set[1].ToArray()) { fadeTransitionWidth = 0.1f },
                    new LOD(0.005f, set[2].ToArray()) { fadeTransitionWidth = 0.1f } });
                g.size = 37.5f;
                g.localReferencePoint = Vector3.zero;
                K.Log.LogInfo($"[Knarr] custom hull LODs: LOD0 {set[0].Count} renderers / {drawCalls} draws / {tris0} tris; LOD1 {set[1].Count}; " +
                          $"LOD2 {set[2].Count} (0.60 / 0.25 / 0.005, cross-fade 0.1, size 37.5 m)");
            }

            // ---- colliders ----
            var cg = new GameObject("hf_colliders"); cg.layer = L; cg.transform.SetParent(t, false);
            cg.AddComponent<HoldPart>();
            // Counters for the collider summary line; the mast capsule is counted as a box.
            int boxes = 0, convexes = 0, baked = 0, atPrewarm = 0; string cookErr = null;
            List<string> notWl = null;
            // Same hold frame as the seat check above; it fills the Result's floor, deck and
            // bulkhead fields.
            var hf = HfmSeal.HoldFrame(m.Colliders);
            res.haveFloor = hf.HaveFloor;
            if (hf.HaveFloor) { res.floorTop = hf.FloorTop; res.floorHalf = hf.FloorHalf; }
            res.deckUnder = hf.DeckUnder; res.deckTop = hf.DeckTop;
            // Bow and stern limits keep their plus and minus 13 m defaults when the frame finds no
            // bulkhead at that end.
            if (hf.HaveBow) res.bulkBow = hf.Z1;
            if (hf.HaveStern) res.bulkStern = hf.Z0;
            foreach (var c in m.Colliders)
            {
                // The float box becomes a disabled trigger BoxCollider that replaces the vanilla
                // float collider, which is destroyed; Apply creates no other GameObject for it.
                if (c.Role == "float")
                {
                    // The model's float box replaces the ship's float collider (disabled trigger, as vanilla).
                    var fo = new GameObject("hf_float");
                    fo.transform.SetParent(t, false);
                    fo.transform.localPosition = V(c.Center);
                    fo.transform.localRotation = Q(c.Rot);
                    var fl = fo.AddComponent<BoxCollider>();
                    fl.isTrigger = true;
                    fl.enabled = false;
                    fl.size = V(c.Size);
                    if (ship.m_floatCollider) UnityEngine.Object.DestroyImmediate(ship.m_floatCollider);
                    ship.m_floatCollider = fl;
                    res.floatSize = fl.size;
                    continue;
                }
                var o = new GameObject(c.Name);
                // The onboard collider takes the vanilla onboard trigger's layer; all others use
                // the ship layer.
                o.layer = c.Role == "onboard" ? onboardLayer : L;
                // Chest-role colliders go under the container so they follow it.
                var parent = c.Role == "chest" ? cont.transform : cg.transform;
                o.transform.SetParent(t, false);
                o.transform.localPosition = V(c.Center);
                o.transform.localRotation = Q(c.Rot);
                o.transform.SetParent(parent, true);
                if (c.Kind == HfmKind.Mesh)
                {
                    // Uses the pre-cooked mesh when valid; otherwise builds one and cooks it here.
                    // A cook failure only records its message, and the collider is still added
                    // with the uncooked mesh.
                    var pre = Prebaked(c);
                    if (pre == null)
                    {
                        pre = ConvexMesh(c);
                        try { Physics.BakeMesh(pre.GetInstanceID(), true, Cooking); baked++; }
                        catch (Exception e) { cookErr = cookErr ?? e.Message; }
                    }
                    else { baked++; atPrewarm++; }
                    var mc = o.AddComponent<MeshCollider>();
                    // The same cooking options as the pre-cook, so the collider can reuse the
                    // stored bake.
                    mc.cookingOptions = Cooking;
                    mc.convex = true; mc.sharedMesh = pre; mc.isTrigger = c.Trigger;
                    convexes++;
                    // Convex colliders outside HfmSeal's name whitelist are still built; they are
                    // only collected for a warning.
                    if (!HfmSeal.ConvexWhitelisted(c.Name))
                        (notWl ?? (notWl = new List<string>())).Add(c.Name);
                    // Side colliders that yield an inner face add it to Result.sideFaces, for both
                    // convex and box side colliders.
                    if (HfmSeal.IsSide(c) && HfmSeal.InnerFace(c, out var sf)) res.sideFaces.Add(sf);
                }
                else
                {
                    var bc = o.AddComponent<BoxCollider>();
                    bc.size = V(c.Size); bc.isTrigger = c.Trigger;
                    boxes++;
                    // If several boxes match, the last one becomes Result.floor.
                    if (c.Name.StartsWith("collider_hold_floor")) res.floor = bc;
                    if (c.Name.StartsWith("collider_side")) res.sides.Add(bc);
                    if (c.Name.StartsWith("collider_side") && HfmSeal.IsSide(c) && HfmSeal.InnerFace(c, out var sf)) res.sideFaces.Add(sf);
                    // Stair ends lie half the box's z size along its rotated forward axis, swapped
                    // so the bottom is the lower one. For example, a 4 m box pitched so forward
                    // rises gives ends 2 m either side of the centre, and the one with the smaller
                    // y is the bottom.
                    if (c.Name.StartsWith("collider_stair"))
                    {
                        var rot = Q(c.Rot);
                        var fwd = rot * Vector3.forward * (c.Size[2] / 2f);
                        var lo = V(c.Center) - fwd; var hi = V(c.Center) + fwd;
                        if (lo.y > hi.y) { var x = lo; lo = hi; hi = x; }
                        res.stairBottom = lo; res.stairTop = hi; res.haveStair = true;
                    }
                }
            }
            // The mast collider: a capsule from the model's mast foot.
            if (HfmSeal.MastCapsule(m, out var mfoot, out var mrad, out var mlen))
            {
                var mo = new GameObject("hf_mast_collider") { layer = L };
                mo.transform.SetParent(t, false);
                mo.transform.localPosition = V(mfoot);
                mo.transform.SetParent(cg.transform, true);
                var cap = mo.AddComponent<CapsuleCollider>();
                cap.direction = 1; cap.radius = mrad; cap.height = mlen;
                boxes++;
                K.Log.LogInfo($"[Knarr] mast collider: capsule r {mrad:F2} h {mlen:F2} at ({mfoot[0]:F2}, {mfoot[1]:F2}, {mfoot[2]:F2})");
            }
            else K.Log.LogWarning("[Knarr] mast collider: no mast axis in the model (attach_mast / mast_rotating); none added");
            if (notWl != null)
                K.Log.LogWarning($"[Knarr] custom hull colliders: {notWl.Count} convex collider(s) outside the whitelist: " +
                          $"{string.Join(", ", notWl)} (side_*, deck_*, helm_*, hold_floor, bulkhead_*, hull_bilge*, end_*, cargo_*)");
            // The 118-shape limit only produces a warning; all shapes are still built.
            if (boxes + convexes > 118)
                K.Log.LogWarning($"[Knarr] custom hull colliders: {boxes + convexes} shapes is over Thor's cap of 118");
            K.Log.LogInfo($"[Knarr] custom hull colliders: {boxes} boxes + {convexes} convex = {boxes + convexes} shapes{(res.floatSize != Vector3.zero ? " + float box" : "")} (cap 118, convex cooked at build: {baked}/{convexes} baked, {atPrewarm} at prewarm{(cookErr != null ? ", bake error " + cookErr : "")}), {res.sideFaces.Count} hull-side inner faces ({res.sideFaces.Count(f => f.Convex)} convex), float box {res.floatSize}");
            if (gfx && waterMat == null) K.Log.LogWarning("[Knarr] no vanilla watermask material found on the Drakkar; the sea may show inside the hold");

            // Once per session: the seal check of the hull-side colliders and the watermask material's setup.
            if (!s_sealLogged)
            {
                s_sealLogged = true;
                try
                {
                    // The side-collider check reuses the band and hold z range from the summary,
                    // and lists every collider that reports not Ok.
                    var sum = HfmSeal.Check(m, false);
                    var sideLeaks2 = HfmSeal.Colliders(m, sum.BandLo, sum.BandHi, sum.HoldZ0, sum.HoldZ1)
                        .Where(i => !i.Ok).Select(i => i.Text).ToList();
                    K.Log.LogInfo($"[Knarr] UI check: {sum.Summary}; hull-side colliders " +
                              (sideLeaks2.Count == 0 ? "solid behind every window" : "NOT SOLID: " + string.Join("; ", sideLeaks2)));
                    if (waterMat != null)
                    {
                        var sh = waterMat.shader;
                        var props = new List<string>();
                        // Property listing is wrapped separately, so a shader that cannot be
                        // queried still gets the rest of its line logged.
                        try { for (int i = 0; i < sh.GetPropertyCount(); i++) props.Add(sh.GetPropertyName(i)); }
                        catch (Exception e) { Diag.Quiet("KnarrModel:428", e); }
                        K.Log.LogInfo($"[Knarr] UI check: watermask material '{waterMat.name}' shader '{sh?.name}' renderQueue {waterMat.renderQueue} (shader {sh?.renderQueue}) passes {waterMat.passCount} " +
                                  $"_Cull {MatProp("_Cull")} _ZWrite {MatProp("_ZWrite")} _ZTest {MatProp("_ZTest")} " +
                                  $"keywords [{string.Join(",", waterMat.shaderKeywords)}] props [{string.Join(",", props)}]; " +
                                  "IN-GAME CHECK: stand in the hold and look out a window at the sea (sea surface visible = mask culled from inside; seabed/fog with no surface = mask hides it)");
                    }
                }
                catch (Exception e) { K.Log.LogWarning($"[Knarr] UI check: watermask seal check failed: {e.Message}"); }
            }

            // ---- cathead: seat the anchor on the fitted hull ----
            var shift = HfmSeal.CatheadShift(m, out var catRing, out var stowRing);
            if (shift != null)
            {
                var s = new Vector3(shift[0], shift[1], shift[2]);
                anchor.localPosition += s;             // 'anchor' + 'anchor_chain' move together
                anchorChain.localPosition += s;
                K.Log.LogInfo($"[Knarr] anchor: stowed ring ({stowRing[0]:F2}, {stowRing[1]:F2}, {stowRing[2]:F2}) -> cathead ({catRing[0]:F2}, {catRing[1]:F2}, {catRing[2]:F2}) outside the starboard bow, seated 0.01 m off the planking (was {HfmSeal.LastStowGap:F2} m off); drops from there");
            }
            else K.Log.LogWarning("[Knarr] anchor: no anchor_stowed mesh or hull in the model; attach_anchor left where it was");
            // Rope errors only log a warning; Apply still returns the result.
            try { Ropes(m, ship, t, sailR, L); }
            catch (Exception e) { K.Log.LogWarning($"[Knarr] rope ends: {e}"); }
            return res;
        }

        // ---- rigging: remove the Drakkar's lines; use the model's own rigging, or draw straight lines ----
        private static void Ropes(HfmModel m, Ship ship, Transform t, Renderer sailR, int L)
        {
            // The first line renderer with a material supplies the rope material and width. Width
            // is the multiplier times the width curve at 0 (or 1 with no curve), clamped to
            // 0.03..0.08; for example, 0.2 times 0.5 gives 0.1, which clamps to 0.08.
            Material ropeMat = null;
            float width = 0.05f;
            int removed = 0;
            foreach (var lr in t.GetComponentsInChildren<LineRenderer>(true))
            {
                if (ropeMat == null && lr.sharedMaterial != null)
                {
                    ropeMat = lr.sharedMaterial;
                    width = Mathf.Clamp(lr.widthMultiplier * (lr.widthCurve != null && lr.widthCurve.length > 0 ? lr.widthCurve.Evaluate(0f) : 1f), 0.03f, 0.08f);
                }
                // LineAttach and components named "LineConnect" on the renderer's object are
                // removed before the renderer itself.
                foreach (var p in lr.GetComponents<Component>())
                    if (p != null && (p is LineAttach || p.GetType().Name == "LineConnect"))
                        UnityEngine.Object.DestroyImmediate(p);
                UnityEngine.Object.DestroyImmediate(lr);
                removed++;
            }
            // A second sweep removes any "LineConnect" left elsewhere below the ship; these are
            // added to the removed count.
            foreach (var q in t.GetComponentsInChildren<Component>(true))
            {
                if (q != null && q.GetType().Name == "LineConnect")
                {
                    UnityEngine.Object.DestroyImmediate(q);
                    removed++;
                }
            }
            // When the model carries its own rope meshes, no LineRenderer ropes are drawn.
            if (HfmSeal.ModelRigging(m, out int anchors))
            {
                K.Log.LogInfo($"[Knarr] rigging: {removed} inherited Drakkar line(s) removed; the Knarr's own rigging is the model's (forestay, backstays, shrouds with deadeyes, halyard) on {anchors} rope_* anchor(s); no LineRenderer ropes, no Drakkar rope material");
                return;
            }
            var mastNode = m.Node("attach_mast");
            var mast = ship.m_mastObject ? ship.m_mastObject.transform : null;
            // Each line is a name, two ship-local end points, and a flag for lines that should
            // follow the mast; an empty list returns a reason in why.
            var lines = HfmSeal.Rigging(m, mastNode != null ? mastNode.Pos : null, out string why);
            if (lines.Count == 0 || mast == null)
            {
                K.Log.LogWarning($"[Knarr] rigging: {removed} inherited Drakkar line(s) removed; no new rigging ({why})");
                return;
            }
            var rig = new GameObject("hf_rigging");
            rig.layer = L;
            rig.transform.SetParent(t, false);
            foreach (var (ropeName, a, b, onMast) in lines)
            {
                var rope = new GameObject("hf_rope_" + ropeName);
                rope.layer = L;
                // Mast lines are parented to the mast object so they turn with it; the rest go
                // under one "hf_rigging" object.
                rope.transform.SetParent(onMast ? mast : rig.transform, false);
                var line = rope.AddComponent<LineRenderer>();
                // Ends are stored in the rope's local space, converted ship-local to world to
                // rope-local, so they land correctly under either parent at build time.
                line.useWorldSpace = false;
                line.positionCount = 2;
                line.widthMultiplier = width;
                line.numCapVertices = 2;
                line.shadowCastingMode = ShadowCastingMode.On;
                line.receiveShadows = true;
                line.textureMode = LineTextureMode.Tile;
                line.alignment = LineAlignment.View;
                // With no vanilla rope material found, the lines exist but stay disabled.
                if (ropeMat != null) line.sharedMaterial = ropeMat;
                else line.enabled = false;
                var wa = t.TransformPoint(new Vector3(a[0], a[1], a[2]));
                var wb = t.TransformPoint(new Vector3(b[0], b[1], b[2]));
                line.SetPosition(0, rope.transform.InverseTransformPoint(wa));
                line.SetPosition(1, rope.transform.InverseTransformPoint(wb));
            }
            K.Log.LogInfo($"[Knarr] rigging: {removed} inherited Drakkar line(s) removed; {lines.Count} Knarr lines ({string.Join(", ", lines.Select(x => x.Item1))}); {why}{(ropeMat == null ? "; no Drakkar rope material found, lines hidden" : "")}");
        }

        /// <summary>Hides particle and trail renderers without a texture (they draw as white squares) and
        /// returns a report line.</summary>
        internal static string HideUntexturedFx(GameObject go)
        {
            // Only particle and trail renderers are checked, and particle systems set to render
            // nothing are skipped. A renderer counts as untextured when it has no material, or its
            // material has _MainTex with no texture. Mesh-mode particles without a mesh are never
            // hidden.
            var kept = new List<string>();
            var hidden = new List<string>();
            foreach (var r in go.GetComponentsInChildren<Renderer>(true))
            {
                if (!(r is ParticleSystemRenderer) && !(r is TrailRenderer)) continue;
                var psr = r as ParticleSystemRenderer;
                if (psr != null && psr.renderMode == ParticleSystemRenderMode.None) continue;
                var mat = r.sharedMaterial;
                var path = Rel(r.transform, go.transform);
                // && binds tighter than ||, so a null material alone marks the renderer
                // untextured.
                bool untextured = mat == null || mat.HasProperty("_MainTex") && mat.mainTexture == null;
                bool meshless = psr != null && psr.renderMode == ParticleSystemRenderMode.Mesh && psr.mesh == null;
                if (untextured && !meshless)
                {
                    r.enabled = false;
                    hidden.Add(path + " (" + (mat == null ? "no material" : mat.name + ", no _MainTex") + ")");
                }
                else
                    kept.Add(path + " (" + (mat != null ? mat.name : "-") + "/" +
                             (mat != null && mat.HasProperty("_MainTex") && mat.mainTexture != null ? mat.mainTexture.name : "-") + ")");
            }
            return $"[Knarr] fx renderers: {kept.Count} textured kept [{string.Join("; ", kept)}]; {hidden.Count} untextured hidden (white squares) [{string.Join("; ", hidden)}]";
        }

        /// <summary>
        /// Builds the slash path from x up to, but not including, root; for example, root/a/b/x
        /// gives "a/b/x". A transform outside root yields its path to the scene top.
        /// </summary>
        private static string Rel(Transform x, Transform root)
        {
            string path = x.name;
            while (x.parent != null && x.parent != root)
            {
                x = x.parent;
                path = x.name + "/" + path;
            }
            return path;
        }

        /// <summary>
        /// Registers the new node in the map so later Attach calls find it like an authored node.
        /// </summary>
        private static Transform NewAttach(Transform t, string name, Vector3 local, int layer, Dictionary<string, Transform> map)
        {
            var a = new GameObject(name).transform;
            a.SetParent(t, false);
            a.localPosition = local;
            a.gameObject.layer = layer;
            map[name] = a;
            return a;
        }

        /// <summary>Width (x extent) of the LOD0 body mesh, or NaN when there is none.</summary>
        internal static float BodyBeam(HfmModel m)
        {
            // Only LOD0 body nodes named "body_LOD0..." without "cutout" are measured, with each
            // node's x offset added. The result is NaN when no vertex qualifies or all share one
            // x.
            float min = float.MaxValue, max = float.MinValue;
            foreach (var n in m.Nodes)
            {
                if (n.Group != "body" || n.Mesh < 0 || (n.LodMask & 1) == 0 || !n.Name.StartsWith("body_LOD0") || n.Name.Contains("cutout"))
                    continue;
                var mesh = m.Meshes[n.Mesh];
                for (int i = 0; i < mesh.VertexCount; i++)
                {
                    float x = mesh.Pos[i * 3] + n.Pos[0];
                    if (x < min) min = x;
                    if (x > max) max = x;
                }
            }
            return max > min ? max - min : float.NaN;
        }

        /// <summary>Fits the vanilla mast and sail to the Knarr: scales the rig to the sail width for the beam,
        /// moves it onto the model's mast foot, stretches the cloth to the target height and aligns its head
        /// with the yard point.</summary>
        private static void PlaceRig(Ship ship, Transform t, Vector3 mastFoot, Vector3? sailTop, float beam)
        {
            // These three constants appear only in the log text; the clear/LOW test there uses its
            // own 6.23 threshold.
            const float footMin = 6.28f, rail = 4.78f, clearance = 1.5f;
            var mast = ship.m_mastObject.transform;
            var sr = Builder.SailRenderer(ship);
            // The mast plus every sail transform the ship references; tops keeps only those with
            // no ancestor in the set, so nothing is moved or scaled twice.
            var set = new List<Transform> { mast };
            void Add(Transform x) { if (x != null && x != t && !set.Contains(x)) set.Add(x); }
            // With no sail renderer, a fixed 15 by 10 by 1 m box above the mast stands in for the
            // sail bounds.
            Bounds SailBounds() => sr != null ? Bnd.Of(sr) : new Bounds(mast.position + Vector3.up * 10f, new Vector3(15f, 10f, 1f));

            if (ship.m_sailObject) Add(ship.m_sailObject.transform);
            Add(ship.m_sailBottomTransform);
            Add(ship.m_sailFurledPosition);
            Add(ship.m_sailMidfurledPosition);
            Add(ship.m_sailUnfurledPosition);
            var tops = set.Where(x => !set.Any(o => o != x && x.IsChildOf(o))).ToList();
            var before = SailBounds();
            // The larger horizontal extent is taken, so the width holds whichever way the cloth
            // faces.
            float clothWidth = Mathf.Max(before.size.x, before.size.z);
            float targetWidth = KnarrPlanform.SailWidthFor(beam);
            float targetHeight = KnarrPlanform.SailHeightFit(beam, sailTop.HasValue ? sailTop.Value.y : float.NaN);
            // For example, a 12 m cloth with a 9 m target scales by 0.75; cloth measured at 1 m or
            // less is not scaled.
            float scale = clothWidth > 1f ? targetWidth / clothWidth : 1f;
            // The pivot is the bottom of the mast's bounds, or the mast position when no bounds
            // are found.
            float footY = Bnd.Of(mast.gameObject, out var mastBounds) ? mastBounds.min.y : mast.position.y;
            var pivot = new Vector3(mast.position.x, footY, mast.position.z);
            foreach (var x in tops)
            {
                // Positions are scaled about the mast foot; localScale is scaled only on the mast
                // and on transforms that have a renderer below them.
                x.position = pivot + (x.position - pivot) * scale;
                if (x.GetComponentInChildren<Renderer>(true) != null || x == mast) x.localScale *= scale;
            }
            var foot = t.TransformPoint(mastFoot);
            var move = new Vector3(foot.x - pivot.x, foot.y - pivot.y, foot.z - pivot.z);
            // With a yard point, the vertical move puts the sail's top at the yard height instead
            // of moving the mast foot onto the model's foot.
            if (sailTop.HasValue) move.y = t.TransformPoint(sailTop.Value).y - SailBounds().max.y;
            foreach (var x in tops) x.position += move;

            // movers are the sail-side transforms that are not the mast or its ancestors; if the
            // sail renderer is under none of them, the whole rig is moved instead.
            var clothSet = set.Where(x => x != mast && !mast.IsChildOf(x)).ToList();
            var movers = clothSet.Where(x => !clothSet.Any(o => o != x && x.IsChildOf(o))).ToList();
            bool clothMoves = movers.Count > 0 && sr != null && movers.Any(x => sr.transform == x || sr.transform.IsChildOf(x));
            if (!clothMoves) movers = tops;

            float heightBefore = SailHeightLocal(sr, t, out var head);
            float heightAfter = heightBefore;
            string stretch = "";
            // For example, a 10 m cloth with an 8 m target gives ky 0.8; a ratio within 1% of 1 is
            // left unstretched.
            if (sailTop.HasValue && sr != null && heightBefore > 1f)
            {
                float ky = targetHeight / heightBefore;
                if (Mathf.Abs(ky - 1f) < 0.01f) stretch = "already at target";
                else StretchClothMesh(ship, sr, t, ky, out stretch);
                heightAfter = SailHeightLocal(sr, t, out head);
            }
            else stretch = "not stretched (no yard point or no readable cloth)";

            float gapBefore = float.NaN, gapAfter = float.NaN;
            if (sailTop.HasValue && sr != null)
            {
                // The head centre is moved onto the yard in height and fore/aft; x is left
                // unchanged.
                var yard = sailTop.Value;
                SailHeightLocal(sr, t, out var h);
                gapBefore = h.z - yard.z;
                var shiftWorld = t.TransformVector(new Vector3(0f, yard.y - h.y, -gapBefore));
                foreach (var x in movers) x.position += shiftWorld;
                SailHeightLocal(sr, t, out h);
                gapAfter = h.z - yard.z;
            }
            var after = SailBounds();
            float widthAfter = Mathf.Max(after.size.x, after.size.z);
            float yardY = sailTop.HasValue ? sailTop.Value.y : float.NaN;
            K.Log.LogInfo(
                $"[Knarr] custom hull rig: sail WIDTH {widthAfter:F2} m (target {targetWidth:F2}, proportional to the {beam:F2} m beam, yard {KnarrPlanform.YardFor(beam):F2} m; uniform x{scale:F3} of the Drakkar cloth {clothWidth:F2} m), "
                + $"sail HEIGHT {heightAfter:F2} m vs target {targetHeight:F2} m (before stretch {heightBefore:F2} m; {stretch}), "
                + $"head-to-yard fore/aft gap {gapBefore:+0.00;-0.00} m -> {gapAfter:+0.00;-0.00} m ({(clothMoves ? "cloth moved, mast stays on its axis" : "cloth is on the mast object: whole rig moved")}), "
                + $"top y={after.max.y:F2} (yard {yardY:F2}), foot y={after.min.y:F2} (must be >= {footMin:F1} to clear the {rail:F2} m midship rail by {clearance:F1} m: {(after.min.y >= 6.23f ? "clear" : "LOW")}; height cut from {KnarrPlanform.SailHeightFor(beam):F2} m when it would not fit) [build-time mesh pose]");
        }

        /// <summary>Height of the sail cloth in ship-local space, and the centre of its top edge.</summary>
        private static float SailHeightLocal(Renderer sr, Transform t, out Vector3 head)
        {
            // A readable mesh is measured vertex by vertex in ship space. Otherwise the renderer's
            // bounds are used, and their y size is the height.
            head = Vector3.zero;
            var mesh = sr is SkinnedMeshRenderer smr ? smr.sharedMesh : sr != null ? sr.GetComponent<MeshFilter>()?.sharedMesh : null;
            if (mesh == null || !mesh.isReadable)
            {
                if (sr == null) return 0f;
                var bb = Bnd.Of(sr);
                head = t.InverseTransformPoint(new Vector3(bb.center.x, bb.max.y, bb.center.z));
                return bb.size.y;
            }
            var verts = mesh.vertices;
            var st = sr.transform;
            float lo = float.MaxValue, hi = float.MinValue;
            var local = new Vector3[verts.Length];
            for (int i = 0; i < verts.Length; i++)
            {
                local[i] = t.InverseTransformPoint(st.TransformPoint(verts[i]));
                lo = Mathf.Min(lo, local[i].y);
                hi = Mathf.Max(hi, local[i].y);
            }
            var sum = Vector3.zero;
            int count = 0;
            for (int i = 0; i < local.Length; i++)
            {
                // Vertices within 0.25 m of the top are averaged for the head; for example, top y
                // 20 takes every vertex at y 19.75 or above.
                if (local[i].y >= hi - 0.25f) { sum += local[i]; count++; }
            }
            head = count > 0 ? new Vector3(sum.x / count, hi, sum.z / count) : new Vector3(0f, hi, 0f);
            return hi - lo;
        }

        /// <summary>Stretches a copy of the sail cloth mesh downwards from its top edge by the factor ky.</summary>
        private static bool StretchClothMesh(Ship ship, Renderer sr, Transform t, float ky, out string note)
        {
            // Reads the ship's m_sailCloth by reflection and refuses to stretch when it reports
            // pre-built data or a clothType named "BoneCloth". Otherwise it stretches a copy of
            // the mesh, leaving the shared original untouched. Any exception is turned into the
            // note and a false return.
            note = "";
            const BindingFlags Flags = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;
            try
            {
                var cloth = AccessTools.Field(typeof(Ship), "m_sailCloth")?.GetValue(ship);
                if (cloth != null)
                {
                    MethodInfo hasPre = null;
                    try { hasPre = cloth.GetType().GetMethod("HasPreBuildData", Flags, null, Type.EmptyTypes, null); }
                    catch (AmbiguousMatchException e) { Diag.Quiet("KnarrModel:601", e); }
                    // The method is invoked only when it exists, takes no parameters, and returns
                    // a bool.
                    if (hasPre != null && hasPre.GetParameters().Length == 0 && hasPre.Invoke(cloth, null) is bool pre && pre)
                    {
                        note = "NOT stretched: the cloth uses MagicaCloth pre-built data";
                        return false;
                    }
                    // SerializeData is looked up as a property first, then as a field, public or
                    // not.
                    var data = cloth.GetType().GetProperty("SerializeData", Flags)?.GetValue(cloth)
                               ?? cloth.GetType().GetField("SerializeData", Flags)?.GetValue(cloth);
                    var clothType = data == null ? null
                        : data.GetType().GetField("clothType", Flags)?.GetValue(data) ?? data.GetType().GetProperty("clothType", Flags)?.GetValue(data);
                    if (clothType != null && clothType.ToString() == "BoneCloth")
                    {
                        note = "NOT stretched: BoneCloth (bones drive the cloth)";
                        return false;
                    }
                }
                var smr = sr as SkinnedMeshRenderer;
                var mf = smr == null ? sr.GetComponent<MeshFilter>() : null;
                var src = smr != null ? smr.sharedMesh : mf != null ? mf.sharedMesh : null;
                if (src == null || !src.isReadable)
                {
                    note = "NOT stretched: cloth mesh not readable";
                    return false;
                }
                var mesh = UnityEngine.Object.Instantiate(src);
                mesh.name = src.name + "_hf_h";
                var verts = mesh.vertices;
                var st = sr.transform;
                float top = float.MinValue;
                var local = new Vector3[verts.Length];
                for (int i = 0; i < verts.Length; i++)
                {
                    local[i] = t.InverseTransformPoint(st.TransformPoint(verts[i]));
                    top = Mathf.Max(top, local[i].y);
                }
                for (int i = 0; i < verts.Length; i++)
                {
                    var p = local[i];
                    // Each vertex's distance below the top is scaled by ky in ship space; the top
                    // edge stays fixed. For example, top 20, vertex y 12 and ky 0.75 give y 14.
                    p.y = top - (top - p.y) * ky;
                    verts[i] = st.InverseTransformPoint(t.TransformPoint(p));
                }
                mesh.vertices = verts;
                mesh.RecalculateBounds();
                mesh.RecalculateNormals();
                // Tangents are recalculated only when the UV count matches the vertex count.
                if (mesh.uv != null && mesh.uv.Length == verts.Length) mesh.RecalculateTangents();
                if (smr != null)
                {
                    smr.sharedMesh = mesh;
                    // Skinned renderers keep their own local bounds, so these are updated to the
                    // stretched mesh.
                    smr.localBounds = mesh.bounds;
                }
                else mf.sharedMesh = mesh;
                note = $"cloth mesh stretched x{ky:F3} from the yard; UVs kept";
                return true;
            }
            catch (Exception e)
            {
                note = "NOT stretched: " + e.Message;
                return false;
            }
        }

        // ---- materials: clone the vanilla Piece shader, swap textures ----
        private static Material[] Materials(ZNetScene zns, HfmModel m, Material waterMat)
        {
            // The base material is the first Custom/Piece material on either floor prefab, or a
            // Standard-shader material from ShaderPick.
            var baseMat = FromPrefab(zns, "ashwood_floor_2x2") ?? FromPrefab(zns, "wood_floor") ?? ShaderPick.Mat(new[] { "Standard" });
            KnarrShowpiece.LogPieceShader(baseMat);
            // A texture entry is null when the GPU lacks its format; materials then fall back as
            // if no map were given.
            var imgs = new Texture2D[m.Textures.Count];
            for (int i = 0; i < m.Textures.Count; i++)
                imgs[i] = Tex(m.Textures[i]);

            var mats = new Material[m.Materials.Count];
            for (int i = 0; i < m.Materials.Count; i++)
            {
                var x = m.Materials[i];
                // Special 1 materials become a two-sided clone of the vanilla mask, or the base
                // material itself when there is no vanilla mask material.
                if (x.Special == 1) { mats[i] = waterMat != null ? MaskMaterial(waterMat) : baseMat; continue; }
                // The name drops leading underscores; for example, "_wood" becomes
                // "hf_knarr_wood".
                var mat = Looks.Moveable(baseMat, "hf_knarr_" + x.Name.TrimStart('_'));

                var rgba = new Color(x.Color[0], x.Color[1], x.Color[2], x.Color[3]);
                // Special 2 materials keep the cloned base material with no textures or colours
                // changed.
                if (x.Special == 2) { mats[i] = mat; continue; }
                // With an albedo map the tint is white; otherwise a white texture is tinted by the
                // stored colour converted with .gamma, so 0.5 becomes about 0.73.
                if (x.Albedo >= 0 && imgs[x.Albedo] != null)
                {
                    mat.SetTexture("_MainTex", imgs[x.Albedo]);
                    mat.SetColor("_Color", Color.white);
                    mat.mainTextureScale = Vector2.one;
                    mat.mainTextureOffset = Vector2.zero;
                }
                else
                {
                    mat.SetTexture("_MainTex", Texture2D.whiteTexture);
                    mat.SetColor("_Color", rgba.gamma);
                }
                // Without a normal map, any normal map inherited from the base material is
                // cleared.
                if (mat.HasProperty("_BumpMap"))
                {
                    if (x.Normal >= 0 && imgs[x.Normal])
                    {
                        mat.SetTexture("_BumpMap", imgs[x.Normal]);
                        mat.EnableKeyword("_NORMALMAP");
                        if (mat.HasProperty("_BumpScale")) mat.SetFloat("_BumpScale", x.NormalStrength);
                    }
                    else
                    {
                        mat.SetTexture("_BumpMap", null);
                        mat.DisableKeyword("_NORMALMAP");
                    }
                }

                // With a metal-smooth map, metallic and gloss are set to 1 so the map alone
                // controls them; otherwise the stored scalars are used.
                if (x.MetalSmooth >= 0 && imgs[x.MetalSmooth])
                {
                    mat.EnableKeyword("_METALLICGLOSSMAP");
                    if (mat.HasProperty("_MetallicTex")) mat.SetTexture("_MetallicTex", imgs[x.MetalSmooth]);
                    if (mat.HasProperty("_MetallicGlossMap")) mat.SetTexture("_MetallicGlossMap", imgs[x.MetalSmooth]);
                    if (mat.HasProperty("_Metallic")) mat.SetFloat("_Metallic", 1f);
                    if (mat.HasProperty("_MetallicAlphaGloss")) mat.SetFloat("_MetallicAlphaGloss", 1f);
                    if (mat.HasProperty("_Glossiness")) mat.SetFloat("_Glossiness", 1f);
                }
                else
                {
                    if (mat.HasProperty("_Metallic")) mat.SetFloat("_Metallic", x.Metallic);
                    if (mat.HasProperty("_Glossiness")) mat.SetFloat("_Glossiness", x.Smoothness);
                }

                if (x.Special == 3)            // ember/glow: emission colour, albedo from the clamped emission
                {
                    var em = new Color(x.Emission[0], x.Emission[1], x.Emission[2]);
                    if (mat.HasProperty("_EmissionColor")) { mat.SetColor("_EmissionColor", em); mat.EnableKeyword("_EMISSION"); }
                    // The albedo becomes the emission colour clamped to 0..1; for example, an
                    // emission of (3,1,0) gives (1,1,0).
                    mat.SetColor("_Color", new Color(Mathf.Clamp01(em.r), Mathf.Clamp01(em.g), Mathf.Clamp01(em.b)));
                }

                if (x.Occlusion >= 0 && imgs[x.Occlusion] != null)
                {
                    if (mat.HasProperty("_OcclusionMap"))
                    {
                        mat.SetTexture("_OcclusionMap", imgs[x.Occlusion]);
                        if (mat.HasProperty("_OcclusionStrength")) mat.SetFloat("_OcclusionStrength", x.OcclusionStrength);
                    }
                    else if (!s_aoLogged)
                    {
                        s_aoLogged = true;
                        K.Log.LogWarning($"[Knarr] material {x.Name}: has an occlusion map but shader '{mat.shader.name}' has no _OcclusionMap (bake AO into the albedo)");
                    }
                }

                if (x.Special == 3)
                    KnarrShowpiece.Embers(mat, x, imgs);

                // Cutout replaces the material with the one KnarrShowpiece.Cutout returns.
                if (x.Cutout) mat = KnarrShowpiece.Cutout(mat, x);

                mats[i] = mat;
            }
            // A failed sidecar write only logs; the materials are still returned.
            try { WriteMaterialSidecar(m, mats); }
            catch (Exception e) { K.Log.LogWarning($"[Knarr] material sidecar: {e.Message}"); }
            return mats;
        }

        /// <summary>
        /// Written when the material has them: names ending in Map or Tex as texture name and size,
        /// _Color and _EmissionColor as RGBA arrays, the rest as floats.
        /// </summary>
        private static readonly string[] s_sideProps =
        {
            "_Color", "_MainTex", "_BumpMap", "_BumpScale", "_MetallicGlossMap", "_MetallicTex", "_Metallic", "_Glossiness",
            "_MetallicAlphaGloss", "_OcclusionMap", "_OcclusionStrength", "_EmissionColor", "_EmissionMap", "_Cutoff", "_Cull"
        };

        /// <summary>Writes the shader, keywords and key parameters of every applied material to a JSON
        /// sidecar under the BepInEx folder.</summary>
        private static void WriteMaterialSidecar(HfmModel m, Material[] mats)
        {
            // J escapes only backslashes and double quotes and writes null as an empty string; F
            // uses invariant culture with up to four decimals.
            string J(string v) => "\"" + (v ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
            string F(float n) => n.ToString("0.####", CultureInfo.InvariantCulture);
            var sb = new StringBuilder();
            sb.Append("{\n  \"kind\": \"runtime\",\n  \"asset_md5\": ").Append(J(AssetMd5))
              .Append(",\n  \"hfm_version\": ").Append(m.Version).Append(",\n  \"materials\": [");
            for (int i = 0; i < mats.Length; i++)
            {
                var mat = mats[i]; var def = m.Materials[i];
                // Null materials are skipped.
                if (mat == null) continue;
                sb.Append(i == 0 ? "\n" : ",\n").Append("    {\"name\": ").Append(J(def.Name))
                  .Append(", \"shader\": ").Append(J(mat.shader != null ? mat.shader.name : "")).Append(", \"queue\": ").Append(mat.renderQueue)
                  .Append(", \"keywords\": [").Append(string.Join(", ", mat.shaderKeywords.OrderBy(k => k).Select(J))).Append("]");
                foreach (var p in s_sideProps)
                {
                    if (!mat.HasProperty(p)) continue;
                    sb.Append(", ").Append(J(p)).Append(": ");
                    if (p.EndsWith("Map") || p.EndsWith("Tex"))
                    {
                        var tx = mat.GetTexture(p);
                        sb.Append(tx != null ? J(tx.name + " " + tx.width + "x" + tx.height) : "null");
                    }
                    else if (p == "_Color" || p == "_EmissionColor")
                    { var c = mat.GetColor(p); sb.Append("[").Append(F(c.r)).Append(", ").Append(F(c.g)).Append(", ")
                        .Append(F(c.b)).Append(", ").Append(F(c.a)).Append("]"); }
                    else sb.Append(F(mat.GetFloat(p)));
                }
                sb.Append("}");
            }
            sb.Append("\n  ]\n}\n");
            // The file is rewritten on every materials build, under the BepInEx root.
            var dir = Path.Combine(Paths.BepInExRootPath, "Ixrilio");
            Directory.CreateDirectory(dir);
            var fp = Path.Combine(dir, "knarr_materials.runtime.json");
            File.WriteAllText(fp, sb.ToString());
            K.Log.LogInfo($"[Knarr] material sidecar: {mats.Length} materials, asset md5 {AssetMd5} -> {fp}");
        }

        /// <summary>Vanilla watermask material cloned for the Knarr's masks; the vanilla material stays
        /// untouched, only the clone becomes two-sided.</summary>
        private static Material MaskMaterial(Material vanilla)
        {
            // Each call makes a new copy; a _Cull value of 0 is CullMode.Off, which draws both
            // faces.
            var mat = new Material(vanilla); mat.name = vanilla.name + " (hf_knarr)";
            bool cull = mat.HasProperty("_Cull");
            if (cull) mat.SetFloat("_Cull", 0f);
            K.Log.LogInfo($"[Knarr] watermask material: own copy of '{vanilla.name}' (queue {mat.renderQueue}); " +
                      (cull ? "_Cull exposed -> Off (two-sided)" : "_Cull not exposed: shader's cull kept; camera floor + Simple Hold Water Mask cover it"));
            return mat;
        }

        /// <summary>The first Custom/Piece material on a vanilla prefab, or null.</summary>
        private static Material FromPrefab(ZNetScene zns, string prefab)
        {
            // Returns null when the prefab is missing or has no renderer using the Custom/Piece
            // shader.
            var obj = zns.GetPrefab(prefab);
            if (obj == null) return null;
            var r = obj.GetComponentsInChildren<Renderer>(true)
                .FirstOrDefault(x => x.sharedMaterial != null && x.sharedMaterial.shader.name == "Custom/Piece");
            return r ? r.sharedMaterial : null;
        }

        private static Texture2D Tex(HfmTexture h)
        {
            // Format 1 is BC7, 2 is BC5, and any other value raw RGBA32; an unsupported format
            // returns null so the material uses a flat colour.
            var fmt = h.Format == 1 ? TextureFormat.BC7 : h.Format == 2 ? TextureFormat.BC5 : TextureFormat.RGBA32;
            if (!SystemInfo.SupportsTextureFormat(fmt))
            {
                K.Log.LogWarning($"[Knarr] GPU lacks {fmt}; texture {h.Name} skipped (flat colour instead)");
                return null;
            }
            var t = new Texture2D(h.W, h.H, fmt, h.Mips, h.Linear);
            t.name = "hf_knarr_" + h.Name;
            // The raw data must already contain the mip chain when Mips is set, because mips are
            // not generated here.
            t.LoadRawTextureData(h.Data);
            t.filterMode = h.Point ? FilterMode.Point : FilterMode.Trilinear;
            t.anisoLevel = h.Point ? 0 : 8;
            t.wrapMode = h.Clamp ? TextureWrapMode.Clamp : TextureWrapMode.Repeat;
            // No mip generation, and the CPU copy is released, so the texture is no longer
            // readable from scripts.
            t.Apply(false, true);   // mips already in the data; CPU copy freed
            return t;
        }
    }
}
