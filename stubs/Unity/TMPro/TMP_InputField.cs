// Stand-in for TMPro.TMP_InputField (engine): text kept and shown in the text component, onValueChanged raised on change; focus flag.
using System;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace TMPro
{
    public class TMP_InputField : Selectable
    {
        public enum LineType { SingleLine = 0 }
        [Serializable] public class OnChangeEvent : UnityEvent<string> { }

        private string value = "";
        private int limit;

        public OnChangeEvent onValueChanged { get; set; } = new OnChangeEvent();
        public TMP_Text textComponent { get; set; }
        public Graphic placeholder { get; set; }
        public RectTransform textViewport { get; set; }
        public TMP_FontAsset fontAsset { get; set; }
        public float pointSize { get; set; }
        public bool richText { get; set; } = true;
        public LineType lineType { get; set; }
        public bool customCaretColor { get; set; }
        public Color caretColor { get; set; }
        public int caretWidth { get; set; } = 1;
        public float caretBlinkRate { get; set; } = 0.85f;
        public Color selectionColor { get; set; }
        public int stringPosition { get; set; }
        public int selectionStringAnchorPosition { get; set; }
        public int selectionStringFocusPosition { get; set; }
        public bool isFocused { get; private set; }

        // A positive limit cuts the text, as the engine does.
        public int characterLimit { get => limit; set { limit = Math.Max(value, 0); text = this.value; } }

        public string text
        {
            get => value;
            set
            {
                string v = value ?? "";
                if (limit > 0 && v.Length > limit) v = v.Substring(0, limit);
                if (v == this.value) return;
                this.value = v;
                if (textComponent != null) textComponent.text = v;
                onValueChanged.Invoke(v);
            }
        }

        /// <summary>
        /// Focus comes at once and without checks here; TextMeshPro waits a frame and skips an
        /// inactive or non-interactable field.
        /// </summary>
        public void ActivateInputField() { isFocused = true; }
        public void DeactivateInputField(bool clearSelection = false) { isFocused = false; }
    }
}
