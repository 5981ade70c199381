/*
 * Adds a seed preview to the game's new-world screen: a Harmony postfix on FejdStartup.Start
 * places a button beside the world-name field, and postfixes on OnNewWorldDone and OnNewWorldBack
 * close the panel again. The static Panel builds its overlay canvas on first open, reads and
 * writes the seed input through reflection, and sends each seed to Render. Render cancels any
 * running coroutine before starting Work, so only one job fills the shared texture at a time. Work
 * samples terrain height over a 320 by 320 grid clipped to a disc, yielding every four rows, then
 * colours the cells and updates the status text. Close destroys the canvas and texture, so the
 * next Open builds them again.
 */
using System;
using System.Collections;
using System.Reflection;
using BepInEx.Logging;
using Ixrilio.Core;
using Ixrilio.UI;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using static Ixrilio.UI.Theme;
using static Ixrilio.UI.Widgets;

namespace Ixrilio.Modules;

/// <summary>
/// Renders a top-down map of a seed's continents, sea and height so you can pick a good seed
/// before committing, and lets you reroll. It calls the game's own WorldGenerator for terrain
/// height at a coarse grid, so what you see follows land, sea and height; biomes, locations and
/// rivers are left to the real generator at world creation. Close always returns to the vanilla
/// menu unchanged; use seed hands the previewed seed back to the field (or use the vanilla dice
/// as before).
/// </summary>
public class SeedPreviewModule : Module
{
    public override string Name => "SeedPreview";
    public override string DisplayName => "Seed Preview";
    public override string Description => "Create New World: preview the typed seed's land, sea and height (no biomes or locations) and reroll seeds";
    public override bool ClientOnly => true;

    protected override void BindOptions()
    {
        // The option is read at the start of each Work colouring pass; while it is still unbound
        // (null), outlines are treated as enabled.
        PolarOutlines = Options.Bind(Name, "AshlandsDeepNorthOutlines", true,
            "Outline where Ashlands (south) and Deep North (north) begin in the preview");
    }

    private static ModOption<bool> PolarOutlines;

    /// <summary>
    /// Disabling the module also stops any render in progress and frees the preview texture.
    /// </summary>
    protected override void OnDisable() => Panel.Close();

    // The HarmonyPatch attribute belongs on the nested Hooks class, not the enclosing module.
    [HarmonyPatch]
    private static class Hooks
    {
        /// <summary>
        /// Locates the private m_newWorldName component through Traverse and parents the button to
        /// that component's parent, so the button sits inside the new-world dialog; any failure
        /// only logs a warning and leaves the menu as it was.
        /// </summary>
        [HarmonyPostfix, HarmonyPatch(typeof(FejdStartup), "Start")]
        static void AddTab(FejdStartup __instance)
        {
            try
            {
                var name = Traverse.Create(__instance).Field("m_newWorldName")
                    .GetValue<Component>();
                // Unity's bool conversion treats a missing or destroyed component as false, and
                // without a parent no button is added.
                var parent = name ? name.transform.parent : null;
                if (parent == null) return;
                var btn = Rect("HF_SeedPreviewBtn", parent);
                Place(btn, new Vector2(0f, 1f), new Vector2(0f, 0f), new Vector2(10f, 6f), new Vector2(190f, 36f));
                // The FejdStartup instance is passed on so the panel can later reach that
                // instance's seed field.
                Button(btn, "Seed preview…", () => Panel.Open(__instance), 18f);
            }
            catch (Exception e) { Plugin.Log.LogWarning($"[SeedPreview] could not add button: {e.Message}"); }
        }
        // Don't leave the panel up once the world is created / the flow is backed out of.
        [HarmonyPostfix, HarmonyPatch(typeof(FejdStartup), "OnNewWorldDone")]
        static void Done() => Panel.Close();
        [HarmonyPostfix, HarmonyPatch(typeof(FejdStartup), "OnNewWorldBack")]
        static void Back() => Panel.Close();
    }

    internal static class Panel
    {
        /// <summary>
        /// 320 × 320 gives 102,400 samples, each cell covering 21000 / 320 = 65.625 world units on
        /// a side.
        /// </summary>
        private const int G = 320;       // grid resolution — a coarse, fast preview
        /// <summary>
        /// Half is both the half-width of the sampled square and the radius of the disc that counts
        /// as world.
        /// </summary>
        private const float Half = 10500f; // world radius
        // Builds a WorldGenerator for the preview world through its World constructor.
        private static readonly Func<World, WorldGenerator> MakeGen = (World w) =>
            (WorldGenerator)AccessTools.Constructor(typeof(WorldGenerator), new[] { typeof(World) }).Invoke(new object[] { w });
        /// <summary>
        /// A non-null root means the panel is open; Render does nothing once Close has cleared it.
        /// </summary>
        private static GameObject root;
        private static Texture2D tex;
        private static TextMeshProUGUI seedLbl, status;
        private static FejdStartup fs;
        private static string shownSeed;
        private static Coroutine job;
        private static RectTransform winRt;
        /// <summary>
        /// Filled lazily by the first Work run and reused by every later render.
        /// </summary>
        private static Func<WorldGenerator, float, float, bool, float> baseH;

