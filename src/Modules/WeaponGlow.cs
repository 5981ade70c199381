using System;
using System.Collections.Generic;
using BepInEx.Logging;
using UnityEngine;

namespace Ixrilio.Modules;

/// <summary>
/// Makes an imbued weapon's glow read in first person.
///
/// WeaponGlow builds a small effect of particle systems of its own, parented to the weapon
/// model, so the imbue's colour lies against the blade and drifts around it:
///
///   * a slow halo of soft puffs hugging the weapon, in the imbue's colour;
///   * bright motes drifting off the model and dying;
///   * and, for Frost, a copy of the game's own frost particle systems (taken from the
///     MaceSilver prefab or its equip effect through ObjectDB), emitting mist at the
///     weapon's silhouette.
///
/// The halo and motes use a generated sprite (a white radial puff burned into a texture at
/// runtime, tinted per imbue): no shipped assets. The frost mist is the only borrowed part
/// and it is cloned at runtime.
/// </summary>
internal static class WeaponGlow
{
    /// <summary>Live state of the effect on a weapon instance.</summary>
    internal sealed class Fx
    {
        public GameObject Root;
        public string     Id;

        // the colour this effect was tuned with. A unique weapon's tint is its own picked
        // colour, so it has to count when deciding whether to retune.
        public Color Col;
        public bool  HasColor;

        public ParticleSystem Halo;
        public ParticleSystem Motes;

        public int Systems => (Halo != null ? 1 : 0) + (Motes != null ? 1 : 0) + Tpl.Count;

        public int MaxParticles
        {
            get
            {
                int n = 0;
                if (Halo != null) n += Halo.main.maxParticles;
                if (Motes != null) n += Motes.main.maxParticles;
                foreach (var p in Tpl) if (p != null) n += p.main.maxParticles;
                return n;
            }
        }

        public float K = -1f, Mist = -1f;
        public float Length = 0.6f;
        public string Source = "";

        public readonly List<ParticleSystem> Tpl     = new List<ParticleSystem>();
        public readonly List<float>          TplRate = new List<float>();
        public readonly List<float>          TplMax  = new List<float>();
    }

    /// <summary>
    /// What decides both how strongly and which colour a weapon glows. Injected through
    /// <see cref="StyleOf"/>.
    /// </summary>
    internal struct Style
    {
        public bool  On;
        public float K;
        public float Mist;
        public bool  HasColor;
        public Color Col;
    }

    internal static Func<string, Style> StyleOf = id => default;

    internal static string Why = "";

    private static Material              mat;
    private static Texture2D             sprite;
    private static bool                  matTried, searched;
    private static string                matSource = "";
    private static string                templateName = "";
    private static readonly List<GameObject> templates = new List<GameObject>();

    // Shader candidates, best first. FindObjectsOfTypeAll below is the fallback when none
    // of these names resolves.
    private static readonly string[] ShaderNames =
    {
        "Legacy Shaders/Particles/Additive",
        "Mobile/Particles/Additive",
        "Legacy Shaders/Particles/Alpha Blended",
        "Particles/Additive",
        "Sprites/Default",
    };

    private const int CapHalo  = 8;
    private const int CapMotes = 24;
    private const int CapMist  = 18;    // per vanilla template
    private const int MaxTemplates = 2;

    // One white radial puff, soft at the rim, bright through the middle.
    private static Texture2D Sprite()
    {
        if (sprite != null) return sprite;
        const int n = 32;
        Texture2D t = new Texture2D(n, n, TextureFormat.RGBA32, false)
        {
            wrapMode   = TextureWrapMode.Clamp,
            filterMode = FilterMode.Bilinear,
        };
        t.hideFlags = HideFlags.HideAndDontSave;
        sprite = t;
        Color[] px = new Color[n * n];
        for (int y = 0; y < n; y++)
            for (int x = 0; x < n; x++)
            {
                // Maps pixel centres onto -1..1, so the puff is centred with no edge pixel on 0.
                // With n = 32, x = 0 gives u = -0.96875 and x = 15 gives u = -0.03125.
                float u = (x + 0.5f) / n * 2f - 1f, v = (y + 0.5f) / n * 2f - 1f;
                // Clamped so the corners, which lie outside the unit circle, get r = 1 and alpha
                // 0.
                float r = Mathf.Clamp01(Mathf.Sqrt(u * u + v * v));
                float a = Mathf.Pow(1f - r, 2f);
                // For example, r = 0.5 gives a = 0.25 before this line and 0.15625 after it.
                a = a * a * (3f - 2f * a);          // smoothstep: fades flatly at the rim
                px[y * n + x] = new Color(1f, 1f, 1f, a);
            }
        sprite.SetPixels(px);
        // No mipmaps, and the CPU copy is released, so the pixels cannot be read or set again
        // after this.
        sprite.Apply(false, true);
        return sprite;
    }

