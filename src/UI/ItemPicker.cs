using System;
using System.Collections.Generic;
using Ixrilio.Core;
using Ixrilio.Modules;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Ixrilio.UI
{
    /// <summary>
    /// A window listing the game's items, with a search field. The caller decides which items are
    /// offered (Filter), which count as chosen (IsSelected, listed first under SelectedHeader) and
    /// what a click does (OnClick). Made once per caller with Create and reused; Toggle opens and
    /// closes it, Esc closes it.
    /// </summary>
    public sealed class ItemPicker : MonoBehaviour
    {
        public string Title = "Items";
        public string SelectedHeader = "Chosen";
        public Func<ItemDrop, bool> Filter;
        public Func<ItemDrop, bool> IsSelected;
        public Action<ItemDrop> OnClick;
        public readonly List<(string, Action)> ExtraButtons = new List<(string, Action)>();

        private static readonly List<ItemPicker> all = new List<ItemPicker>();
        private RectTransform win, list;
        private TMP_InputField search;
        private int openFrame;

        public static bool AnyOpen
        {
            get
            {
                foreach (ItemPicker p in all) if (p != null && p.gameObject.activeSelf) return true;
                return false;
            }
        }

        public static ItemPicker Create(string id)
        {
            // Kept across scene loads, so the caller's reference stays good; above the settings window, which can
            // open it, and below its dialogs.
            ZoneResetModule.MakeCanvas("HF_ItemPicker_" + id, 30010, out GameObject go);
            go.SetActive(false);
            ItemPicker p = go.AddComponent<ItemPicker>();
            all.Add(p);
            return p;
        }

        public void Toggle()
        {
            if (gameObject.activeSelf) Close();
            else Open();
        }

        public void Close() { gameObject.SetActive(false); }

        private void Open()
        {
            // Built on the first open, once the caller has set the title and buttons.
            if (win == null) Build();
            gameObject.SetActive(true);
            openFrame = Time.frameCount;
            Fill();
            GildedUIModule.TypeNow(gameObject); UiTween.PanelOpened(); UiFocus.Grab();
        }

        private void Build()
        {
            win = Theme.Rect("Window", transform);
            Theme.Place(win, new Vector2(.5f, .5f), new Vector2(.5f, .5f), Vector2.zero, new Vector2(620f, 780f));
            Gilded.WindowBg(win);
            PanelOpacity.Attach(win.gameObject, "Dialogs", false);

            RectTransform bar = Theme.Rect("Title", win, new Vector2(0f, 1f), Vector2.one, new Vector2(10f, -58f), new Vector2(-10f, -10f));
            Theme.TitleBarImg(bar);
            bar.gameObject.AddComponent<Draggable>().Target = win;
            TextMeshProUGUI title = Theme.Label(bar, Title.ToUpperInvariant(), 22f, Theme.Gold, TextAlignmentOptions.Left, true);
            title.rectTransform.offsetMin = new Vector2(16f, 0f);
            RectTransform x = Theme.Rect("Close", bar);
            Theme.Place(x, new Vector2(1f, .5f), new Vector2(1f, .5f), new Vector2(-6f, 0f), new Vector2(40f, 34f));
            Widgets.Button(x, "X", Close, 18f);

            RectTransform find = Theme.Rect("Search", win, new Vector2(0f, 1f), Vector2.one, new Vector2(24f, -108f), new Vector2(-24f, -68f));
            search = Widgets.Input(find, "Search items…");
            search.onValueChanged.AddListener(_ => Fill());

            RectTransform host = Theme.Rect("Items", win, Vector2.zero, Vector2.one, new Vector2(24f, 76f), new Vector2(-24f, -116f));
            list = SettingsPanel.ScrollList("List", host, 4f);

            // The caller's buttons along the bottom, then the list is read again.
            float bx = 24f;
            foreach ((string text, Action act) in ExtraButtons)
            {
                RectTransform r = Theme.Rect("Extra", win);
                Theme.Place(r, Vector2.zero, Vector2.zero, new Vector2(bx, 20f), new Vector2(170f, 42f));
                Widgets.Button(r, text, () => { try { act?.Invoke(); } catch (Exception e) { Diag.Quiet("ItemPicker.Extra", e); } Fill(); }, 16f);
                bx += 182f;
            }
        }

        /// <summary>Lists the matching items: the chosen ones first, then the rest, each by name.</summary>
        private void Fill()
        {
            SettingsPanel.Clear(list);
            ObjectDB db = ObjectDB.instance;
            if (db == null) { Heading("No items yet - load a world first"); return; }
            string q = (search.text ?? "").Trim();
            var items = new List<(ItemDrop Drop, string Name, bool On)>();
            foreach (GameObject go in db.m_items)
            {
                ItemDrop d = go != null ? go.GetComponent<ItemDrop>() : null;
                if (d == null || (Filter != null && !Filter(d))) continue;
                string n = Localization.instance.Localize(d.m_itemData.m_shared.m_name);
                // The search matches the shown name or the prefab name.
                if (q.Length > 0 && n.IndexOf(q, StringComparison.OrdinalIgnoreCase) < 0
                    && d.name.IndexOf(q, StringComparison.OrdinalIgnoreCase) < 0) continue;
                items.Add((d, n, IsSelected != null && IsSelected(d)));
            }
            items.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase));
            if (items.Exists(i => i.On)) Heading(SelectedHeader);
            foreach (var i in items) if (i.On) Item(i.Drop, i.Name, true);
            Heading(q.Length > 0 ? "Found" : "All items");
            foreach (var i in items) if (!i.On) Item(i.Drop, i.Name, false);
        }

        private void Heading(string text)
        {
            RectTransform h = Theme.Rect("Heading", list);
            LayoutElement le = h.gameObject.AddComponent<LayoutElement>();
            le.preferredHeight = le.minHeight = 30f;
            TextMeshProUGUI t = Theme.Label(h, text.ToUpperInvariant(), 14f, Theme.GoldDim, TextAlignmentOptions.BottomLeft, true);
            t.characterSpacing = 2f;
        }

        private void Item(ItemDrop d, string name, bool on)
        {
            RectTransform r = Theme.Rect("Item_" + d.name, list);
            LayoutElement le = r.gameObject.AddComponent<LayoutElement>();
            le.preferredHeight = le.minHeight = 40f;
            Button b = null;
            b = Widgets.Button(r, name, () =>
            {
                try { OnClick?.Invoke(d); } catch (Exception e) { Diag.Quiet("ItemPicker.OnClick", e); }
                // Recoloured in place; the order catches up on the next search or open.
                Mark(b, IsSelected != null && IsSelected(d));
            }, 15f);
            TextMeshProUGUI label = b.GetComponentInChildren<TextMeshProUGUI>();
            label.alignment = TextAlignmentOptions.Left;
            label.rectTransform.offsetMin = new Vector2(52f, 2f);
            RectTransform icon = Theme.Rect("Icon", b.transform);
            Theme.Place(icon, new Vector2(0f, .5f), new Vector2(0f, .5f), new Vector2(10f, 0f), new Vector2(32f, 32f));
            Theme.Img(icon, d.m_itemData.GetIcon(), Color.white, false, false).preserveAspect = true;
            Mark(b, on);
        }

        private static void Mark(Button b, bool on) => Widgets.SetCaptionColor(b, on ? Theme.Good : Theme.Gold);

        private void Update()
        {
            // The key that opened the window is not also its Esc.
            if (Time.frameCount == openFrame) return;
            if (Widgets.KeyDown(KeyCode.Escape))
            {
                // The settings window under it keeps its own Esc.
                SettingsPanel.SwallowEscapeFrame = Time.frameCount;
                Close();
            }
        }
    }
}
