// Stand-in for UnityEngine.UI.Slider (engine): a value between min and max; setting it clamps, rounds when whole and raises onValueChanged.
using UnityEngine.Events;

namespace UnityEngine.UI
{
    public class Slider : Selectable
    {
        public class SliderEvent : UnityEvent<float> { }

        public RectTransform fillRect;
        public RectTransform handleRect;
        public float minValue;
        public float maxValue = 1f;
        public bool wholeNumbers;
        public SliderEvent onValueChanged = new SliderEvent();
        float m_Value;

        public float value
        {
            get => m_Value;
            set { if (Set(value)) onValueChanged.Invoke(m_Value); }
        }

        public void SetValueWithoutNotify(float input) => Set(input);

        bool Set(float input)
        {
            float v = Mathf.Clamp(input, minValue, maxValue);
            if (wholeNumbers) v = Mathf.Round(v);
            if (v == m_Value) return false;
            m_Value = v;
            return true;
        }
    }
}
