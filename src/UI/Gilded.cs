using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.UI;

namespace Ixrilio.UI
{
    public static class Gilded
    {
        public const float WindowScale = 0.6f;   // g3_window is fancier than its frame — shrink the whole panel, not just the border
        /// <summary>
        /// Cache key is name plus ppu plus mip flag, so the same art at two densities (g_slot at
        /// 100, 200 and 340) becomes separate sprites; border is not in the key, so the first
        /// border asked for sticks.
        /// </summary>
        private static readonly Dictionary<(string, float, bool), Sprite> cache = new Dictionary<(string, float, bool), Sprite>();
        /// <summary>
        /// Names that failed once are never retried, whatever ppu or mip flag a later call asks
        /// for.
        /// </summary>
        private static readonly HashSet<string> missing = new HashSet<string>();

        public static bool Pref = true;   // gates the whole g3 family; off = every g3 sprite is null

        public static Sprite Window { get { return G3("g3_window", 152f, 200f); } }
        public static Sprite WindowCorners { get { return G3("g3_window_corners", 152f, 200f); } }
        public static Sprite Frame3 { get { return G3("g3_frame", 36f, 200f); } } // weathered oak + gold plates
        public static Sprite Inset { get { return G3("g3_inset", 30f, 200f); } }
        public static Sprite InsetSmall { get { return G3("g3_inset", 30f, 400f); } }
        public static Sprite Row { get { return G3("g3_row", 24f, 200f); } }
        public static Sprite Button { get { return G3("g3_button", 16f, 200f); } }
        public static Sprite ButtonPress { get { return G3("g3_button_press", 16f, 200f); } }
        public static Sprite ButtonGlow { get { return G3("g3_button_glow", 16f, 200f); } }
        public static Sprite Tab { get { return G3("g3_tab", 20f, 200f); } }
        public static Sprite TabSel { get { return G3("g3_tab_sel", 20f, 200f); } }
        public static Sprite Toggle { get { return G3("g3_toggle", 27f, 200f); } }
        public static Sprite ToggleFill { get { return G3("g3_toggle_fill", 27f, 200f); } }
        public static Sprite Knob { get { return G3("g3_knob", 0f, 200f); } }
        public static Sprite KnobSmall { get { return G3("g3_knob_small", 0f, 200f); } }
        public static Sprite SliderTrack { get { return G3("g3_slider_track", 17f, 200f); } }
        public static Sprite SliderFill { get { return G3("g3_slider_fill", 11f, 200f); } }
        public static Sprite Input { get { return G3("g3_input", 12f, 200f); } }
        public static Sprite Header { get { return G3("g3_header", 60f, 200f); } }
        public static Sprite TitleBar { get { return G3("g3_titlebar", 16f, 200f); } }
        public static Sprite Crest { get { return G3("g3_crest", 0f, 200f); } }
        public static Sprite Title3 { get { return G3("g3_title", 200f, 200f); } }
        public static Sprite Slot3 { get { return G3("g3_slot", 22f, 200f); } }
        public static Sprite Ring3 { get { return G3("g3_ring", 0f, 200f); } }
        public static Sprite SlotHover3 { get { return G3("g3_slot_hover", 22f, 200f); } }
        public static Sprite Glow3 { get { return G3("g3_glow", 0f, 200f); } }
        public static Sprite Divider3 { get { return G3("g3_divider", 0f, 200f); } }
        public static Sprite BarBg3 { get { return G3("g3_bar_bg", 12f, 200f); } }
        public static Sprite BarFill3 { get { return G3("g3_bar_fill", 6f, 200f); } }
        public static Sprite BarGold3 { get { return G3("g3_bar_gold", 6f, 200f); } }
        public static Sprite Scroll { get { return G3("g3_scroll", 8f, 200f); } }
        public static Sprite Chevron { get { return G3("g3_chevron", 0f, 200f); } }
        public static Sprite Well3 { get { return G3("g3_well", 0f, 200f); } }           // dark disc under a portrait, Ring3 over it
        public static Sprite BuffRim3 { get { return G3("g3_buff_rim", 22f, 200f); } }   // ring around a buff icon
        public static Sprite TimerPlate3 { get { return G3("g3_timer_plate", 12f, 200f); } } // plate under a buff timer
        public static Sprite OpacityTick { get { return G3("g3_opacity_tick", 0f, 200f); } }
        public static Sprite PreviewScene { get { return G3("g3_preview_scene", 0f, 200f); } }

        /// <summary>
        /// The g3 family loads with mipmaps, unlike the single-argument Load, which defaults to no
        /// mips at 100 ppu.
        /// </summary>
        private static Sprite G3(string n, float border, float ppu = 200f)
        {
            return Pref ? Load(n, border, ppu, true) : null;
        }

        public static readonly Color Gold = Theme.Gold;
        public static readonly Color Amber = Theme.Amber;
        public static readonly Color Text = Theme.Text;

