using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using Ixrilio.Core;
using Ixrilio.UI;

namespace Ixrilio.Modules.Hud
{
    /// <summary>
    /// Gives each equipped hotbar slot its own soft halo, since an equipped weapon is
    /// otherwise near-indistinguishable from any other icon. Glow shows for every equipped
    /// item type, not just weapons/shields.
    /// </summary>
    public class EquippedHighlightModule : Core.Module
    {
        public override string Name { get { return "EquippedHighlight"; } }
        public override string DisplayName { get { return "Warband HUD · Equipped Glow"; } }
        public override string Description { get { return "Soft gold glow on hotbar slots whose item is equipped"; } }

        /// <summary>Glow colours the equipped halo can take.</summary>
        public enum GlowColour
        {
            Gold,
            Amber,
            White,
            IceBlue,
            Emerald,
            Crimson,
            Violet,
            /// <summary>The equipped item's rarity (quality): gold/green/blue/purple/orange.</summary>
            Rarity,
            Custom
        }

        static ModOption<float> Intensity, Size, PulseSpeed;
        static ModOption<bool> Pulse;
        static ModOption<GlowColour> Colour;
        static ModOption<string> Custom;

        protected override void BindOptions()
        {
            Intensity = Options.Bind(Name, "Intensity", 1f,
                "How strong the equipped glow is. Above 1 the rim brightens and a wider bloom builds up around the slot (5 = very strong)", false, 0f, 5f);
            Colour = Options.Bind(Name, "GlowColor", GlowColour.Gold,
                "Glow colour. Rarity = the item's quality level (1 gold, 2 green, 3 blue, 4 purple, 5+ orange). Custom = the hex colour below");
            Custom = Options.Bind(Name, "CustomColor", "#FFD166",
                "Hex colour used when Glow Color is Custom (e.g. #66CCFF)");
            Size = Options.Bind(Name, "GlowSize", 1f,
                "How far the glow reaches outside the slot (1 = default)", false, 0.5f, 3f);
            Pulse = Options.Bind(Name, "Pulse", true,
                "Gentle slow breathing of the glow");
            PulseSpeed = Options.Bind(Name, "PulseSpeed", 1f,
                "Breathing speed (1 = default)", false, 0.2f, 5f);
        }

        protected override void OnDisable()
        {
            foreach (var kv in overlays)
                if (kv.Value != null && kv.Value.enabled)
                    kv.Value.enabled = false;
        }

        // One soft halo per hotbar slot.
        const float Out = 6f;
        static readonly Color Glow = new Color(1f, 0.82f, 0.4f, 0.95f);   // warm and subtle
        static readonly Dictionary<GameObject, Image> overlays = new Dictionary<GameObject, Image>();
        // The element list is resolved once; the element's GameObject field is looked up on
        // the first element seen.
        static readonly AccessTools.FieldRef<HotkeyBar, System.Collections.IList> elementsF =
            AccessTools.FieldRefAccess<HotkeyBar, System.Collections.IList>("m_elements");
        static Sprite sprite;
        static FieldInfo goF;

        /// <summary>Lazy base halo, a 64px texture: a soft inner fade, a solid rim band, then a
        /// fade outward so the glow extends beyond the band.</summary>
        static Sprite MakeSprite()
        {
            const int N = 64, pad = 6;
            Texture2D t = new Texture2D(N, N, TextureFormat.RGBA32, false) { filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp };
            Color32[] px = new Color32[N * N];
            for (int y = 0; y < N; y++)
            {
                for (int x = 0; x < N; x++)
                {
                    // Distance in pixels from the nearest texture edge, minus the pad. Negative
                    // values lie in the outer 6px fade, 0 to 1 is the solid rim, and larger values
                    // fade inward over 12px, so the centre at 31.5 - 6 ≈ 25.5 gets zero alpha.
                    float e = Mathf.Min(Mathf.Min(x, y), Mathf.Min(N - 1 - x, N - 1 - y)) - pad;
                    float a; byte v;
                    // Outer fade: at e = -3 the base is 0.5, giving alpha 0.5^2.2 × 0.55 ≈ 0.12;
                    // at the very edge (e = -6) alpha is 0.
                    if (e < 0) { a = Mathf.Pow(Mathf.Clamp01(1f + e / (float)pad), 2.2f) * 0.55f; v = 235; }
                    else if (e < 2) { a = 1f; v = 255; }
                    else { a = Mathf.Pow(Mathf.Clamp01(1f - (e - 2f) / 12f), 1.8f) * 0.75f; v = 235; }
                    px[y * N + x] = new Color32(255, v, v, (byte)(Mathf.Clamp01(a) * 255));
                }
            }
            t.SetPixels32(px);
            // Uploads the pixels and marks the texture no longer readable, which frees the CPU
            // copy; SetPixels32 cannot be called on it afterwards.
            t.Apply(false, true);
            // Borders of 24px on every side keep the rim and fades at their pixel size when the
            // sliced image is stretched to the slot.
            return Sprite.Create(t, new Rect(0, 0, N, N), new Vector2(0.5f, 0.5f), 100f, 0, SpriteMeshType.FullRect,
                new Vector4(pad * 4, pad * 4, pad * 4, pad * 4));
        }

