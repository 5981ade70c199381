using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Bootstrap;
using HarmonyLib;
using Ixrilio.Core;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Ixrilio.Modules;

// Opt in classic build grid: 15 by 6 slots in the game's old piece selection
// window. It keys off the open state bit rather than the platform.
internal static class ClassicBuildMenu
{
    // Capability rather than the platform. Defaults false.
    internal static Func<bool> Want = () => false;

    /// <summary>
    /// One cloned icon prefab, with the parts a refresh toggles looked up once.
    /// </summary>
    private class Slot
    {
        public GameObject go;
        public Image icon;
        public GameObject marker;
        public GameObject upgrade;
        public UITooltip tip;
        public int k; // 0 to 89 into the current page
    }

    private static readonly List<Slot> slots = new List<Slot>();
    private static RectTransform grid;
    private static Image track;
    private static Image thumb;
    private static int top;       // top visible row
    private static int statusIdx;
    private static Piece hovered;
    private static int lastCat = -1, lastTop = -1, lastN = -1;
    private static readonly List<int> tabs = new List<int>();
    private static readonly List<int> toolCats = new List<int>();
    private static readonly List<int> counts = new List<int>();
    private static readonly HashSet<GameObject> wiredTabs = new HashSet<GameObject>();
    private static readonly Color Dim = new Color(1f, 0f, 1f, 0f);
    private static readonly AccessTools.FieldRef<PieceTable, List<List<Piece>>> ByCat =
        AccessTools.FieldRefAccess<PieceTable, List<List<Piece>>>("m_availablePiecesByCategory");
    private static readonly MethodInfo SetupInfo =
        AccessTools.Method(typeof(global::Hud), "SetupPieceInfo", new[] { typeof(Piece) });
    private static readonly object[] s_arg = new object[1];
    private static readonly List<Piece> s_none = new List<Piece>();
    private static int labelSig = int.MinValue;
    private static readonly List<int> avail = new List<int>();

    // Anyone who replaces the build window owns its toggle, its visibility and
    // the zoom. Stepping aside beats winning a fight for the game's own view:
    // half of two windows and a command that quietly stops working is worse
    // than handing the game back to us.
    private static readonly string[] OtherMenus =
    {
        "legacybuildmenu", "legacy build menu", "aaabuildmenu", "aaa build menu",
        "searscatalog", "sears catalog",
    };
    internal static bool IsOpen => open && grid != null;
    // Settings, reload, another HUD
    internal static void ResetForNewHud()
    {
        slots.Clear();
        wiredTabs.Clear();
        grid = null;
        thumb = null;
        track = null;
        open = false;
        top = 0;
        hovered = null;
        lastTop = lastN = lastCat = -1;
        lastTable = null;
        statusIdx = 0;
        labelSig = int.MinValue;
        builtFor = null;
    }
    internal static int SlotCount => slots.Count;
    // Decided once. A broken window is about this install, not about
    // a particular host, so the fallback survives reconnecting.
    private static bool checkedMods;

    /// <summary>
    /// false means the stock menu handles everything. A missing window or another build menu mod is
    /// decided once and not retried.
    /// </summary>
    private static bool Usable(global::Hud h)
    {
        if (!checkedMods)
        {
            checkedMods = true;
            foreach (KeyValuePair<string, BepInEx.PluginInfo> plugin in Chainloader.PluginInfos)
            {
                // Matches on the lowercased plugin key and name together; a missing name still
                // leaves the key to match.
                string sig = (plugin.Key + "|" + plugin.Value?.Metadata?.Name).ToLowerInvariant();
                foreach (string other in OtherMenus)
                {
                    if (sig.Contains(other))
                    {
                        stepAside = true;
                        Plugin.Log.LogInfo("[BuildMenuPlus] Classic layout steps aside: " + plugin.Key + " is loaded");
                        break;
                    }
                }
                if (stepAside) break;
            }
        }
        // The plugin scan runs once per process; stepAside and broken then stay set.
        if (stepAside || broken || h == null) return false;
        if (h.m_pieceSelectionWindow == null || h.m_pieceListRoot == null
            || h.m_pieceIconPrefab == null || h.m_pieceCategoryRoot == null)
        {
            // Refuse permanently rather than retrying a failure every frame.
            broken = true;
            Plugin.Log.LogWarning("[BuildMenuPlus] Classic layout: the game's old build window is missing, using the 1.0 menu");
            return false;
        }
        return true;
    }

