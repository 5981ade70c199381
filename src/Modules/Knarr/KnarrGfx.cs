/*
 * Finds the two hold shaders (near-depth and depth-restore) once, first with Shader.Find by name
 * and then from an asset bundle embedded in the assembly, and caches whether both exist and run on
 * this GPU. Both shader getters go through HoldShellAvailable, so the first read of either one
 * triggers the lookup. The class also remembers which camera had the depth texture bit added, so
 * DropDepth clears that bit only on that camera.
 */
using Ixrilio.Core;
using UnityEngine;

namespace Ixrilio.Modules.Knarr
{
    internal static class KnarrGfx
    {
        internal static bool HoldNeedsDepth;
        /// <summary>
        /// s_checked makes the lookup run only once; s_ok holds its cached result.
        /// </summary>
        private static bool s_checked;
        private static bool s_ok;

        // Shader lookup: Shader.Find first, the embedded bundle as fallback.
        internal static Shader HoldNearDepthShader()
        {
            // Returns null whenever either shader is missing or unsupported, even if this one
            // alone loaded.
            if (!HoldShellAvailable) return null;
            return s_near;
        }

        internal static Shader HoldDepthRestoreShader()
        {
            if (!HoldShellAvailable) return null;
            return s_restore;
        }
        private static Shader s_near, s_restore;

        internal const string BundleResource = "Ixrilio.assets.knarr_hold_shaders.bundle";
        internal const string NearAsset = "assets/shaders/hf_holdneardepth.shader";
        internal const string RestoreAsset = "assets/shaders/hf_holddepthrestore.shader";

        /// <summary>
        /// Fallback used only when Shader.Find misses one or both names; it changes the fields only
        /// when the bundle yields both shaders.
        /// </summary>
        private static void LoadPair()
        {
            try
            {
                using var s = typeof(KnarrGfx).Assembly.GetManifestResourceStream(BundleResource);
                if (s == null)
                {
                    K.Log.LogInfo("[Knarr] hold shell: no embedded hold shader bundle");
                    return;
                }
                // Stream.Read may return fewer bytes than asked, so the loop keeps reading until
                // the buffer is full or the stream reports no more data.
                byte[] d = new byte[s.Length];
                int n = 0;
                while (n < d.Length)
                {
                    int k = s.Read(d, n, d.Length - n);
                    if (k <= 0) break;
                    n += k;
                }
                var b = AssetBundle.LoadFromMemory(d);
                if (b == null)
                {
                    K.Log.LogWarning("[Knarr] hold shell: hold shader bundle did not load (Unity version?); 1.48 m mask fallback");
                    return;
                }
                var near = b.LoadAsset<Shader>(NearAsset);
                var restore = b.LoadAsset<Shader>(RestoreAsset);
                // Unload(false) frees the bundle but keeps the shader objects already loaded from
                // it.
                b.Unload(false);
                // If the bundle has only one shader, the fields keep whatever Shader.Find
                // returned.
                if (near != null && restore != null)
                {
                    s_near = near;
                    s_restore = restore;
                }
                K.Log.LogInfo("[Knarr] hold shell: shaders from the embedded pack: HoldNearDepth " + (near != null ? (near.isSupported ? "ok" : "unsupported") : "missing") + ", HoldDepthRestore " + (restore != null ? (restore.isSupported ? "ok" : "unsupported") : "missing"));
            }
            catch (System.Exception e)
            {
                K.Log.LogWarning("[Knarr] hold shell: hold shader bundle failed: " + e.Message + "; 1.48 m mask fallback");
            }
        }

        internal static bool HoldShellAvailable
        {
            get
            {
                // Failures are cached too, so a later call never retries the lookup.
                if (s_checked) return s_ok;
                s_checked = true;
                s_near = Shader.Find("HF/HoldNearDepth");
                s_restore = Shader.Find("HF/HoldDepthRestore");
                if (s_near == null || s_restore == null) LoadPair();
                // isSupported rules out shaders the current GPU cannot run.
                s_ok = s_near != null && s_restore != null && s_near.isSupported && s_restore.isSupported;
                return s_ok;
            }
        }

        // The camera we added the depth texture mode to (null = nothing to take back).
        internal static Camera DepthAddedOn;
        internal static bool DepthAddedByHf { get { return DepthAddedOn != null; } }

        // Clears the depth bit only on the camera it was added to.
        internal static void DropDepth(Camera cam)
        {
            // If a different camera is passed, its bit is left alone, but ownership is still
            // forgotten.
            if (DepthAddedOn != null && DepthAddedOn == cam)
                cam.depthTextureMode &= ~DepthTextureMode.Depth;
            DepthAddedOn = null;
        }
    }
}