    // The effect's material: a particle shader found by name (or among the loaded shaders),
    // as a material of our own carrying our sprite. Without any particle shader, the vanilla
    // frost effect's own material is used.
    private static Material Material()
    {
        if (mat != null) return mat;
        // The search runs once. A failed search stays failed, and every later call returns null.
        if (matTried) return null;
        matTried = true;
        try
        {
            Shader sh = null;
            string origin = "";
            foreach (var sn in ShaderNames)
            {
                sh = Shader.Find(sn);
                if (sh != null) { origin = "Shader.Find " + sn; break; }
            }
            if (sh == null)
            {
                // Fallback: any loaded particle shader, additive ones first.
                var all = Resources.FindObjectsOfTypeAll<Shader>();
                foreach (var s in all)
                {
                    if (s == null || string.IsNullOrEmpty(s.name)) continue;
                    var n = s.name;
                    if (n.IndexOf("Particle", StringComparison.OrdinalIgnoreCase) < 0) continue;
                    // Standard particle shaders are skipped: the soft puff only reads with an
                    // unlit particle shader.
                    if (n.IndexOf("Standard", StringComparison.OrdinalIgnoreCase) >= 0) continue;
                    if (n.IndexOf("Additive", StringComparison.OrdinalIgnoreCase) >= 0)
                    { sh = s; origin = "loaded shader " + n; break; }  // tier 1: any additive particle
                    // Kept only as a fallback. The loop goes on in case an additive particle
                    // shader comes later.
                    if (sh == null) { sh = s; origin = "loaded shader " + n; } // tier 2: first unlit
                }
            }
            if (sh != null)
            {
                mat = new Material(sh) { name = "HF_GlowParticle", hideFlags = HideFlags.HideAndDontSave };
                if (mat.HasProperty("_MainTex"))    mat.SetTexture("_MainTex", Sprite());
                // The legacy particle shaders double _TintColor, so 0.5 grey leaves the particle
                // colour as it is.
                if (mat.HasProperty("_TintColor"))  mat.SetColor("_TintColor", new Color(0.5f, 0.5f, 0.5f, 0.5f));
                if (mat.HasProperty("_Color"))      mat.SetColor("_Color", Color.white);
                matSource = origin;
            }
            else
            {
                FindTemplates();
                foreach (var src in templates)
                {
                    var r = src != null ? src.GetComponent<ParticleSystemRenderer>() : null;
                    // This material is shared with the vanilla effect, so nothing is set on it
                    // here.
                    if (r != null && r.sharedMaterial != null) { mat = r.sharedMaterial; matSource = "the Frostner effect's own material " + mat.name; break; }
                }
            }
            Plugin.Log.LogInfo("[WeaponGlow] particle material: " + (mat != null
                ? matSource + " (shader " + (mat.shader != null ? mat.shader.name : "?") + ")"
                : "NONE (no particle shader found: only the weapon tint can show)"));
        }
        catch (Exception ex) { Plugin.Log.LogWarning("[WeaponGlow] material: " + ex.Message); }
        return mat;
    }

    // True when no particle system sits above this one in the hierarchy.
    private static bool TopLevel(ParticleSystem ps)
    {
        Transform p = ps.transform.parent;
        // Starts at the parent because GetComponentInParent also checks the object it is called
        // on.
        return p == null || p.GetComponentInParent<ParticleSystem>() == null;
    }

