using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using Ixrilio.Core;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Ixrilio.UI;

namespace Ixrilio.Modules
{
    // Restyles the vanilla world map into something that looks hand-drawn: it tones the
    // image the game already renders into a parchment chart (re-derived from the real
    // biome colours, read back from the map and height textures), and around it is
    // Ixrilio's own rounded bronze frame. Pins get the same treatment. Like the UI
    // module this only changes how things are drawn, never what the game knows or does,
    // so saving, exploring and syncing are untouched.
    public class MapStyleModule : Core.Module
    {
        public override string Name => "MapStyle";
        public override string DisplayName => "Cartographer";
        public override string Description => "Parchment-style map: hillshade, soft coastlines, depth gradients, styled pins and a rounded frame";

        public MapStyleModule() { inst = this; }

        private static ModOption<bool> Restyle, StylePins, Frame;
        // Coordinates ride on the small map and the large one over the mouse. On by
        // default: a position readout is plumbing, not flair.
        private static ModOption<bool> Coords;
        private static ModOption<float> LabelSize, LabelOutline, LabelHideZoom;
        private static ModOption<bool> LabelDeclutter;
        private static ModOption<float> Parchment, Hillshade, CoastInk, Depth, PaperGrain;

        protected override void BindOptions()
        {
            Restyle = Options.Bind(Name, "ParchmentMap", true, "Re-bake the map as a parchment chart");
            Parchment = Options.Bind(Name, "ParchmentStrength", 0.55f,
                "How strongly biome colours are toned toward parchment", false, 0f, 1f);
            Hillshade = Options.Bind(Name, "Hillshade", 0.6f, "Relief shading strength", false, 0f, 1.5f);
            CoastInk = Options.Bind(Name, "CoastlineInk", 0.5f, "Darkness of the soft inked coastline", false, 0f, 1f);
            Depth = Options.Bind(Name, "SeaDepthGradient", 0.7f, "How much deeper water darkens", false, 0f, 1f);
            PaperGrain = Options.Bind(Name, "PaperGrain", 0.35f, "Paper texture grain", false, 0f, 1f);
            StylePins = Options.Bind(Name, "StyledPins", true, "Warm-tinted pins and inked pin labels");
            // Dense seeded worlds stack dozens of finds into one pile, and the
            // inked labels piled on top were unreadable over most of the map.
            // Smaller and outlined - never black-on-ink.
            LabelSize = Options.Bind(Name, "MapLabelSize", 1.2f,
                "Pin label size on the map (1 = vanilla)", false, 0.8f, 2f);
            LabelOutline = Options.Bind(Name, "MapLabelOutline", 0.3f,
                "Dark outline around pin labels so they read on any terrain (0 = none)", false, 0f, 0.5f);
            LabelDeclutter = Options.Bind(Name, "MapLabelDeclutter", true,
                "Hide a label that would overlap a more important one (bosses and your own named pins win)");
            LabelHideZoom = Options.Bind(Name, "MapLabelHideZoom", 0.45f,
                "When zoomed out past this, only boss and your own named pin labels show (1 = never hide)", false, 0.05f, 1f);
            // Changing size or outline should restyle what is already on the map, not only the
            // pins that appear from now on.
            LabelSize.Changed += _ => RestorePins();
            LabelOutline.Changed += _ => RestorePins();
            Frame = Options.Bind(Name, "RoundedFrame", true, "Rounded bronze frame around the large map");
            Coords = Options.Bind(Name, "MapCoordinates", true,
                "Show your X/Z under the minimap, and the cursor's and your X/Z on the large map");

            // A resident component for the coordinate readout so it runs whether or not the
            // module's own runner is active.
            if (Plugin.Instance != null && Plugin.Instance.GetComponent<CoordRunner>() == null)
                Plugin.Instance.gameObject.AddComponent<CoordRunner>();
        }

        protected override void OnEnable()
        {
            lastKey = null;
            pendingKey = null;
            retryAt = 0f;
            retryDelay = 1f;
            // The caches are kept, but lastKey is cleared so the first check after enabling bakes
            // again, and the retry state starts afresh.
            Plugin.Instance.gameObject.AddComponent<Runner>();
        }