        // ===== asset loading (embedded manifest) =====
        public static Sprite Load(string name, float border, float ppu = 100f)
        {
            return Load(name, border, ppu, false);
        }

        public static Sprite Load(string name, float border, float ppu, bool mips)
        {
            var key = (name, ppu, mips);
            Sprite s;
            // A cached sprite whose texture Unity has destroyed compares equal to null, so it
            // falls through and is rebuilt.
            if (cache.TryGetValue(key, out s) && s != null) return s;
            if (missing.Contains(name)) return null;
            try
            {
                using (var stream = typeof(Gilded).Assembly.GetManifestResourceStream("Ixrilio.assets." + name + ".png"))
                {
                    if (stream == null) { missing.Add(name); Plugin.Log.LogWarning("[Gilded] missing embedded art " + name); return null; }
                    // Read may return fewer bytes than asked, so loop until the buffer is full or
                    // the stream ends; a short stream leaves trailing zeros for LoadImage to
                    // reject.
                    var data = new byte[stream.Length];
                    int off = 0;
                    while (off < data.Length)
                    {
                        int r = stream.Read(data, off, data.Length - off);
                        if (r <= 0) break;
                        off += r;
                    }
                    // The 2x2 size is a placeholder; LoadImage resizes the texture to the PNG's
                    // real dimensions.
                    var tex = new Texture2D(2, 2, TextureFormat.RGBA32, mips) { name = "HF_" + name };
                    tex.filterMode = FilterMode.Bilinear;
                    tex.wrapMode = TextureWrapMode.Clamp;
                    tex.anisoLevel = 0;
                    if (!ImageConversion.LoadImage(tex, data, mips)) { missing.Add(name); return null; }
                    // Filter and wrap are set again after LoadImage so the decoded texture ends up
                    // with these settings.
                    tex.filterMode = mips ? FilterMode.Trilinear : FilterMode.Bilinear;
                    tex.wrapMode = TextureWrapMode.Clamp;
                    // A negative bias picks a sharper mip level, keeping art drawn below native
                    // size from going soft.
                    if (mips) tex.mipMapBias = -0.35f;
                    // Borders are capped to just under half the texture on each axis so the
                    // nine-slice never overlaps; a 40x40 texture with border 36 gets 19 per side.
                    float eb = Mathf.Min(border, tex.width / 2f - 1f), ec = Mathf.Min(border, tex.height / 2f - 1f);
                    s = Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), new Vector2(0.5f, 0.5f), ppu, 0, SpriteMeshType.FullRect, new Vector4(eb, ec, eb, ec));
                    s.name = "HF_" + name;
                    cache[key] = s;
                    return s;
                }
            }
            catch (Exception e) { missing.Add(name); Plugin.Log.LogWarning("[Gilded] could not load " + name + ": " + e.Message); return null; }
        }

        // ===== art-pack atlas: real PNG frames =====
        public static Sprite Frame { get { return Load("g_frame", 52f, 100f); } }       // full panel — weathered wood + burnished gold plates
        public static Sprite Slot { get { return Load("g_slot", 24f, 100f); } }         // clay/lacquer item window
        public static Sprite Banner { get { return Load("g_banner", 44f, 100f); } }      // header strip behind a title/crest
        public static Sprite BarBg { get { return Load("g_bar_bg", 9f, 100f); } }        // iron well (dark, segmented)
        public static Sprite BarFill { get { return Load("g_bar_fill", 9f, 100f); } }    // segmented orange-fire fill

        // ===== the "Gilding" pass: richer, symmetric, hand-tuned texture family =====
        public static Sprite Frame2 { get { return Load("g2_frame", 84f, 100f); } }      // oak + gilt two-band plates, engraved runes
        public static Sprite Title2 { get { return Load("g2_title", 170f, 100f); } }     // regal title banner: bigger ornament, serif tag, sigils
        public static Sprite Plaque2 { get { return Load("g2_plaque", 30f, 100f); } }    // section nameplate: enamel, engraved rules, sigils at corners
        public static Sprite Slot2 { get { return Load("g2_slot", 24f, 100f); } }        // roomier item well, fully detailed corners
        public static Sprite Hover2 { get { return Load("g2_hover", 24f, 100f); } }      // raised hover plate
        public static Sprite Glow2 { get { return Load("g2_glow", 0f, 100f); } }         // backlight for hover/rarity rings
        public static Sprite Divider2 { get { return Load("g2_divider", 0f, 100f); } }   // engraved rule with a seal at center
        public static Sprite BarBg2 { get { return Load("g2_bar_bg", 11f, 100f); } }     // iron well
        public static Sprite BarFill2 { get { return Load("g2_bar_fill", 11f, 100f); } }  // lit fill band
        public static Sprite Hearth128 { get { return Load("hearth_128", 0f, 100f); } }  // hearth crest
        public static Sprite Hearth64 { get { return Load("hearth_64", 0f, 100f); } }    // hearth crest, small
        public static Sprite FrameSmall { get { return Load("g_frame", 52f, 290f); } }   // same g_frame art at a higher ppu
        public static Sprite SlotSmall { get { return Load("g_slot", 24f, 340f); } }
        public static Sprite SlotMid { get { return Load("g_slot", 24f, 200f); } }

        // How to fit a gilded asset to a size that doesn't match its 100-ppu trim:
        // Unity Sliced scales border pixels with sprite ppu, not with screen size.
        // A sprite without a border is drawn Simple; with screenBorder 0 a sliced
        // sprite keeps its native border scale.
        public static void Fit(Image img, Sprite s, float screenBorder = 0f)
        {
            if (img == null || s == null) return;
            img.sprite = s;
            // The larger of the left and bottom borders drives the multiplier.
            float tb = Mathf.Max(s.border.x, s.border.y);
            if (tb <= 0f) { img.type = Image.Type.Simple; return; }
            img.type = Image.Type.Sliced;
            img.fillCenter = true;
            // Worked number: a 52 px border at 100 ppu with screenBorder 26 gives 52*100/100/26 =
            // 2, drawing the border at half its native size.
            img.pixelsPerUnitMultiplier = screenBorder > 0f ? tb * 100f / s.pixelsPerUnit / screenBorder : 1f;
        }

        // The shared shell behind every numbered window.
        // Image stays on the root so the game/extension adopt its frame; the
        // g3_window_corners ring rides on a child stacked above everything we add.
        public static Image WindowBg(RectTransform w)
        {
            // The root Image is reused if present, so repeat calls restyle rather than stack
            // Images.
            var img = w.GetComponent<Image>() ?? w.gameObject.AddComponent<Image>();
            // Without the g3 art (Pref off or asset missing) the older Theme frame and shadow are
            // used and no corner overlay is added.
            if (Window == null)
            {
                img.sprite = Theme.Frame;   // fallback asset
                img.type = Image.Type.Sliced;
                img.color = Color.white;
                Theme.Shadow(img, 8f);
                return img;
            }
            img.color = Color.white;
            img.raycastTarget = true;
            img.sprite = Window;
            img.type = Image.Type.Sliced;
            img.fillCenter = true;
            // With WindowScale 0.6 the multiplier is about 1.67, so slice borders draw at 60 % of
            // native size.
            img.pixelsPerUnitMultiplier = (1f / WindowScale);   // full-size trim, shrunk panel (crisper than scaling the whole window)
            // gold corner frame over the plate
            Corners(w, WindowScale);
            return img;
        }
        // The gold corner frame alone, over a panel that keeps its own plate; scale shrinks the
        // trim as WindowScale does for a window. Without the art nothing is added. Each call
        // adds another GildedCorners child; calling twice on one window gives two overlays.
        public static void Corners(RectTransform w, float scale)
        {
            if (w == null || WindowCorners == null || scale <= 0f) return;
            var corners = new GameObject("GildedCorners", typeof(RectTransform)).GetComponent<RectTransform>();
            corners.SetParent(w, false);
            corners.anchorMin = Vector2.zero; corners.anchorMax = Vector2.one;
            corners.offsetMin = corners.offsetMax = Vector2.zero;
            var ci = corners.gameObject.AddComponent<Image>();
            ci.sprite = WindowCorners;
            ci.type = Image.Type.Sliced;
            ci.fillCenter = false;
            ci.pixelsPerUnitMultiplier = 1f / scale;
            // The overlay is decorative only; clicks pass through to the controls under it.
            ci.raycastTarget = false;
            corners.gameObject.AddComponent<StayOnTop>();
        }

        // Sliced for a sprite with a border, simple for one without, as Theme.Img decides.
        public static Image.Type SliceType(Sprite s)
        {
            return s != null && s.border != Vector4.zero ? Image.Type.Sliced : Image.Type.Simple;
        }

        public static void Apply(Image img, Sprite s, float screenBorder, float texBorder)
        {
            if (img == null || s == null) return;
            img.sprite = s;
            img.type = Image.Type.Sliced;
            img.fillCenter = true;
            // Unlike Fit, the caller supplies the texture border directly, and the sprite's ppu is
            // ignored; texBorder 24 with screenBorder 12 gives 2.
            img.pixelsPerUnitMultiplier = (texBorder > 0f && screenBorder > 0f) ? texBorder / screenBorder : 1f;
        }

        // Keeps a decorative overlay above its siblings in a reusable UI subtree.
        public class StayOnTop : MonoBehaviour
        {
            /// <summary>
            /// Re-asserted on start, reparent and enable because sibling order changes whenever
            /// other children are added or the subtree is reused.
            /// </summary>
            private void Start() { transform.SetAsLastSibling(); }
            private void OnTransformParentChanged() { transform.SetAsLastSibling(); }
            private void OnEnable() { transform.SetAsLastSibling(); }
        }
    }
}