    /// <summary>Collect up to two top-level, rendering particle systems (their GameObjects) as mist sources.</summary>
    private static void Collect(GameObject pf, string label)
    {
        // Templates are filled once. The first prefab that yields any system wins, and later calls
        // do nothing.
        if (pf == null || templates.Count > 0) return;
        foreach (var ps in pf.GetComponentsInChildren<ParticleSystem>(true))
        {
            var r = ps.GetComponent<ParticleSystemRenderer>();
            if (r == null || r.renderMode == ParticleSystemRenderMode.None) continue;
            if (!TopLevel(ps)) continue;
            // Taking the prefab root would clone the whole item prefab rather than one effect.
            if (ps.gameObject == pf) continue;
            templates.Add(ps.gameObject);
            if (templates.Count >= MaxTemplates) break;
        }
        if (templates.Count > 0) templateName = label;
    }

    /// <summary>Look up the vanilla frost particles once: on the MaceSilver model, else on its equip effect.</summary>
    private static void FindTemplates()
    {
        // With no ObjectDB yet, searched stays false, so a later call searches again.
        if (searched || ObjectDB.instance == null) return;
        searched = true;
        try
        {
            GameObject mace = ObjectDB.instance.GetItemPrefab("MaceSilver");
            Collect(mace, "MaceSilver (Frostner) model");
            if (templates.Count == 0 && mace != null)
            {
                ItemDrop drop = mace.GetComponent<ItemDrop>();
                EffectList equip = drop != null ? drop.m_itemData.m_shared.m_equipEffect : null;
                if (equip != null && equip.m_effectPrefabs != null)
                {
                    foreach (var e in equip.m_effectPrefabs)
                    {
                        if (e.m_prefab != null) Collect(e.m_prefab, "MaceSilver equip effect " + e.m_prefab.name);
                        if (templates.Count > 0) break;
                    }
                }
            }
            var names = new List<string>();
            foreach (var t in templates) names.Add(t.name);
            Plugin.Log.LogInfo("[WeaponGlow] vanilla Frostner particle effect: " + (templates.Count > 0
                ? templateName + " -> [" + string.Join(", ", names) + "]"
                : "not found (Frost uses our own icy particles only)"));
        }
        catch (Exception ex) { Plugin.Log.LogWarning("[WeaponGlow] template search: " + ex.Message); }
    }

    private static void Layer(GameObject go, int layer)
    {
        go.layer = layer;
        // Recursive, so every descendant is covered, including the mist clones and their children.
        foreach (Transform c in go.transform) Layer(c.gameObject, layer);
    }

    /// <summary>
    /// Keep the effect matched to the weapon, building it the first time. Returns null while
    /// the weapon has nothing to glow (no imbue, or the glow is switched off) so the caller
    /// can fall back to the plain tint.
    /// </summary>
    internal static Fx Sync(Fx fx, GameObject inst, string id, string label)
    {
        Why = "";
        // StyleOf is only called once both the instance and the imbue are known.
        Style st = inst != null && id != null ? StyleOf(id) : default;
        if (inst == null) { Remove(fx); Why = "the weapon model is not in your hand"; return null; }
        if (id == null)   { Remove(fx); Why = "this weapon has no imbue"; return null; }
        // An intensity at or below 0.01 counts as off, and any live effect is destroyed.
        if (!st.On || st.K <= 0.01f)
        {
            Remove(fx);
            Why = !st.On ? id + " glow is switched off" : id + " glow intensity is 0";
            return null;
        }

        // Gone from a picked colour back to the element's own: rebuild the effect.
        if (fx != null && fx.HasColor && !st.HasColor) { Remove(fx); fx = null; }

        // A live Fx whose root no longer hangs off THIS instance is stale.
        if (fx != null)
        {
            // A change of imbue also rebuilds, because whether the frost mist exists is decided
            // only in Make.
            if (fx.Root == null || fx.Root.transform.parent != inst.transform || fx.Id != id) { Remove(fx); fx = null; }
        }
        if (fx == null)
        {
            fx = Make(inst, id, st, label);
            // Make returns null only when no particle material exists.
            if (fx == null) return null;        // Why is already set
        }
        // The 0.004 tolerance keeps small slider changes from retuning every call.
        if (Mathf.Abs(fx.K - st.K) > 0.004f || Mathf.Abs(fx.Mist - st.Mist) > 0.004f || fx.HasColor != st.HasColor || fx.Col != st.Col) Tune(fx, st);
        return fx;
    }

