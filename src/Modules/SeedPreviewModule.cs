/*
 * Adds a "Seed preview…" button beside the new-world name field in the start menu. The button
 * opens an overlay panel that draws a 320×320 top-down image of a seed's terrain. Drawing runs as
 * a coroutine on the plugin instance and has three stages. First it builds a WorldGenerator
 * through its World constructor. Then it samples height at each cell centre inside the world disc,
 * yielding every four rows. Finally it colours sea, sand and land with hillshade, plus optional
 * polar tints and edge lines. Panel state is held in static fields, and Close destroys the window,
 * the texture and any running job.
 */
using System.Collections;
using HarmonyLib;
using Ixrilio.Core;
using Ixrilio.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Ixrilio.Modules
{
    // Land / sea / height rendering of a seed in the Create New World dialog. Locations are
    // never generated; Reroll only writes the game's own seed text. Height comes from
    // WorldGenerator.GetHeight; if that throws, the preview falls back to GetBaseHeight.
    public class SeedPreviewModule : Module
    {
        public override string Name { get { return "SeedPreview"; } }
        public override string DisplayName { get { return "Seed Preview"; } }
        public override string Description { get { return "Create New World: preview the typed seed's land, sea and height (no biomes or locations) and reroll seeds"; } }
        public override bool ClientOnly { get { return true; } }

        private static ModOption<bool> PolarOutlines;
        protected override void BindOptions()
        {
            PolarOutlines = Options.Bind(Name, "AshlandsDeepNorthOutlines", true, "Outline where Ashlands (south) and Deep North (north) begin in the preview", false);
        }

        protected override void OnDisable()
        {
            // Removes any open overlay when the module is switched off.
            Panel.Close();
        }

        [HarmonyPatch]
        private static class Hooks
        {
            [HarmonyPostfix, HarmonyPatch(typeof(FejdStartup), "Start")]
            private static void AddTab(FejdStartup __instance)
            {
                try
                {
                    // the button sits in the same parent as the new-world name field
                    var nameField = Traverse.Create(__instance).Field("m_newWorldName").GetValue<Component>();
                    var parent = nameField != null ? nameField.transform.parent : null;
                    if (parent == null) { return; }
                    var btn = Theme.Rect("HF_SeedPreviewBtn", parent);
                    Theme.Place(btn, new Vector2(0, 1), new Vector2(0, 0), new Vector2(10, 6), new Vector2(190, 36));
                    // The lambda captures this FejdStartup, so the panel reads that instance's
                    // seed field.
                    Widgets.Button(btn, "Seed preview…", () => Panel.Open(__instance), 18, true);
                }
                catch (System.Exception e)
                {
                    Plugin.Log.LogWarning("[SeedPreview] could not add button: " + e.Message);
                }
            }
            [HarmonyPostfix, HarmonyPatch(typeof(FejdStartup), "OnNewWorldDone")]
            private static void Done() { Panel.Close(); }
            [HarmonyPostfix, HarmonyPatch(typeof(FejdStartup), "OnNewWorldBack")]
            private static void Back() { Panel.Close(); }
        }

        internal static class Panel
        {
            /// <summary>
            /// Each grid cell covers 21000 / 320 = 65.625 world units.
            /// </summary>
            private const int G = 320;               // preview grid resolution
            private const float Half = 10500f;       // world disc is radius 10500
            private static GameObject root;
            private static Texture2D tex;
            private static TextMeshProUGUI seedLbl, status;
            private static FejdStartup fs;
            private static string shownSeed;
            private static Coroutine job;
            private static RectTransform winRt;
            /// <summary>
            /// The constructor is looked up by reflection on every call, not cached.
            /// </summary>
            private static readonly System.Func<World, WorldGenerator> MakeGen =
                w => (WorldGenerator)AccessTools.Constructor(typeof(WorldGenerator), new System.Type[] { typeof(World) }).Invoke(new object[] { w });
            /// <summary>
            /// Filled lazily in Work the first time a render runs.
            /// </summary>
            private static System.Func<WorldGenerator, float, float, bool, float> baseH;

            private static TMP_InputField SeedField
            {
                get
                {
                    // Unity's bool conversion also treats a destroyed FejdStartup as missing.
                    if (!fs) { return null; }
                    return Traverse.Create(fs).Field("m_newWorldSeed").GetValue<Component>()?.GetComponent<TMP_InputField>();
                }
            }

            internal static void Open(FejdStartup f)
            {
                fs = f;
                // The window is built once and reused while it stays open. Because Close destroys
                // it, the next Open builds it again.
                if (!root) { Build(); }
                Theme.FitWindow(winRt, new Vector2(900, 1000));
                GildedUIModule.TypeNow(winRt.root.gameObject);
                UiTween.PanelOpened();
                // Falls back to an empty seed when the seed field can't be found.
                Render(SeedField ? SeedField.text : "");
            }

            internal static void Close()
            {
                // The job is stopped before the labels and texture are destroyed, so Work does not
                // write to destroyed objects.
                if (job != null && Plugin.Instance) { Plugin.Instance.StopCoroutine(job); }
                job = null;
                if (root) { Object.Destroy(root); }
                root = null;
                if (tex) { Object.Destroy(tex); }
                tex = null;
            }

            private static void Build()
            {
                root = new GameObject("HF_SeedPreview", typeof(RectTransform));
                var c = root.AddComponent<Canvas>();
                c.renderMode = RenderMode.ScreenSpaceOverlay;
                c.sortingOrder = 29000;
                var s = root.AddComponent<CanvasScaler>();
                s.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
                s.referenceResolution = new Vector2(1920, 1080);
                // A value of 1 means only screen height drives the scale.
                s.matchWidthOrHeight = 1f;                   // scale by screen height
                HfCanvas.Register(s);
                root.AddComponent<GraphicRaycaster>();
                // Full-screen dimming layer behind the window.
                Theme.Img(Theme.Fill("Dim", root.transform, 0f), Theme.White, new Color(0, 0, 0, 0.6f), true, true);
                var win = Theme.Rect("Window", root.transform);
                Theme.Place(win, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(900, 1000));
                winRt = win;
                Theme.Img(win, Theme.Frame, Color.white, true, true);
                PanelOpacity.Attach(win.gameObject, "Dialogs", false);

                var title = Theme.Rect("Title", win);
                Theme.Place(title, new Vector2(0.5f, 1), new Vector2(0.5f, 1), new Vector2(0, -14), new Vector2(700, 40));
                Theme.Label(title, "SEED PREVIEW", 30, Theme.Gold, TMPro.TextAlignmentOptions.Center, true).characterSpacing = 5;

                var mapRt = Theme.Rect("Map", win);
                Theme.Place(mapRt, new Vector2(0.5f, 1), new Vector2(0.5f, 1), new Vector2(0, -60), new Vector2(760, 760));
                Theme.Img(mapRt, Theme.Slot, Color.white, true, true);
                // No mipmaps are used. Clamp wrapping stops edge pixels bleeding across when
                // bilinear filtering stretches the image.
                tex = new Texture2D(G, G, TextureFormat.RGBA32, false);
                tex.filterMode = FilterMode.Bilinear;
                tex.wrapMode = TextureWrapMode.Clamp;
                var ri = Theme.Fill("Img", mapRt, 10).gameObject.AddComponent<RawImage>();
                ri.texture = tex;
                ri.raycastTarget = false;

                var seedRt = Theme.Rect("Seed", win);
                Theme.Place(seedRt, new Vector2(0.5f, 1), new Vector2(0.5f, 1), new Vector2(0, -830), new Vector2(760, 30));
                seedLbl = Theme.Label(seedRt, "", 20, Theme.Text, TMPro.TextAlignmentOptions.Center, false);
                var statusRt = Theme.Rect("Status", win);
                Theme.Place(statusRt, new Vector2(0.5f, 1), new Vector2(0.5f, 1), new Vector2(0, -862), new Vector2(760, 26));
                status = Theme.Label(statusRt, "", 14, Theme.TextDim, TMPro.TextAlignmentOptions.Center, false);

                const float bw = 180f;
                const float y = -900f;
                RectTransform B(int i)
                {
                    var rt = Theme.Rect("B" + i, win);
                    // Four buttons are spaced 192 units apart around the centre: i = 0 gives -288,
                    // and i = 3 gives +288.
                    Theme.Place(rt, new Vector2(0.5f, 1), new Vector2(0.5f, 1), new Vector2((i - 1.5f) * (bw + 12f), y), new Vector2(bw, 40));
                    return rt;
                }
                Widgets.Button(B(0), "Reroll", Reroll, 17, true);
                Widgets.Button(B(1), "Preview typed seed", () => Render(SeedField ? SeedField.text : ""), 15, true);
                Widgets.Button(B(2), "Use seed", UseSeed, 17, true);
                Widgets.Button(B(3), "Close", Close, 17, true);
                // Labels are made non-raycast so clicks reach the buttons underneath.
                foreach (var t in root.GetComponentsInChildren<TMP_Text>(true)) { t.raycastTarget = false; }
            }

            private static void Reroll()
            {
                var sf = SeedField;
                var next = World.GenerateSeed();
                // The field is written before rendering so the dialog and the preview show the
                // same seed.
                if (sf) { sf.text = next; }
                Render(next);
            }

            private static void UseSeed()
            {
                var sf = SeedField;
                // shownSeed is the last rendered seed, which may differ from the field text if the
                // user typed afterwards. It stays null if nothing was rendered this session.
                if (sf && shownSeed != null) { sf.text = shownSeed; }
                Close();
            }

            private static void Render(string seed)
            {
                // Does nothing while the panel is closed.
                if (!root) { return; }
                shownSeed = seed;
                seedLbl.text = string.IsNullOrEmpty(seed) ? "(empty seed)" : "Seed  " + seed;
                // A previous render is stopped, so only the latest seed writes the texture.
                if (job != null) { Plugin.Instance.StopCoroutine(job); }
                job = Plugin.Instance.StartCoroutine(Work(seed));
            }

            private static IEnumerator Work(string seed)
            {
                status.text = "rendering…";
                WorldGenerator gen;
                try
                {
                    if (baseH == null)
                    {
                        // The overload with three parameters (float, float, bool) is bound once
                        // and reused by every later render.
                        baseH = AccessTools.MethodDelegate<System.Func<WorldGenerator, float, float, bool, float>>(
                            AccessTools.Method(typeof(WorldGenerator), "GetBaseHeight",
                                new System.Type[] { typeof(float), typeof(float), typeof(bool) }));
                    }
                    var w = new World("hf_seedpreview", seed) { m_menu = true };
                    gen = MakeGen(w);
                    w.m_menu = false;
                }
                catch (System.Exception e)
                {
                    status.text = "preview unavailable (see log)";
                    Plugin.Log.LogError("[SeedPreview] " + e);
                    yield break;
                }
                var hm = new float[G * G];
                // For example, 21000 / 320 = 65.625.
                float cell = (Half * 2f) / G;
                bool useBase = false;   // latched: after the first failure the base height is used
                for (int z = 0; z < G; z++)
                {
                    for (int x = 0; x < G; x++)
                    {
                        // Cell centres: x = 0 gives -10467.19, and x = 319 gives +10467.19.
                        float wx = -Half + (x + 0.5f) * cell;
                        float wy = -Half + (z + 0.5f) * cell;
                        // Corner cells outside the disc are marked NaN and later painted a flat
                        // dark colour.
                        if (new Vector2(wx, wy).magnitude > Half) { hm[z * G + x] = float.NaN; continue; }
                        float alt;
                        if (!useBase)
                        {
                            // After subtracting 30, any height below 30 falls into the sea branch
                            // when colouring.
                            try { alt = gen.GetHeight(wx, wy) - 30f; }
                            catch (System.Exception e)
                            {
                                // Once set, the flag stays on, so the rest of the image uses base
                                // height and GetHeight is not retried.
                                useBase = true;
                                Plugin.Log.LogWarning("[SeedPreview] full height failed, using base height: " + e.Message);
                                // Base height is multiplied by 200 and then given the same -30
                                // offset.
                                alt = baseH(gen, wx, wy, false) * 200f - 30f;
                            }
                        }
                        else { alt = baseH(gen, wx, wy, false) * 200f - 30f; }
                        hm[z * G + x] = alt;
                    }
                    // True after rows 3, 7, 11 and so on. At z = 159 the status shows 100·159/320
                    // = 49%.
                    if (((z + 1) & 3) == 0)
                    {
                        status.text = string.Format("rendering… {0}%", (100 * z / G));
                        yield return null;
                    }
                }
                var px = new Color32[G * G];
                int landCells = 0, diskCells = 0;
                var deep = (Color)new Color32(28, 52, 74, 255);        // #1C344A
                var shelf = (Color)new Color32(58, 98, 112, 255);      // #3A6270
                var sand = (Color)new Color32(190, 176, 140, 255);     // #BEB08C
                var lowland = (Color)new Color32(150, 140, 112, 255);  // #968C70
                var peak = (Color)new Color32(238, 234, 226, 255);     // #EEEAE2
                // If the option was never bound, outlines default to on.
                bool outlines = PolarOutlines == null || PolarOutlines.Value;
                for (int z = 0; z < G; z++)
                {
                    for (int x = 0; x < G; x++)
                    {
                        int i = z * G + x;
                        float alt = hm[i];
                        if (float.IsNaN(alt)) { px[i] = new Color32(10, 12, 16, 255); continue; }
                        diskCells++;
                        Color col;
                        if (alt < 0f)
                        {
                            // Water shades from shelf towards deep: alt -20 gives an even blend,
                            // and alt -40 or lower gives full deep.
                            col = Color.Lerp(shelf, deep, Mathf.Clamp01(-alt / 40f));
                        }
                        else
                        {
                            landCells++;
                            if (alt < 3f) { col = sand; }
                            else
                            {
                                // A height of 63 gives an even mix of lowland and peak, and 123 or
                                // more gives full peak.
                                col = Color.Lerp(lowland, peak, Mathf.Clamp01((alt - 3f) / 120f));
                            }
                            // hillshade: above-left neighbor = lighter side
                            float nw = (x > 0 && z > 0 && !float.IsNaN(hm[i - G - 1])) ? hm[i - G - 1] : alt;
                            // A cell 10 units above its neighbour is brightened by 20%. The ±35%
                            // limit is reached at a difference of 17.5.
                            col *= 1f + Mathf.Clamp((alt - nw) * 0.02f, -0.35f, 0.35f);
                        }

                        if (outlines)
                        {
                            // hue tint for the polar regions
                            float wx = -Half + (x + 0.5f) * cell;
                            float wy = -Half + (z + 0.5f) * cell;
                            // Each tint is a 28% blend. Ashlands is checked first, so a cell that
                            // passes both tests is tinted red.
                            if (WorldGenerator.IsAshlands(wx, wy)) { col = Color.Lerp(col, new Color(0.75f, 0.25f, 0.12f), 0.28f); }
                            else if (WorldGenerator.IsDeepnorth(wx, wy)) { col = Color.Lerp(col, new Color(0.75f, 0.88f, 1.0f), 0.28f); }
                        }

                        // The edge test needs a left and a lower cell, so the first row and column
                        // are skipped. Neighbours are tested at world coordinates one cell back,
                        // not read from the height array.
                        if (outlines && x > 0 && z > 0)
                        {
                            // edge line where the region differs from the left or lower neighbour
                            float wx = -Half + (x + 0.5f) * cell;
                            float wy = -Half + (z + 0.5f) * cell;
                            float lx = wx - cell;
                            float ly = wy - cell;
                            bool ash = WorldGenerator.IsAshlands(wx, wy);
                            // Ashlands cells are excluded from north, so each cell belongs to at
                            // most one region in the comparisons below.
                            bool north = !ash && WorldGenerator.IsDeepnorth(wx, wy);
                            // An Ashlands boundary wins over a Deep North boundary on the same
                            // cell.
                            if (ash != WorldGenerator.IsAshlands(lx, wy) || ash != WorldGenerator.IsAshlands(wx, ly))
                            {
                                col = new Color32(230, 90, 50, 255);
                            }
                            else if (north != (!WorldGenerator.IsAshlands(lx, wy) && WorldGenerator.IsDeepnorth(lx, wy))
                                || north != (!WorldGenerator.IsAshlands(wx, ly) && WorldGenerator.IsDeepnorth(wx, ly)))
                            {
                                col = new Color32(170, 220, 255, 255);
                            }
                        }
                        // The hillshade multiply also scaled alpha, so it is reset to opaque here.
                        col.a = 1f;
                        px[i] = col;
                    }
                }
                // If the texture was destroyed during the last yield, the pixels are dropped.
                if (!tex) { yield break; }
                tex.SetPixels32(px);
                tex.Apply(false);
                // The land share counts disc cells only. Using Max(1, …) avoids dividing by zero
                // if no cell lies inside the disc.
                status.text = string.Format("land {0:0}% of the world · land, sea and height only (vanilla rivers not shown; final shoreline may differ slightly)", 100f * landCells / Mathf.Max(1, diskCells))
                    + (outlines ? " · red = Ashlands, blue = Deep North" : "");
                // Clearing the job means a later Render or Close does not try to stop a coroutine
                // that has already finished.
                job = null;
            }
        }
    }
}
