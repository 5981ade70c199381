/*
 * Dresses the game's own inventory, HUD, minimap, trader, pause menu, tooltip and status-effect
 * screens with Gilded frame and slot sprites, gold captions, hover washes and optional typography,
 * and puts every recorded original back when the module is switched off. Work enters through
 * OnEnable's full sweep, Harmony postfixes on the game's Show, UpdateGui and Update methods,
 * option-change handlers and TypeNow. All of it shares static dictionaries keyed by the touched
 * component, which hold the game's original sprite, color and font values, plus caches and stamps
 * that let repeated passes return early. The static `on` flag gates every pass, and OnDisable
 * clears it before reverting so later postfixes stop touching the screens. Destroyed components
 * stay as keys that compare equal to null, so the dictionaries are pruned on timers or pass
 * counts.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Ixrilio.Modules
{
    // GILDED UI: a built-in skin layered onto the game's own screens. It swaps
    // their button frames and slot art for the Gilded atlas, and rewrites their
    // label typography; layout is never changed. The game keeps the art:
    // every swap is remembered and reverted when the module turns off.
    // Every change applies live. Windows Ixrilio builds itself follow the
    // switch too, reading Gilded.Pref at build time.
    public class GildedUIModule : Core.Module
    {
        public override string Name { get { return "GildedUI"; } }
        public override string DisplayName { get { return "Gilded UI"; } }
        public override string Description { get { return "Gold filigree frames, beveled glowing slots and gold accents on the game's own screens (layout unchanged). Ixrilio windows built from now on follow this switch; the HUD frames and F7 window already open switch after a restart"; } }

        // ---------- original art memory, for a clean revert ----------
        private struct Orig { public Sprite S; public Image.Type T; public Color C; public float Ppu; public bool Fill; }
        /// <summary>
        /// Original look of each image the skin has swapped, recorded once on first contact so a
        /// later pass cannot overwrite it with Gilded art; RestoreAll writes these values back.
        /// </summary>
        private static readonly Dictionary<Image, Orig> imgs = new Dictionary<Image, Orig>();
        /// <summary>
        /// Caption colors from before they were turned gold; they are put back when GoldLabels is
        /// switched off or the module is disabled.
        /// </summary>
        private static readonly Dictionary<TMP_Text, Color> texts = new Dictionary<TMP_Text, Color>();
        /// <summary>
        /// Keys of one-time log messages: HashSet.Add returns false on a repeat, so each warning or
        /// "not found" line is printed once.
        /// </summary>
        private static readonly HashSet<string> missingLogged = new HashSet<string>();
        /// <summary>
        /// Stamp read by InvChanged; starting the generation at -1 differs from skinGen's 0, so the
        /// first Show always counts as changed.
        /// </summary>
        private static int invStampGen = -1, invStampCount = -1;
        private static int invStampGui;
        /// <summary>
        /// Master switch; every pass and every postfix returns early while it is false.
        /// </summary>
        private static bool on;
        /// <summary>
        /// Running count of sprite swaps; SweepAll compares it before and after a pass to log
        /// larger batches, and RestoreAll zeroes it.
        /// </summary>
        private static int swapped;
        /// <summary>
        /// Skin generation, bumped on enable, disable and any label or typography option change so
        /// InvChanged reports a change on the next inventory Show.
        /// </summary>
        private static int skinGen;
        /// <summary>
        /// Pass counter for SweepAll's pruning. It only advances while more than 256 images are on
        /// record.
        /// </summary>
        private static int pruneTick;
        private static bool fontsLogged;
        /// <summary>
        /// Earliest unscaled time at which PruneType may run again.
        /// </summary>
        private static float pruneAt;
        /// <summary>
        /// Unscaled time at which HudTick runs its next sweep phase.
        /// </summary>
        private static float nextSweep;

        // Backgrounds the skin leaves alone: backdrops, icons, meters, fills, the
        // map the minimap panel renders on, and anything else not a button,
        // slot, or panel frame. Childless images that are not the first
        // sibling are pictures, not panels, and are skipped as well.
        private static readonly string[] skipNames = {
            "icon", "fill", "bar_", "bar ", "glow", "highlight", "selected", "mask", "shadow",
            "durability", "progress", "queued", "noise", "cursor", "marker", "pin", "map", "hf_",
            "darken", "blocker", "bkg_fade"
        };
        /// <summary>
        /// Sprite each image had when it was last judged, whether it was skipped or swapped (then
        /// the value is the Gilded art). While the sprite is unchanged, SkinImage returns at once.
        /// </summary>
        private static readonly Dictionary<Image, Sprite> skipCache = new Dictionary<Image, Sprite>();
        /// <summary>
        /// Hover-wash objects created by VanillaButtonFx, destroyed again by RemoveVanillaButtonFx.
        /// </summary>
        private static readonly List<GameObject> vGlows = new List<GameObject>();
        /// <summary>
        /// Shared scratch lists for GetComponentsInChildren. Each is cleared after use, so a pass
        /// must not call back into code that fills the same buffer while it is iterating.
        /// </summary>
        private static readonly List<UnityEngine.UI.Button> btnBuf = new List<UnityEngine.UI.Button>();
        private static readonly List<Image> imgBuf = new List<Image>();
        private static readonly List<Selectable> selBuf = new List<Selectable>();
        private static readonly List<TMP_Text> txtBuf = new List<TMP_Text>();
        // Ixrilio windows are typeset, never Gilded: but they also outlive
        // the skin (panes are cached, found again after a toggle), so every
        // restyle pass finds the Ixrilio canvases itself instead of
        // trusting callers that only know about game roots. The list is
        // rebuilt at most every 10 seconds, or sooner once one is destroyed.
        private static readonly List<Canvas> hfCanvases = new List<Canvas>();
        /// <summary>
        /// Starts far in the past so the first HfCanvases call always rebuilds the list.
        /// </summary>
        private static float hfCanvasAt = -999f;
        // kept across passes: each sweep reuses these lists instead of
        // allocating fresh ones (they grow to the working-set size once)
        private static readonly List<Image> deadI = new List<Image>();
        /// <summary>
        /// Shared by SweepAll and PruneType for collecting dead label keys before removing them,
        /// since a dictionary cannot be changed while it is enumerated.
        /// </summary>
        private static readonly List<TMP_Text> deadT = new List<TMP_Text>();
        /// <summary>
        /// Labels found under one Selectable while gold captions are applied.
        /// </summary>
        private static readonly List<TMP_Text> lblBuf = new List<TMP_Text>();

        // ---------- cached member access ----------
        private static readonly AccessTools.FieldRef<InventoryGrid, List<InventoryElement>> els =
            AccessTools.FieldRefAccess<InventoryGrid, List<InventoryElement>>("m_elements");
        /// <summary>
        /// Writable reference to GuiBar's private m_originalColor. Polish points it at the amber
        /// color, and Unpolish writes the recorded value back before calling ResetColor.
        /// </summary>
        private static readonly AccessTools.FieldRef<GuiBar, Color> barOrig =
            AccessTools.FieldRefAccess<GuiBar, Color>("m_originalColor");
        /// <summary>
        /// Original m_originalColor of each durability bar that Polish recolored.
        /// </summary>
        private static readonly Dictionary<GuiBar, Color> barCols = new Dictionary<GuiBar, Color>();
        /// <summary>
        /// Original color of every graphic changed through Tint, such as slot quality, count and
        /// equipped markers and recipe-row accents.
        /// </summary>
        private static readonly Dictionary<Graphic, Color> cellCols = new Dictionary<Graphic, Color>();
        /// <summary>
        /// HF_Hover selector frames added to inventory slots by Polish.
        /// </summary>
        private static readonly List<GameObject> hovers = new List<GameObject>();
        /// <summary>
        /// Accent colors for slot durability, quality, stack count and the equipped marker;
        /// EquipCol is the amber tone at 0.7 alpha.
        /// </summary>
        internal static readonly Color DurCol = UI.Theme.Amber;
        internal static readonly Color QualCol = UI.Theme.Gold;
        internal static readonly Color CountCol = new Color(1f, 0.95f, 0.84f, 1f);
        internal static readonly Color EquipCol = new Color(UI.Theme.Amber.r, UI.Theme.Amber.g, UI.Theme.Amber.b, 0.7f);

        // ---------- options ----------
        private static Core.ModOption<bool> Labels, Bold;
        /// <summary>
        /// Typography options; TypoDefault treats them as neutral when both fonts are Default, all
        /// scales are about 1, bold is off and there is no effect.
        /// </summary>
        private static Core.ModOption<FontChoice> BodyFont, HeaderFont;
        private static Core.ModOption<float> Scale, HeaderScale, BodyScale;
        private static Core.ModOption<TextEffect> Effect;

        /// <summary>
        /// Font() reads the variant from the name: members ending in "Bold" ask for a bold asset,
        /// and the rest of the name picks the family.
        /// </summary>
        public enum FontChoice { Default, Norse, NorseBold, AveriaSerif, AveriaSerifBold, AveriaSans, AveriaSansBold, Prociono }
        public enum TextEffect { None, Outline, Shadow }

        /// <summary>
        /// Registers the options and wires their change handlers; Pref is set from Enabled first,
        /// before any option is bound.
        /// </summary>
        protected override void BindOptions()
        {
            // Pref is seeded from the saved switch before any window builds, so Ixrilio
            // windows match from the first frame.
            UI.Gilded.Pref = Enabled.Value;
            Labels = Core.Options.Bind(Name, "GoldLabels", true, "Button and tab captions in gold");
            BodyFont = Core.Options.Bind(Name, "BodyFont", FontChoice.Default, "Font for body, tooltip and list text (Default keeps the game's)");
            HeaderFont = Core.Options.Bind(Name, "HeaderFont", FontChoice.Default, "Font for titles and headers (Default keeps the game's Norse)");
            // The three scale options range from 0.7 to 1.6, and ApplyType multiplies them
            // together.
            Scale = Core.Options.Bind(Name, "TextScale", 1f, "Overall text size", false, 0.7f, 1.6f);
            HeaderScale = Core.Options.Bind(Name, "HeaderScale", 1f, "Extra size for titles and headers", false, 0.7f, 1.6f);
            BodyScale = Core.Options.Bind(Name, "BodyScale", 1f, "Extra size for body and tooltip text", false, 0.7f, 1.6f);
            Bold = Core.Options.Bind(Name, "BoldText", false, "Bold text everywhere");
            Effect = Core.Options.Bind(Name, "TextEffect", TextEffect.None, "Outline or drop shadow behind text for readability");
            // Gold labels change color only, so a generation bump is enough for the next inventory
            // Show to re-skin them; turning them off puts the recorded colors back.
            Labels.Changed += delegate
            {
                // Gold labels change only colors, so bumping the generation is enough for the next
                // inventory Show to re-run SkinTree and apply them.
                skinGen++;
                // Switching labels off writes each recorded caption color back and forgets them,
                // so a later switch-on records fresh originals.
                if (!Labels.Value)
                {
                    foreach (var kv in texts)
                        if (kv.Key != null) kv.Key.color = kv.Value;
                    texts.Clear();
                }
            };
            // Every typography option routes through Retype, which either re-applies from the
            // recorded originals or restores them.
            BodyFont.Changed += delegate { Retype(); }; HeaderFont.Changed += delegate { Retype(); };
            Scale.Changed += delegate { Retype(); }; HeaderScale.Changed += delegate { Retype(); }; BodyScale.Changed += delegate { Retype(); };
            Bold.Changed += delegate { Retype(); }; Effect.Changed += delegate { Retype(); };
        }

        // Cheap stamp of the inventory window: same gui, same skin generation
        // and same image count means there is nothing new to skin.
        private static bool InvChanged(InventoryGui gui)
        {
            // Counts every Image under the window, inactive ones included, and reuses imgBuf so
            // the check allocates no new list.
            gui.gameObject.GetComponentsInChildren<Image>(true, imgBuf);
            int count = imgBuf.Count;
            imgBuf.Clear();
            int id = gui.GetInstanceID();
            // A change is reported if any one of the three parts differs. For example, opening a
            // container adds its slot images, the count changes, and the full SkinTree pass runs.
            if (id == invStampGui && skinGen == invStampGen && count == invStampCount) return false;
            invStampGui = id;
            invStampGen = skinGen;
            invStampCount = count;
            return true;
        }

        protected override void OnEnable()
        {
            // `on` must be set before SweepAll, which returns immediately while it is false.
            on = true;
            skinGen++;
            UI.Gilded.Pref = true;
            UI.Theme.ResetSprites();
            SweepAll();
        }

        protected override void OnDisable()
        {
            // The flag is cleared before anything is reverted, so postfixes that fire from here on
            // leave the screens alone.
            on = false;
            skinGen++;
            UI.Gilded.Pref = false;
            UI.Theme.ResetSprites();
            RestoreAll();
            RemoveVanillaButtonFx();
            // Dropping the judgement cache makes the next enable look at every image again instead
            // of trusting old verdicts.
            skipCache.Clear();
        }

        /// <summary>
        /// Returns true for images the skin must not touch. Only sliced or tiled sprites with a
        /// nonzero border qualify, and the module's own HF_ sprites and anything under an HF_
        /// parent are excluded, as are masks and names matching skipNames.
        /// </summary>
        private static bool Skip(Image img)
        {
            if (img == null || img.sprite == null) return true;
            if (img.type == Image.Type.Filled) return true;
            if (img.type != Image.Type.Sliced && img.type != Image.Type.Tiled) return true;
            // A sprite whose four borders are all zero has sqrMagnitude 0, so it has no frame to
            // nine-slice and is treated as a plain picture.
            if (img.sprite.border.sqrMagnitude < 1f) return true;
            if (img.sprite.name.StartsWith("HF_")) return true;
            if (img.GetComponent<Mask>() != null) return true;
            string n = img.gameObject.name.ToLowerInvariant();
            foreach (string s in skipNames)
                if (n.Contains(s)) return true;
            for (Transform p = img.transform; p != null; p = p.parent)
                if (p.name.StartsWith("HF_")) return true;
            Rect r = img.rectTransform.rect;
            // Rejected only when both sides exceed 900. A 1920x1080 backdrop has a smaller side of
            // 1080 and is skipped, while a 1920x40 strip (smaller side 40) continues.
            if (Mathf.Min(Mathf.Abs(r.width), Mathf.Abs(r.height)) > 900f) return true;
            if (img.transform.childCount == 0 && img.transform.GetSiblingIndex() != 0) return true;
            return false;
        }

        /// <summary>
        /// Swaps one image to Gilded art sized by its smaller side: 120 or more takes a frame, 56
        /// to 120 an inset, and smaller a small inset. forceSlot, used for inventory cells,
        /// bypasses the cache and never picks the large frame.
        /// </summary>
        private static void SkinImage(Image img, bool forceSlot = false)
        {
            if (img == null) return;
            Sprite cached;
            // Cache hit: the image still shows the sprite it had when last judged, so neither Skip
            // nor the swap needs to run again.
            if (!forceSlot && skipCache.TryGetValue(img, out cached) && cached == img.sprite) return;
            if (Skip(img))
            {
                if (!forceSlot) skipCache[img] = img.sprite;
                return;
            }
            // The original is stored only on first contact, so a second swap never records Gilded
            // art as the game's look.
            if (!imgs.ContainsKey(img))
                imgs[img] = new Orig { S = img.sprite, T = img.type, C = img.color, Ppu = img.pixelsPerUnitMultiplier, Fill = img.fillCenter };
            Rect r = img.rectTransform.rect;
            float side = Mathf.Min(Mathf.Abs(r.width), Mathf.Abs(r.height));
            Sprite art;
            // Example: a 64x64 slot has side 64 and takes the Inset art. With forceSlot, a 130x130
            // cell also gets Inset, because the first branch is skipped.
            if (!forceSlot && side >= 120f) art = UI.Gilded.Frame3 ?? UI.Gilded.FrameSmall;
            else if (side >= 56f) art = UI.Gilded.Inset ?? UI.Gilded.SlotMid;
            else art = UI.Gilded.InsetSmall ?? UI.Gilded.SlotSmall;
            if (art == null) return;
            if (img.sprite == art)
            {
                if (!forceSlot) skipCache[img] = art;
                return;
            }
            if (!forceSlot) skipCache[img] = art;
            img.sprite = art;
            img.type = Image.Type.Sliced;
            img.fillCenter = true;
            img.pixelsPerUnitMultiplier = 1f;
            // The tint is white so the Gilded sprite shows its own colors. Alpha is kept at least
            // 0.85: an original alpha of 0.5 becomes 0.85, while 1 stays 1.
            img.color = new Color(1f, 1f, 1f, Mathf.Max(0.85f, imgs[img].C.a));
            swapped++;
        }

        // one soft hover wash per game button. Buttons Ixrilio builds,
        // inventory slots and the drop button keep their own hover.
        private static void VanillaButtonFx(GameObject root)
        {
            // Adds one faint hover wash to each game button under root. Buttons that already carry
            // ButtonFx or HoverAlpha are passed over, so calling this again on the same tree adds
            // nothing new.
            root.GetComponentsInChildren<UnityEngine.UI.Button>(true, btnBuf);
            foreach (var b in btnBuf)
            {
                try
                {
                    if (b == null || b.GetComponent<UI.ButtonFx>() != null || b.GetComponent<UI.HoverAlpha>() != null) continue;
                    bool ours = false;
                    // Buttons under HF_ or Ixrilio parents belong to Ixrilio windows,
                    // which keep their own hover.
                    for (Transform p = b.transform; p != null; p = p.parent) if (p.name.StartsWith("HF_") || p.name.StartsWith("Ixrilio")) { ours = true; break; }
                    // Inventory grid slots are excluded here because Polish gives them their own
                    // HF_Hover frame.
                    if (ours || b.GetComponentInParent<InventoryGrid>() != null) continue;
                    if (InventoryGui.instance != null && b == InventoryGui.instance.m_dropButton) continue;
                    var sz = ((RectTransform)b.transform).rect;
                    if (Mathf.Min(Mathf.Abs(sz.width), Mathf.Abs(sz.height)) > 900f) continue;
                    // The wash is named HF_BtnGlow, so Skip's ancestor test and the gold-label
                    // loop pass it over on later sweeps.
                    var wash = UI.Theme.Fill("HF_BtnGlow", b.transform, 2f);
                    // Marked to ignore layout, so a layout group on the button does not reposition
                    // or resize it.
                    wash.gameObject.AddComponent<LayoutElement>().ignoreLayout = true;
                    wash.SetSiblingIndex(WashIndex(b, wash));
                    // The wash starts fully transparent. The HoverAlpha added to the button,
                    // capped at 0.14, is what makes it visible.
                    var gi = UI.Theme.Img(wash, UI.Theme.White, new Color(UI.Theme.GoldHi.r, UI.Theme.GoldHi.g, UI.Theme.GoldHi.b, 0f), false, false);
                    // It must not catch raycasts, or it would take the button's clicks.
                    gi.raycastTarget = false;
                    var ha = UI.HoverAlpha.Add(b.gameObject, gi); ha.Max = 0.14f; ha.Gate = b;
                    vGlows.Add(wash.gameObject);
                }
                catch (Exception ex) { if (missingLogged.Add("vbtn")) Plugin.Log.LogWarning("[Gilded UI] button hover skipped: " + ex.Message); }
            }
            btnBuf.Clear();
        }

        // Sibling index for a hover wash: inside the button, above its
        // background art but BELOW the label and icon, so the wash reads as
        // background and never washes the text out.
        private static int WashIndex(UnityEngine.UI.Button b, Transform wash)
        {
            // When the target graphic is the button's own object, or is not a direct child of it,
            // the wash goes to index 0 at the very bottom.
            Transform content = b.targetGraphic != null ? b.targetGraphic.transform : null;
            if (content == null || content == b.transform || content.parent != b.transform)
                return 0;
            // Scans children up to and including the target graphic. The first other child with
            // text or an image is returned, so the wash lands just beneath it. Example: children
            // [Bg (target) 0, Label 1]: top is 1, only index 0 is scanned and it is the target, so
            // 1 is returned and the wash sits between Bg and Label.
            int top = content.GetSiblingIndex() + 1;
            for (int i = 0; i < b.transform.childCount && i < top; i++)
            {
                Transform c = b.transform.GetChild(i);
                if (c == wash.transform || c == content) continue;
                if (c.GetComponentInChildren<TMP_Text>(true) != null
                    || c.GetComponentInChildren<Text>(true) != null
                    || c.GetComponent<Image>() != null)
                    return i;
            }
            return top;
        }

        private static void PruneGlows()
        {
            // Destroyed GameObjects compare equal to null under Unity's overloaded ==, so this
            // drops washes whose rows were destroyed.
            vGlows.RemoveAll(delegate (GameObject g) { return g == null; });
        }

        private static void RemoveVanillaButtonFx()
        {
            foreach (var g in vGlows)
                if (g != null)
                {
                    // The wash's parent is the button that carries the HoverAlpha, so that
                    // component is destroyed along with the wash.
                    var ha = g.transform.parent != null ? g.transform.parent.GetComponent<UI.HoverAlpha>() : null;
                    if (ha != null) UnityEngine.Object.Destroy(ha);
                    UnityEngine.Object.Destroy(g);
                }
            vGlows.Clear();
        }

        // Applies the typography options to every label under a root; a
        // label whose signature already matches the current options is left alone
        private static void TypeTree(GameObject root)
        {
            // Applies typography under root. Labels are recorded on first sight and then
            // re-applied only when their stored signature differs from Sig().
            if (!GildedUIModule.on || root == null) return;
            // With every option neutral and nothing recorded, there is nothing to apply and
            // nothing to undo.
            if (TypoDefault && typo.Count == 0) return;
            string sig = Sig();
            root.GetComponentsInChildren<TMP_Text>(true, txtBuf);
            foreach (var t in txtBuf)
            {
                if (t == null) continue;
                try
                {
                    string done;
                    if (typoSig.TryGetValue(t, out done) && done == sig) continue;
                    TOrig o;
                    if (!typo.TryGetValue(t, out o))
                    {
                        // While options are neutral, labels never recorded are left untouched.
                        // Recorded ones still go through ApplyType, which with neutral values
                        // writes their originals back.
                        if (TypoDefault) continue;
                        o = new TOrig { F = t.font, M = t.fontSharedMaterial, Size = t.fontSize, Min = t.fontSizeMin, Max = t.fontSizeMax, Style = t.fontStyle };
                        // A label counts as a header if its font name contains "norse" or its size
                        // is at least 24. For example, a 28-point body-font title is treated as a
                        // header.
                        o.Header = (o.F != null && o.F.name.ToLowerInvariant().Contains("norse")) || o.Size >= 24f;
                        typo[t] = o;
                    }
                    ApplyType(t, o);
                    typoSig[t] = sig;
                }
                catch { }
            }
            txtBuf.Clear();
        }

        // ---------- pass behavior ----------

        private static void SkinTree(GameObject root, string what)
        {
            // Full skin pass over one subtree: images, then typography, then hover washes for some
            // windows, then gold captions.
            if (!on) return;
            if (root == null)
            {
                // A missing root is logged once per label, then skipped on later passes without
                // another message.
                if (missingLogged.Add(what)) Plugin.Log.LogInfo("[Gilded UI] " + what + " not found, skipped");
                return;
            }
            root.GetComponentsInChildren<Image>(true, imgBuf);
            foreach (var img in imgBuf)
            {
                try { SkinImage(img); }
                catch { }
            }
            imgBuf.Clear();
            TypeTree(root);
            // Only the trader, pause menu and inventory passes get hover washes; the HUD, minimap,
            // status-effect and tooltip passes do not.
            if (what == "trader" || what == "pause menu" || what.StartsWith("inventory"))
            {
                PruneGlows();
                VanillaButtonFx(root);
            }
            if (Labels.Value)
            {
                // Every TMP label under any Selectable becomes gold, inactive ones included,
                // except labels named with the HF_ prefix.
                root.GetComponentsInChildren<Selectable>(true, selBuf);
                foreach (var s in selBuf)
                {
                    s.GetComponentsInChildren<TMP_Text>(true, lblBuf);
                    foreach (var t in lblBuf)
                    {
                        if (t == null || t.name.StartsWith("HF_")) continue;
                        if (!texts.ContainsKey(t)) texts[t] = t.color;
                        // The label's own alpha is kept, so faded or hidden captions stay faded.
                        t.color = new Color(UI.Gilded.Gold.r, UI.Gilded.Gold.g, UI.Gilded.Gold.b, t.color.a);
                    }
                    lblBuf.Clear();
                }
                selBuf.Clear();
            }
        }

        private static List<Canvas> HfCanvases()
        {
            // The list is rebuilt when it is more than 10 seconds old or any cached canvas has
            // been destroyed, because the whole-scene search below is expensive.
            bool stale = Time.unscaledTime - hfCanvasAt > 10f;
            if (!stale)
                foreach (var c in hfCanvases)
                    if (c == null) { stale = true; break; }
            if (stale)
            {
                hfCanvasAt = Time.unscaledTime;
                hfCanvases.Clear();
                // Only root canvases whose names start with HF_ are kept.
                foreach (var c in UnityEngine.Object.FindObjectsByType<Canvas>(FindObjectsSortMode.None))
                    if (c != null && c.isRootCanvas && c.name.StartsWith("HF_")) hfCanvases.Add(c);
            }
            return hfCanvases;
        }

        /// <summary>
        /// One complete pass over every known game screen and the Ixrilio canvases. It is called on
        /// enable and by Retype when options are not neutral.
        /// </summary>
        private static void SweepAll()
        {
            if (!on) return;
            // The swap count before the pass, so the log below reports only this pass's swaps.
            int swappedBefore = swapped;
            if (InventoryGui.instance != null) SkinTree(InventoryGui.instance.gameObject, "inventory/crafting/container");
            if (global::Hud.instance != null) SkinTree(global::Hud.instance.m_rootObject, "HUD");
            if (Minimap.instance != null) SkinTree(Minimap.instance.m_smallRoot, "minimap");
            if (StoreGui.instance != null) SkinTree(StoreGui.instance.m_rootPanel, "trader");
            if (Menu.instance != null) SkinTree(Menu.instance.gameObject, "pause menu");
            try
            {
                // Ixrilio canvases receive typography only and never Gilded sprites.
                foreach (var hf in HfCanvases()) if (hf != null) TypeTree(hf.gameObject);
            }
            catch { }
            // once the record has grown, every 16th pass drops destroyed
            // images and labels from the memories
            if (imgs.Count > 256 && ((pruneTick += 1) % 16) == 0)
            {
                deadI.Clear();
                foreach (var k in imgs.Keys)
                    if (k == null) deadI.Add(k);
                foreach (var k in deadI) imgs.Remove(k);
                deadT.Clear();
                foreach (var k in texts.Keys)
                    if (k == null) deadT.Add(k);
                foreach (var k in deadT) texts.Remove(k);
                // deadI is reused for the skip cache once the image record has been cleaned.
                deadI.Clear();
                foreach (var k in skipCache.Keys)
                    if (k == null) deadI.Add(k);
                foreach (var k in deadI) skipCache.Remove(k);
            }
            int now = swapped - swappedBefore;
            // Small batches of four or fewer swaps are not logged.
            if (now > 4) Plugin.Log.LogInfo("[Gilded UI] restyled " + now + " image(s) (" + imgs.Count + " on record)");
        }

        // ---------- typography ----------
        // Walks each canvas's TMP labels once, remembering the game's own
        // font, size, material and style. Re-applications are computed from
        // the ORIGINAL values, so changing an option never compounds.
        private struct TOrig { public TMP_FontAsset F; public Material M; public float Size; public float Min; public float Max; public FontStyles Style; public bool Header; }
        /// <summary>
        /// The game's font values per label, recorded once. Every ApplyType starts from these, so
        /// scales never multiply onto an already scaled size.
        /// </summary>
        private static readonly Dictionary<TMP_Text, TOrig> typo = new Dictionary<TMP_Text, TOrig>();
        /// <summary>
        /// Options signature last applied to each label; a matching entry means the label is
        /// already current.
        /// </summary>
        private static readonly Dictionary<TMP_Text, string> typoSig = new Dictionary<TMP_Text, string>();
        /// <summary>
        /// Resolved font per choice. A miss is stored as null too.
        /// </summary>
        private static readonly Dictionary<FontChoice, TMP_FontAsset> fontCache = new Dictionary<FontChoice, TMP_FontAsset>();

        /// <summary>
        /// True when every typography option is at its neutral value; the floats are compared
        /// approximately.
        /// </summary>
        private static bool TypoDefault
        {
            get { return BodyFont.Value == FontChoice.Default && HeaderFont.Value == FontChoice.Default
                    && Mathf.Approximately(Scale.Value, 1f) && Mathf.Approximately(HeaderScale.Value, 1f)
                    && Mathf.Approximately(BodyScale.Value, 1f) && !Bold.Value && Effect.Value == TextEffect.None; }
        }

        /// <summary>
        /// Finds a loaded TMP font asset for a choice. Default returns null, which means keep the
        /// game's font.
        /// </summary>
        private static TMP_FontAsset Font(FontChoice c)
        {
            if (c == FontChoice.Default) return null;
            TMP_FontAsset hit;
            // A cached asset is reused only while UI.Theme.Usable still accepts it; otherwise the
            // search runs again.
            if (fontCache.TryGetValue(c, out hit) && UI.Theme.Usable(hit)) return hit;

            TMP_FontAsset[] all;
            // Searches every loaded TMP font asset, not only those used by the scene. A failing
            // search keeps the game's font.
            try { all = Resources.FindObjectsOfTypeAll<TMP_FontAsset>(); }
            catch { return null; }
            // The names of usable fonts are logged once per session to show what the choices can
            // match.
            if (!fontsLogged)
            {
                fontsLogged = true;
                Plugin.Log.LogInfo("[Gilded UI] fonts available: "
                    + string.Join(", ", System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Distinct(
                        System.Linq.Enumerable.Select(System.Linq.Enumerable.Where(all, UI.Theme.Usable), delegate (TMP_FontAsset x) { return x.name; })))));
            }
            bool bold = c.ToString().EndsWith("Bold");
            string family;
            switch (c)
            {
                case FontChoice.Norse: case FontChoice.NorseBold: family = "norse"; break;
                case FontChoice.AveriaSerif: case FontChoice.AveriaSerifBold: family = "averiaserif"; break;
                case FontChoice.AveriaSans: case FontChoice.AveriaSansBold: family = "averiasans"; break;
                default: family = "prociono"; break;
            }
            // Names are lowercased with hyphens and spaces removed, and must contain the family
            // and agree on "bold". For example, "Averia Serif-Bold" becomes "averiaserifbold",
            // which matches AveriaSerifBold but not AveriaSerif.
            TMP_FontAsset found = System.Linq.Enumerable.FirstOrDefault(System.Linq.Enumerable.Where(all, UI.Theme.Usable), delegate (TMP_FontAsset x)
            {
                string fn = x.name.ToLowerInvariant().Replace("-", "").Replace(" ", "");
                return fn.Contains(family) && fn.Contains("bold") == bold;
            });
            // The fallback drops the weight test and accepts any asset of the family.
            if (found == null)
                found = System.Linq.Enumerable.FirstOrDefault(System.Linq.Enumerable.Where(all, UI.Theme.Usable), delegate (TMP_FontAsset x)
                { return x.name.ToLowerInvariant().Replace("-", "").Contains(family); });
            hit = found;
            if (hit == null && missingLogged.Add("font " + c))
                Plugin.Log.LogInfo("[Gilded UI] font " + c + " isn't loaded in this game; the game's font is kept");
            // A null result is cached as well as a found one, and the missing font is reported
            // only once.
            fontCache[c] = hit;
            return hit;
        }

        private static string Sig()
        {
            // Example signature: "Default|Norse|1.2|1|1|False|Outline". Any option change produces
            // a different string and so re-applies every label.
            return BodyFont.Value.ToString() + "|" + HeaderFont.Value + "|" + Scale.Value + "|" + HeaderScale.Value
                + "|" + BodyScale.Value + "|" + Bold.Value + "|" + Effect.Value;
        }

        internal static void TypeNow(GameObject root)
        {
            // Prunes dead label entries, then types one root. It does nothing while the module is
            // off, and all errors are swallowed.
            try { if (on && root != null) { PruneType(); TypeTree(root); } }
            catch { }
        }

        // drops destroyed labels from the typography and color memories,
        // at most every ten seconds
        private static void PruneType()
        {
            // Runs at most once every 10 seconds of unscaled time.
            if (Time.unscaledTime < pruneAt) return;
            pruneAt = Time.unscaledTime + 10f;
            deadT.Clear();
            foreach (var k in typoSig.Keys) if (k == null) deadT.Add(k);
            foreach (var k in deadT) typoSig.Remove(k);
            deadT.Clear();
            foreach (var k in typo.Keys) if (k == null) deadT.Add(k);
            foreach (var k in deadT) typo.Remove(k);
            deadT.Clear();
            foreach (var k in texts.Keys) if (k == null) deadT.Add(k);
            foreach (var k in deadT) texts.Remove(k);
            deadT.Clear();
        }

        private static void ApplyType(TMP_Text t, TOrig o)
        {
            // Headers and body text each take their own font choice.
            TMP_FontAsset chosen = Font(o.Header ? HeaderFont.Value : BodyFont.Value);
            // Four cases. A different chosen font brings its material. No choice with a changed
            // font restores the original font and material. No choice with the same font restores
            // only the original material. The same chosen font resets to its base material. Every
            // case resets the material, so the effect below is built on the base and does not
            // stack.
            if (chosen != null && t.font != chosen) { t.font = chosen; t.fontSharedMaterial = chosen.material; }
            else if (chosen == null && t.font != o.F) { t.font = o.F; t.fontSharedMaterial = o.M; }
            else if (chosen == null) { t.fontSharedMaterial = o.M; }
            else t.fontSharedMaterial = chosen.material;

            // Example: Scale 1.2 with HeaderScale 1.25 gives 1.5, so a 20-point header becomes 30.
            // Min and max are scaled too so auto-sizing keeps its range.
            float s = Scale.Value * (o.Header ? HeaderScale.Value : BodyScale.Value);
            t.fontSize = o.Size * s; t.fontSizeMin = o.Min * s; t.fontSizeMax = o.Max * s;
            // Bold is added to the original style, so switching it off brings back the game's
            // style exactly.
            t.fontStyle = Bold.Value ? (o.Style | FontStyles.Bold) : o.Style;

            // The outline or shadow material is derived from the material just set.
            if (Effect.Value == TextEffect.Outline) t.fontSharedMaterial = UI.Theme.OutlinePreset(t.fontSharedMaterial, 0.18f, new Color32(0, 0, 0, 230));
            else if (Effect.Value == TextEffect.Shadow) t.fontSharedMaterial = UI.Theme.UnderlayPreset(t.fontSharedMaterial, new Color(0, 0, 0, 0.85f), 0.6f, -0.6f, 0.25f, 0);
        }

        /// <summary>
        /// Writes every recorded original back and forgets them all, so the next non-neutral pass
        /// records fresh values.
        /// </summary>
        private static void RestoreType()
        {
            foreach (var kv in typo)
            {
                var t = kv.Key; if (t == null) continue;
                var o = kv.Value;
                try { t.font = o.F; t.fontSharedMaterial = o.M; t.fontSize = o.Size; t.fontSizeMin = o.Min; t.fontSizeMax = o.Max; t.fontStyle = o.Style; }
                catch { }
            }
            typo.Clear(); typoSig.Clear();
        }

        private static void Retype()
        {
            // The generation bump lets the next inventory Show re-run its pass under the new
            // options.
            skinGen++;
            // settings page previews render Ixrilio text, so they follow
            // the font, scale and effect options like everything else
            UI.SettingsPanel.TextChanged();
            if (!on) return;
            // Clearing the signatures forces every recorded label to be re-applied on the next
            // pass.
            typoSig.Clear();
            // Neutral options undo the typography entirely; any other combination is re-applied
            // through a full sweep.
            if (TypoDefault) RestoreType(); else { SweepAll(); }
        }

        private static void RestoreAll()
        {
            // Puts every recorded image back to its original sprite, type, color, pixels-per-unit
            // and fill-center, then restores caption colors.
            foreach (var kv in imgs)
            {
                var img = kv.Key; if (img == null) continue;
                var o = kv.Value;
                img.sprite = o.S; img.type = o.T; img.color = o.C;
                img.pixelsPerUnitMultiplier = o.Ppu; img.fillCenter = o.Fill;
            }
            foreach (var kv in texts)
                if (kv.Key != null) kv.Key.color = kv.Value;
            imgs.Clear(); texts.Clear();
            swapped = 0;
            // Slot polish and fonts are undone after the images and colors.
            Unpolish();
            // restores the game's fonts and sizes
            RestoreType();
        }

        private static void Tint(Graphic g, Color c)
        {
            if (g == null) return;
            // Only the first color seen is recorded, so tinting the same graphic twice still
            // restores the game's color.
            if (!cellCols.ContainsKey(g)) cellCols[g] = g.color;
            g.color = c;
        }

        /// <summary>
        /// Adds one inventory cell's hover frame, amber durability bar and gold quality, count and
        /// equipped tints. A failure skips the cell and is logged once.
        /// </summary>
        private static void Polish(InventoryElement e)
        {
            try
            {
                // hover glow: a lit selector frame over the slot's icon, hidden at
                // rest and faded in on hover
                if (e.transform.Find("HF_Hover") == null
                    && UI.Gilded.SlotHover3 != null)
                {
                    var rt = UI.Theme.Fill("HF_Hover", e.transform, 0f);
                    var ig = UI.Theme.Img(rt, UI.Gilded.SlotHover3, Color.white, false, false);
                    UI.Gilded.Fit(ig, UI.Gilded.SlotHover3, 11f);
                    ig.raycastTarget = false; ig.color = new Color(1f, 1f, 1f, 0f);
                    // The frame goes directly above the icon, so it draws over the item picture.
                    if (e.m_icon != null) rt.SetSiblingIndex(e.m_icon.transform.GetSiblingIndex() + 1);
                    // The frame starts transparent; the HoverAlpha on the cell fades it in.
                    UI.HoverAlpha.Add(e.gameObject, ig);
                    hovers.Add(rt.gameObject);
                }

                // Each bar is recolored once; its original m_originalColor is kept in barCols.
                if (e.m_durability != null && !barCols.ContainsKey(e.m_durability))
                {
                    barCols[e.m_durability] = barOrig(e.m_durability); barOrig(e.m_durability) = DurCol;
                    // the durability bar isn't refreshed every frame, so recolor
                    // its fill immediately rather than waiting for that refresh
                    if (e.m_durability.m_bar != null)
                    {
                        Image f = e.m_durability.m_bar.GetComponent<Image>();
                        // A fill that is currently pure red keeps its color.
                        if (f != null && f.color != Color.red) f.color = DurCol;
                    }
                }
                Tint(e.m_quality, QualCol);
                Tint(e.m_amount, CountCol);
                Tint(e.m_equiped, EquipCol);
            }
            catch (Exception ex) { if (missingLogged.Add("polish")) Plugin.Log.LogWarning("[Gilded UI] cell polish skipped: " + ex.Message); }
        }

        private static void Unpolish()
        {
            foreach (var kv in barCols)
                if (kv.Key != null) { barOrig(kv.Key) = kv.Value; kv.Key.ResetColor(); }
            foreach (var kv in cellCols)
                if (kv.Key != null) kv.Key.color = kv.Value;
            foreach (var h in hovers)
                if (h != null)
                {
                    var ha = h.transform.parent != null ? h.transform.parent.GetComponent<UI.HoverAlpha>() : null;
                    if (ha != null) UnityEngine.Object.Destroy(ha);
                    UnityEngine.Object.Destroy(h);
                }
            barCols.Clear(); cellCols.Clear(); hovers.Clear();
            // Clearing the seen counts makes Grid polish every grid again after the module is
            // turned back on.
            GildedUIModule.Patches.ResetSeen();
        }

        // ------------------------------------------------------------------
        // Harmony hooks (inert unless the module is on)
        // ------------------------------------------------------------------
        [HarmonyPatch]
        static class Patches
        {
            /// <summary>
            /// Element count each grid had when it was last polished.
            /// </summary>
            static readonly Dictionary<InventoryGrid, int> seen = new Dictionary<InventoryGrid, int>();
            /// <summary>
            /// Reference to UITooltip's private static m_tooltip, the tooltip object currently
            /// shown.
            /// </summary>
            static readonly AccessTools.FieldRef<GameObject> tipRef =
                AccessTools.StaticFieldRefAccess<GameObject>(AccessTools.Field(typeof(UITooltip), "m_tooltip"));
            /// <summary>
            /// Phase of the HudTick round robin; it cycles 1, 2, 0.
            /// </summary>
            static int sweepPhase;

            // Skin only what changed: a window the player toggles closed and
            // open again costs one stamp check instead of a full pass.
            [HarmonyPostfix]
            [HarmonyPatch(typeof(InventoryGui), "Show")]
            static void Inv()
            {
                // The full SkinTree runs only when InvChanged finds a new window, a new skin
                // generation or a different image count.
                try { if (GildedUIModule.on && InventoryGui.instance != null && InvChanged(InventoryGui.instance)) SkinTree(InventoryGui.instance.gameObject, "inventory/crafting/container"); }
                catch (Exception e) { Plugin.Log.LogWarning("[Gilded UI] " + e.Message); }
            }

            // trader rows are rebuilt per visit, so their buttons get the
            // hover wash after every rebuild
            [HarmonyPostfix]
            [HarmonyPatch(typeof(StoreGui), "FillList")]
            static void StoreList(StoreGui __instance)
            {
                if (!GildedUIModule.on) return;
                // Washes from the destroyed previous rows are pruned before the fresh rows get
                // theirs.
                try { if (__instance.m_listRoot != null) { GildedUIModule.PruneGlows(); GildedUIModule.VanillaButtonFx(__instance.m_listRoot.gameObject); } }
                catch { }
            }

            [HarmonyPostfix]
            [HarmonyPatch(typeof(StoreGui), "Show")]
            static void Store(StoreGui __instance)
            {
                // SkinTree checks `on` itself, so this returns early while the module is off.
                try { SkinTree(__instance.m_rootPanel, "trader"); }
                catch { }
            }

            [HarmonyPostfix]
            [HarmonyPatch(typeof(Menu), "Show")]
            static void Pause()
            {
                // The pause menu is re-skinned on each Show; the cache keeps repeat visits cheap.
                try { if (Menu.instance != null) SkinTree(Menu.instance.gameObject, "pause menu"); }
                catch { }
            }

            internal static void ResetSeen() { seen.Clear(); }

            // slot frames and the hover glow are applied once per grid layout;
            // a grid is polished again only when its element count changes
            [HarmonyPostfix]
            [HarmonyPatch(typeof(InventoryGrid), "UpdateGui")]
            static void Grid(InventoryGrid __instance)
            {
                // Skips the pass while the module is off.
                if (!GildedUIModule.on) return;
                try
                {
                    List<InventoryElement> el = els(__instance);
                    if (el == null) return;
                    int n;
                    // Example: a grid of 32 elements polished earlier returns here on each later
                    // UpdateGui that still has 32; growing to 40 polishes all 40 again. Polish
                    // skips cells that already have a frame, and Tint keeps the first original
                    // color.
                    if (seen.TryGetValue(__instance, out n) && n == el.Count) return;
                    seen[__instance] = el.Count;
                    foreach (var e in el)
                    {
                        if (e == null) continue;
                        Image bi = e.GetComponent<Image>();
                        // Cell backgrounds are forced into slot art regardless of their size or
                        // the skip cache.
                        if (bi != null) SkinImage(bi, true);
                        Polish(e);
                    }
                }
                catch { }
            }

            // the recipe list destroys its rows on refresh; forget their washes
            [HarmonyPostfix]
            [HarmonyPatch(typeof(InventoryGui), "UpdateRecipeList")]
            static void RecipeListPrune()
            {
                // Drops the washes of the rows this refresh destroyed.
                if (GildedUIModule.on) GildedUIModule.PruneGlows();
            }

            // each recipe row added to the list gets the hover wash and gold accents
            [HarmonyPostfix]
            [HarmonyPatch(typeof(InventoryGui), "AddRecipeToList")]
            static void RecipeRow(InventoryGui __instance)
            {
                if (!GildedUIModule.on) return;
                try
                {
                    var root = __instance.m_recipeListRoot;
                    if (root == null || root.childCount == 0) return;
                    // The row just added is taken to be the last child of the list root.
                    var row = root.GetChild(root.childCount - 1);
                    GildedUIModule.VanillaButtonFx(row.gameObject);
                    var sel = row.Find("selected");
                    if (sel != null) { var si = sel.GetComponent<Image>(); if (si != null) GildedUIModule.Tint(si, new Color(1f, 0.74f, 0.3f, 0.85f)); }
                    var qual = row.Find("QualityLevel");
                    if (qual != null) { var q = qual.GetComponent<TMP_Text>(); if (q != null) GildedUIModule.Tint(q, GildedUIModule.QualCol); }
                    var nm = row.Find("name");
                    // Only a name that is exactly white is recolored, so names already tinted by
                    // the game keep their color.
                    if (nm != null) { var t = nm.GetComponent<TMP_Text>(); if (t != null && t.color == Color.white) t.color = GildedUIModule.CountCol; }
                    var dur = row.Find("Durability");
                    var bar = dur != null ? dur.GetComponent<GuiBar>() : null;
                    if (bar != null && bar.m_bar != null) { var f = bar.m_bar.GetComponent<Image>(); if (f != null) f.color = GildedUIModule.DurCol; }
                }
                catch { }
            }

            // tooltip art is skinned as the tooltip appears, except the panel
            // the tooltip styling owns
            [HarmonyPostfix]
            [HarmonyPatch(typeof(UITooltip), "OnHoverStart")]
            static void Tip()
            {
                if (!GildedUIModule.on) return;
                try
                {
                    GameObject tip = tipRef != null ? tipRef() : null;
                    if (tip == null) return;
                    // The panel owned by the tooltip styling is left out; every other image in the
                    // tooltip goes through SkinImage, whose cache makes re-hovering cheap.
                    Image own = Hud.TooltipStyle.OwnedPanel(tip);
                    foreach (var img in tip.GetComponentsInChildren<Image>(true))
                        if (img != own) GildedUIModule.SkinImage(img);
                }
                catch { }
            }

            // buff chips are built at UpdateStatusEffects time; skin the list
            // whenever the number of effects changes
            static int lastSe = -1;
            [HarmonyPostfix]
            [HarmonyPatch(typeof(global::Hud), "UpdateStatusEffects")]
            static void SeIcons(global::Hud __instance, List<StatusEffect> statusEffects)
            {
                // The status-effect list is re-skinned only when the number of effects differs
                // from the last call.
                if (!GildedUIModule.on || statusEffects == null || statusEffects.Count == lastSe) return;
                lastSe = statusEffects.Count;
                try { if (__instance.m_statusEffectListRoot != null) GildedUIModule.SkinTree(__instance.m_statusEffectListRoot.gameObject, "status effects"); }
                catch { }
            }

            // UI swaps happen after HUD creation; a slow occasional re-sweep
            // picks them up. Three separate phases: HUD, minimap, then the
            // Ixrilio canvases' typography.
            [HarmonyPostfix]
            [HarmonyPatch(typeof(global::Hud), "Update")]
            static void HudTick()
            {
                // Returns until the scheduled time, so most frames cost a single comparison.
                if (!GildedUIModule.on || Time.unscaledTime < nextSweep) return;
                nextSweep = Time.unscaledTime + 15f;
                // Cycles 1, 2, 0: HUD, then minimap one second later, then Ixrilio typography
                // one second after that, then a 13 second rest. A full round of three phases takes
                // about 15 seconds, and no single frame carries more than one subtree.
                sweepPhase = (sweepPhase + 1) % 3;
                // Example: phase 1 (HUD) runs, the next runs 1 s later; phase 2 (minimap) runs,
                // the next runs 1 s later; phase 0 (typography) runs, then there is a 13 s rest,
                // about 15 s per round.
                nextSweep = Time.unscaledTime + (sweepPhase == 0 ? 13f : 1f);
                try
                {
                    if (sweepPhase == 1)
                    {
                        if (global::Hud.instance != null) GildedUIModule.SkinTree(global::Hud.instance.m_rootObject, "HUD");
                    }
                    else if (sweepPhase == 2)
                    {
                        if (Minimap.instance != null) GildedUIModule.SkinTree(Minimap.instance.m_smallRoot, "minimap");
                    }
                    else
                    {
                        // Typography is skipped when options are neutral and nothing is recorded,
                        // since there is nothing to apply or undo.
                        if (!TypoDefault || typo.Count != 0)
                            foreach (var hf in HfCanvases()) {
                                if (hf != null) TypeTree(hf.gameObject);
                            }
                    }
                }
                catch { }
            }
        }
    }
}