        /// <summary>
        /// Looked up fresh on each access, so it returns null when no FejdStartup has been stored
        /// or the field has no TMP_InputField.
        /// </summary>
        private static TMP_InputField SeedField =>
            fs ? Traverse.Create(fs).Field("m_newWorldSeed").GetValue<Component>()?.GetComponent<TMP_InputField>() : null;

        /// <summary>
        /// Build runs only when root is missing, which is true on first open and after any Close;
        /// the first render uses the typed seed, or an empty string when there is no field.
        /// </summary>
        internal static void Open(FejdStartup f)
        {
            fs = f;
            if (!root) Build();
            FitWindow(winRt, new Vector2(900f, 1000f));
            GildedUIModule.TypeNow(winRt.root.gameObject);
            UiTween.PanelOpened();
            Render(SeedField ? SeedField.text : "");
        }
        /// <summary>
        /// Both references are set to null after being destroyed, so Open rebuilds them and Work's
        /// texture check sees the destroyed texture; fs and shownSeed are left as they are.
        /// </summary>
        internal static void Close()
        {
            if (job != null && Plugin.Instance) Plugin.Instance.StopCoroutine(job);
            job = null;
            if (root) UnityEngine.Object.Destroy(root);
            root = null;
            if (tex) UnityEngine.Object.Destroy(tex);
            tex = null;
        }

        private static void Build()
        {
            root = new GameObject("HF_SeedPreview", typeof(RectTransform));
            var c = root.AddComponent<Canvas>();
            c.renderMode = RenderMode.ScreenSpaceOverlay;
            // The high sorting order draws this overlay above screen-space canvases that have
            // lower orders.
            c.sortingOrder = 29000;
            var sc = root.AddComponent<UnityEngine.UI.CanvasScaler>();
            sc.uiScaleMode = UnityEngine.UI.CanvasScaler.ScaleMode.ScaleWithScreenSize;
            sc.referenceResolution = new Vector2(1920f, 1080f);
            // A match value of 1 scales the UI by screen height alone against a 1080-pixel
            // reference.
            sc.matchWidthOrHeight = 1f;
            HfCanvas.Register(sc);
            root.AddComponent<UnityEngine.UI.GraphicRaycaster>();
            // A full-screen dim image that is a raycast target stops clicks from reaching the menu
            // underneath.
            Img(Fill("Dim", root.transform), White, new Color(0f, 0f, 0f, 0.6f), raycast: true);

            var win = Rect("Window", root.transform);
            Place(win, new Vector2(0.5f, .5f), new Vector2(.5f, .5f), Vector2.zero, new Vector2(900f, 1000f));
            winRt = win;
            Img(win, Frame, Color.white);

            var tr = Rect("Title", win);
            Place(tr, new Vector2(.5f, 1), new Vector2(.5f, 1), new Vector2(0, -14), new Vector2(700, 40));
            Label(tr, "SEED PREVIEW", 30f, Gold, TextAlignmentOptions.Center, bold: true).characterSpacing = 5f;

            var vw = Rect("Map", win);
            Place(vw, new Vector2(.5f, 1), new Vector2(.5f, 1), new Vector2(0, -60), new Vector2(760, 760));
            Img(vw, Slot);
            // Bilinear filtering smooths the 320-pixel grid when it is stretched across the map
            // slot, and Clamp keeps opposite edges from bleeding into each other.
            tex = new Texture2D(G, G, TextureFormat.RGBA32, false) { filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp };
            var img = Fill("Img", vw, 10).gameObject.AddComponent<RawImage>();
            img.texture = tex;
            img.raycastTarget = false;

            var s = Rect("Seed", win);
            Place(s, new Vector2(.5f, 1), new Vector2(.5f, 1), new Vector2(0, -830), new Vector2(760, 30));
            seedLbl = Label(s, "", 20f, Text, TextAlignmentOptions.Center, false);

            var st = Rect("Status", win);
            Place(st, new Vector2(.5f, 1), new Vector2(.5f, 1), new Vector2(0, -862), new Vector2(760, 26));
            status = Label(st, "", 14f, TextDim, TextAlignmentOptions.Center, false);

            const float bw = 180f;
            const float y = -900f;
            // Centres the buttons symmetrically: offset (i − 1.5) × 192 gives −288, −96, 96 and
            // 288 for i = 0 to 3.
            RectTransform B(int i)
            {
                var b = Rect("B" + i, win);
                Place(b, new Vector2(.5f, 1), new Vector2(.5f, 1), new Vector2((i - 1.5f) * (bw + 12f), y), new Vector2(bw, 40f));
                return b;
            }
            Button(B(0), "Reroll", Reroll);
            Button(B(1), "Preview typed seed", () => Render(SeedField ? SeedField.text : ""), 15f);
            Button(B(2), "Use seed", UseSeed);
            Button(B(3), "Close", Close);
            // Labels must not eat clicks meant for the buttons.
            foreach (var tmp in root.GetComponentsInChildren<TMP_Text>(true))
                tmp.raycastTarget = false;
        }

