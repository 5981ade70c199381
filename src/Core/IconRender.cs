/*
 * Renders a prefab into a 128×128 sprite with a transparent background. On the first call it
 * creates one hidden camera, one directional light and one render texture, and every later call
 * reuses them. Each call makes a clone of the prefab and strips its scripts, physics, effects,
 * lights and audio. It then moves the clone to a distant stage point on layer 31 and frames it
 * from the combined bounds of its renderers. The image is read back into a new Texture2D, and a
 * finally block destroys the clone and its holder whether or not a sprite is returned.
 */
namespace Ixrilio.Core;
using UnityEngine;

/// <summary>Renders a prefab's model to a small transparent sprite in a private render texture,
/// staged far under the world (where nothing can see it). Used to give generated icons the look
/// of the thing they produce instead of the single item texture.</summary>
public static class IconRender
{
    private static readonly Vector3 Stage = new(-90000f, -9000f, -90000f);
    private static Camera cam;
    private static Light light;
    private static RenderTexture rt;
    private const int Size = 128;

    public static Sprite Render(GameObject prefab)
    {
        // A null prefab returns null before any camera, light or texture is created.
        if (prefab == null) return null;
        // Layer 31 is shared by the clone and by the camera and light culling masks, so the render
        // holds only objects on that layer.
        const int layer = 31;
        // The camera, light and render texture are created together, so checking the camera alone
        // decides whether all three exist.
        if (cam == null)
        {
            var cg = new GameObject("HF_IconCam");
            Object.DontDestroyOnLoad(cg);
            cam = cg.AddComponent<Camera>();
            // Kept disabled so it never draws on its own each frame; only the explicit cam.Render
            // call below produces an image.
            cam.enabled = false;
            cam.clearFlags = CameraClearFlags.SolidColor;
            cam.backgroundColor = new Color(0, 0, 0, 0);
            cam.cullingMask = 1 << layer;
            cam.fieldOfView = 25f;
            cam.nearClipPlane = 0.05f;
            cam.farClipPlane = 200f;
            var lg = new GameObject("HF_IconLight");
            Object.DontDestroyOnLoad(lg);
            light = lg.AddComponent<Light>();
            light.type = LightType.Directional;
            light.intensity = 1.3f;
            light.cullingMask = 1 << layer;
            light.enabled = false;
            rt = new RenderTexture(Size, Size, 24, RenderTextureFormat.ARGB32);
        }

        // Instantiating under an inactive holder keeps the clone inactive while its components are
        // destroyed, so none of its scripts run before removal.
        var holder = new GameObject("hf_iconhold"); holder.SetActive(false);
        var go = Object.Instantiate(prefab, holder.transform, false);
        foreach (var x in go.GetComponentsInChildren<MonoBehaviour>(true)) Object.DestroyImmediate(x);
        foreach (var x in go.GetComponentsInChildren<Collider>(true)) Object.DestroyImmediate(x);
        foreach (var x in go.GetComponentsInChildren<Rigidbody>(true)) Object.DestroyImmediate(x);
        foreach (var x in go.GetComponentsInChildren<ParticleSystemRenderer>(true)) Object.DestroyImmediate(x);
        foreach (var x in go.GetComponentsInChildren<ParticleSystem>(true)) Object.DestroyImmediate(x);
        foreach (var x in go.GetComponentsInChildren<TrailRenderer>(true)) Object.DestroyImmediate(x);
        foreach (var x in go.GetComponentsInChildren<LineRenderer>(true)) Object.DestroyImmediate(x);
        foreach (var x in go.GetComponentsInChildren<Light>(true)) Object.DestroyImmediate(x);
        foreach (var x in go.GetComponentsInChildren<AudioSource>(true)) Object.DestroyImmediate(x);
        try
        {
            go.transform.SetParent(null, false);
            go.transform.position = Stage;
            go.transform.rotation = Quaternion.Euler(0f, 210f, 0f);
            // Every descendant is moved to layer 31; a child left on another layer would be culled
            // from the image.
            foreach (var t in go.GetComponentsInChildren<Transform>(true)) t.gameObject.layer = layer;
            go.SetActive(true);
            var bounds = new Bounds(); var first = false;
            // Without the includeInactive flag, only renderers on active objects add to the
            // bounds.
            foreach (var r in go.GetComponentsInChildren<Renderer>())
            {
                if (r is ParticleSystemRenderer) { r.enabled = false; continue; }
                if (!first) { bounds = r.bounds; first = true; }
                else bounds.Encapsulate(r.bounds);
            }
            // With no usable renderer there is nothing to frame, so null is returned and the
            // finally block still destroys the clone.
            if (!first) return null;
            var radius = bounds.extents.magnitude;
            // Distance that fits the bounding sphere in the view with 5% margin: a radius of 1 m
            // with a half FOV of 12.5° gives 1 / 0.2164 × 1.05 ≈ 4.85 m.
            var dist = radius / Mathf.Sin(cam.fieldOfView * 0.5f * Mathf.Deg2Rad) * 1.05f;
            var dir = new Vector3(0.6f, 0.5f, -1f).normalized;
            cam.transform.position = bounds.center + dir * dist;
            cam.transform.LookAt(bounds.center);
            // The light points along the camera's view direction, tilted downward, so the visible
            // faces are lit from above.
            light.transform.rotation = Quaternion.LookRotation(-dir + Vector3.down * 0.6f);

            cam.targetTexture = rt;
            light.enabled = true;
            // The light is on only during this render; the finally block turns it off even if
            // Render throws.
            try { cam.Render(); }
            finally { light.enabled = false; }

            // ReadPixels copies from the active render texture, so rt is made active and the
            // previous target is restored afterwards.
            var prev = RenderTexture.active;
            RenderTexture.active = rt;
            // Each call allocates a new texture that is kept alive by the returned sprite.
            var tex = new Texture2D(Size, Size, TextureFormat.ARGB32, false);
            tex.ReadPixels(new Rect(0, 0, Size, Size), 0, 0);
            tex.Apply();
            RenderTexture.active = prev;
            cam.targetTexture = null;
            return Sprite.Create(tex, new Rect(0, 0, Size, Size), new Vector2(0.5f, 0.5f));
        }
        finally
        {
            if (go != null) Object.DestroyImmediate(go);
            if (holder != null) Object.DestroyImmediate(holder);
        }
    }
}