    // One switch for raw and tabbed layouts. Nothing else activates us and no
    // other opt in gates us, so every path in checks this.
    private static bool Active(global::Hud h) => ClassicBuildMenu.Want() && Usable(h);

    private static bool open;
    private static bool broken;     // prefab or window missing, never try again
    private static bool stepAside;  // some other build window owns the toggle
    private static void Open(global::Hud h)
    {
        Player p = Player.m_localPlayer;
        if (p == null || !p.InPlaceMode()) return;
        try
        {
            Build(h);
            // The newer build UI is closed first so the two windows never show together.
            if (h.m_buildUi != null && h.m_buildUi.gameObject.activeSelf) h.m_buildUi.Close();
            h.m_pieceSelectionWindow.SetActive(true);
            if (h.m_closePieceSelectionButton != null) h.m_closePieceSelectionButton.gameObject.SetActive(true);
            open = true;
            lastCat = -1;
            lastN = -1;
            lastTop = -1;
            hovered = null;
            p.GetBuildSelection(out _, out Vector2Int sel, out _, out _, out _);
            int total = p.GetBuildPieces()?.Count ?? 0;
            // Flat index of the selection. Selection (3, 2) gives 2*15 + 3 = 33, and top is chosen
            // so that row is on screen.
            top = BuildMenuRules.KeepVisible(0, sel.y * 15 + sel.x, total, 15, 6);
        }
        catch (Exception e)
        {
            // Any failure while opening disables the classic layout for the rest of the session,
            // and the stock window takes over.
            broken = true;
            Diag.Quiet("ClassicBuildMenu.Open", e);
            Close(h);
        }
    }
    internal static void Close(global::Hud h)
    {
        bool was = open;
        open = false;
        hovered = null;
        if (h == null) return;
        if (h.m_pieceSelectionWindow != null) h.m_pieceSelectionWindow.SetActive(false);
        if (h.m_closePieceSelectionButton != null)
            h.m_closePieceSelectionButton.gameObject.SetActive(false);
        // The input delay applies only when the window was actually open, so repeated closes do
        // not stall input.
        if (was) PlayerController.SetTakeInputDelay(0.2f);
    }
    // The window and the table it shows live on the Hud. Rebuilding a 90 slot
    // grid because a game settings screen opened is exactly the per frame waste
    // the rest of this mod is built to avoid.
    private static PieceTable lastTable;
    private static global::Hud builtFor;   // the Hud whose bundled assets the grid came from, repaired on a new one

    private static void Build(global::Hud h)
    {
        // Build only when there is no grid or it was made from another Hud. ResetForNewHud clears
        // builtFor, so it is set again after.
        if (!BuildMenuRules.MustBuild(grid != null, builtFor == h)) return;
        ResetForNewHud(); builtFor = h;   // rebuild against the host's window
    RectTransform host = h.m_pieceListRoot;
        grid = new GameObject("HF_ClassicGrid", typeof(RectTransform)).GetComponent<RectTransform>();
        grid.SetParent(host, false);
        grid.anchorMin = Vector2.zero;
        grid.anchorMax = Vector2.one;
        grid.offsetMin = grid.offsetMax = Vector2.zero;
        grid.pivot = host.pivot;

        float s = h.m_pieceIconSpacing;
        for (int row = 0; row < 6; row++)
        {
            for (int col = 0; col < 15; col++)
            {
                GameObject go = UnityEngine.Object.Instantiate(h.m_pieceIconPrefab, grid);
                // Rows go down, so y is negative; the slot's offset is its column and row times
                // the icon spacing.
                go.transform.GetComponent<RectTransform>().anchoredPosition = new Vector2(col * s, -row * s);
                var cell = new Slot
                {
                    go = go,
                    k = row * 15 + col,
                    tip = go.GetComponent<UITooltip>(),
                    // Same "icon" the game hands out; resolved by name since the
                    // prefab's reference is a scene object and these are clones.
                    icon = go.transform.Find("icon")?.GetComponent<Image>(),
                    marker = go.transform.Find("selected")?.gameObject,
                    upgrade = go.transform.Find("upgrade")?.gameObject,
                };
                UIInputHandler back = go.GetComponent<UIInputHandler>();
                if (back != null)
                {
                    // Per-slot copy for the closures; cell.k is 0 to 89 within the page.
                    int k = cell.k;
                    back.m_onLeftDown = _ => Pick(k, true);
                    back.m_onRightDown = _ => Pick(k, false);
                    back.m_onPointerEnter = _ => hovered = PieceAt(k);
                    // Clears only if hovered still belongs to this slot. If the enter on the next
                    // slot fires before this exit, its hover survives.
                    back.m_onPointerExit = _ => { if (hovered == PieceAt(k)) hovered = null; };
                }
                slots.Add(cell);
            }
        }

        // the game's scrollbar is pointed at the 8 slot window that is gone
        track = Bar("HF_ClassicTrack", host, new Color(0, 0, 0, 0.45f));
        RectTransform tr = track.rectTransform;
        // Places the track half a slot plus 6 px right of the last column's centre. With spacing
        // 70: 15*70 - 35 + 6 = 1021.
        tr.anchoredPosition = new Vector2(15f * s - s * 0.5f + 6f, s * 0.5f);
        tr.sizeDelta = new Vector2(6f, s * 6f);
        thumb = Bar("HF_ClassicThumb", tr, new Color(0.91f, 0.78f, 0.42f, 0.9f));
    }

