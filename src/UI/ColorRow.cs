using Ixrilio.Core;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Ixrilio.UI
{
    /// <summary>A colour: a swatch and its hex code; a click on the code opens the text editor for a new one.</summary>
    public class ColorRow : OptionRow, IBuildable
    {
        private Image swatch;
        private Button b;
        private TextMeshProUGUI label;

        public void Build(RectTransform ctl, Transform _)
        {
            RectTransform sw = Theme.Rect("Swatch", ctl);
            Theme.Place(sw, new Vector2(0f, .5f), new Vector2(0f, .5f), Vector2.zero, new Vector2(34f, 34f));
            Gilded.Fit(Theme.Img(sw, Gilded.Inset ?? Theme.Slot, Color.white, true, false), Gilded.Inset, 4f);
            swatch = Theme.Img(Theme.Fill("Colour", sw, 4f), Theme.White, Color.white, false, false);
            RectTransform hex = Theme.Rect("Hex", ctl);
            Theme.Place(hex, new Vector2(1f, .5f), new Vector2(1f, .5f), Vector2.zero, new Vector2(156f, 34f));
            b = Widgets.Button(hex, "", Edit, 15f);
            label = b.GetComponentInChildren<TextMeshProUGUI>();
        }

        // "#RRGGBB", with the alpha byte after it only when the colour is see-through.
        private static string Hex(Color c)
        {
            Color32 c32 = c;
            return "#" + ColorUtility.ToHtmlStringRGB(c) + (c32.a < 255 ? c32.a.ToString("X2") : "");
        }

        public override void Refresh()
        {
            Widgets.SetInteractable(b, Editable);
            Color c = Option.Boxed is Color v ? v : Color.white;
            swatch.color = c;
            label.text = Hex(c);
        }

        private void Edit()
        {
            if (!Editable) return;
            StringEditor.Open(Options.KeyLabel(Option), Hex(Option.Boxed is Color v ? v : Color.white), s =>
            {
                string t = s.Trim();
                if (ColorUtility.TryParseHtmlString(t.StartsWith("#") ? t : "#" + t, out Color c)) Option.Boxed = c;
                else Plugin.Log.LogWarning("[F7] " + Option.Key + ": \"" + s + "\" is not a colour (#RRGGBB or #RRGGBBAA)");
                Refresh();
            });
        }
    }
}