        protected override void OnDisable()
        {
            var runner = Plugin.Instance.GetComponent<Runner>();
            // The runner is removed before restoring so it cannot rebake in between.
            if (runner) UnityEngine.Object.Destroy(runner);
            Restore();
            RestorePins();
            lastKey = null;
            // The frame is only hidden, not destroyed; UpdateFrame reuses it after re-enabling.
            if (largeFrame) largeFrame.SetActive(false);
        }

        private static MapStyleModule inst;
        private static Color32[] original;
        private static Texture2D origTex;
        private static string lastKey;
        private static float nextCheck;
        private static bool baked;
        private static string pendingKey;
        private static float pendingSince;
        private static float retryAt;
        private static readonly AccessTools.FieldRef<Minimap, Texture2D> heightF =
            AccessTools.FieldRefAccess<Minimap, Texture2D>("m_heightTexture");
        private static readonly AccessTools.FieldRef<Minimap, bool> generatedF =
            AccessTools.FieldRefAccess<Minimap, bool>("m_hasGenerated");
        private static bool bakeWarned;

        private static void Restore()
        {
            if (!baked) return;
            var mm = Minimap.instance;
            // Pixels are written back only to the texture they were taken from and only at the
            // same size. Writing them into a regenerated texture would paint the old world over
            // the new one.
            if (mm != null && original != null && origTex == mm.m_mapTexture &&
                original.Length == mm.m_mapTexture.width * mm.m_mapTexture.height)
            {
                mm.m_mapTexture.SetPixels32(original);
                mm.m_mapTexture.Apply();
            }
            baked = false;
        }

        private static float retryDelay = 1f;

        // The bake walks every pixel of the map several times over. Caching the original
        // pixels, the height field and the output buffer keeps that to one pass when the
        // source changes - the game regenerates the map on world entry and on map sync.
        private static Color[] heightCache;
        private static Texture2D heightOf;
        private static Color32[] outBuf;