    /// <summary>The colour the effect glows in: the sliders' override, else the imbue's own.</summary>
    private static Color ColorFor(string id, Style st)
    {
        return st.HasColor ? st.Col : RuneforgeModule.ColorOf(id);
    }

    private static Fx Make(GameObject inst, string id, Style st, string label)
    {
        Material m = Material();
        if (m == null) { Why = "no particle shader found in this game build"; Plugin.Log.LogWarning("[WeaponGlow] " + label + ": not built, no particle material"); return null; }

        GameObject root = new GameObject("HF_WeaponGlow");
        root.transform.SetParent(inst.transform, false);
        var fx = new Fx { Root = root, Id = id };

        // Size the effect to the weapon's own silhouette, measured from its renderers in the
        // instance's local space.
        Vector3 min = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue), max = -new Vector3(float.MaxValue, float.MaxValue, float.MaxValue);
        bool any = false; int renderers = 0;
        foreach (var r in inst.GetComponentsInChildren<Renderer>(false))
        {
            if (r is ParticleSystemRenderer || r is TrailRenderer || r is LineRenderer) continue;   // our own puffs must not inflate the emission box
            if (r.transform.IsChildOf(root.transform)) continue;
            renderers++;
            // Local mesh bounds carried through the renderer's own transform; without a
            // mesh, the world bounds are used as they are.
            Bounds b; Transform rt = r.transform;
            if (r is SkinnedMeshRenderer skm && skm.sharedMesh != null) b = skm.localBounds;
            else { var mf = r.GetComponent<MeshFilter>(); if (mf != null && mf.sharedMesh != null) b = mf.sharedMesh.bounds; else { b = r.bounds; rt = null; } }
            for (int i = 0; i < 8; i++)
            {
                // The low three bits of i choose the sign on each axis. For example, i = 5 gives
                // (+, -, +).
                Vector3 model = b.center + Vector3.Scale(b.extents, new Vector3((i & 1) == 0 ? -1f : 1f, (i & 2) == 0 ? -1f : 1f, (i & 4) == 0 ? -1f : 1f));
                Vector3 c = inst.transform.InverseTransformPoint(rt != null ? rt.TransformPoint(model) : model);
                min = Vector3.Min(min, c); max = Vector3.Max(max, c); any = true;
            }
        }
        Vector3 ctr = any ? (min + max) * 0.5f : Vector3.zero;
        // With no model renderers, a 0.2 x 1 x 0.2 box sits at the instance origin.
        Vector3 ext = any ? (max - min) : new Vector3(0.2f, 1f, 0.2f);
        // For example, an extent of (0.1, 1.2, 0.05) becomes (0.1, 1.2, 0.06), and Length becomes
        // 1.2.
        ext = new Vector3(Mathf.Clamp(ext.x, 0.06f, 1.6f), Mathf.Clamp(ext.y, 0.06f, 1.6f), Mathf.Clamp(ext.z, 0.06f, 1.6f));
        fx.Length = Mathf.Clamp(Mathf.Max(ext.x, Mathf.Max(ext.y, ext.z)), 0.2f, 1.6f);
        root.transform.localPosition = ctr;
        root.transform.localRotation = Quaternion.identity;

        // The halo simulates in local space so it moves with the weapon. The motes simulate in
        // world space so they are left behind as it swings.
        fx.Halo  = NewSystem(root, "Halo",  m, ext, local: true,  haloSize: true);
        fx.Motes = NewSystem(root, "Motes", m, ext, local: false, haloSize: false);
        fx.Source = "own halo + motes (" + matSource + ")";

        // The vanilla frost particles, for frost weapons only.
        if (id == "Frost" && st.Mist > 0.01f)
        {
            FindTemplates();
            AddMist(fx, root, ext);
        }

        // Match the weapon's own layer.
        Layer(root, inst.layer);

        // Tuned before Play, so the very first particles already use the style's caps, sizes and
        // colours.
        Tune(fx, st);
        foreach (var ps in new[] { fx.Halo, fx.Motes }) if (ps != null) ps.Play(true);
        foreach (var ps in fx.Tpl) if (ps != null) ps.Play(true);

