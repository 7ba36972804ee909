// Stand-in for the text-mesh text components (TMPro.TMP_Text, TextMeshProUGUI, TextMeshPro): hold text and
// measure it from font size and character count.
using UnityEngine;

namespace TMPro
{
    public enum TextAlignmentOptions
    {
        TopLeft = 257,
        Top = 258,
        TopRight = 260,
        Left = 513,
        Center = 514,
        Right = 516,
        BottomLeft = 1025,
        Bottom = 1026,
        BottomRight = 1028,
        Midline = 4610,
    }

    [System.Flags]
    public enum FontStyles
    {
        Normal = 0,
        Bold = 1,
        Italic = 2,
        Underline = 4,
        LowerCase = 8,
        UpperCase = 16,
        SmallCaps = 32,
        Strikethrough = 64,
    }

    public partial class TMP_Text : UnityEngine.UI.MaskableGraphic
    {
        [SerializeField]
        protected string m_text = "";

        public virtual string text
        {
            get => m_text;
            set => m_text = value ?? "";
        }

        public float fontSize { get; set; } = 36f;
        public FontStyles fontStyle { get; set; }
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        public bool enableWordWrapping { get; set; } = true;
        public bool richText { get; set; } = true;
        public bool autoSizeTextContainer { get; set; }
        public bool enableAutoSizing { get; set; }
        public Color faceColor { get; set; } = new Color(1f, 1f, 1f, 1f);

        public void SetText(string sourceText) => text = sourceText;

        static readonly System.Text.RegularExpressions.Regex Tags = new System.Text.RegularExpressions.Regex("<[^>]*>");

        /// <summary>Width of the text without wrapping: 0.55 em per character (1 em for wide characters).</summary>
        public float preferredWidth
        {
            get
            {
                string s = richText ? Tags.Replace(text ?? "", "") : text ?? "";
                float w = 0, line = 0;
                foreach (char c in s)
                {
                    if (c == '\n') { w = Mathf.Max(w, line); line = 0; continue; }
                    line += c >= 0x2E80 ? fontSize : fontSize * 0.55f;
                }
                return Mathf.Max(w, line);
            }
        }

        public float preferredHeight => ((text ?? "").Split('\n').Length) * fontSize * 1.2f;

        public Vector2 GetPreferredValues() => new Vector2(preferredWidth, preferredHeight);

        public Vector2 GetPreferredValues(string t)
        {
            var keep = m_text;
            m_text = t ?? "";
            var v = GetPreferredValues();
            m_text = keep;
            return v;
        }

        public void ForceMeshUpdate()
        {
        }

        public override string ToString() => name + " (TMP_Text '" + text + "')";
    }

    public partial class TextMeshProUGUI : TMP_Text
    {
    }

    public partial class TextMeshPro : TMP_Text
    {
    }
}