        private static bool Bake(Minimap mm)
        {
            var tex = mm.m_mapTexture;
            var height = heightF(mm);
            if (tex == null || height == null) return false;
            int res = tex.width;
            // The original pixels are captured only on first sight of a texture. A rebake on the
            // same texture must tone the captured originals, not its own earlier output, or the
            // effects would stack.
            if (origTex != tex || original == null) { original = tex.GetPixels32(); origTex = tex; }
            if (heightOf != height || heightCache == null) { heightCache = height.GetPixels(); heightOf = height; }
            var heights = heightCache;
            // The height field must line up pixel for pixel with the map. On a mismatch the cache
            // is dropped and the bake reports failure, so Step backs off and retries.
            if (heights.Length != original.Length) { heightCache = null; return false; }

            if (outBuf == null || outBuf.Length != original.Length) outBuf = new Color32[original.Length];
            var c = outBuf;
            Color parch = new Color(0.93f, 0.86f, 0.70f), paperEdge = new Color(0.70f, 0.60f, 0.44f);
            Color shore = new Color(0.62f, 0.72f, 0.70f), deep = new Color(0.22f, 0.33f, 0.40f);
            Color ink = new Color(0.25f, 0.18f, 0.10f);
            float strength = Parchment.Value, shade = Hillshade.Value, edge = CoastInk.Value,
                  depth = Depth.Value, grain = PaperGrain.Value;
            var light = new Vector3(-0.6f, -0.6f, 0.55f).normalized;

            for (int y = 0; y < res; y++)
            {
                int up = Mathf.Max(0, y - 1) * res, down = Mathf.Min(res - 1, y + 1) * res, row = y * res;
                for (int x = 0; x < res; x++)
                {
                    int i = row + x;
                    float h = heights[i].r;
                    // Paper texture: faint, stable per-pixel so it doesn't shimmer on pan.
                    float grainV = (Hash(x, y) - 0.5f) * 0.08f * grain + (Hash(x >> 3, y >> 3) - 0.5f) * 0.06f * grain;
                    Color col;
                    // Heights below 30 are drawn as water; land is toned from the original pixel
                    // instead. Both branches share 30 as the waterline, so the two coastline bands
                    // meet there.
                    if (h < 30f) // water
                    {
                        // depth gradient: shallow pale teal -> deep muted blue
                        float t = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((30f - h) / 60f));
                        col = Color.Lerp(shore, deep, t * depth);
                        // soft inked coastline: darkest just under the surface
                        float band = Mathf.Clamp01(1f - (30f - h) / 2.5f);
                        col = Color.Lerp(col, ink, band * edge * 0.55f);
                        col = Color.Lerp(col, parch, 0.15f * strength);
                    }
                    else
                    {
                        Color b = original[i];
                        float lum = b.r * 0.3f + b.g * 0.59f + b.b * 0.11f;
                        Color tone = Color.Lerp(paperEdge, parch, Mathf.Clamp01(lum * 1.4f));
                        tone = Color.Lerp(tone, b, 0.35f); // keep some real hue so biomes stay readable
                        col = Color.Lerp(b, tone, strength);
                        // hillshade from the height field
                        float hx = heights[row + Mathf.Max(0, x - 1)].r, hr = heights[row + Mathf.Min(res - 1, x + 1)].r;
                        float hu = heights[up + x].r, hd = heights[down + x].r;
                        // Neighbour indices are clamped at the borders, so edge pixels read their
                        // own height and come out unshaded along that axis.
                        var n = new Vector3((hx - hr) * 0.12f, (hu - hd) * 0.12f, 1f).normalized;
                        // The flat-ground term is subtracted so level terrain gives s = 0 and
                        // keeps its tone. Only slopes facing toward or away from the light
                        // brighten or darken.
                        float s = Vector3.Dot(n, -light) - Vector3.Dot(Vector3.forward, -light);
                        col *= 1f + s * shade * 1.6f;
                        // coastline ink just at the waterline too, so land edges the water
                        float band = Mathf.Clamp01(1f - (h - 30f) / 1.5f);
                        col = Color.Lerp(col, ink, band * edge * 0.7f);
                    }
                    // Blue takes less grain than red and green, so the noise leans warm. Colour32
                    // conversion clamps any overshoot from the hillshade multiply or the grain.
                    col.r += grainV; col.g += grainV; col.b += grainV * 0.8f; col.a = 1f;
                    c[i] = col;
                }
            }
            tex.SetPixels32(c);
            tex.Apply();
            baked = true;
            return true;
        }

        private static float Hash(int x, int y)
        {
            unchecked
            {
                // unchecked lets the multiplies wrap, so negative or large coordinates still hash.
                // The low 16 bits map to 0..1 inclusive.
                uint h = (uint)(x * 374761393 + y * 668265263);
                h = (h ^ (h >> 13)) * 1274126177u;
                return (h & 0xFFFFu) / 65535f;
            }
        }

        public static bool CoordsWanted => Coords != null && Coords.Value;

        private static string Key() => $"{Restyle.Value}|{Parchment.Value:0.00}|{Hillshade.Value:0.00}" +
            $"|{CoastInk.Value:0.00}|{Depth.Value:0.00}|{PaperGrain.Value:0.00}";

        // --- Map coordinates ---
        // A tiny canvas per map size, showing your X Z (under the minimap and on the large map) and,
        // on the large map, the X Z under the cursor. The string is only rebuilt when a number
        // actually changes.
        private static GameObject coordCanvas;
        private static TextMeshProUGUI smallTxt, largeTxt;
        private static int smallX = int.MinValue, smallZ, lgPx = int.MinValue, lgPz, lgCx = int.MinValue, lgCz;
        private static bool lgCur;
        private static bool coordWarned;
        private static readonly MethodInfo screenToWorld = AccessTools.Method(typeof(Minimap), "ScreenToWorldPoint");
        private static readonly Vector3[] worldCorners = new Vector3[4];
        private static readonly Func<Minimap, Vector3, Vector3> screenToWorldD =
            Core.Reflect.Del<Func<Minimap, Vector3, Vector3>>(screenToWorld);

        internal static GameObject CoordCanvas => coordCanvas;

        private static readonly Vector3[] corners = new Vector3[4];
        private static Rect ScreenRect(RectTransform r)
        {
            r.GetWorldCorners(worldCorners);
            return Rect.MinMaxRect(worldCorners[0].x, worldCorners[0].y, worldCorners[2].x, worldCorners[2].y);
        }