    private static Image Bar(string name, Transform parent, Color c)
    {
        var rt = new GameObject(name, typeof(RectTransform)).GetComponent<RectTransform>();
        rt.SetParent(parent, false);
        rt.anchorMin = rt.anchorMax = new Vector2(0f, 1f);
        rt.pivot = new Vector2(0f, 1f);
        var img = rt.gameObject.AddComponent<Image>();
        img.color = c;
        // Keeps the bars from swallowing clicks meant for the slots.
        img.raycastTarget = false;
        return img;
    }

    private static Piece PieceAt(int k)
    {
        List<Piece> list = Player.m_localPlayer?.GetBuildPieces();
        // Slot k maps to list index top*15 + k. With top 2 and k 4, that is 34.
        int i = top * 15 + k;
        return list != null && i >= 0 && i < list.Count ? list[i] : null;
    }

    private static void Pick(int k, bool close)
    {
        Player p = Player.m_localPlayer;
        global::Hud h = global::Hud.instance;
        if (p == null || h == null || !open) return;
        int i = top * 15 + k;
        List<Piece> list = p.GetBuildPieces();
        // Clicks on empty slots past the end of the list do nothing.
        if (list == null || i >= list.Count) return;
        Select(p, i);
        h.m_selectItemEffect?.Create(h.transform.position, Quaternion.identity);
        if (close) Close(h);
    }

    private static void Select(Player p, int i) =>
        p.SetSelectedPiece(new Vector2Int(BuildMenuRules.GridX(i), BuildMenuRules.GridY(i)));

    private static void SelectTab(int cat)
    {
        Player p = Player.m_localPlayer;
        if (p == null || !open) return;
        p.SetBuildCategory((Piece.PieceCategory)cat);
        lastCat = -1;
    }

    private static void StepTab(int dir, int cur)
    {
        if (tabs.Count < 2) return;
        int idx = tabs.IndexOf(cur);
        if (idx < 0) idx = 0;
        // Double modulo keeps the index non-negative when stepping left. With idx 0, dir -1 and 5
        // tabs, (-1 % 5 + 5) % 5 gives 4, which wraps to the last tab.
        SelectTab(tabs[((idx + dir) % tabs.Count + tabs.Count) % tabs.Count]);
    }