        /// <summary>Rarity colour by item quality: 1 gold, 2 green, 3 blue, 4 purple,
        /// 5+ orange.</summary>
        static Color Rarity(int q)
        {
            // Quality 0 or below reads as quality 1 gold.
            if (q <= 1) return new Color(1f, 0.82f, 0.40f);
            switch (q)
            {
                case 2: return new Color(0.40f, 0.90f, 0.40f);
                case 3: return new Color(0.35f, 0.60f, 1f);
                case 4: return new Color(0.78f, 0.42f, 1f);
                default: return new Color(1f, 0.55f, 0.15f);
            }
        }

        /// <summary>Base glow hue (alpha applied by the breathing loop): a named colour, or the
        /// equipped item's rarity. Custom hex parse is cached per distinct config string.
        /// Null options read as the warm gold default.</summary>
        static string customFor;
        static Color customParsed = Glow;
        static Color BaseColour(int quality)
        {
            switch (Colour?.Value ?? GlowColour.Gold)
            {
                case GlowColour.Amber: return new Color(1f, 0.62f, 0.18f);
                case GlowColour.White: return new Color(1f, 0.98f, 0.92f);
                case GlowColour.IceBlue: return new Color(0.55f, 0.85f, 1f);
                case GlowColour.Emerald: return new Color(0.30f, 0.92f, 0.55f);
                case GlowColour.Crimson: return new Color(1f, 0.25f, 0.25f);
                case GlowColour.Violet: return new Color(0.72f, 0.45f, 1f);
                case GlowColour.Rarity: return Rarity(quality);
                case GlowColour.Custom:
                    string hex = Custom?.Value ?? "";
                    // Re-parses only when the configured string changes; an invalid hex falls back
                    // to the warm gold Glow colour.
                    if (hex != customFor)
                    {
                        customFor = hex;
                        string h = hex.Trim();
                        // TryParseHtmlString treats a bare "66CCFF" as a colour name, so the '#'
                        // is added first.
                        if (!h.StartsWith("#")) h = "#" + h;
                        customParsed = ColorUtility.TryParseHtmlString(h, out Color c) ? c : Glow;
                    }
                    return customParsed;
                default: return new Color(1f, 0.82f, 0.4f);
            }
        }

        /// <summary>Per-slot glow host filled just outside the slot, with its own Canvas;
        /// raycastTarget off, so the slot's Button still receives the clicks. A bloom child sits
        /// behind it, and Breathe drives pulse, size and intensity each frame.</summary>
        static Image Overlay(GameObject go)
        {
            // One overlay per slot GameObject; a destroyed entry (Unity null) is rebuilt and
            // overwritten below.
            if (overlays.TryGetValue(go, out Image existing) && existing != null) return existing;
            if (sprite == null) sprite = MakeSprite();

            // Negative inset so the halo starts 6px outside the slot; Breathe resets these offsets
            // whenever the reach changes.
            RectTransform gor = Theme.Fill("HF_EquipGlow", go.transform, -Out);

            Canvas ghc = gor.gameObject.AddComponent<Canvas>();
            // The nested Canvas inherits the parent canvas order instead of sorting on its own.
            ghc.overrideSorting = false;

            Image img = gor.gameObject.AddComponent<Image>();
            img.sprite = sprite;
            img.type = Image.Type.Sliced;
            img.color = Glow;
            img.raycastTarget = false;
            // Starts hidden; the UpdateIcons postfix turns it on only for equipped slots.
            img.enabled = false;

            // Wide soft bloom behind the rim; kicks in above intensity 1 (Breathe).
            RectTransform bloomR = Theme.Fill("HF_EquipBloom", gor, -12f);
            // First sibling, so the bloom draws behind the rim image.
            bloomR.SetAsFirstSibling();
            Image bloom = bloomR.gameObject.AddComponent<Image>();
            bloom.sprite = sprite;
            bloom.type = Image.Type.Sliced;
            bloom.raycastTarget = false;
            bloom.enabled = false;

            Breathe b = gor.gameObject.AddComponent<Breathe>();
            b.Img = img;
            b.Bloom = bloom;

            overlays[go] = img;
            return img;
        }

        class Breathe : MonoBehaviour
        {
            public Image Img;
            public Image Bloom;
            public int Quality;