        private static TextMeshProUGUI CoordLabel(string name, float size)
        {
            var r = Theme.Rect(name, coordCanvas.transform);
            r.anchorMin = r.anchorMax = Vector2.zero; r.pivot = new Vector2(0.5f, 1f);
            r.sizeDelta = new Vector2(520f, 28f);
            return Theme.Label(r, "", size, new Color(0.96f, 0.90f, 0.76f), TextAlignmentOptions.Center);
        }

        private class CoordRunner : MonoBehaviour
        {
            // LateUpdate so the minimap has already laid itself out this frame.
            private void LateUpdate()
            {
                try { UpdateCoords(); }
                catch (Exception e) { if (!coordWarned) { coordWarned = true; Plugin.Log.LogWarning("[Map] coordinates: " + e.Message); } }
            }
            /// <summary>
            /// Hides the readout when this component goes, because the canvas itself survives scene
            /// loads.
            /// </summary>
            private void OnDestroy() { if (coordCanvas) coordCanvas.SetActive(false); }
        }

        private static void UpdateCoords()
        {
            var mm = Minimap.instance;
            var local = Player.m_localPlayer;
            if (!Coords.Value || mm == null || local == null || global::Hud.instance == null)
            {
                if (coordCanvas) coordCanvas.SetActive(false);
                return;
            }
            if (coordCanvas == null)
            {
                coordCanvas = new GameObject("HF_MapCoords", typeof(RectTransform), typeof(Canvas));
                // The canvas persists across scenes and is built once. UpdateCoords only toggles
                // and moves it afterwards.
                UnityEngine.Object.DontDestroyOnLoad(coordCanvas);
                var cv = coordCanvas.GetComponent<Canvas>();
                cv.renderMode = RenderMode.ScreenSpaceOverlay; cv.sortingOrder = 30;
                smallTxt = CoordLabel("Small", 15f);
                largeTxt = CoordLabel("Large", 18f);
            }
            coordCanvas.SetActive(true);
            var pos = local.transform.position;
            // Readout scale follows screen height relative to 1080 and the GUI scale, never below
            // 0.6.
            float gs = Mathf.Max(0.6f, Screen.height / 1080f * HfCanvas.GuiScaleIfFollowing);
            bool largeShown = mm.m_mode == Minimap.MapMode.Large && mm.m_mapImageLarge != null &&
                mm.m_mapImageLarge.gameObject.activeInHierarchy;
            // The minimap frame can draw your X Z inside its own footer; only fall back to the
            // screen readout when it does not.
            bool smallShown = !Hud.MinimapFrame.DrawsCoords && mm.m_mode == Minimap.MapMode.Small && mm.m_mapImageSmall != null &&
                mm.m_mapImageSmall.gameObject.activeInHierarchy;
            smallTxt.gameObject.SetActive(smallShown);
            largeTxt.gameObject.SetActive(largeShown);
            if (smallShown)
            {
                var sr = ScreenRect(mm.m_mapImageSmall.rectTransform);
                var er = smallTxt.rectTransform.parent as RectTransform;
                var scale = Vector3.one * gs;
                if (er.localScale != scale) er.localScale = scale;
                // The label sits just under the minimap but stays at least 30 scaled pixels above
                // the screen bottom.
                var at = new Vector3(sr.center.x, Mathf.Max(sr.yMin - 4f * gs, 30f * gs), 0f);
                if (er.position != at) er.position = at;
                int px = Mathf.RoundToInt(pos.x), pz = Mathf.RoundToInt(pos.z);
                if (px != smallX || pz != smallZ) { smallX = px; smallZ = pz; smallTxt.text = "X " + px + "   Z " + pz; }
            }
            if (largeShown)
            {
                var sr = ScreenRect(mm.m_mapImageLarge.rectTransform);
                var er = largeTxt.rectTransform.parent as RectTransform;
                var scale = Vector3.one * gs;
                if (er.localScale != scale) er.localScale = scale;
                var at = new Vector3(sr.center.x, Mathf.Max(sr.yMin + 34f * gs, 34f * gs), 0f); // clear of the close X
                if (er.position != at) er.position = at;
                bool cur = false; int cx = 0, cz = 0;
                // The cursor position is only read while the mouse is over the large map. A failed
                // conversion leaves only the player's own position shown.
                if (screenToWorld != null && sr.Contains(Input.mousePosition))
                {
                    try { var wp = screenToWorldD != null ? screenToWorldD(mm, Input.mousePosition) : (Vector3)screenToWorld.Invoke(mm, new object[] { Input.mousePosition });
                        cx = Mathf.RoundToInt(wp.x); cz = Mathf.RoundToInt(wp.z); cur = true; } catch { }
                }
                int px = Mathf.RoundToInt(pos.x), pz = Mathf.RoundToInt(pos.z);
                // The text is rebuilt only when a shown number or the cursor state changes, which
                // avoids new strings every frame.
                if (cur != lgCur || px != lgPx || pz != lgPz || (cur && (cx != lgCx || cz != lgCz)))
                {
                    lgCur = cur; lgPx = px; lgPz = pz; lgCx = cx; lgCz = cz;
                    largeTxt.text = (cur ? "Cursor  X " + cx + "   Z " + cz + "      " : "") + "You  X " + px + "   Z " + pz;
                }
            }
        }

