using System;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Ixrilio.UI
{
    /// <summary>
    /// A choice from a list: the option's own Choices when it offers them, else the enum's values.
    /// The button shows the current one; clicking it opens the list on the popup layer, and a
    /// pick saves at once.
    /// </summary>
    public class DropdownRow : OptionRow, IBuildable
    {
        private Button b;
        private TextMeshProUGUI label;
        private RectTransform box, popup;
        private Transform layer;

        public void Build(RectTransform ctl, Transform popupLayer)
        {
            layer = popupLayer;
            box = Theme.Rect("Choice", ctl);
            Theme.Place(box, new Vector2(1f, .5f), new Vector2(1f, .5f), Vector2.zero, new Vector2(220f, 34f));
            b = Widgets.Button(box, "", Flip, 15f);
            label = b.GetComponentInChildren<TextMeshProUGUI>();
        }

        private object[] Choices() =>
            Option is IChoices c && c.Choices?.Length > 0 ? c.Choices
            : Option.Type.IsEnum ? Enum.GetValues(Option.Type).Cast<object>().ToArray() : new object[0];

        private string Label(object v) =>
            Option is IChoiceLabels l ? l.ChoiceLabel(v) : Widgets.Nice(v?.ToString() ?? "");

        public override void Refresh()
        {
            Widgets.SetInteractable(b, Editable);
            label.text = Label(Option.Boxed);
        }

        private void Flip()
        {
            if (popup != null) { Close(); return; }
            if (!Editable || layer == null) return;
            object[] choices = Choices();
            // A full-size catcher under the list: a click beside it closes the list.
            popup = Theme.Fill("Dropdown_" + Option.Key, layer);
            Image catcher = Theme.Img(popup, Theme.White, new Color(0f, 0f, 0f, 0.001f), false, true);
            popup.gameObject.AddComponent<Button>().targetGraphic = catcher;
            popup.GetComponent<Button>().onClick.AddListener(Close);

            // The list hangs from the button's lower right corner, ten entries tall at most.
            RectTransform frame = Theme.Rect("List", popup);
            frame.anchorMin = frame.anchorMax = new Vector2(.5f, .5f);
            frame.pivot = new Vector2(1f, 1f);
            frame.sizeDelta = new Vector2(260f, Mathf.Min(choices.Length, 10) * 34f + 22f);
            var corners = new Vector3[4];
            box.GetWorldCorners(corners);
            frame.position = corners[3];
            RectTransform list = SettingsPanel.ScrollList("Choices", frame, 4f);
            object cur = Option.Boxed;
            foreach (object v in choices)
            {
                RectTransform r = Theme.Rect("Choice", list);
                LayoutElement le = r.gameObject.AddComponent<LayoutElement>();
                le.preferredHeight = le.minHeight = 30f;
                Button cb = Widgets.Button(r, Label(v), () => Pick(v), 14f);
                Widgets.SetCaptionColor(cb, Equals(v, cur) ? Theme.Parchment : Theme.GoldDim);
            }
        }

        private void Pick(object v)
        {
            Close();
            if (!Editable) return;
            if (!Equals(v, Option.Boxed)) Option.Boxed = v;
            Refresh();
        }

        private void Close()
        {
            if (popup != null) Destroy(popup.gameObject);
            popup = null;
        }

        private void OnDisable() { Close(); }
    }
}
