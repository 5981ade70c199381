using System;
using System.Collections.Generic;
using System.Linq;
using Ixrilio.Core;
using Ixrilio.Modules;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Ixrilio.UI
{
    /// <summary>
    /// The settings window (F7). Down the left, the pages F7Catalog groups by category, and
    /// other plug-ins' pages under Other Mods; on the right, the chosen page with one row per
    /// option (Widgets.Row), under its section headings. A row saves its option as it is
    /// edited; a server-synced one only where ConfigSync.CanEdit allows. F7 or Esc closes it.
    /// </summary>
    public class SettingsPanel : MonoBehaviour
    {
        public static ModOption<float> PanelX, PanelY, PanelScale;
        /// <summary>The frame in which a dialog or key capture used Esc for itself: the window keeps that Esc
        /// away from its own close, and InputBlock from the game's pause menu.</summary>
        public static int SwallowEscapeFrame = -1;

        private static readonly Vector2 Size = new Vector2(1200f, 800f);
        private static GameObject root;
        private static RectTransform win, nav, list, popups;
        private static string page;
        private static readonly List<OptionRow> rows = new List<OptionRow>();
        private static readonly Dictionary<string, Button> tabs = new Dictionary<string, Button>();
        // Sections opened on the folding pages, by "page|section", for this session.
        private static readonly HashSet<string> unfolded = new HashSet<string>();
        private static bool advanced, dirty, dragged;
        private static float relockAt;

        // Page buttons beside a page's title.
        private static readonly Dictionary<string, (string, Action)> pageActions = new Dictionary<string, (string, Action)>
        {
            { "Quartermaster", ("Never-pull list", QuartermasterModule.OpenList) },
            { "KeyBindings", ("Key bindings", KeyBindingsModule.Window.Open) },
            { "HomesteadMove", ("Blueprints", HomesteadModule.BpWindow.Open) },
            { "Social", ("Party & friends", SocialModule.SocialWindow.Open) },
            { "Dye", ("Dye Table", DyeModule.Panel.Open) },
            { "LongshipHarbor", ("Harbor", LongshipHarborModule.HarborWindow.Open) },
        };

        public static bool IsOpen => root != null && root.activeSelf;

        internal static void BindOptions()
        {
            PanelX = Options.Bind("UI", "PanelX", 0f, "Settings window: horizontal offset from the screen centre (or drag its title bar)", false, -2000f, 2000f);
            PanelY = Options.Bind("UI", "PanelY", 0f, "Settings window: vertical offset from the screen centre (or drag its title bar)", false, -2000f, 2000f);
            PanelScale = Options.Bind("UI", "PanelScale", 1f, "Settings window size", false, 0.6f, 1.5f);
            PanelX.Changed += _ => Place();
            PanelY.Changed += _ => Place();
            PanelScale.Changed += _ => Place();
            HfCanvas.Bind();
            PanelOpacity.Bind();
        }

        /// <summary>The text options changed: the open window takes the new font, size and effect.</summary>
        public static void TextChanged()
        {
            if (IsOpen) GildedUIModule.TypeNow(root);
        }

        private void Awake()
        {
            // Values changed anywhere (a row, the server, a reset) repaint the rows on the next frame.
            Options.Cfg.SettingChanged += (_, __) => dirty = true;
            ForeignMods.Changed += () => dirty = true;
            Staff.Changed += () => { if (IsOpen && page == F7Catalog.StaffPage) Show(page); };
        }

        private void Update()
        {
            // F7 is left to a key being captured or a text being typed.
            if (Widgets.KeyDown(KeyCode.F7) && !ShortcutRow.Busy && KeybindRow.Capturing == null && !StringEditor.IsOpen)
            {
                if (IsOpen) Close();
                else if (!Util.Typing()) Open();
            }
            if (!IsOpen) return;
            // A drag of the title bar is saved once it ends.
            if (Draggable.Active == win) dragged = true;
            else if (dragged)
            {
                dragged = false;
                // Both read first: saving X places the window at the saved Y.
                (PanelX.Value, PanelY.Value) = (win.anchoredPosition.x, win.anchoredPosition.y);
            }
            if (page == F7Catalog.StaffPage) Staff.Tick();
            ForeignMods.FlushSaves(1f);
            // Once a second anyway: the admin state that locks server rows can change at any time.
            if (dirty || Time.unscaledTime >= relockAt)
            {
                dirty = false;
                relockAt = Time.unscaledTime + 1f;
                foreach (OptionRow r in rows)
                    if (r != null)
                        try { r.Refresh(); r.RefreshLock(); } catch (Exception e) { Diag.Quiet("SettingsPanel.Refresh", e); }
            }
        }

        // After every Update, so a dialog or capture that used this Esc has already said so; the Key bindings
        // window above takes Esc in its own LateUpdate, so it goes first.
        private void LateUpdate()
        {
            if (IsOpen && SwallowEscapeFrame != Time.frameCount && !KeyBindingsModule.Window.IsOpen && Widgets.KeyDown(KeyCode.Escape))
            {
                SwallowEscapeFrame = Time.frameCount;
                Close();
            }
        }

        private static void Open()
        {
            if (root == null) Build();
            root.SetActive(true);
            Place();
            List<string> pages = Nav();
            Show(page != null && pages.Contains(page) ? page : pages.FirstOrDefault());
            GildedUIModule.TypeNow(root); UiTween.PanelOpened(); UiFocus.Grab();
        }

        private static void Close()
        {
            if (root != null) root.SetActive(false);
            ForeignMods.FlushSaves();
        }

        private static void Place()
        {
            if (win == null) return;
            win.anchoredPosition = new Vector2(PanelX.Value, PanelY.Value);
            Theme.FitWindow(win, Size);
            win.localScale *= PanelScale.Value;
        }

        // ---------- the window ----------

        private static void Build()
        {
            // Below the dialogs, pickers and windows it opens.
            ZoneResetModule.MakeCanvas("HF_Settings", 30000, out root);

            win = Theme.Rect("Window", root.transform);
            Theme.Place(win, new Vector2(.5f, .5f), new Vector2(.5f, .5f), Vector2.zero, Size);
            Gilded.WindowBg(win);
            PanelOpacity.Attach(win.gameObject, "Settings", false);

            RectTransform bar = Theme.Rect("Title", win, new Vector2(0f, 1f), Vector2.one, new Vector2(10f, -62f), new Vector2(-10f, -10f));
            Theme.TitleBarImg(bar);
            bar.gameObject.AddComponent<Draggable>().Target = win;
            TextMeshProUGUI title = Theme.Label(bar, "IXRILIO SETTINGS", 24f, Theme.Gold, TextAlignmentOptions.Left, true);
            title.rectTransform.offsetMin = new Vector2(18f, 0f);
            title.characterSpacing = 3f;
            RectTransform x = Theme.Rect("Close", bar);
            Theme.Place(x, new Vector2(1f, .5f), new Vector2(1f, .5f), new Vector2(-8f, 0f), new Vector2(40f, 36f));
            Widgets.Button(x, "X", Close, 18f);

            nav = ScrollList("Nav", Theme.Rect("Pages", win, Vector2.zero, new Vector2(0f, 1f), new Vector2(18f, 18f), new Vector2(288f, -70f)), 4f);
            list = ScrollList("List", Theme.Rect("Page", win, Vector2.zero, Vector2.one, new Vector2(298f, 18f), new Vector2(-18f, -70f)), 6f);
            // Last child: dropdown lists float above the rows.
            popups = Theme.Fill("Popups", win);
            root.SetActive(false);
        }

        /// <summary>A scrolling column filling host: its content, a list laid out top down.</summary>
        internal static RectTransform ScrollList(string name, RectTransform host, float spacing)
        {
            Gilded.Fit(Theme.Img(host, Gilded.Inset ?? Theme.Slot, Color.white, true, true), Gilded.Inset, 8f);
            RectTransform view = Theme.Fill(name, host, 6f);
            view.gameObject.AddComponent<RectMask2D>();
            var sr = view.gameObject.AddComponent<ScrollRect>();
            sr.horizontal = false;
            sr.movementType = ScrollRect.MovementType.Clamped;
            sr.scrollSensitivity = 40f;
            RectTransform content = Theme.Rect("Content", view, new Vector2(0f, 1f), Vector2.one, Vector2.zero, Vector2.zero);
            content.pivot = new Vector2(.5f, 1f);
            var vl = content.gameObject.AddComponent<VerticalLayoutGroup>();
            vl.spacing = spacing;
            vl.padding = new RectOffset(8, 8, 8, 8);
            vl.childControlWidth = vl.childControlHeight = true;
            vl.childForceExpandWidth = true;
            vl.childForceExpandHeight = false;
            content.gameObject.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            sr.content = content;
            sr.viewport = view;
            return content;
        }

        /// <summary>Empties a list at once: the old children leave it now (a page looks up its new
        /// Header by name) and are destroyed at the end of the frame.</summary>
        internal static void Clear(RectTransform t)
        {
            for (int i = t.childCount - 1; i >= 0; i--)
            {
                GameObject c = t.GetChild(i).gameObject;
                c.SetActive(false);
                c.transform.SetParent(null, false);
                Destroy(c);
            }
        }

        private static RectTransform Line(RectTransform parent, string name, float h)
        {
            RectTransform r = Theme.Rect(name, parent);
            LayoutElement le = r.gameObject.AddComponent<LayoutElement>();
            le.preferredHeight = le.minHeight = h;
            return r;
        }

        // ---------- the page list ----------

        /// <summary>The categories with their pages; other plug-ins' pages come last.</summary>
        private static List<(string, List<string>)> Groups()
        {
            List<(string, List<string>)> groups = F7Catalog.Group();
            // A page with a button shows while its module is on, for every player, though its options moved to Server Settings.
            foreach (string p in pageActions.Keys.Where(k => Plugin.Instance.Modules.List.Any(m => m.Name == k && m.Active) && !groups.Any(g => g.Item2.Contains(k))))
            {
                string c = F7Catalog.Category(p);
                if (!groups.Any(g => g.Item1 == c)) groups.Insert(groups.Count(g => Array.IndexOf(F7Catalog.Categories, g.Item1) < Array.IndexOf(F7Catalog.Categories, c)), (c, new List<string>()));
                groups.First(g => g.Item1 == c).Item2.Add(p);
            }
            List<string> ext = ForeignMods.All.Where(m => m.Options.Any(o => !F7Catalog.IsInternal(o))).Select(m => m.Key).ToList();
            if (ext.Count > 0) groups.Add((F7Catalog.Other, ext));
            return groups;
        }

        private static List<string> Nav()
        {
            Clear(nav);
            tabs.Clear();
            var pages = new List<string>();
            foreach ((string cat, List<string> ps) in Groups())
            {
                TextMeshProUGUI c = Theme.Label(Line(nav, "Category_" + cat, 30f), cat.ToUpperInvariant(), 13f, Theme.GoldDim, TextAlignmentOptions.BottomLeft, true);
                c.characterSpacing = 2f;
                foreach (string p in ps)
                {
                    tabs[p] = Widgets.Button(Line(nav, "Page_" + p, 34f), F7Catalog.Title(p), () => Show(p), 15f);
                    pages.Add(p);
                }
            }
            return pages;
        }

        // ---------- one page ----------

        private static void Show(string p)
        {
            page = p;
            Clear(list);
            rows.Clear();
            foreach (KeyValuePair<string, Button> t in tabs) Widgets.SetCaptionColor(t.Value, t.Key == p ? Theme.Parchment : Theme.Gold);
            if (p == null) return;
            Header(p);
            if (p == F7Catalog.StaffPage) StaffList();
            else BuildRows(p);
            // Back to the top of the new page.
            list.anchoredPosition = Vector2.zero;
            GildedUIModule.TypeNow(root);
        }

        private static void Header(string p)
        {
            RectTransform h = Line(list, "Header", 66f);
            TextMeshProUGUI t = Theme.Label(h, F7Catalog.Title(p), 26f, Theme.Gold, TextAlignmentOptions.TopLeft, true);
            t.rectTransform.offsetMin = new Vector2(8f, 0f);
            ForeignMod mod = p.StartsWith("ext:") ? ForeignMods.Find(p) : null;
            string sub = mod != null ? mod.Guid + "  ·  v" + mod.Version : F7Catalog.Subtitle(p);
            TextMeshProUGUI s = Theme.Label(h, sub, 14f, Theme.TextDim, TextAlignmentOptions.BottomLeft);
            s.rectTransform.offsetMin = new Vector2(8f, 6f);
            if (pageActions.TryGetValue(p, out var act))
            {
                RectTransform b = Theme.Rect("Action", h);
                Theme.Place(b, new Vector2(1f, .5f), new Vector2(1f, .5f), new Vector2(-8f, 0f), new Vector2(190f, 38f));
                Widgets.Button(b, act.Item1, act.Item2, 15f);
            }
        }

        private static List<(string, List<IOption>)> Sections(string p)
        {
            if (!p.StartsWith("ext:")) return F7Catalog.Sections(p);
            // Another plug-in's page: its own config sections, in file order.
            ForeignMod mod = ForeignMods.Find(p);
            if (mod == null) return new List<(string, List<IOption>)>();
            return mod.Options.Where(o => !F7Catalog.IsInternal(o)).GroupBy(o => o.Section)
                .Select(g => (g.Key, g.Cast<IOption>().ToList())).ToList();
        }

        private static void BuildRows(string p)
        {
            bool fold = F7Catalog.Collapsible(p);
            var adv = new List<GameObject>();
            foreach ((string name, List<IOption> opts) in Sections(p))
            {
                RectTransform head = name != null ? Heading(name) : null;
                var members = new List<GameObject>();
                int advHere = 0;
                foreach (IOption o in opts)
                {
                    OptionRow r;
                    try { r = Widgets.Row(list, o, popups, false); }
                    catch (Exception e) { Diag.Quiet("SettingsPanel.Row " + o.Module + "." + o.Key, e); continue; }
                    rows.Add(r);
                    members.Add(r.gameObject);
                    if (!(o is ForeignOption) && F7Catalog.Of(o).Advanced) { adv.Add(r.gameObject); advHere++; }
                }
                // A heading over advanced rows alone hides with them.
                if (head != null && advHere > 0 && advHere == members.Count) adv.Add(head.gameObject);
                if (fold && head != null) Fold(head, p + "|" + name, members);
            }
            if (adv.Count > 0)
            {
                foreach (GameObject g in adv) g.SetActive(advanced);
                int n = adv.Count(g => g.GetComponent<OptionRow>() != null);
                RectTransform holder = Theme.Rect("Toggle", Line(list, "Advanced", 44f));
                Theme.Place(holder, new Vector2(.5f, .5f), new Vector2(.5f, .5f), Vector2.zero, new Vector2(300f, 38f));
                Button b = null;
                b = Widgets.Button(holder, Caption(n), () =>
                {
                    advanced = !advanced;
                    foreach (GameObject g in adv) if (g != null) g.SetActive(advanced);
                    b.GetComponentInChildren<TextMeshProUGUI>().text = Caption(n);
                }, 15f);
            }
            if (p == PanelOpacityRules.Module) PanelOpacityPage.Decorate(list, rows);
            if (p == "Portrait") PortraitPage.Decorate(list, rows);
        }

        private static string Caption(int n) => (advanced ? "Hide advanced" : "Show advanced") + " (" + n + ")";

        private static RectTransform Heading(string text)
        {
            RectTransform h = Line(list, "Section_" + text, 40f);
            TextMeshProUGUI t = Theme.Label(h, text.ToUpperInvariant(), 16f, Theme.Gold, TextAlignmentOptions.BottomLeft, true);
            t.rectTransform.offsetMin = new Vector2(8f, 4f);
            t.characterSpacing = 2f;
            return h;
        }

        /// <summary>On the long single pages each section folds: its heading opens and closes it.</summary>
        private static void Fold(RectTransform head, string key, List<GameObject> members)
        {
            bool open = unfolded.Contains(key);
            head.GetComponentInChildren<TextMeshProUGUI>().rectTransform.offsetMin = new Vector2(36f, 4f);
            RectTransform arrow = Theme.Rect("Arrow", head);
            Theme.Place(arrow, new Vector2(0f, 0f), new Vector2(.5f, .5f), new Vector2(20f, 16f), new Vector2(18f, 18f));
            Theme.Img(arrow, Gilded.Chevron ?? Theme.Circle, Theme.Gold, false, false).preserveAspect = true;
            arrow.localRotation = Quaternion.Euler(0f, 0f, open ? 0f : 90f);
            foreach (GameObject m in members) m.SetActive(open);
            Button b = head.gameObject.AddComponent<Button>();
            b.targetGraphic = Theme.Img(head, Theme.White, new Color(0f, 0f, 0f, 0.001f), false, true);
            b.onClick.AddListener(() =>
            {
                open = !open;
                if (open) unfolded.Add(key); else unfolded.Remove(key);
                foreach (GameObject m in members) if (m != null) m.SetActive(open);
                Spin.To(arrow, open ? 0f : 90f);
            });
        }

        // ---------- the staff page ----------

        private static void StaffList()
        {
            // Not forced: the answer rebuilds this page, which would ask again.
            Staff.Tick();
            bool admin = F7Catalog.AdminView;
            Heading("Players  ·  you are " + Staff.Me);
            foreach (Staff.Person person in Staff.People)
            {
                Staff.Person who = person;
                string shown = string.IsNullOrEmpty(who.Name) ? who.Id : who.Name;
                RectTransform r = Line(list, "Person_" + who.Id, 46f);
                Theme.Img(r, Gilded.Row ?? Theme.Slot, Color.white, true, false);
                string name = string.IsNullOrEmpty(who.Name) ? who.Id : who.Name + "  <color=#999180>" + who.Id + "</color>";
                TextMeshProUGUI t = Theme.Label(r, name + "  ·  " + who.Role + (who.Online ? "" : "  ·  offline"), 15f, Theme.Parchment);
                t.rectTransform.offsetMin = new Vector2(14f, 0f);
                t.rectTransform.offsetMax = new Vector2(-430f, 0f);
                float at = -8f;
                if (admin)
                {
                    at = Act(r, at, "Ban", () => ConfirmDialog.Ask("Ban " + shown, "Ban " + who.Id + " from this server?", "Ban", () => Staff.Do("ban", who.Id)));
                    foreach (Staff.Role role in new[] { Staff.Role.Player, Staff.Role.Moderator, Staff.Role.Admin })
                        if (role != who.Role)
                        {
                            string action = role.ToString().ToLowerInvariant();
                            at = Act(r, at, role.ToString(), () => Staff.Do(action, who.Id));
                        }
                }
                if (who.Online) Act(r, at, "Kick", () => ConfirmDialog.Ask("Kick " + shown, "Kick " + who.Id + " from this server?", "Kick", () => Staff.Do("kick", who.Id)));
            }
            if (!admin) return;
            Heading("Banned");
            foreach (string id in Staff.Banned)
            {
                RectTransform r = Line(list, "Banned_" + id, 42f);
                Theme.Img(r, Gilded.Row ?? Theme.Slot, Color.white, true, false);
                Theme.Label(r, id, 15f, Theme.Parchment).rectTransform.offsetMin = new Vector2(14f, 0f);
                Act(r, -8f, "Unban", () => Staff.Do("unban", id));
            }
        }

        // A small button at x from the row's right edge; gives the x for the next one to its left.
        private static float Act(RectTransform row, float x, string text, Action a)
        {
            RectTransform r = Theme.Rect(text, row);
            Theme.Place(r, new Vector2(1f, .5f), new Vector2(1f, .5f), new Vector2(x, 0f), new Vector2(100f, 34f));
            Widgets.Button(r, text, a, 14f);
            return x - 106f;
        }
    }
}