        private static void Step(Minimap mm, string k, float now)
        {
            // Stable state: baked for the current source at the current settings. Matching this
            // before anything else keeps a disabled module and a baked bitmap consistent if a
            // rebake ever has to fail part-way.
            if (k == lastKey) { pendingKey = null; return; }

            // With restyling off, the bake is undone at once, with no debounce. Restore does
            // nothing if nothing was baked.
            if (!Restyle.Value) { Restore(); lastKey = k; pendingKey = null; return; }

            // Debounce: a changed setting is given 0.6s to go quiet before the bake runs, so
            // dragging a slider does not re-bake on every step. The originals are kept rather
            // than being regrabbed, so restoring stays clean.
            if (k != pendingKey) { pendingKey = k; pendingSince = now; return; }
            // A new key only starts the timer; the bake runs on a later check once the key has
            // held for 0.6s. Because Runner checks every 0.5s, the real delay is about 1s.
            if (now - pendingSince < 0.6f || now < retryAt) return;

            if (Bake(mm))
            {
                lastKey = k;
                pendingKey = null;
                retryDelay = 1f; retryAt = 0f;
            }
            else
            {
                // Leave lastKey stale so this retries until it sticks, backing off so a
                // texture that is not ready yet is not retried every check.
                retryAt = now + retryDelay;
                // Back-off doubles 1, 2, 4, 8, 16, then caps at 30s. A success resets it to 1s.
                retryDelay = Mathf.Min(retryDelay * 2f, 30f);
                if (!bakeWarned) { bakeWarned = true;
                    Plugin.Log.LogInfo("[Map] map textures not ready for the parchment style yet; retrying"); }
            }
        }

        private class Runner : MonoBehaviour
        {
            private void Update()
            {
                var mm = Minimap.instance;
                // Work waits until the game has generated the map and then runs at most twice a
                // second, using unscaled time so pausing does not stall it.
                if (mm == null || !generatedF(mm) || Time.unscaledTime < nextCheck) return;
                nextCheck = Time.unscaledTime + 0.5f;
                // A new map texture (relogin, new world) invalidates everything captured from
                // the old one.
                if (origTex != null && origTex != mm.m_mapTexture)
                {
                    original = null; heightCache = null; lastKey = null; baked = false;
                    styled.Clear(); pinSnap.Clear();
                }
                Step(mm, Key(), Time.unscaledTime);
                UpdateFrame(mm);
                if (StylePins.Value) StyleThePins(mm);
                else if (pinSnap.Count > 0) RestorePins();
            }
        }

        private static GameObject largeFrame;
        private static void UpdateFrame(Minimap mm)
        {
            if (largeFrame == null && mm.m_mapImageLarge != null)
            {
                // The frame is a child of the large map image, so it moves and scales with it. The
                // -6 passed to Theme.Fill makes it a filled rect around the image.
                var hold = Theme.Fill("HF_MapFrame", mm.m_mapImageLarge.transform, -6);
                var img = Theme.Img(hold, Theme.Frame, Color.white);
                img.fillCenter = false;
                largeFrame = hold.gameObject;
            }
            if (largeFrame != null) largeFrame.SetActive(Frame.Value);
        }

