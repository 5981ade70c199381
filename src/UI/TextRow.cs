using System;
using System.Globalization;
using Ixrilio.Core;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Ixrilio.UI
{
    /// <summary>
    /// Any other value, as text: the row shows it in a band under its name; a click opens the
    /// text editor, and the kept text is read back as the option's type.
    /// </summary>
    public class TextRow : OptionRow, IBuildable
    {
        private Button b;
        private TextMeshProUGUI label;

        public void Build(RectTransform ctl, Transform _)
        {
            b = Widgets.Button(ctl, "", Edit, 15f);
            label = b.GetComponentInChildren<TextMeshProUGUI>();
            label.alignment = TextAlignmentOptions.Left;
        }

        public override void Refresh()
        {
            Widgets.SetInteractable(b, Editable);
            string t = Text(Option.Boxed);
            label.text = t.Length == 0 ? "(empty)" : "<noparse>" + t.Replace("</noparse>", "") + "</noparse>";
        }

        private static string Text(object v) => Convert.ToString(v, CultureInfo.InvariantCulture) ?? "";

        private void Edit()
        {
            if (!Editable) return;
            StringEditor.Open(Options.KeyLabel(Option), Text(Option.Boxed), s =>
            {
                // Text that doesn't read as the option's type leaves the value as it was.
                try
                {
                    Type t = Option.Type;
                    Option.Boxed = t == typeof(string) ? s
                        : t.IsEnum ? Enum.Parse(t, s.Trim(), true)
                        : Convert.ChangeType(s.Trim(), t, CultureInfo.InvariantCulture);
                }
                catch (Exception e) { Plugin.Log.LogWarning("[F7] " + Option.Key + ": \"" + s + "\" is not a valid " + Option.Type.Name + " (" + e.Message + ")"); }
                Refresh();
            });
        }
    }
}