            // Layout writes only on change.
            float lastReach = -1f, lastBloomReach = -1f;
            void Update()
            {
                if (Img == null) return;
                // While the halo is hidden the bloom is forced off, so it never shows alone.
                if (!Img.enabled)
                {
                    if (Bloom != null && Bloom.enabled) Bloom.enabled = false;
                    return;
                }
                // Options are clamped again here, so values edited outside the bound ranges stay
                // in range.
                float en = Mathf.Clamp(Intensity?.Value ?? 1f, 0f, 5f);
                float sz = Mathf.Clamp(Size?.Value ?? 1f, 0.5f, 3f);
                float pulse = 1f;
                if (Pulse != null && Pulse.Value)
                    pulse = 0.82f + 0.18f * (0.5f + 0.5f * Mathf.Sin(Time.unscaledTime * 2.2f * Mathf.Clamp(PulseSpeed?.Value ?? 1f, 0.2f, 5f)));
                Color baseCol = BaseColour(Quality);
                // Above intensity 1 the halo brightens toward white and reaches a little further,
                // and a bloom band builds outside it. extra is 0 at or below 1, so default
                // renders are unchanged.
                float extra = Mathf.Clamp01((en - 1f) / 4f);
                Color c = Color.Lerp(baseCol, Color.white, extra * 0.35f);
                // Alpha stops growing at intensity 1 (0.95 × pulse); above that, intensity only
                // adds whiteness, reach and bloom. At intensity 0.5 with no pulse, alpha is 0.475.
                c.a = Mathf.Clamp01(0.95f * Mathf.Min(en, 1f) * pulse);
                Img.color = c;
                // Reach outside the slot scales with glow size and intensity.
                float reach = Out * sz * (1f + extra * 0.8f);
                if (!Mathf.Approximately(reach, lastReach))
                {
                    lastReach = reach;
                    RectTransform r = Img.rectTransform;
                    r.offsetMin = new Vector2(-reach, -reach);
                    r.offsetMax = new Vector2(reach, reach);
                }
                if (Bloom != null)
                {
                    // Bloom is only active above intensity 1.
                    bool show = extra > 0.001f;
                    if (Bloom.enabled != show) Bloom.enabled = show;
                    if (show)
                    {
                        Color bc = baseCol;
                        bc.a = Mathf.Clamp01(extra * 0.85f * pulse);
                        Bloom.color = bc;
                        // Bloom reach runs from 12px just above intensity 1 to 30px at intensity 5
                        // (size 1), always outside the rim.
                        float bReach = Out * sz * (2f + extra * 3f);
                        if (!Mathf.Approximately(bReach, lastBloomReach))
                        {
                            lastBloomReach = bReach;
                            RectTransform r = Bloom.rectTransform;
                            r.offsetMin = new Vector2(-bReach, -bReach);
                            r.offsetMax = new Vector2(bReach, bReach);
                        }
                    }
                }
            }
            void OnDisable() { if (Bloom != null) Bloom.enabled = false; }
            /// <summary>
            /// Forces a layout rewrite on the next Update after re-enabling.
            /// </summary>
            void OnEnable() { lastReach = lastBloomReach = -1f; }
        }

        // After the hotbar refreshes its icons, show the glow on slots whose item is equipped.
        [HarmonyPatch]
        static class Patches
        {
            [HarmonyPostfix, HarmonyPatch(typeof(HotkeyBar), "UpdateIcons")]
            static void Post(HotkeyBar __instance, Player player)
            {
                try
                {
                    // Only the local player's bar gets glows.
                    if (player == null || player != Player.m_localPlayer) return;
                    System.Collections.IList elements = elementsF.Invoke(__instance);
                    if (elements == null) return;
                    Inventory inv = player.GetInventory();
                    for (int i = 0; i < elements.Count; i++)
                    {
                        object el = elements[i];
                        if (el == null) continue;
                        // The field is resolved from the first element's runtime type and reused
                        // for every later call.
                        if (goF == null) goF = AccessTools.Field(el.GetType(), "m_go");
                        GameObject go = goF?.GetValue(el) as GameObject;
                        if (go == null) continue;
                        // Hotbar slot i maps to inventory grid cell (i, 0), the first inventory
                        // row.
                        ItemDrop.ItemData it = inv.GetItemAt(i, 0);
                        bool show = it != null && it.m_equipped;
                        // An overlay is created only when needed; slots that once had one keep it
                        // so it can be switched off.
                        Image ov = (show || overlays.ContainsKey(go)) ? Overlay(go) : null;
                        if (ov != null && ov.enabled != show) ov.enabled = show;
                        // Rarity follows the item in the slot, including re-leveled upgrades.
                        if (ov != null && show) { Breathe b = ov.GetComponent<Breathe>(); if (b != null) b.Quality = it.m_quality; }
                    }
                }
                catch (Exception e) { Plugin.Log.LogWarning("[Hotbar] equipped glow failed: " + e.Message); }
            }
        }
    }
}
