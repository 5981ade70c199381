using System;
using System.Collections.Generic;
using HarmonyLib;
using Ixrilio.Core;
using Ixrilio.UI;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Ixrilio.Modules;

// build menu extras: "Can Build" / "Most Used" virtual tabs, optional A-Z ordering, and a 1.0 panel you can
// resize by dragging its corner
public class BuildMenuPlusModule : Module {
    public override string Name => "BuildMenuPlus";
    public override string DisplayName => "Build Menu+";
    public override string Description => "Build menu extras: Can Build and Most Used tabs, optional A-Z sort (client only)";
    public override bool ClientOnly => true;

    internal const int CanBuildTag = 7020, MostUsedTag = 7021;
    internal const int MostUsedMax = 40;
    internal const string Key = "HF_BuildUse"; // character save data

    static ModOption<bool> CanBuildTab, MostUsedTab, SortAZ, ClassicLayout;
    static ModOption<string> PanelSize;
    static bool on;

    // the per-character use counts, kept in sync with the save string - rebuilt when the local character changes
    static readonly Dictionary<string, int> s_use = new Dictionary<string, int>();
    static Player s_loadedFor;

    protected override void BindOptions() {
        CanBuildTab = Options.Bind(Name, nameof(CanBuildTab), true,
            "Build menu tab listing every piece you have the materials and station for right now");
        MostUsedTab = Options.Bind(Name, nameof(MostUsedTab), true,
            "Build menu tab listing the pieces you place most (per character, top " + MostUsedMax + ")");
        SortAZ = Options.Bind(Name, nameof(SortAZ), false,
            "Sort the pieces in every build menu tab A-Z by name (off = the game's order)");
        ClassicLayout = Options.Bind(Name, nameof(ClassicLayout), false,
            "Use the classic (pre-1.0) build window: tabs on top, a 15-wide icon grid that scrolls when a tab has " +
            "more than 90 pieces, no search. Off = the 1.0 build menu");
        PanelSize = Options.Bind(Name, nameof(PanelSize), "1,1",
            "Internal: size of the 1.0 build menu panel as width,height factors (drag its bottom-right corner; Reset size = 1,1)");
        // the classic build window is its own panel
        ClassicBuildMenu.Want = () => on && ClassicLayout != null && ClassicLayout.Value;
    }

    // ClassicBuildMenu holds its own Harmony patches, so name them here
    public override IEnumerable<Type> PatchClasses() {
        foreach (var t in base.PatchClasses()) yield return t;
        yield return typeof(ClassicBuildMenu.Patches);
    }

    protected override void OnEnable() {
        on = true;
        PieceTags.AddVirtual(CanBuildTag, "Can Build",
            t => on && CanBuildTab.Value && Player.m_localPlayer != null, FillCanBuild, -200);
        PieceTags.AddVirtual(MostUsedTag, "Most Used",
            t => on && MostUsedTab.Value && Use(Player.m_localPlayer).Count > 0, FillMostUsed, -190);
    }

    protected override void OnDisable() {
        on = false;
        if (ClassicBuildMenu.IsOpen) ClassicBuildMenu.Close(global::Hud.instance); // its panel otherwise sits frozen on top
        PanelResize.Restore();
    }

    // ----- shared: sorting -----

    static readonly Dictionary<string, string> s_keys = new Dictionary<string, string>();
    struct Entry { public string Key; public int Idx; public Piece P; }
    static readonly List<Entry> s_buf = new List<Entry>();
    /// <summary>
    /// List.Sort is not stable, so the original index breaks ties. Equal names then keep the game's
    /// relative order instead of shuffling between opens.
    /// </summary>
    static readonly Comparison<Entry> s_cmp = static (a, b) => {
        int c = BuildMenuRules.CompareAZ(a.Key, b.Key);
        return c != 0 ? c : a.Idx.CompareTo(b.Idx); // ties keep the game's order
    };