    private static void Refresh(global::Hud h, Player p)
    {
        p.GetBuildSelection(out _, out Vector2Int sel, out _, out Piece.PieceCategory cat, out PieceTable table);
        // No table means nothing to show, so the window closes instead of drawing a stale grid.
        if (table == null) { Close(h); return; }
        int ncat = (int)cat;

        toolCats.Clear();
        foreach (Piece.PieceCategory c in table.m_categories) toolCats.Add((int)c);
        counts.Clear();
        List<List<Piece>> byCat = ByCat(table);
        // If the field is null, counts stays empty and Tabs works from the categories alone.
        if (byCat != null) foreach (List<Piece> l in byCat) counts.Add(l?.Count ?? 0);
        BuildMenuRules.Tabs(toolCats, counts, ncat, tabs);

        DvergrBuildModule.EnsureTabs(tabs.Count);

        GameObject[] bar = h.m_pieceCategoryTabs;
        // One pass totals the counts, its own loop so the label loop below stays untouched.
        avail.Clear();
        // Folds the category, tab count, table and each tab's id and count into one number. Any
        // change forces the labels to be rewritten. For example, ncat 3, 4 tabs and instance id 10
        // start at 3*31 + 4 + 70 = 167.
        int sig = ncat * 31 + tabs.Count + table.GetInstanceID() * 7;
        for (int j = 0; j < tabs.Count; j++)
        {
            int c = p.GetAvailableBuildPiecesInCategory((Piece.PieceCategory)tabs[j]);
            avail.Add(c);
            sig = sig * 31 + tabs[j] * 1009 + c;
        }
        // labelSig starts at int.MinValue after a reset, so the first refresh on a new grid always
        // writes labels.
        bool labelsChanged = sig != labelSig;
        labelSig = sig;
        for (int i = 0; i < bar.Length; i++)
        {
            GameObject t = bar[i];
            if (t == null) continue;
            bool show = i < tabs.Count;
            if (t.activeSelf != show) t.SetActive(show);
            if (!show) continue;

            // The handler lives on the cloned tab, not on whichever button the
            // game's short 8 entry loop last wired, which stopped working the
            // moment we grew the bar to 21.
            bool first = wiredTabs.Add(t);
            if (labelsChanged || first)
            {
            if (first)
            {
                UIInputHandler back = t.GetComponent<UIInputHandler>();
                // Copied per iteration so each closure keeps its own index. The bounds check is
                // needed because tabs can shrink after the handler is wired.
                int idx = i;
                if (back != null)
                    back.m_onLeftDown = _ => { if (idx < tabs.Count) SelectTab(tabs[idx]); };
            }

            int id = tabs[i];
            int src = toolCats.IndexOf(id);
            // Labels are found by the category's position in m_categories; a missing one yields an
            // empty label.
            string raw = src >= 0 && src < table.m_categoryLabels.Count ? table.m_categoryLabels[src] : "";
            string text = BuildMenuRules.TabLabel(id, BuildMenuRules.Name(raw));
            string full = text + " [<color=yellow>" + avail[i] + "</color>]";

            // The game writes its selected tab into this child's own text, and
            // only at click time. Left alone, whichever tab was last selected
            // keeps its old count stamped on it forever. We own the label, so
            // the count goes into both texts or it goes stale.
            Transform selected = t.transform.Find("Selected");
            if (selected != null)
            {
                // Only the active tab's Selected child is shown, and it carries the count in its
                // own text.
                selected.gameObject.SetActive(id == ncat);
                if (id == ncat)
                {
                    TMP_Text st = selected.GetComponentInChildren<TMP_Text>(true);
                    if (st != null) st.text = full;
                }
            }
            TMP_Text tmp = t.GetComponentInChildren<TMP_Text>(false);
            // The plain text is written only when the Selected child is not the one showing.
            if (tmp != null && (selected == null || id != ncat)) tmp.text = full;
            }
        }
        if (!h.m_pieceCategoryRoot.activeSelf) h.m_pieceCategoryRoot.SetActive(true);

        List<Piece> pieces = p.GetBuildPieces() ?? s_none;
        int n = pieces.Count;
        int cur = sel.y * 15 + sel.x;
        // Snap only when the category or the table changes. Chasing the
        // selection would snap the page back on every scroll.
        if (ncat != lastCat || !ReferenceEquals(table, lastTable))
            top = BuildMenuRules.KeepVisible(0, cur, n, 15, 6);

        // Input can close the window; nothing after it may touch a closed grid.
        Input(h, p, ncat, ref cur, n);
        if (!open) return;

        // Clamped after input because n or a scroll may have moved top out of range.
        top = BuildMenuRules.ClampTop(top, n, 15, 6);

        // Computed before the last* fields are overwritten below, since it compares against the
        // previous frame.
        bool rebind = ncat != lastCat || top != lastTop || n != lastN || !ReferenceEquals(table, lastTable);
        lastCat = ncat;
        lastTop = top;
        lastN = n;
        lastTable = table;

        for (int i = 0; i < slots.Count; i++)
        {
            Slot s = slots[i];
            int k = top * 15 + i;
            Piece piece = k < n ? pieces[k] : null;

            if (s.icon != null)
            {
                s.icon.gameObject.SetActive(piece != null);
                if (piece != null) s.icon.sprite = piece.m_icon;
            }
            if (s.tip != null) s.tip.m_text = piece != null ? piece.m_name : "";
            if (s.upgrade != null) s.upgrade.SetActive(piece != null && piece.m_isUpgrade);
            if (s.marker != null) s.marker.SetActive(piece != null && k == cur);
            // Recolour only on a rebind; between rebinds it is spread over frames below.
            if (rebind && s.icon != null)
                s.icon.color = piece == null || p.HaveRequirements(piece, Player.RequirementMode.CanBuild)
                    ? Color.white : Dim;
        }

        // Between rebinds, one slot a frame re-checks its requirements.
        if (!rebind && slots.Count > 0)
        {
            // One slot per frame, round robin. With 90 slots, each slot's colour is rechecked once
            // every 90 frames.
            statusIdx = (statusIdx + 1) % slots.Count;
            Slot q = slots[statusIdx];
            int k = top * 15 + statusIdx;
            if (q.icon != null && k < n)
                q.icon.color = p.HaveRequirements(pieces[k], Player.RequirementMode.CanBuild)
                    ? Color.white : Dim;
        }

        int rows = BuildMenuRules.Rows(n, 15);
        if (track != null)
        {
            bool scroll = rows > 6;
            if (track.gameObject.activeSelf != scroll) track.gameObject.SetActive(scroll);
            if (scroll)
            {
                float tall = track.rectTransform.sizeDelta.y;
                // The thumb's height is proportional to the visible share, floored at 12. With a
                // 420 tall track and 12 rows, th is 210. At top 6, pos is (420-210)*6/6 = 210, the
                // bottom.
                float th = Mathf.Max(12f, tall * 6f / rows);
                float pos = (tall - th) * top / Mathf.Max(1, rows - 6);
                thumb.rectTransform.sizeDelta = new Vector2(6f, th);
                thumb.rectTransform.anchoredPosition = new Vector2(0f, -pos);
            }
        }

        // The game's blurb, for whatever the cursor rests on. SetupInfo is a
        // private Hud method, taken once.
        Piece shown = hovered != null && p.IsPieceAvailable(hovered) ? hovered : null;
        if (shown != null && SetupInfo != null)
        {
            // Reuses one argument array so hovering allocates nothing per frame. It is cleared
            // afterwards so the piece is not held.
            s_arg[0] = shown;
            SetupInfo.Invoke(h, s_arg);
            s_arg[0] = null;
        }
    }

