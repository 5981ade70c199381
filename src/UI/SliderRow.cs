using System;
using System.Collections.Generic;
using System.Globalization;
using Ixrilio.Core;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Ixrilio.UI
{
    /// <summary>
    /// A number with a range: a slider with the value beside it. Clicks and keys save at once;
    /// a drag shows its value live (through the option's Style) and saves on release.
    /// </summary>
    public class SliderRow : OptionRow, IBuildable
    {
        // Per "Module.Key": the step the slider snaps to and what a drag shows before it is saved.
        private static readonly Dictionary<string, (float Step, Action<float> Live)> styles = new Dictionary<string, (float, Action<float>)>();

        public RectTransform SliderRect;
        private Slider s;
        private TextMeshProUGUI shown;
        private bool dragging;

        public static void Style(IOption o, float step, Action<float> live)
        {
            if (o != null) styles[o.Module + "." + o.Key] = (step, live);
        }

        /// <summary>Room left of the slider: a panel's opacity row keeps it for its preview.</summary>
        public static float LeadOf(IOption o) =>
            o.Module == PanelOpacityRules.Module && o.Key != PanelOpacityRules.MasterKey ? PanelOpacityPage.PreviewLead : 0f;

        public void Build(RectTransform ctl, Transform _)
        {
            SliderRect = Theme.Rect("Slider", ctl, new Vector2(0f, .5f), new Vector2(1f, .5f),
                new Vector2(LeadOf(Option), -11f), new Vector2(-78f, 11f));
            Gilded.Fit(Theme.Img(SliderRect, Gilded.SliderTrack ?? Theme.Slot, Color.white, true, true), Gilded.SliderTrack, 6f);
            RectTransform fill = Theme.Fill("Fill", Theme.Fill("FillArea", SliderRect, 4f));
            Gilded.Fit(Theme.Img(fill, Gilded.SliderFill ?? Theme.Bar, Color.white, true, false), Gilded.SliderFill, 4f);
            // The handle travels inside a band inset by half its width, so it never overhangs the ends.
            RectTransform area = Theme.Rect("HandleArea", SliderRect, Vector2.zero, Vector2.one, new Vector2(12f, 0f), new Vector2(-12f, 0f));
            RectTransform knob = Theme.Rect("Handle", area);
            knob.sizeDelta = new Vector2(26f, 8f);
            Image k = Theme.Img(knob, Gilded.Knob ?? Theme.Circle, Gilded.Knob != null ? Color.white : Theme.Parchment, false, true);
            k.preserveAspect = true;

            s = SliderRect.gameObject.AddComponent<Slider>();
            s.targetGraphic = k;
            s.fillRect = fill;
            s.handleRect = knob;
            s.minValue = Option.Min;
            s.maxValue = Option.Max;
            s.wholeNumbers = Option.Type == typeof(int);
            s.onValueChanged.AddListener(Moved);
            SliderRect.gameObject.AddComponent<KnobScale>().Knob = knob;
            SliderRect.gameObject.AddComponent<Hold>().Row = this;

            RectTransform val = Theme.Rect("Value", ctl, new Vector2(1f, 0f), Vector2.one, new Vector2(-70f, 0f), Vector2.zero);
            shown = Theme.Label(val, "", 17f, Theme.Parchment, TextAlignmentOptions.Right);
        }

        public override void Refresh()
        {
            Widgets.SetInteractable(s, Editable);
            // A drag in progress keeps its own position until it is saved.
            if (dragging) return;
            float v = Convert.ToSingle(Option.Boxed, CultureInfo.InvariantCulture);
            s.SetValueWithoutNotify(v);
            shown.text = Show(v);
        }

        private float Snap(float v)
        {
            float step = styles.TryGetValue(Option.Module + "." + Option.Key, out var st) ? st.Step : 0f;
            // Example: min 100, step 5 and 112 give 110.
            if (step > 0f) v = Mathf.Clamp(Option.Min + Mathf.Round((v - Option.Min) / step) * step, Option.Min, Option.Max);
            return v;
        }

        private string Show(float v) =>
            Option.Type == typeof(int) ? Mathf.RoundToInt(v).ToString(CultureInfo.InvariantCulture) : v.ToString("0.##", CultureInfo.InvariantCulture);

        private void Moved(float v)
        {
            // A locked row springs back to the saved value.
            if (!Editable) { Refresh(); return; }
            v = Snap(v);
            shown.text = Show(v);
            if (!dragging) { Save(v); return; }
            if (styles.TryGetValue(Option.Module + "." + Option.Key, out var st) && st.Live != null)
                try { st.Live(v); } catch (Exception e) { Diag.Quiet("SliderRow.Live", e); }
        }

        private void Save(float v)
        {
            object boxed = Option.Type == typeof(int) ? (object)Mathf.RoundToInt(v) : v;
            if (!Equals(boxed, Option.Boxed)) Option.Boxed = boxed;
        }

        private void Release()
        {
            if (!dragging) return;
            dragging = false;
            if (Editable) Save(Snap(s.value));
            Refresh();
        }

        // A row hidden mid-drag saves where it was let go.
        private void OnDisable() { Release(); }

        private sealed class Hold : MonoBehaviour, IPointerDownHandler, IPointerUpHandler
        {
            public SliderRow Row;
            public void OnPointerDown(PointerEventData e) { if (Row != null) Row.dragging = true; }
            public void OnPointerUp(PointerEventData e) { Row?.Release(); }
        }
    }
}
