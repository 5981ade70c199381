/*
 * Provides the shared helpers behind the portal view: it attaches PortalWindow components, keeps
 * reusable off-screen cameras, shaders and materials, builds culling masks and copies the main
 * camera's post-processing onto a portal camera. Each portal prefab's opening is measured by
 * rendering its frame twice on a private layer and comparing the pixels, and the result is cached
 * per prefab name. Snapshots live in a small in-memory cache backed by per-world binary files,
 * which are written through a temp file and trimmed to a disk budget. Lighting helpers report the
 * current environment and predict the one at a destination. Shutdown destroys the windows,
 * cameras, textures and materials, and clears both caches.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Ixrilio.Core;
using UnityEngine;
using UnityEngine.Rendering;
using Random = UnityEngine.Random;

namespace Ixrilio.Modules
{
    /// <summary>
    /// All state is static and shared by every PortalWindow, so objects created here outlive any
    /// single window until Shutdown destroys them.
    /// </summary>
    internal static class PortalViewKit
    {
        /// <summary>
        /// Save writes this tag first and Get compares it first; a file whose tag differs is
        /// treated as stale, deleted and reported as absent.
        /// </summary>
        private const string Magic = "HFPV5";

        /// <summary>
        /// CapCleanup and Shutdown reset this flag to false.
        /// </summary>
        internal static bool Capturing;
        /// <summary>
        /// UnlitShader fills this in. Because shTried is never reset, not even by Shutdown, a
        /// failed lookup is not retried.
        /// </summary>
        internal static Shader Sh;
        internal static string ShName = "";
        private static bool shTried;

        /// <summary>
        /// The value -1 forces the first OnScreen call to compute the planes; after that they are
        /// recomputed at most once per frame.
        /// </summary>
        private static int planesFrame = -1;
        private static readonly Plane[] planes = new Plane[6];
        /// <summary>
        /// These layers are stripped from the scene mask. A name the project does not define
        /// resolves to -1 and is skipped.
        /// </summary>
        private static readonly string[] charLayers = { "character", "character_net", "character_ghost", "character_noenv", "character_trigger", "viewmodel", "ragdoll", "hitbox", "player", "UI" };
        private static readonly string[] fxLayers = { "effect", "smoke", "Particles", "TransparentFX" };

        /// <summary>
        /// Snapshots are keyed by KeyOf. Before adding a loaded file, Get evicts the least recently
        /// used entry once six or more are held.
        /// </summary>
        private static readonly Dictionary<string, Snap> cache = new Dictionary<string, Snap>();
        /// <summary>
        /// Measured openings are keyed by prefab name and are only dropped by Shutdown.
        /// </summary>
        private static readonly Dictionary<string, Opening> openings = new Dictionary<string, Opening>();

        // ---------------------------------------------------------------- glue and shutdown

        internal static void Attach(TeleportWorld tw)
        {
            // Nothing is attached while the module is off.
            if (tw == null || !PortalViewModule.On) return;
            var ex = tw.GetComponent<PortalWindow>();
            // A window that is already tearing down is not reused; a fresh component is added
            // beside it.
            if (ex == null || ex.Dying) tw.gameObject.AddComponent<PortalWindow>();
        }

        internal static void Shutdown()
        {
            // The registered windows and the ones found in the scene can overlap. The Dying flag
            // set on the first visit makes the second visit skip that window.
            var all = new List<PortalWindow>(PortalWindow.All);
            try { all.AddRange(UnityEngine.Object.FindObjectsByType<PortalWindow>(FindObjectsSortMode.InstanceID)); } catch (Exception e) { Diag.Quiet("PortalViewModule:144", e); }
            foreach (var w in all)
            {
                if (w == null || w.Dying) continue;
                // The flag is set before Teardown runs, so Attach adds a new window instead of
                // reusing this one.
                w.Dying = true;
                try { w.Teardown(); } catch (Exception e) { Diag.Quiet("PortalViewModule:145", e); }
                UnityEngine.Object.Destroy(w);
            }
            // Capture objects are released first, then every cached snapshot frees its own data
            // before the cache is emptied.
            CapCleanup();
            foreach (var s in cache.Values) s.Free();
            cache.Clear();
            // Cameras that were never created are null here and are skipped.
            foreach (var c in new[] { stageCam, liveCam, silCam, skyCam })
                if (c != null) UnityEngine.Object.Destroy(c.gameObject);
            // Nulling the fields lets the lazy getters build fresh cameras on the next use.
            skyCam = null; silCam = null; liveCam = null; stageCam = null; Capturing = false;
            if (fxProfile != null) UnityEngine.Object.Destroy(fxProfile);
            // Setting fxAt to -1 forces Fx to rebuild the profile copy on its next call.
            fxProfile = null; fxSrc = null; fxAt = -1f;
            if (glowTex != null) { UnityEngine.Object.Destroy(glowTex); glowTex = null; }
            if (alphaMat != null) { UnityEngine.Object.Destroy(alphaMat); alphaMat = null; }
            // Resetting alphaTried lets OpaqueAlpha look its shader up again, and clearing
            // openings makes every prefab be measured again.
            alphaTried = false; openings.Clear();
        }

        // ---------------------------------------------------------------- capture camera

        internal static GameObject CapGo;
        /// <summary>
        /// CapRt, CapTex and CapGo belong to a single capture, and CapOwner records the window that
        /// owns it.
        /// </summary>
        internal static RenderTexture CapRt;
        internal static Texture2D CapTex;
        internal static PortalWindow CapOwner;
        internal static void CapCleanup()
        {
            // The camera's target is detached before the object is destroyed, so it no longer
            // points at the texture released on the next step.
            if (CapGo != null) { var c = CapGo.GetComponent<Camera>(); if (c != null) c.targetTexture = null; UnityEngine.Object.Destroy(CapGo); }
            // Release frees the GPU surface, and Destroy then removes the asset itself.
            if (CapRt != null) { CapRt.Release(); UnityEngine.Object.Destroy(CapRt); }
            if (CapTex != null) UnityEngine.Object.Destroy(CapTex);
            CapGo = null; CapRt = null; CapTex = null; CapOwner = null; Capturing = false;
        }

        // ---------------------------------------------------------------- shader, materials, postFX

        internal static Shader UnlitShader()
        {
            if (shTried) return Sh;
            shTried = true;
            // Names are tried in order, and the first shader found wins and is remembered in
            // ShName.
            foreach (var name in new[] { "Sprites/Default", "Legacy Shaders/Particles/Alpha Blended", "Unlit/Transparent", "Mobile/Particles/Alpha Blended" })
            {
                var s = Shader.Find(name);
                if (s != null) { Sh = s; ShName = name; break; }
            }
            // When none is found, the module's status text reports why the view is off.
            if (Sh == null) PortalViewModule.Status = "off: no usable unlit shader found";
            return Sh;
        }

        /// <summary>
        /// Returns null when no unlit shader exists, so every caller must handle a missing
        /// material. The caller picks the render queue.
        /// </summary>
        internal static Material Mat(Texture tex, int queue)
        {
            var s = UnlitShader();
            if (s == null) return null;
            return new Material(s) { name = "HF_PortalView", renderQueue = queue, mainTexture = tex };
        }

        internal static void Tint(Material m, Color c)
        {
            if (m == null) return;
            // Shaders with _Color get the colour unchanged. Shaders with only _TintColor get every
            // channel halved, so white (1,1,1,1) becomes (0.5,0.5,0.5,0.5). Other shaders are left
            // untinted.
            if (m.HasProperty("_Color")) m.SetColor("_Color", c);
            else if (m.HasProperty("_TintColor")) m.SetColor("_TintColor", new Color(c.r * 0.5f, c.g * 0.5f, c.b * 0.5f, c.a * 0.5f));
        }

        // Soft white radial texture.
        private static Texture2D glowTex;
        internal static Texture2D Glow()
        {
            if (glowTex != null) return glowTex;
            // The texture is built once and then returned from the cached field.
            var t = new Texture2D(64, 64, TextureFormat.RGBA32, false) { name = "HF_PortalGlow" };
            t.wrapMode = TextureWrapMode.Clamp;
            glowTex = t;
            var px = new Color[64 * 64];
            for (int y = 0; y < 64; y++) for (int x = 0; x < 64; x++)
            {
                // The distance from the texture centre is divided by 32, so it is about 0 in the
                // middle and reaches 1 at the edge midpoints. Corner texels go past 1 and clamp to
                // zero alpha; texel (63,31) gives d≈0.984 and alpha≈0.0001.
                float d = Mathf.Sqrt((x - 31.5f) * (x - 31.5f) + (y - 31.5f) * (y - 31.5f)) / 32f;
                float a = Mathf.Clamp01(1f - d);
                // The 2.2 power steepens the falloff: at d=0.5 the base 0.5 becomes an alpha of
                // about 0.22.
                px[y * 64 + x] = new Color(1f, 1f, 1f, Mathf.Pow(a, 2.2f));
            }
            // Apply(false, true) uploads the pixels and drops the CPU copy, so the texture cannot
            // be read or edited afterwards.
            glowTex.SetPixels(px); glowTex.Apply(false, true);
            return glowTex;
        }

        // ---------------------------------------------------------------- a private Unity layer

        private static int layer = -2;
        /// <summary>
        /// The value -2 means no search has run and -1 means none was free. The result is kept for
        /// the rest of the session, because Shutdown does not reset it.
        /// </summary>
        internal static int Layer()
        {
            if (layer != -2) return layer;
            layer = -1;
            // Only layers 8 to 31 are searched, from the top down, so the highest layer with no
            // name is chosen.
            for (int i = 31; i >= 8; i--) if (string.IsNullOrEmpty(LayerMask.LayerToName(i))) { layer = i; break; }
            return layer;
        }

        // The scene render mask: everything the main camera draws except the character layers, optionally the effect layers, and the private layer.
        internal static int SceneMask(Camera main, bool noFx)
        {
            // The mask starts from whatever the main camera draws; clearing a bit that is already
            // clear changes nothing.
            int m = main.cullingMask;
            foreach (var n in charLayers)
            {
                int l = LayerMask.NameToLayer(n);
                if (l >= 0) m &= ~(1 << l);
            }
            if (noFx)
                foreach (var n in fxLayers)
                {
                    int l = LayerMask.NameToLayer(n);
                    if (l >= 0) m &= ~(1 << l);
                }
            // If the free layer is 31, 1 << 31 is the sign bit, and the complement still clears
            // just that bit.
            int pv = Layer();
            if (pv >= 0) m &= ~(1 << pv);
            return m;
        }

        // ---------------------------------------------------------------- on-screen culling

        internal static bool OnScreen(Bounds b)
        {
            // Cull against the *main* camera: that is the view being reproduced.
            Camera c = Utils.GetMainCamera();
            // With no main camera, nothing counts as on screen.
            if (c == null) return false;
            // All calls in the same frame share one set of planes, so a camera change partway
            // through a frame is not seen until the next frame.
            if (planesFrame != Time.frameCount) { GeometryUtility.CalculateFrustumPlanes(c, planes); planesFrame = Time.frameCount; }
            return GeometryUtility.TestPlanesAABB(planes, b);
        }

        // ---------------------------------------------------------------- HDR composite

        internal static bool Hdr(Camera main)
        {
            // HDR is used only when the main camera allows it and the half-float format is
            // supported.
            return main != null && main.allowHDR && SystemInfo.SupportsRenderTextureFormat(RenderTextureFormat.ARGBHalf);
        }

        /// <summary>
        /// Pairs with Hdr: half-float when HDR, otherwise 8-bit ARGB.
        /// </summary>
        internal static RenderTextureFormat RtFormat(bool hdr)
        {
            return hdr ? RenderTextureFormat.ARGBHalf : RenderTextureFormat.ARGB32;
        }

        /// <summary>
        /// Stored in each snapshot as Lin; Get treats a snapshot taken in the other colour space as
        /// stale.
        /// </summary>
        internal static bool Linear { get { return QualitySettings.activeColorSpace == ColorSpace.Linear; } }

        internal static DepthTextureMode DepthMode(Camera main)
        {
            // Keeps the main camera's depth flags, minus motion vectors, plus plain depth. For
            // example, Depth|MotionVectors becomes Depth, and DepthNormals becomes
            // DepthNormals|Depth.
            return (main.depthTextureMode & ~DepthTextureMode.MotionVectors) | DepthTextureMode.Depth;
        }

        // ---------------------------------------------------------------- scene effects and pixel alpha

        private static ScriptableObject fxProfile;
        /// <summary>
        /// fxSrc is the game profile last copied, fxAt is the unscaled-time deadline for the next
        /// forced rebuild, and fxWarned limits the failure warning to one.
        /// </summary>
        private static object fxSrc;
        private static bool fxWarned;
        private static float fxAt = -1f;

        private static readonly string[] fxKeep = { "fog", "ambientOcclusion", "screenSpaceReflection" };
        /// <summary>
        /// These are profile fields whose model has enabled switched off in the private copy,
        /// through SetModel.
        /// </summary>
        private static readonly string[] fxDrop = { "debugViews", "antialiasing", "depthOfField", "motionBlur", "eyeAdaptation", "bloom", "colorGrading", "userLut",
            "chromaticAberration", "grain", "vignette", "dithering" };

        internal static void Fx(Camera cam, Camera main)
        {
            if (cam == null || main == null) return;
            try
            {
                // Both components are looked up by type name and handled through reflection, so no
                // compile-time reference to their assembly is needed.
                var src = main.GetComponent("PostProcessingBehaviour") as Behaviour;
                var dst = cam.GetComponent("PostProcessingBehaviour") as Behaviour;
                if (src != null)
                {
                    // The profile is read through a public field named "profile", and the same
                    // field is written on the portal camera's component below.
                    var pf = src.GetType().GetField("profile");
                    var prof = pf != null ? pf.GetValue(src) as ScriptableObject : null;
                    if (prof != null)
                    {
                        // A private copy with the per-frame screen effects switched off, rebuilt whenever the world's own profile changes
                        // and every few seconds regardless, so settings changed in the game at runtime carry into the view.
                        if (fxProfile == null || fxSrc != (object)prof || Time.unscaledTime >= fxAt)
                        {
                            // Instantiate clones the profile asset. HideAndDontSave keeps the
                            // clone out of the hierarchy and out of saved scenes.
                            var p = UnityEngine.Object.Instantiate(prof);
                            p.name = "HF_PortalPostFx"; p.hideFlags = HideFlags.HideAndDontSave;
                            foreach (var k in fxDrop) SetModel(p, k, false);
                            // The previous copy is destroyed only after its replacement exists.
                            if (fxProfile != null) UnityEngine.Object.Destroy(fxProfile);
                            // Worked example: a copy built at unscaled time 100 is rebuilt on the
                            // first call at or after 105, even if the source is unchanged.
                            fxProfile = p; fxSrc = prof; fxAt = Time.unscaledTime + 5f;
                        }
                    }
                    // A matching component is added to the portal camera only when the game camera
                    // has a profile to copy.
                    if (dst == null && prof != null) dst = (Behaviour)cam.gameObject.AddComponent(src.GetType());
                    if (dst != null)
                    {
                        // The field is written only when it does not already hold the current
                        // copy.
                        if (pf.GetValue(dst) != (object)fxProfile) pf.SetValue(dst, fxProfile);
                        // The portal effect is off whenever the game's is off or the game has no
                        // profile.
                        dst.enabled = src.enabled && prof != null;
                    }
                }
                else if (dst != null) dst.enabled = false;

                var so = main.GetComponent("AmplifyOcclusionEffect") as Behaviour;
                var dsto = cam.GetComponent("AmplifyOcclusionEffect") as Behaviour;
                // The occlusion component is mirrored only while it is enabled on the main camera;
                // otherwise the portal camera's copy is disabled.
                if (so != null && so.enabled)
                {
                    if (dsto == null) dsto = (Behaviour)cam.gameObject.AddComponent(so.GetType());
                    // Copy the full authored state and only switch the filter off.
                    JsonUtility.FromJsonOverwrite(JsonUtility.ToJson(so), dsto);
                    // The field is looked up by name; if the component has no such field, the
                    // filter is simply left as copied.
                    var ft = dsto.GetType().GetField("FilterEnabled");
                    if (ft != null) ft.SetValue(dsto, false);
                    dsto.enabled = true;
                }
                else if (dsto != null) dsto.enabled = false;
            }
            catch (Exception e)
            {
                // Only the first failure is logged. Later failures are silent, and the portal
                // camera keeps whatever state it reached.
                if (!fxWarned) { fxWarned = true; Plugin.Log.LogWarning("[PortalView] scene effects for the portal camera unavailable: " + e.Message); }
            }
        }

        /// <summary>
        /// Reads a public field off the profile, then sets its writable "enabled" property. A
        /// missing field, a null model or a read-only property is skipped quietly.
        /// </summary>
        private static void SetModel(object profile, string field, bool on)
        {
            var mf = profile.GetType().GetField(field);
            object m = mf != null ? mf.GetValue(profile) : null;
            if (m == null) return;
            var pi = m.GetType().GetProperty("enabled");
            if (pi != null && pi.CanWrite) pi.SetValue(m, on, null);
        }

        // Live window: stamp the destination colour's alpha opaque so the window can composite over the main camera.
        // One fullscreen pass writing alpha=1 keeps the colour where it is.
        private static Material alphaMat;
        private static bool alphaTried;
        /// <summary>
        /// The blend is src·(1−dstA) + dst·1, with a black source of alpha 1. The colour stays at
        /// 0·(…)+dst, while the alpha becomes (1−dstA)+dstA, which is 1; a texel with alpha 0.3
        /// ends at 0.7+0.3=1.
        /// </summary>
        internal static void OpaqueAlpha(RenderTexture rt)
        {
            if (rt == null) return;
            // The material is set up once. If the shader is missing, the warning is logged once
            // and every later call returns at the null check below.
            if (!alphaTried)
            {
                alphaTried = true;
                var sh = Shader.Find("Hidden/Internal-Colored");
                if (sh != null)
                {
                    alphaMat = new Material(sh) { name = "HF_PortalAlpha", hideFlags = HideFlags.HideAndDontSave };
                    alphaMat.SetInt("_SrcBlend", (int)BlendMode.OneMinusDstAlpha);
                    alphaMat.SetInt("_DstBlend", (int)BlendMode.One);
                    alphaMat.SetInt("_Cull", (int)CullMode.Off);
                    alphaMat.SetInt("_ZWrite", 0);
                    // With the depth test forced to always pass, depth values already in the
                    // target cannot reject any part of the quad.
                    if (alphaMat.HasProperty("_ZTest")) alphaMat.SetInt("_ZTest", (int)CompareFunction.Always);
                }
                else Plugin.Log.LogWarning("[PortalView] Hidden/Internal-Colored not found: live window alpha left as rendered");
            }
            if (alphaMat == null) return;
            // The active render texture is swapped for the draw and restored afterwards, so the
            // caller's target is unchanged.
            var prev = RenderTexture.active;
            RenderTexture.active = rt;
            GL.PushMatrix();
            // LoadOrtho maps 0..1 onto the whole target, so the unit quad below covers every
            // texel.
            GL.LoadOrtho();
            alphaMat.SetPass(0);
            GL.Begin(GL.QUADS);
            GL.Color(new Color(0f, 0f, 0f, 1f));
            GL.Vertex3(0f, 0f, 0f); GL.Vertex3(1f, 0f, 0f); GL.Vertex3(1f, 1f, 0f); GL.Vertex3(0f, 1f, 0f);
            GL.End();
            GL.PopMatrix();
            RenderTexture.active = prev;
        }

        // ---------------------------------------------------------------- destination cameras

        private static Camera MakeCam(string name)
        {
            // The camera survives scene loads and starts disabled, so it renders only when Render
            // is called explicitly.
            var go = new GameObject(name);
            UnityEngine.Object.DontDestroyOnLoad(go);
            var c = go.AddComponent<Camera>();
            c.enabled = false;
            return c;
        }

        private static Camera stageCam;
        internal static Camera StageCam()
        {
            if (stageCam != null) return stageCam;
            stageCam = MakeCam("HF_PortalStageCam");
            // The stage camera sees only the private layer and clears to opaque black. With no
            // free layer, its mask is 0 and it draws nothing but the clear.
            stageCam.clearFlags = CameraClearFlags.SolidColor;
            stageCam.backgroundColor = new Color(0f, 0f, 0f, 1f);
            stageCam.allowHDR = false;
            stageCam.allowMSAA = false;
            stageCam.farClipPlane = 400f;
            stageCam.useOcclusionCulling = false;
            stageCam.cullingMask = Layer() >= 0 ? (1 << Layer()) : 0;
            return stageCam;
        }

        private static Camera liveCam;
        internal static Camera LiveCam()
        {
            if (liveCam == null) liveCam = MakeCam("HF_PortalLiveCam");
            return liveCam;
        }

        // ----- sky: the game's background behind the destination scene ------------------------

        private static Camera skyCam;

        // Draws the world's sky first when the main camera leaves clearing to its sky camera.
        internal static void SkyPass(Camera c, Camera main, bool custom, float l, float r, float b, float t, float n)
        {
            // The sky is drawn only when the main camera does not clear itself (Depth or Nothing);
            // in every other case c is left untouched.
            if (main.clearFlags != CameraClearFlags.Depth && main.clearFlags != CameraClearFlags.Nothing) return;
            GameCamera gc = GameCamera.instance;
            Camera src = gc != null ? gc.m_skyCamera : null;
            if (src == null)
            {
                // Without the game's sky camera, c clears to the skybox if one is set, otherwise
                // to the fog colour.
                if (RenderSettings.skybox != null) { c.clearFlags = CameraClearFlags.Skybox; return; }
                c.clearFlags = CameraClearFlags.SolidColor;
                c.backgroundColor = RenderSettings.fogColor;
                return;
            }
            if (skyCam == null) skyCam = MakeCam("HF_PortalSkyCam");
            Camera sky = skyCam;
            // CopyFrom takes every setting from the game's sky camera, and the lines after it
            // override what must differ: enabled, target, HDR and MSAA.
            sky.CopyFrom(src);
            sky.enabled = false;
            sky.targetTexture = c.targetTexture;
            sky.allowHDR = c.allowHDR;
            sky.allowMSAA = false;
            // A copied camera that does not clear would draw over whatever the target already
            // held, so it is forced to a fog-coloured clear.
            if (sky.clearFlags == CameraClearFlags.Depth || sky.clearFlags == CameraClearFlags.Nothing)
            {
                sky.clearFlags = CameraClearFlags.SolidColor;
                sky.backgroundColor = RenderSettings.fogColor;
            }
            // The sky camera takes the portal camera's pose, and resetting both matrices discards
            // any custom ones copied from the source.
            sky.transform.SetPositionAndRotation(c.transform.position, c.transform.rotation);
            sky.ResetWorldToCameraMatrix();
            sky.ResetProjectionMatrix();
            if (!custom)
            {
                sky.fieldOfView = c.fieldOfView;
                sky.aspect = c.aspect;
            }
            else
            {
                // The custom frustum is scaled from near plane n to the sky camera's near plane so
                // the view directions match. For example, l=−0.2 at n=0.1 with a near of 0.3 gives
                // k=3 and l=−0.6. The far plane is kept at least 1 beyond near.
                float near = Mathf.Max(0.01f, sky.nearClipPlane);
                float k = near / Mathf.Max(0.0001f, n);
                sky.projectionMatrix = Matrix4x4.Frustum(l * k, r * k, b * k, t * k, near, Mathf.Max(near + 1f, sky.farClipPlane));
            }
            sky.Render();
            // The target is detached so the shared sky camera holds no reference between calls.
            sky.targetTexture = null;
        }

        // ---------------------------------------------------------------- renderer toggling

        private static Camera silCam;
        internal static Camera SilCam()
        {
            if (silCam == null) silCam = MakeCam("HF_PortalSilhouetteCam");
            return silCam;
        }

        /// <summary>
        /// Only renderers this call actually turns off are recorded, so Restore re-enables exactly
        /// those and leaves ones that were already off alone.
        /// </summary>
        internal static void Off(List<Renderer> list, IEnumerable<Renderer> rs)
        {
            foreach (var r in rs)
                if (r != null && r.enabled) { r.enabled = false; list.Add(r); }
        }

        internal static void Restore(List<Renderer> list)
        {
            // Destroyed renderers are skipped, and the list is emptied for reuse.
            foreach (var r in list) if (r != null) r.enabled = true;
            list.Clear();
        }

        /// <summary>
        /// Appends to the given lists without clearing them. Distances are compared squared, and
        /// only enabled renderers and lights in active children are taken.
        /// </summary>
        internal static void CharactersNear(Vector3 at, float range, List<Renderer> rs, List<Light> ls)
        {
            int count = 0;
            foreach (Character ch in Character.GetAllCharacters())
            {
                if (ch == null) continue;
                if ((ch.transform.position - at).sqrMagnitude > range * range) continue;
                // The 61st character in range ends the scan, so at most 60 characters contribute.
                if (++count > 60) return;
                foreach (var r in ch.GetComponentsInChildren<Renderer>(false)) if (r.enabled) rs.Add(r);
                foreach (var li in ch.GetComponentsInChildren<Light>(false)) if (li.enabled) ls.Add(li);
            }
        }

        // ---------------------------------------------------------------- frame opening

        internal static Opening OpeningOf(TeleportWorld tw, Transform skip)
        {
            // Every portal with the same prefab name shares one measured opening, including a
            // fallback arch, until Shutdown clears the cache.
            string prefab = Utils.GetPrefabName(tw.gameObject);
            Opening op;
            if (openings.TryGetValue(prefab, out op)) return op;
            string why = "";
            List<PortalRules.Row> rows = null;
            float planeZ = 0f;
            bool openTop = false;
            // Any exception from the measurement becomes the reason text shown in the fallback's
            // source label.
            try { rows = Silhouette(tw, skip, out why, out planeZ, out openTop); }
            catch (Exception e) { why = e.GetType().Name + ": " + e.Message; }
            string source = "frame silhouette";
            // Fewer than three rows counts as a failed measurement. The arch is then built from
            // the prefab's profile in PortalRules, with the plane at 0 and a closed top.
            if (rows == null || rows.Count < 3)
            {
                float shape0, shape1, shape2, shape3;
                PortalRules.Profile(prefab, out shape0, out shape1, out shape2, out shape3);
                rows = PortalRules.Arch(shape0, shape1, shape2, shape3, 12);
                source = "fallback arch (" + why + ")";
                planeZ = 0f;
                openTop = false;
            }
            float x0, x1, y0, y1;
            PortalRules.Bounds(rows, out x0, out x1, out y0, out y1);
            op = new Opening { Rows = rows, X0 = x0, X1 = x1, Y0 = y0, Y1 = y1, Z = planeZ, Source = source, OpenTop = openTop };
            // Fallback results are cached as well, so a failed prefab is not measured again on
            // each call.
            openings[prefab] = op;
            Plugin.Log.LogInfo(string.Format("[PortalView] opening of {0}: {1}, {2} rows, x {3:0.00}..{4:0.00} m, y {5:0.00}..{6:0.00} m, plane z {7:0.00} m{8}",
                prefab, source, rows.Count, x0, x1, y0, y1, planeZ, openTop ? ", open top" : ""));
            return op;
        }

        // Renders the frame's opaque parts head-on against black and then white; pixels that match in both are frame, the rest is the hole.
        private static List<PortalRules.Row> Silhouette(TeleportWorld tw, Transform skip, out string why, out float planeZ, out bool openTop)
        {
            // All outputs are set first, so every early return leaves them empty or zero.
            why = ""; planeZ = 0f; openTop = false;
            int lay = Layer();
            if (lay < 0) { why = "no free layer"; return null; }
            Transform root = tw.transform;
            // Renderers under m_target_found or under skip are left out of the frame.
            Transform target = tw.m_target_found != null ? tw.m_target_found.transform : null;
            var frame = new List<Renderer>();
            foreach (var r in tw.GetComponentsInChildren<Renderer>(false))
            {
                // Only mesh and skinned-mesh renderers count. Any material at render queue 2500 or
                // above makes the whole renderer count as not opaque.
                if (!(r is MeshRenderer) && !(r is SkinnedMeshRenderer)) continue;
                if (!r.enabled || !r.gameObject.activeInHierarchy) continue;
                if (target != null && r.transform.IsChildOf(target)) continue;
                if (skip != null && r.transform.IsChildOf(skip)) continue;
                bool opaque = true;
                foreach (var m in r.sharedMaterials) if (m != null && m.renderQueue >= 2500) opaque = false;
                if (opaque) frame.Add(r);
            }
            if (frame.Count == 0) { why = "no opaque frame renderer"; return null; }

            // Bounds are collected in the portal's local space from the eight corners of each
            // renderer's world box.
            var min = new Vector3(1e9f, 1e9f, 1e9f);
            var max = -min;
            foreach (var r in frame)
            {
                Bounds bb = r.bounds;
                for (int i = 0; i < 8; i++)
                {
                    // The bits of i pick min or max per axis; for example, i=5 (binary 101) gives
                    // max.x, min.y and max.z.
                    Vector3 p = root.InverseTransformPoint(new Vector3((i & 1) == 0 ? bb.min.x : bb.max.x, (i & 2) == 0 ? bb.min.y : bb.max.y, (i & 4) == 0 ? bb.min.z : bb.max.z));
                    min = Vector3.Min(min, p);
                    max = Vector3.Max(max, p);
                }
            }
            // The plane depth is the midpoint of the frame's local z extent, clamped to ±1, and it
            // is taken before the padding below.
            planeZ = Mathf.Clamp((min.z + max.z) * 0.5f, -1f, 1f);
            // Padding is 0.15 m on both x sides, on both z sides and on the top only; the bottom
            // edge is not lowered.
            min -= new Vector3(0.15f, 0f, 0.15f);
            max += new Vector3(0.15f, 0.15f, 0.15f);
            // The portal's local origin must lie inside the padded width, and the frame must be at
            // least 1 m tall and no more than 12 m in either direction.
            if (min.x >= 0f || max.x <= 0f || max.y - min.y < 1f || max.x - min.x > 12f || max.y - min.y > 12f) { why = "frame bounds unusual"; return null; }

            float width = max.x - min.x;
            float height = max.y - min.y;
            // The longer side is split into 200 cells. For example, a 3 × 4 m frame gives a cell
            // of 0.02 m and a 150 × 200 grid.
            float cell = Mathf.Max(width, height) / 200f;
            int w = Mathf.CeilToInt(width / cell);
            int h = Mathf.CeilToInt(height / cell);
            Camera cam = SilCam();
            RenderTexture rt = null;
            // Original layers are remembered so the finally block can put every moved object back.
            var moved = new List<(GameObject Go, int Was)>();
            var prevActive = RenderTexture.active;
            byte[] onBlack = null, onWhite = null;
            try
            {
                foreach (var r in frame)
                {
                    moved.Add((r.gameObject, r.gameObject.layer));
                    r.gameObject.layer = lay;
                }
                // Anti-aliasing is off so each texel is either frame or background, with no
                // blended edges.
                rt = new RenderTexture(w, h, 24, RenderTextureFormat.ARGB32) { antiAliasing = 1, name = "HF_PortalSilhouette" };
                cam.orthographic = true;
                // An orthographic size of half the grid height, with aspect w/h, makes the view
                // cover exactly w·cell by h·cell metres.
                cam.orthographicSize = h * cell * 0.5f;
                cam.aspect = (float)w / h;
                cam.cullingMask = 1 << lay;
                cam.nearClipPlane = 0.01f;
                // The camera sits 1 m in front of min.z, so the far plane needs the frame depth
                // plus 2 m.
                cam.farClipPlane = max.z - min.z + 2f;
                cam.renderingPath = RenderingPath.Forward;
                cam.allowHDR = false;
                cam.allowMSAA = false;
                cam.useOcclusionCulling = false;
                // The camera is centred on the grid and faces along the portal's own rotation.
                cam.transform.SetPositionAndRotation(root.TransformPoint(new Vector3(min.x + w * cell * 0.5f, min.y + h * cell * 0.5f, min.z - 1f)), root.rotation);
                cam.targetTexture = rt;
                cam.clearFlags = CameraClearFlags.SolidColor;
                var read = new Texture2D(w, h, TextureFormat.RGB24, false);
                for (int pass = 0; pass < 2; pass++)
                {
                    cam.backgroundColor = pass == 0 ? Color.black : Color.white;
                    cam.Render();
                    RenderTexture.active = rt;
                    // ReadPixels copies from the active target, which was just set to rt. The
                    // RGB24 raw data is 3 bytes per pixel.
                    read.ReadPixels(new Rect(0f, 0f, w, h), 0, 0, false);
                    read.Apply(false, false);
                    if (pass == 0) onBlack = read.GetRawTextureData();
                    else onWhite = read.GetRawTextureData();
                }
                UnityEngine.Object.Destroy(read);
            }
            finally
            {
                // The finally block restores the active texture and the renderers' layers, and
                // frees the temporary texture, even when rendering throws.
                RenderTexture.active = prevActive;
                foreach (var m in moved) if (m.Go != null) m.Go.layer = m.Was;
                cam.targetTexture = null;
                if (rt != null) { rt.Release(); UnityEngine.Object.Destroy(rt); }
            }

            if (onBlack == null || onWhite == null || onBlack.Length < w * h * 3 || onWhite.Length < w * h * 3) { why = "silhouette read failed"; return null; }
            var solid = new bool[w * h];
            int covered = 0;
            for (int i = 0; i < w * h; i++)
            {
                int o = i * 3;
                // A pixel is solid when every channel differs by 10 or less between the black and
                // white passes; background pixels follow the clear colour and differ by far more.
                bool same = Math.Abs(onBlack[o] - onWhite[o]) <= 10 && Math.Abs(onBlack[o + 1] - onWhite[o + 1]) <= 10 && Math.Abs(onBlack[o + 2] - onWhite[o + 2]) <= 10;
                solid[i] = same;
                if (same) covered++;
            }
            // At least 2% of the grid must be covered. A 150 × 200 grid, for example, needs 600
            // solid pixels.
            if (covered < w * h / 50) { why = "frame did not draw"; return null; }
            // The grid is handed over with its local origin (min.x, min.y) and its cell size, so
            // the rows come back in portal-local metres.
            var rows = PortalRules.Opening(solid, w, h, min.x, min.y, cell, out openTop, 0.08f, 40);
            // Short results are still returned; OpeningOf rejects them and uses the fallback arch.
            if (rows.Count < 3) why = "no hole found in the frame";
            return rows;
        }

        // ---------------------------------------------------------------- snapshot store

        internal static string Dir()
        {
            // Snapshots are stored per world uid, and the folder "0" is used when no world is
            // loaded.
            long uid = ZNet.World != null ? ZNet.World.m_uid : 0L;
            return Path.Combine(Application.persistentDataPath, "Ixrilio", "PortalView", uid.ToString());
        }

        internal static string KeyOf(ZDOID id)
        {
            return id.UserID.ToString() + "_" + id.ID.ToString();
        }

        internal static Snap Get(string key)
        {
            Snap s;
            // A cache hit refreshes Used, which drives the least-recently-used eviction below.
            if (cache.TryGetValue(key, out s)) { s.Used = Time.time; return s; }
            string path = Path.Combine(Dir(), key + ".hfpv");
            try
            {
                if (!File.Exists(path)) return null;
                bool stale = false;
                using (var r = new BinaryReader(File.OpenRead(path)))
                {
                    // Fields are read in exactly the order Save writes them, so both methods must
                    // change together.
                    if (r.ReadString() != Magic) stale = true;
                    else
                    {
                        s = new Snap
                        {
                            Key = key, Res = r.ReadInt32(), Fmt = r.ReadInt32(), CapY = r.ReadSingle(), Day = r.ReadSingle(),
                            Amb = ReadColor(r), Sun = ReadColor(r), Fog = ReadColor(r), FogD = r.ReadSingle(), Stamp = r.ReadInt64(),
                            Pos = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle()), Yaw = r.ReadSingle(), Scale = r.ReadSingle(), Lin = r.ReadBoolean()
                        };
                        // Throwing sends the file to the catch block, where it is deleted.
                        if (s.Scale < 0.5f || s.Scale > 8f) throw new IOException("bad scale");
                        // A colour-space mismatch marks the file stale, but reading continues to
                        // the end before the file is deleted.
                        if (s.Lin != Linear) stale = true;
                        int lights = r.ReadInt32();
                        if (lights < 0 || lights > 64) throw new IOException("bad light count");
                        for (int i = 0; i < lights; i++)
                            s.Lights.Add(new LightRec { P = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle()), C = ReadColor(r), Range = r.ReadSingle(), Intensity = r.ReadSingle() });
                        // The face count must be exactly 5, and Res must be between 16 and 4096.
                        if (r.ReadInt32() != 5 || s.Res < 16 || s.Res > 4096) throw new IOException("bad header");
                        for (int i = 0; i < 5; i++)
                        {
                            int len = r.ReadInt32();
                            // Each face must hold 1 byte to 64 MiB. ReadBytes returns fewer bytes
                            // at end of file, so the length check below catches a truncated file.
                            if (len <= 0 || len > 64 * 1024 * 1024) throw new IOException("bad face size");
                            s.Raw[i] = r.ReadBytes(len);
                            if (s.Raw[i].Length != len) throw new IOException("short file");
                        }
                    }
                }
                if (stale)
                {
                    try { File.Delete(path); } catch (Exception e) { Diag.Quiet("PortalViewModule:459", e); }
                    return null;
                }
                s.Used = Time.time;
                // When six or more entries are held, the least recently used one is freed and
                // removed before the new snapshot is added.
                if (cache.Count >= 6)
                {
                    var oldest = cache.OrderBy(k => k.Value.Used).First();
                    oldest.Value.Free();
                    cache.Remove(oldest.Key);
                }
                cache[key] = s;
                return s;
            }
            catch (Exception e)
            {
                // Any read error is logged, the file is deleted so it is not read again, and null
                // is returned as if the file were missing.
                Plugin.Log.LogWarning("[PortalView] could not read " + key + ": " + e.Message);
                try { File.Delete(path); } catch (Exception e2) { Diag.Quiet("PortalViewModule:463", e2); }
                return null;
            }
        }

        private static Color ReadColor(BinaryReader r)
        {
            // Only RGB is stored on disk, so alpha always reads back as 1.
            return new Color(r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), 1f);
        }

        private static void WriteColor(BinaryWriter w, Color c)
        {
            w.Write(c.r); w.Write(c.g); w.Write(c.b);
        }

        /// <summary>
        /// Bytes go to a .tmp file first, and the .hfpv file is replaced only after the writer has
        /// closed, so Get never sees a partly written file.
        /// </summary>
        internal static void Save(Snap s)
        {
            try
            {
                string dir = Dir();
                Directory.CreateDirectory(dir);
                string path = Path.Combine(dir, s.Key + ".hfpv");
                string tmp = path + ".tmp";
                using (var w = new BinaryWriter(File.Create(tmp)))
                {
                    w.Write(Magic);
                    w.Write(s.Res); w.Write(s.Fmt); w.Write(s.CapY); w.Write(s.Day);
                    WriteColor(w, s.Amb); WriteColor(w, s.Sun); WriteColor(w, s.Fog);
                    w.Write(s.FogD); w.Write(s.Stamp);
                    w.Write(s.Pos.x); w.Write(s.Pos.y); w.Write(s.Pos.z);
                    w.Write(s.Yaw); w.Write(s.Scale); w.Write(s.Lin);
                    w.Write(s.Lights.Count);
                    foreach (var lr in s.Lights)
                    {
                        w.Write(lr.P.x); w.Write(lr.P.y); w.Write(lr.P.z);
                        WriteColor(w, lr.C);
                        w.Write(lr.Range); w.Write(lr.Intensity);
                    }
                    w.Write(5);
                    // Exactly five faces are written, so s.Raw must hold five non-null arrays;
                    // otherwise the exception is caught and logged, and the snapshot is not saved.
                    for (int i = 0; i < 5; i++) { w.Write(s.Raw[i].Length); w.Write(s.Raw[i]); }
                }
                if (File.Exists(path)) File.Delete(path);
                File.Move(tmp, path);
                Snap old;
                // An older, different instance under the same key is freed before being replaced.
                // This path adds to the cache without the six-entry eviction Get performs.
                if (cache.TryGetValue(s.Key, out old) && old != s) old.Free();
                cache[s.Key] = s;
                s.Used = Time.time;
                // The folder is trimmed after every successful save.
                Trim(dir);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[PortalView] could not save " + s.Key + ": " + e.Message);
            }
        }

        // Oldest snapshots go first until the folder fits the configured disk budget.
        private static void Trim(string d)
        {
            try
            {
                // Files are deleted oldest-first until the total fits. With 40, 30 and 20 MB files
                // and a 64 MB budget, for example, only the 40 MB file goes. The file just saved
                // is the newest, so it goes last, but it is still deleted if it alone exceeds the
                // budget.
                var files = new DirectoryInfo(d).GetFiles("*.hfpv").OrderBy(f => f.LastWriteTimeUtc).ToList();
                long total = files.Sum(f => f.Length);
                long limit = PortalViewModule.DiskMB.Value * 1024L * 1024L;
                foreach (var f in files)
                {
                    if (total <= limit) break;
                    total -= f.Length;
                    f.Delete();
                }
            }
            catch (Exception e) { Diag.Quiet("PortalViewModule:494", e); }
        }

        // ---------------------------------------------------------------- environment light

        private static readonly MethodInfo selectEnv = AccessTools.Method(typeof(EnvMan), "SelectWeightedEnvironment");
        /// <summary>
        /// lastPick holds the inputs of the last environment choice, and lastEnv holds the result.
        /// warned counts failures so only the first two are logged.
        /// </summary>
        private static string lastPick = "";
        private static EnvSetup lastEnv;
        private static int warned;

        internal static EnvState Live()
        {
            EnvMan em = EnvMan.instance;
            // default(EnvState) has Ok false, which marks the result unusable.
            if (em == null || em.m_dirLight == null) return default(EnvState);
            return new EnvState
            {
                Ok = true, Amb = RenderSettings.ambientLight, Sun = em.m_dirLight.color * em.m_dirLight.intensity,
                Fog = RenderSettings.fogColor, FogD = RenderSettings.fogDensity,
                Name = em.GetCurrentEnvironment() != null ? em.GetCurrentEnvironment().m_name : ""
            };
        }

        // The environment the destination would show right now, picked with the same seed and weights the game uses and blended by time of day.
        internal static EnvState Dest(Vector3 pos)
        {
            EnvMan em = EnvMan.instance;
            if (em == null || ZNet.instance == null || WorldGenerator.instance == null || selectEnv == null) return default(EnvState);
            try
            {
                // The period is the number of whole environment durations elapsed. For example,
                // 7300 s with a duration of 666 gives period 10, and the divisor is at least 1.
                long period = (long)ZNet.instance.GetTimeSeconds() / Math.Max(1L, em.m_environmentDuration);
                BiomeSector sector = WorldGenerator.instance.GetBiomeSector(pos, false);
                // The environment is picked again only when the period, the biome or the position
                // rounded to whole metres changes.
                string pick = period.ToString() + ":" + sector.Biome.ToString() + ":" + pos.x.ToString("0") + ":" + pos.z.ToString("0");
                if (pick != lastPick || lastEnv == null)
                {
                    // Unity's global random state is saved, seeded with the period for the
                    // weighted pick, and restored afterwards, so the same period gives the same
                    // choice and other random users are undisturbed.
                    Random.State saved = Random.state;
                    Random.InitState((int)period);
                    List<EnvEntry> available = em.GetAvailableEnvironments(sector);
                    EnvSetup env = null;
                    if (available != null && available.Count > 0)
                    {
                        // The selector is given a copy, so the manager's own list is not touched.
                        var copy = new List<EnvEntry>(available);
                        env = (EnvSetup)selectEnv.Invoke(em, new object[] { copy });
                        bool ash = WorldGenerator.IsAshlands(pos.x, pos.z);
                        bool north = WorldGenerator.IsDeepnorth(pos.x, pos.z);
                        // Override flags are applied after the weighted pick, and a later matching
                        // entry wins over an earlier one.
                        foreach (var entry in copy)
                        {
                            if (entry.m_ashlandsOverride && ash) env = entry.m_env;
                            if (entry.m_deepnorthOverride && north) env = entry.m_env;
                        }
                    }
                    Random.state = saved;
                    lastEnv = env;
                    lastPick = pick;
                }
                EnvSetup cur = lastEnv;
                if (cur == null) return default(EnvState);

                float day = em.GetDayFraction();
                // The day fraction runs from 0 to 1. The night weight is 1 at 0 and 1 and falls to
                // 0 at 0.25 and 0.75; noon peaks at 0.5. At 0.125, for example, night is √0.5 ≈
                // 0.71 and noon is 0.
                float night = Mathf.Pow(Mathf.Max(1f - Mathf.Clamp01(day / 0.25f), Mathf.Clamp01((day - 0.75f) / 0.25f)), 0.5f);
                float noon = Mathf.Pow(Mathf.Clamp01(1f - Mathf.Abs(day - 0.5f) / 0.25f), 0.5f);
                // Morning is a tent peaking at 0.26, rising over the L transition width and
                // falling over H. Evening mirrors it at 0.74.
                float morning = Mathf.Min(Mathf.Clamp01(1f - (day - 0.26f) / -em.m_sunHorizonTransitionL), Mathf.Clamp01(1f - (day - 0.26f) / em.m_sunHorizonTransitionH));
                float evening = Mathf.Min(Mathf.Clamp01(1f - (day - 0.74f) / -em.m_sunHorizonTransitionH), Mathf.Clamp01(1f - (day - 0.74f) / em.m_sunHorizonTransitionL));
                // The four weights are scaled to sum to 1, with a floor that guards against
                // dividing by zero.
                float norm = 1f / Mathf.Max(0.0001f, night + noon + morning + evening);
                night *= norm; noon *= norm; morning *= norm; evening *= norm;

                Color sun = cur.m_sunColorNight * night;
                // Day, morning and evening sun colours are added only while noon is above zero,
                // and intensity blends only the day and night values.
                if (noon > 0f) sun += cur.m_sunColorDay * noon + cur.m_sunColorMorning * morning + cur.m_sunColorEvening * evening;
                float intensity = cur.m_lightIntensityDay * noon + cur.m_lightIntensityNight * night;
                Color fog = cur.m_fogColorNight * night + cur.m_fogColorDay * noon + cur.m_fogColorMorning * morning + cur.m_fogColorEvening * evening;
                float fogD = cur.m_fogDensityNight * night + cur.m_fogDensityDay * noon + cur.m_fogDensityMorning * morning + cur.m_fogDensityEvening * evening;
                // Ambient colour blends night to day by the noon weight alone.
                return new EnvState { Ok = true, Amb = Color.Lerp(cur.m_ambColorNight, cur.m_ambColorDay, noon), Sun = sun * intensity, Fog = fog, FogD = fogD, Name = cur.m_name };
            }
            catch (Exception e)
            {
                // Only the first two failures are logged, and a failure returns an unusable state.
                if (warned++ < 2) Plugin.Log.LogWarning("[PortalView] destination light: " + e.Message);
                return default(EnvState);
            }
        }
    }
}