    // sort keys are cached, since the sort runs on every tab open
    static string KeyOf(Piece x) {
        if (x == null || x.m_name == null) return "";
        if (!s_keys.TryGetValue(x.m_name, out var k)) {
            // The cache is dropped wholesale past 4096 names, keeping memory bounded.
            if (s_keys.Count > 4096) s_keys.Clear();
            s_keys[x.m_name] = k = BuildMenuRules.Name(x.m_name) ?? "";
        }
        return k;
    }

    internal static void SortByName(IList<Piece> list) {
        s_buf.Clear();
        for (int i = 0; i < list.Count; i++) s_buf.Add(new Entry { Key = KeyOf(list[i]), Idx = i, P = list[i] });
        s_buf.Sort(s_cmp);
        // The sorted result is written back in place, so the caller's list is reordered.
        for (int i = 0; i < s_buf.Count; i++) list[i] = s_buf[i].P;
        s_buf.Clear();
    }

    // ----- virtual tab fills -----

    static readonly List<Piece> s_can = new List<Piece>();
    static void FillCanBuild(PieceTable table, IList<Piece> outl) {
        var p = Player.m_localPlayer;
        if (p == null || table == null) return;
        s_can.Clear();
        foreach (var x in table.m_availablePieces) {
            if (x == null) continue;
            // With the no-cost cheat on, every available piece is listed.
            if (!p.NoCostCheat() && !p.HaveRequirements(x, Player.RequirementMode.CanBuild)) continue;
            s_can.Add(x);
        }
        SortByName(s_can); // Can Build always sorts A-Z
        for (int i = 0; i < s_can.Count; i++) outl.Add(s_can[i]);
        s_can.Clear();
    }

    static void FillMostUsed(PieceTable table, IList<Piece> outl) {
        var use = Use(Player.m_localPlayer);
        if (table == null || use.Count == 0) return;
        var byName = new Dictionary<string, Piece>();
        foreach (var x in table.m_availablePieces)
            if (x != null) byName[Utils.GetPrefabName(x.gameObject)] = x;
        // Top's order is kept. Names missing from this table are skipped, so the tab can hold
        // fewer than MostUsedMax.
        foreach (var n in BuildMenuRules.Top(use, MostUsedMax))
            if (byName.TryGetValue(n, out var x)) outl.Add(x);
    }

    static Dictionary<string, int> Use(Player p) {
        // Without a local player, the counts are cleared so the next character always reloads.
        // Most Used then stays hidden.
        if (p == null) { s_use.Clear(); s_loadedFor = null; return s_use; }
        // A different Player instance means another character, so the counts are reloaded from its
        // custom data. A missing key leaves raw null for Parse.
        if (!ReferenceEquals(s_loadedFor, p)) { // character switched - reload from this character's mod data
            s_loadedFor = p;
            s_use.Clear();
            p.m_customData.TryGetValue(Key, out var raw);
            foreach (var kv in BuildMenuRules.Parse(raw)) s_use[kv.Key] = kv.Value;
        }
        return s_use;
    }