    // Which camera converts a pointer position for a rect under this canvas.
    // Screen space overlay, the Hud's, passes null.
    private static Camera Cam(RectTransform r)
    {
        Canvas c = r != null ? r.GetComponentInParent<Canvas>() : null;
        // Overlay canvases need a null camera for screen point tests; other modes use the canvas
        // camera.
        return c == null || c.renderMode == RenderMode.ScreenSpaceOverlay ? null : c.worldCamera;
    }

    private static void Input(global::Hud h, Player p, int cat, ref int selIdx, int n)
    {
        // Nothing while the console, chat or a text box has the keyboard.
        if (Console.IsVisible() || (Chat.instance != null && Chat.instance.HasFocus()) || TextInput.IsVisible()) return;
        // On gamepad, the keyboard BuildMenu binding is ignored and only JoyBuildMenu closes.
        if (ZInput.GetButtonDown("Escape") || ZInput.GetButtonDown("JoyButtonB")
            || (!ZInput.IsGamepadActive() && ZInput.GetButtonDown("BuildMenu"))
            || ZInput.GetButtonDown("JoyBuildMenu"))
        {
            Close(h);
            return;
        }
        if (ZInput.GetButtonDown("TabLeft") || ZInput.GetButtonDown("JoyTabLeft"))
        {
            StepTab(-1, cat);
            return;
        }
        if (ZInput.GetButtonDown("TabRight") || ZInput.GetButtonDown("JoyTabRight"))
        {
            StepTab(1, cat);
            return;
        }
        float wheel = ZInput.GetMouseScrollWheel();
        // The wheel scrolls rows only over the grid and only past 6 rows; anywhere else it changes
        // tab, with wheel up going to the previous tab.
        if (wheel != 0)
        {
            RectTransform window = h.m_pieceListMask != null ? h.m_pieceListMask : h.m_pieceListRoot;
            if (RectTransformUtility.RectangleContainsScreenPoint(window, ZInput.pointerPosition, Cam(window))
                && BuildMenuRules.Rows(n, 15) > 6)
            {
                // Only over the grid.
                top = BuildMenuRules.ClampTop(top - Math.Sign(wheel), n, 15, 6);
                return;
            }
            StepTab(wheel > 0 ? -1 : 1, cat);
            return;
        }

        int d = 0, dv = 0;
        if (ZInput.GetButtonDown("JoyDPadLeft") || ZInput.GetButtonDown("JoyLStickLeft") ||
            ZInput.GetKeyDown(KeyCode.LeftArrow, true)) d = -1;
        else if (ZInput.GetButtonDown("JoyDPadRight") || ZInput.GetButtonDown("JoyLStickRight") ||
                 ZInput.GetKeyDown(KeyCode.RightArrow, true)) d = 1;
        else if (ZInput.GetButtonDown("JoyDPadUp") || ZInput.GetButtonDown("JoyLStickUp") ||
                 ZInput.GetKeyDown(KeyCode.UpArrow, true)) dv = -1;
        else if (ZInput.GetButtonDown("JoyDPadDown") || ZInput.GetButtonDown("JoyLStickDown") ||
                 ZInput.GetKeyDown(KeyCode.DownArrow, true)) dv = 1;
        // Moving is skipped on an empty list, so Move never sees n of 0.
        if ((d != 0 || dv != 0) && n > 0)
        {
            selIdx = BuildMenuRules.Move(selIdx, d, dv, n, 15);
            Select(p, selIdx);
            top = BuildMenuRules.KeepVisible(top, selIdx, n, 15, 6);
            return;
        }
        // The arrows already selected the piece, so confirming only closes.
        if (ZInput.GetButtonDown("JoyButtonA") || ZInput.GetKeyDown(KeyCode.Return, true))
        {
            Close(h);
            return;
        }
    }