        // --- Pin label readability ---
        // A seeded world spreads pins over a few kilometres, so the vanilla ink labels packed
        // into a tangle. Outlined instead of inked: TMP's own outline keeps them readable
        // on any terrain.
        // Declutter: when zoomed out past a threshold, or two labels would collide, hide the
        // less important one. Vanilla shows every pin name at once, so a world with dozens
        // of finds is unreadable.
        internal static void Declutter(Minimap mm)
        {
            if (!inst.Enabled.Value || !StylePins.Value || mm.m_mode != Minimap.MapMode.Large) return;
            var pins = pinsRef(mm);
            order.Clear(); placed.Clear();
            // Past the zoom threshold only bosses (prio 0) and pins with owner id 0 (prio 1) keep
            // labels. A threshold of 1 turns this off.
            bool hideAll = mm.LargeZoom > LabelHideZoom.Value && LabelHideZoom.Value < 1f;
            foreach (var p in pins)
            {
                var txt = p.m_NamePinData?.PinNameText;
                if (txt == null || string.IsNullOrEmpty(txt.text)) continue;
                // Lower prio wins a collision: bosses, then owner id 0, then everything else.
                int prio = p.m_type == Minimap.PinType.Boss ? 0 : p.m_ownerID == 0 ? 1 : 2;
                if (hideAll && prio > 1) { txt.enabled = false; continue; }
                order.Add((p, prio));
            }
            // Sorting puts higher-priority labels into placed first, so any later label that
            // overlaps one of them is the one hidden.
            order.Sort((a, b) => a.prio.CompareTo(b.prio));
            foreach (var (p, _) in order)
            {
                var txt = p.m_NamePinData.PinNameText;
                // With declutter off, labels are still re-enabled here, so ones hidden earlier
                // come back.
                if (!LabelDeclutter.Value) { txt.enabled = true; continue; }
                var b = txt.textBounds;
                // A label whose text has not been laid out yet has no size to test, so it is shown
                // rather than hidden.
                if (b.size.x <= 0f) { txt.enabled = true; continue; }
                var rt = txt.rectTransform;
                var wc = rt.TransformPoint(b.center);
                var s = Vector3.Scale(b.size, rt.lossyScale);
                // The rectangle is built in world space from the text's own bounds, so labels at
                // different scales compare fairly.
                var r = new Rect(wc.x - s.x / 2f, wc.y - s.y / 2f, s.x, s.y);
                bool clash = false;
                foreach (var q in placed) if (q.Overlaps(r)) { clash = true; break; }
                txt.enabled = !clash;
                if (!clash) placed.Add(r);
            }
        }

        // --- Pin styling ---
        // Instance ids of the pin icons and labels already styled, so each is styled only once.
        private static readonly HashSet<int> styled = new HashSet<int>();

        // Every piece of vanilla look the pin styling overwrites, held from before the
        // styling and put back when the switch goes off or the module is disabled.
        private class PinSnap
        {
            public Image Icon; public Color IconColor; public Shadow Shadow;
            public bool AddedShadow; public Color ShColor; public Vector2 ShDist;
            public TMP_Text Text; public float Size; public Color TextColor;
            public FontStyles Style; public TMP_FontAsset Font; public Material Mat;
            public float OutW; public Color32 OutC;
        }
        private static readonly List<PinSnap> pinSnap = new List<PinSnap>();

