// Stand-in for TMPro.TMP_Text (engine): text and its look kept as set; preferred size measured with a simple fixed-advance font.
using System;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    public abstract class TMP_Text : Graphic
    {
        private string value = "";

        public virtual string text { get => value; set => this.value = value ?? ""; }
        public TMP_FontAsset font { get; set; }
        public Material fontSharedMaterial { get; set; }
        public float fontSize { get; set; } = 36f;
        public float fontSizeMin { get; set; } = 18f;
        public float fontSizeMax { get; set; } = 72f;
        public bool enableAutoSizing { get; set; }
        public FontStyles fontStyle { get; set; }
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        public TextWrappingModes textWrappingMode { get; set; } = TextWrappingModes.Normal;
        public bool enableWordWrapping { get => textWrappingMode != TextWrappingModes.NoWrap; set => textWrappingMode = value ? TextWrappingModes.Normal : TextWrappingModes.NoWrap; }
        public TextOverflowModes overflowMode { get; set; } = TextOverflowModes.Overflow;
        public float characterSpacing { get; set; }
        public float lineSpacing { get; set; }
        public Color32 outlineColor { get; set; } = new Color32(0, 0, 0, 255);
        public float outlineWidth { get; set; }
        public VertexGradient colorGradient { get; set; }
        public bool enableVertexGradient { get; set; }
        public Vector4 margin { get; set; }
        public bool richText { get; set; } = true;

        /// <summary>
        /// Centred at the origin whatever the alignment, unlike TextMeshPro, whose bounds follow
        /// the laid-out text.
        /// </summary>
        public Bounds textBounds { get { Vector2 s = GetPreferredValues(text); return new Bounds(Vector3.zero, new Vector3(s.x, s.y, 0f)); } }

        /// <summary>
        /// Does nothing here, unlike TextMeshPro, which rebuilds the mesh.
        /// </summary>
        public void ForceMeshUpdate(bool ignoreActiveState = false, bool forceTextReparsing = false) { }

        public Vector2 GetPreferredValues(string text) => GetPreferredValues(text, 0f, 0f);

        // Each character advances half the font size (plus the spacing, in em/100); lines are font size * 1.2
        // apart (plus lineSpacing). A positive width wraps lines when wrapping is on. Rich-text tags take no room.
        public Vector2 GetPreferredValues(string text, float width, float height)
        {
            string s = text ?? "";
            if (richText) s = Regex.Replace(s, "<[^>]*>", "");
            // Auto sizing, style and margin are ignored; size 36 with no spacing makes "abcd" 4 ×
            // 18 = 72 wide and 43.2 high.
            float advance = fontSize * (0.5f + characterSpacing / 100f);
            float lineH = fontSize * 1.2f + lineSpacing;
            bool wrap = width > 0f && textWrappingMode != TextWrappingModes.NoWrap;
            float w = 0f;
            int lines = 0;
            foreach (string line in s.Split('\n'))
            {
                float lw = line.Length * advance;
                int n = wrap && lw > width ? Mathf.CeilToInt(lw / width) : 1;
                lines += n;
                w = Math.Max(w, n > 1 ? width : lw);
            }
            return new Vector2(w, lines * lineH);
        }
    }
}