        Plugin.Log.LogInfo(string.Format(
            "[WeaponGlow] {0}: built {1} glow on '{2}': {3} particle systems ({4}{5}), up to {6} particles, {7} model renderers, size {8:0.00}x{9:0.00}x{10:0.00}, layer {11}, colour #{12}, K {13:0.00}",
            label, id, inst.name, fx.Systems, fx.Source, fx.Tpl.Count > 0 ? ", vanilla frost mist " + fx.Tpl.Count : "", fx.MaxParticles, renderers, ext.x, ext.y, ext.z,
            inst.layer, ColorUtility.ToHtmlStringRGB(ColorFor(id, st)), st.K));
        return fx;
    }

    private static ParticleSystem NewSystem(GameObject root, string name, Material material, Vector3 size, bool local, bool haloSize)
    {
        GameObject g = new GameObject("HF_Glow" + name);
        g.transform.SetParent(root.transform, false);

        var ps = g.AddComponent<ParticleSystem>();
        // A fresh system may already be playing, and Unity rejects a change of duration on a
        // playing system.
        ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

        var main = ps.main;
        main.duration = 1f;
        main.loop = true;
        main.playOnAwake = false;
        main.scalingMode = ParticleSystemScalingMode.Local;
        main.simulationSpace = local ? ParticleSystemSimulationSpace.Local : ParticleSystemSimulationSpace.World;

        var em = ps.emission;
        em.enabled = true;
        // No emission from movement, so swinging the weapon does not spawn extra particles.
        em.rateOverDistance = 0f;

        var sh = ps.shape;
        sh.enabled   = true;
        sh.shapeType = ParticleSystemShapeType.Box;
        sh.scale     = size * (haloSize ? 0.6f : 1f);   // the halo hugs the model; the motes range wider

        // Fade in, hold, fade out. Bright in the middle, nothing at either end.
        var col = ps.colorOverLifetime;
        col.enabled = true;
        Gradient g2 = new Gradient();
        g2.SetKeys(
            new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
            new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.30f), new GradientAlphaKey(0f, 1f) });
        col.color = g2;

        var pr = g.GetComponent<ParticleSystemRenderer>();
        pr.renderMode   = ParticleSystemRenderMode.Billboard;
        pr.sharedMaterial = material;
        pr.sortingFudge = 2f;
        pr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        pr.receiveShadows   = false;
        return ps;
    }

    /// <summary>
    /// Clone each vanilla frost template under the effect root, keep only its particle
    /// systems, and remember each system's rate and particle cap for Tune to scale.
    /// </summary>
    private static void AddMist(Fx fx, GameObject root, Vector3 size)
    {
        foreach (var src in templates)
        {
            if (src == null) continue;
            GameObject g = UnityEngine.Object.Instantiate(src, root.transform, false);
            g.name = "HF_Mist_" + src.name;
            g.transform.localPosition = Vector3.zero;
            g.transform.localRotation = Quaternion.identity;
            // The template may be inactive inside its prefab.
            g.SetActive(true);

            // Strip everything that is not a particle system or its transform: no lights,
            // no sound, no gameplay components riding along.
            foreach (var c in g.GetComponentsInChildren<Component>(true))
                if (!(c is Transform) && !(c is ParticleSystem) && !(c is ParticleSystemRenderer)) UnityEngine.Object.Destroy(c);

            foreach (var ps in g.GetComponentsInChildren<ParticleSystem>(true))
            {
                var main = ps.main;
                var em   = ps.emission;
                var sh   = ps.shape;
                fx.Tpl.Add(ps);
                // A template with no constant rate falls back to 10 per second, since the bursts
                // are cleared below and the rate is the only source left.
                fx.TplRate.Add(em.rateOverTime.constantMax > 0f ? em.rateOverTime.constantMax : 10f);
                // The recorded cap is at least 4, so Tune never starts from a zero cap.
                fx.TplMax .Add(Mathf.Max(4, main.maxParticles));
                em.SetBursts(Array.Empty<ParticleSystem.Burst>());
                em.rateOverDistance = 0f;
                // Systems that had no emission shape keep emitting from a point.
                if (sh.enabled)
                {
                    sh.shapeType = ParticleSystemShapeType.Box;     // hugs the weapon's silhouette
                    sh.scale     = size;
                    sh.position  = Vector3.zero;
                    sh.rotation  = Vector3.zero;
                }
                main.loop          = true;                          // keep the mist coming while the weapon is held
                main.playOnAwake   = false;
            }
        }
    }

    private static void Tune(Fx fx, Style st)
    {
        fx.K = st.K; fx.Mist = st.Mist; fx.Col = st.Col; fx.HasColor = st.HasColor;

        Color tint = ColorFor(fx.Id, st);
        // Clamped to 1 here, while Sync compares the raw K.
        float k = Mathf.Clamp01(st.K);
        float len = fx.Length;

        if (fx.Halo != null)
        {
            var main = fx.Halo.main;
            main.maxParticles = CapHalo;
            main.startLifetime = new ParticleSystem.MinMaxCurve(1.1f, 1.8f);
            main.startSize     = new ParticleSystem.MinMaxCurve(len * 0.26f, len * 0.42f);
            main.startSpeed    = 0f;
            // Halo alpha runs from 0.08 at k = 0 to 0.28 at k = 1, and the rate runs from 2.5 to 6
            // per second.
            var c = tint; c.a = Mathf.Clamp01(0.08f + 0.20f * k);
            main.startColor = c;
            var em = fx.Halo.emission; em.rateOverTime = 2.5f + 3.5f * k;
        }
        if (fx.Motes != null)
        {
            var main = fx.Motes.main;
            // For example, k = 0.5 gives 12 + 3 = 15, and k = 1 gives 27, which is clamped to 24.
            // Any k above 0 gives at least 4.
            main.maxParticles = Mathf.Clamp(Mathf.CeilToInt(24f * k) + 3, 4, CapMotes);
            main.startLifetime = new ParticleSystem.MinMaxCurve(0.7f, 1.3f);
            main.startSize     = new ParticleSystem.MinMaxCurve(0.04f, 0.09f);
            main.startSpeed    = new ParticleSystem.MinMaxCurve(0.02f, 0.18f);
            main.gravityModifier = -0.04f;
            // brighter core than the halo so motes read as a little light of their own
            var c = Color.Lerp(tint, Color.white, 0.35f); c.a = Mathf.Clamp01(0.45f + 0.5f * k);
            main.startColor = c;
            var em = fx.Motes.emission; em.rateOverTime = 6f + 16f * k;
        }

        // The vanilla mist: rate scaled by the mist slider and the strength, the particle
        // cap by the mist slider; a picked colour recolours it.
        float mist = Mathf.Clamp01(st.Mist);
        for (int k2 = 0; k2 < fx.Tpl.Count; k2++)
        {
            var ps = fx.Tpl[k2];
            if (ps == null) continue;
            var main = ps.main;
            var em   = ps.emission;
            // For example, a template rate of 25 with mist 0.5 and k 0.8 gives 10 per second. A
            // rate above 40 counts as 40.
            em.rateOverTime = Mathf.Min(fx.TplRate[k2], 40f) * mist * k;
            // For example, a template cap of 50 with mist 0.5 gives ceil(9) + 2 = 11, and with
            // mist 1 gives 20, which is clamped to 18.
            main.maxParticles = Mathf.Clamp(Mathf.CeilToInt(Mathf.Min(fx.TplMax[k2], 18f) * mist) + 2, 3, CapMist);
            if (st.HasColor)
            {
                // A picked colour is set at a fixed 0.8 alpha on every mist system.
                var c = st.Col; c.a = 0.8f;
                main.startColor = c;
            }
        }
    }

    internal static void Remove(Fx fx)
    {
        // Destroy is deferred to the end of the frame. The Fx itself is not cleared, so callers
        // drop it; Sync always does.
        if (fx != null && fx.Root != null) UnityEngine.Object.Destroy(fx.Root);
    }

    internal static string Describe(Fx fx)
    {
        return fx != null ? string.Format("{0} particle systems, up to {1} particles", fx.Systems, fx.MaxParticles) : "";
    }
}