        private static void StyleThePins(Minimap mm)
        {
            foreach (var pin in pinsRef(mm))
            {
                // HashSet.Add returns false for an id already styled, so each element is
                // snapshotted and tinted only once, and its true vanilla look is kept.
                if (pin.m_iconElement != null && styled.Add(pin.m_iconElement.GetInstanceID()))
                {
                    var c = pin.m_iconElement.color;
                    var existing = pin.m_iconElement.gameObject.GetComponent<Shadow>();
                    // AddedShadow records whether the Shadow was created here. On restore, an
                    // added Shadow is destroyed, while a pre-existing one just gets its old colour
                    // and distance back.
                    var snap = new PinSnap { Icon = pin.m_iconElement, IconColor = c, AddedShadow = existing == null };
                    if (existing != null) { snap.ShColor = existing.effectColor; snap.ShDist = existing.effectDistance; }
                    pin.m_iconElement.color = new Color(Mathf.Min(1f, c.r * 1.0f), c.g * 0.93f, c.b * 0.78f, c.a);
                    var sh = existing ?? pin.m_iconElement.gameObject.AddComponent<Shadow>();
                    snap.Shadow = sh;
                    sh.effectColor = new Color(0.15f, 0.1f, 0.05f, 0.7f);
                    sh.effectDistance = new Vector2(1.5f, -1.5f);
                    pinSnap.Add(snap);
                }
                var txt = pin.m_NamePinData?.PinNameText;
                if (txt != null && styled.Add(txt.GetInstanceID()))
                {
                    var snap = new PinSnap { Text = txt, Size = txt.fontSize, TextColor = txt.color, Style = txt.fontStyle, Font = txt.font, Mat = txt.fontSharedMaterial };
                    // Reading the outline can throw when the font material has none; the snapshot
                    // then keeps a zero width.
                    try { snap.OutW = txt.outlineWidth; snap.OutC = txt.outlineColor; } catch { }
                    txt.fontStyle |= FontStyles.Bold;
                    if (Theme.Usable(Theme.Norse)) { txt.font = Theme.Norse; txt.fontSharedMaterial = Theme.Norse.material; }
                    // The size is scaled from the snapshot, never from the current size, so
                    // restyling after a size change does not compound.
                    txt.fontSize = snap.Size * LabelSize.Value;
                    if (LabelOutline.Value > 0f)
                        Theme.Outline(txt, LabelOutline.Value, new Color32(22, 14, 6, 255));
                    pinSnap.Add(snap);
                }
            }
            // Past 512 entries, snapshots whose icon and text have both been destroyed are pruned
            // so the list does not grow without bound.
            if (pinSnap.Count > 512)
                pinSnap.RemoveAll(x => x.Icon == null && x.Text == null);
        }

        private static void RestorePins()
        {
            foreach (var s in pinSnap)
            {
                try
                {
                    if (s.Icon != null)
                    {
                        s.Icon.color = s.IconColor;
                        if (s.Shadow != null)
                        {
                            if (s.AddedShadow) UnityEngine.Object.Destroy(s.Shadow);
                            else { s.Shadow.effectColor = s.ShColor; s.Shadow.effectDistance = s.ShDist; }
                        }
                    }
                    if (s.Text != null)
                    {
                        s.Text.color = s.TextColor;
                        s.Text.fontStyle = s.Style;
                        // A zero size means no usable snapshot, so the current size is kept rather
                        // than set to 0.
                        if (s.Size > 0f) s.Text.fontSize = s.Size;
                        s.Text.enabled = true; // declutter may have hidden it
                        if (s.Font != null) { s.Text.font = s.Font; s.Text.fontSharedMaterial = s.Mat; }
                        // Only put the outline back where the restored font and material can take it.
                        if (Theme.Usable(s.Text.font) && s.Text.fontSharedMaterial != null)
                        { s.Text.outlineWidth = s.OutW; s.Text.outlineColor = s.OutC; }
                    }
                }
                catch { }
            }
            // Clearing styled lets the pins be styled again from their now-vanilla state, which is
            // how a size or outline change gets re-applied.
            pinSnap.Clear(); styled.Clear();
        }

        private static readonly AccessTools.FieldRef<Minimap, List<Minimap.PinData>> pinsRef =
            AccessTools.FieldRefAccess<Minimap, List<Minimap.PinData>>("m_pins");
        private static readonly List<(Minimap.PinData pin, int prio)> order = new List<(Minimap.PinData, int)>();
        private static readonly List<Rect> placed = new List<Rect>();

        [HarmonyPatch]
        private static class LabelPatches
        {
            [HarmonyPostfix, HarmonyPatch(typeof(Minimap), "UpdatePins")]
            private static void After(Minimap __instance) { try { Declutter(__instance); } catch { } }
        }
    }
}