    // Harmony hooks on the game's build window. A prefix returning false keeps
    // the game's own method from running.
    [HarmonyPatch]
    internal static class Patches
    {
        [HarmonyPrefix, HarmonyPatch(typeof(global::Hud), "TogglePieceSelection")]
        private static bool Toggle(global::Hud __instance)
        {
            // A Hud rebuild under an open grid: the handlers and clones die with
            // the window but the instance fields would still say open.
            if (BuildMenuRules.StaleSession(open, builtFor == __instance, true)) ResetForNewHud();
            if (!ClassicBuildMenu.Active(__instance))
            {
                if (open) ClassicBuildMenu.Close(__instance);
                // Returning true lets the game's own toggle run.
                return true;
            }
            if (open) Close(__instance); else Open(__instance);
            // false suppresses the game's toggle, because the grid opened or closed instead.
            return false;
        }

        // Whatever hides the game's window closes ours too.
        [HarmonyPrefix, HarmonyPatch(typeof(global::Hud), "HidePieceSelection")]
        private static void Hide() { if (open) Close(global::Hud.instance); }

        /// <summary>
        /// While the grid is open, the game must see its selection window as visible, or it treats
        /// input as world input.
        /// </summary>
        [HarmonyPrefix, HarmonyPatch(typeof(global::Hud), "IsPieceSelectionVisible")]
        private static bool Visible(ref bool __result)
        {
            if (!open) return true;
            __result = true;
            return false;
        }

        /// <summary>
        /// Same reason: the game checks InBuildUi to keep building input away from the open grid.
        /// </summary>
        [HarmonyPrefix, HarmonyPatch(typeof(global::Hud), "InBuildUi")]
        private static bool InUi(ref bool __result)
        {
            if (!open) return true;
            __result = true;
            return false;
        }

        [HarmonyPrefix, HarmonyPatch(typeof(global::Hud), "CloseBuildUi")]
        private static void CloseUi() { if (open) Close(global::Hud.instance); }

        [HarmonyPostfix, HarmonyPatch(typeof(global::Hud), "UpdateBuild")]
        private static void After(global::Hud __instance, Player player)
        {
            if (!open) return;

            // A traded Hud (settings, reload) orphans the grid's handlers. Put
            // the game window back rather than fight for the input nothing reads.
            if (BuildMenuRules.StaleSession(true, builtFor == __instance, grid != null))
            { ResetForNewHud(); return; }
            try
            {
                if (!ClassicBuildMenu.Want() || player == null || !player.InPlaceMode() || player.IsDead())
                {
                    ClassicBuildMenu.Close(__instance);
                    return;
                }
                ClassicBuildMenu.Refresh(__instance, player);
            }
            catch (Exception e)
            {
                // Same rule as Open: one failure during refresh turns the layout off for good.
                broken = true;
                Diag.Quiet("ClassicBuildMenu.Refresh", e);
                ClassicBuildMenu.Close(__instance);
            }
        }
    }
}