        /// <summary>
        /// The new seed goes into the vanilla field right away, before any preview of it has
        /// finished.
        /// </summary>
        private static void Reroll()
        {
            var seed = World.GenerateSeed();
            var f = SeedField;
            if (f) f.text = seed;
            Render(seed);
        }
        /// <summary>
        /// shownSeed is null only until the first render; after that the last requested seed is
        /// written back, even if its preview is still in progress.
        /// </summary>
        private static void UseSeed()
        {
            var f = SeedField;
            if (f && shownSeed != null) f.text = shownSeed;
            Close();
        }

        /// <summary>
        /// The seed is recorded and labelled at once, and any earlier job is stopped, so an older
        /// render cannot overwrite the newer one.
        /// </summary>
        private static void Render(string seed)
        {
            if (!root) return;
            shownSeed = seed;
            seedLbl.text = string.IsNullOrEmpty(seed) ? "(empty seed)" : "Seed  " + seed;
            if (job != null) Plugin.Instance.StopCoroutine(job);
            job = Plugin.Instance.StartCoroutine(Work(seed));
        }

        private static IEnumerator Work(string seed)
        {
            status.text = "rendering…";
            WorldGenerator gen;
            try
            {
                // MethodDelegate produces an open-instance delegate: its first argument is the
                // WorldGenerator the method is called on.
                baseH = baseH ?? AccessTools.MethodDelegate<Func<WorldGenerator, float, float, bool, float>>(
                    AccessTools.Method(typeof(WorldGenerator), "GetBaseHeight",
                        new[] { typeof(float), typeof(float), typeof(bool) }));
                // The generator is created with m_menu set; the flag is reset once it exists.
                var w = new World("hf_seedpreview", seed) { m_menu = true };
                gen = MakeGen(w);
                w.m_menu = false;
            }
            catch (Exception e)
            {
                status.text = "preview unavailable (see log)";
                Plugin.Log.LogError("[SeedPreview] " + e);
                yield break;
            }
            // Cells outside the world disc keep NaN, which the colouring pass paints as near-black
            // background.
            var hm = new float[G * G];
            const float cell = (Half * 2f) / G;
            var useBase = false;
            for (var y = 0; y < G; y++)
            {
                for (var x = 0; x < G; x++)
                {
                    // Samples sit at cell centres: x = 0 gives −10467.1875 and x = 319 gives
                    // +10467.1875.
                    var wx = -Half + (x + 0.5f) * cell;
                    var wz = -Half + (y + 0.5f) * cell;
                    // Corner cells fall outside the disc, for example (−10467, −10467) has a
                    // magnitude of about 14,803, which is more than 10500.
                    if (new Vector2(wx, wz).magnitude > Half) { hm[y * G + x] = float.NaN; continue; }
                    // After the first GetHeight exception, every later cell in this render uses
                    // base height, scaled by 200 and offset by −30, so a base value of 0.15 maps
                    // to 0.
                    if (!useBase)
                    {
                        try
                        {
                            // Subtracting 30 makes 0 the boundary between the sea and land colours
                            // used below.
                            hm[y * G + x] = gen.GetHeight(wx, wz) - 30f;
                        }
                        catch (Exception e)
                        {
                            useBase = true;
                            Plugin.Log.LogWarning($"[SeedPreview] full height failed, using base height: {e.Message}");
                            hm[y * G + x] = baseH(gen, wx, wz, false) * 200f - 30f;
                        }
                    }
                    else hm[y * G + x] = baseH(gen, wx, wz, false) * 200f - 30f;
                }
                // Yields after rows 3, 7, …, 319, 80 times in all; the percentage uses integer
                // maths, so y = 159 shows 49%.
                if ((y & 3) == 3)
                {
                    status.text = $"rendering… {(100 * y / G)}%";
                    yield return null;
                }
            }
            var cs = new Color32[G * G];
            var land = 0; var seaC = 0;
            var deep = new Color(28f / 255, 52f / 255, 74f / 255);
            var shallow = new Color(58f / 255, 98f / 255, 112f / 255);
            var sand = new Color(190f / 255, 176f / 255, 140f / 255);
            var lowand = new Color(150f / 255, 140f / 255, 112f / 255);
            var peak = new Color(238f / 255, 234f / 255, 226f / 255);
            var polar = PolarOutlines == null || PolarOutlines.Value;
            for (var y = 0; y < G; y++)
                for (var x = 0; x < G; x++)
                {
                    var i = y * G + x;
                    var h = hm[i];
                    // seaC counts every cell inside the disc, land included, and serves as the
                    // denominator of the land share.
                    if (float.IsNaN(h)) { cs[i] = new Color32(10, 12, 16, 255); continue; }
                    seaC++;
                    Color c;
                    // Depth shading: h = −20 gives a 0.5 blend between shallow and deep, and from
                    // −40 downward the colour is fully deep.
                    if (h < 0f)
                        c = Color.Lerp(shallow, deep, Mathf.Clamp01(-h / 40f));
                    else
                    {
                        land++;
                        // Heights from 0 up to 3 are sand; above that, h = 63 sits halfway between
                        // lowland and peak.
                        c = h < 3f ? sand : Color.Lerp(lowand, peak, Mathf.Clamp01((h - 3f) / 120f));
                        // simple relief shading from the neighbour at x-1, y-1
                        var west = (x > 0 && y > 0 && !float.IsNaN(hm[i - G - 1])) ? hm[i - G - 1] : h;
                        // The neighbour is the diagonal cell at x − 1, y − 1; a rise of 10
                        // brightens by 20%, and the ±35% clamp is reached at a difference of 17.5.
                        c *= 1f + Mathf.Clamp((h - west) * 0.02f, -0.35f, 0.35f);
                    }
                    // tint cells in the polar regions. No white pixels: peaks are already
                    // near-white, so a pure white tint would be invisible there.
                    if (polar)
                    {
                        var wx = -Half + (x + 0.5f) * cell;
                        var wz = -Half + (y + 0.5f) * cell;
                        if (WorldGenerator.IsAshlands(wx, wz)) c = Color.Lerp(c, new Color(0.75f, 0.25f, 0.12f), 0.28f);
                        else if (WorldGenerator.IsDeepnorth(wx, wz)) c = Color.Lerp(c, new Color(0.75f, 0.88f, 1f), 0.28f);
                    }
                    // Tint first, then outline cells where the polar region differs from the
                    // west or south neighbour.
                    if (polar && x > 0 && y > 0)
                    {
                        var wx = -Half + (x + 0.5f) * cell;
                        var wz = -Half + (y + 0.5f) * cell;
                        var wwx = wx - cell;
                        var swz = wz - cell;
                        var ash = WorldGenerator.IsAshlands(wx, wz);
                        // dn is false wherever Ashlands applies, so the outline test follows the
                        // same Ashlands-first order as the tint.
                        var dn = !ash && WorldGenerator.IsDeepnorth(wx, wz);
                        // Compares with the cells one step back in x and in z; an Ashlands edge
                        // takes priority over a Deep North edge.
                        if (ash != WorldGenerator.IsAshlands(wwx, wz) || ash != WorldGenerator.IsAshlands(wx, swz))
                            c = new Color32(230, 90, 50, 255);
                        else if (dn != (!WorldGenerator.IsAshlands(wwx, wz) && WorldGenerator.IsDeepnorth(wwx, wz)) ||
                                 dn != (!WorldGenerator.IsAshlands(wx, swz) && WorldGenerator.IsDeepnorth(wx, swz)))
                            c = new Color32(170, 220, 255, 255);
                    }
                    // Multiplying a Color by a float at the relief step scales alpha too, so alpha
                    // is set back to opaque here.
                    c.a = 1f;
                    cs[i] = c;
                }
            // Stops without writing if the texture was destroyed by Close while the coroutine was
            // still running.
            if (!tex) yield break;
            tex.SetPixels32(cs);
            tex.Apply(false);
            // For example, 30,000 land cells out of 86,000 disc cells reads as 35%; Max(1, …)
            // keeps the division away from zero.
            status.text = $"land {100f * land / Mathf.Max(1, seaC):0}% of the world · land, sea and height only (vanilla rivers not shown; final shoreline may differ slightly)" +
                          (polar ? " · red = Ashlands, blue = Deep North" : "");
            // Clearing job stops Close and Render from trying to stop a coroutine that has already
            // finished.
            job = null;
        }

    }
}