    [HarmonyPatch]
    static class Patches {
        // drop a drag handle on the build panel each time it opens; Attach reuses the handle, so repeated calls are harmless
        [HarmonyPostfix]
        [HarmonyPatch(typeof(BuildUi), nameof(BuildUi.OpenBuildMenu))]
        static void Opened(BuildUi __instance) {
            if (!on) return;
            // A failure here is logged and swallowed, so the menu still opens.
            try { PanelResize.Attach(__instance); } catch (Exception e) { Diag.Quiet("BuildMenuPlus.resize", e); }
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Player), nameof(Player.TryPlacePiece))]
        static void Placed(Player __instance, Piece piece, bool __result) {
            // Only successful placements by the local player are counted.
            if (!on || !__result || piece == null || !ReferenceEquals(__instance, Player.m_localPlayer)) return;
            try {
                var use = Use(__instance);
                BuildMenuRules.Count(use, Utils.GetPrefabName(piece.gameObject));
                __instance.m_customData[Key] = BuildMenuRules.Write(use, 200); // the save caps it at 200
            } catch (Exception e) { Diag.Quiet("BuildMenuPlus.count", e); } // never break a placement
        }

        // low priority: run after every other pass, so the A-Z sort wins
        [HarmonyPostfix, HarmonyPriority(Priority.Last)]
        [HarmonyPatch(typeof(ByUsagePieceList), nameof(ByUsagePieceList.GetAvailablePiecesWithTag))]
        static void Sort(int tagId, IList<Piece> resultOut) {
            // A list of fewer than two pieces has nothing to reorder.
            if (!on || !SortAZ.Value || resultOut == null || resultOut.Count < 2 ||
                tagId == MostUsedTag) return; // Most Used keeps its count order
            try { SortByName(resultOut); }
            catch (Exception e) { Diag.Quiet("BuildMenuPlus.sort", e); }
        }
    }

    // resizes the 1.0 build panel by dragging a grip in its bottom-right corner; OnDisable restores the panel's
    // original size, while the chosen size stays saved
    internal static class PanelResize {
        static RectTransform rt; // the panel currently being handled
        static Vector2 baseSize; // its original sizeDelta
        static Vector3 baseScale;
        static bool stretched;   // anchored min!=max, sized via localScale
        static GameObject grip, reset;
        static float cw = 1f, ch = 1f; // the clamped size live right now (Set() keeps them in step)

        static Texture2D tex;

        internal static void Attach(BuildUi ui) {
            var panel = ui == null ? null : ui.transform as RectTransform;
            if (panel == null) return;
            // A new panel instance takes a fresh baseline. The old grip and reset belonged to the
            // old panel, so they are dropped.
            if (rt != panel) {
                rt = panel;
                baseSize = panel.sizeDelta;
                baseScale = panel.localScale;
                stretched = panel.anchorMin != panel.anchorMax;
                reset = grip = null;
            }
            // Unity's == reports a destroyed object as null, so a grip lost with a rebuilt panel
            // is recreated here.
            if (grip == null) {
                grip = new GameObject("HF_ResizeGrip", typeof(RectTransform));
                var g = (RectTransform)grip.transform;
                g.SetParent(panel, false);
                g.pivot = g.anchorMax = g.anchorMin = new Vector2(1, 0); // bottom-right
                g.sizeDelta = new Vector2(26, 26);
                g.anchoredPosition = Vector2.zero;
                var img = grip.AddComponent<RawImage>();
                img.texture = GripTex();
                img.raycastTarget = true;
                grip.AddComponent<Grip>();
                // a reset button for when you drag too far - it only shows off 1,1, left of the grip
                reset = new GameObject("HF_ResetSize", typeof(RectTransform));
                var r = (RectTransform)reset.transform;
                r.SetParent(panel, false);
                r.pivot = r.anchorMax = r.anchorMin = new Vector2(1, 0);
                r.sizeDelta = new Vector2(96, 22);
                r.anchoredPosition = new Vector2(-30, 2);
                var bg = reset.AddComponent<Image>();
                bg.color = new Color(0f, 0f, 0f, 0.55f);
                var b = reset.AddComponent<Button>();
                b.targetGraphic = bg;
                // Applies 1,1 immediately, then persists it.
                b.onClick.AddListener(() => { Set(1f, 1f); Save(); });
                var lbl = Theme.Label(r, "Reset size", 14f, new Color(0.91f, 0.84f, 0.66f), TextAlignmentOptions.Center, false).rectTransform;
                lbl.anchorMin = Vector2.zero; lbl.anchorMax = Vector2.one; lbl.offsetMax = lbl.offsetMin = Vector2.zero;
            }
            BuildMenuRules.ParseSize(PanelSize.Value, out float w, out float h);
            Set(w, h);
            // Reads the module flag, which this local name shadows.
            bool on = BuildMenuPlusModule.on;
            grip.SetActive(on);
            // Visible only when a factor is more than 0.001 away from 1.
            reset.SetActive(on && (Math.Abs(w - 1f) > 0.001f || Math.Abs(h - 1f) > 0.001f));
        }

        // OnDisable: put the panel back as the game laid it out
        internal static void Restore() {
            // Does nothing if no panel was ever attached.
            if (rt == null) return;
            rt.sizeDelta = baseSize;
            rt.localScale = baseScale;
            if (grip != null) grip.SetActive(false);
            if (reset != null) reset.SetActive(false);
        }

        // stretched anchors: scale by the bigger factor; otherwise resize sizeDelta around the pivot
        static void Set(float w, float h) {
            if (rt == null) return;
            cw = BuildMenuRules.ClampSize(w);
            ch = BuildMenuRules.ClampSize(h);
            if (stretched) {
                // With stretched anchors, sizeDelta is relative to the parent, so the panel is
                // scaled uniformly by the larger factor instead. cw 1.2, ch 0.9 gives 1.2 ×
                // baseScale.
                rt.localScale = baseScale * Math.Max(cw, ch);
            }
            else rt.sizeDelta = new Vector2(baseSize.x * cw, baseSize.y * ch);
            if (reset != null) reset.SetActive(on && (Math.Abs(cw - 1f) > 0.001f || Math.Abs(ch - 1f) > 0.001f));
        }

        static void Save() { if (PanelSize != null) PanelSize.Value = BuildMenuRules.WriteSize(cw, ch); }

        // the handle: a gold diagonal grip for the bottom-right corner, flat alpha, hard edges
        static Texture2D GripTex() {
            if (tex != null) return tex;
            tex = new Texture2D(16, 16, TextureFormat.RGBA32, false) { filterMode = FilterMode.Point,
                wrapMode = TextureWrapMode.Clamp, name = "HF_ResizeGrip" };
            var px = new Color32[256];
            var gold = new Color32(232, 198, 106, 230);
            for (int y = 0; y < 16; y++)
                for (int x = 0; x < 16; x++) {
                    // Texture rows start at the bottom. x − y of 4, 8 and 12 gives three diagonal
                    // strokes, all in the bottom-right half. Every other pixel is fully
                    // transparent.
                    int d = x - y; // the three lines of the corner grip, nothing else
                    px[y * 16 + x] = d == 4 || d == 8 || d == 12 ? gold : new Color32(0, 0, 0, 0);
                }
            tex.SetPixels32(px);
            // No mipmaps, and the CPU copy is released. The texture is built once and cached.
            tex.Apply(false, true);
            return tex;
        }

        class Grip : MonoBehaviour, IBeginDragHandler, IDragHandler, IEndDragHandler {
            Vector2 start;                       // pointer, in panel-parent space, where the drag began
            float sw, sh;                        // the clamped size at grab time - drags are deltas from here
            Vector2 ext;                         // panel extent in that space

            bool Local(PointerEventData e, out Vector2 p) => RectTransformUtility.ScreenPointToLocalPointInRectangle(
                (RectTransform)rt.parent, e.position, e.pressEventCamera, out p);

            public void OnBeginDrag(PointerEventData e) {
                // A zero ext marks a drag that could not start. OnDrag ignores it and OnEndDrag
                // does not save.
                if (rt == null || !(rt.parent is RectTransform) || !Local(e, out start)) { ext = Vector2.zero; return; }
                sw = cw; sh = ch;
                // the size the panel is actually drawn at
                ext = stretched ? Vector2.Scale(rt.rect.size, baseScale) : Vector2.Scale(baseSize, rt.localScale);
            }

            public void OnDrag(PointerEventData e) {
                if (rt == null || ext == Vector2.zero || !Local(e, out var p)) return;
                Vector2 d = p - start;
                // each edge moves the pointer's own way: right +x, left -x, top +y, bottom -y
                Set(BuildMenuRules.Drag(sw, d.x, ext.x, 1f - rt.pivot.x),
                    BuildMenuRules.Drag(sh, -d.y, ext.y, rt.pivot.y));
            }

            /// <summary>
            /// The option is written once per drag, not every frame.
            /// </summary>
            public void OnEndDrag(PointerEventData e) { if (ext != Vector2.zero) Save(); }
        }
    }
}
