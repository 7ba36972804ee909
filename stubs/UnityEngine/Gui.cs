// Stand-in for the engine's immediate-mode GUI (UnityEngine.GUI, GUIStyle, GUIContent, GUISkin, GUIUtility, Event, Font).
// Controls hit-test against the mouse through GUI.matrix and group/scroll/window offsets, keep focus and hot
// control, edit text from typed key events, and record what they draw in the Repaint pass (GUIHost.Drawn).
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;

namespace UnityEngine
{
    public enum EventType
    {
        MouseDown = 0,
        MouseUp = 1,
        MouseMove = 2,
        MouseDrag = 3,
        KeyDown = 4,
        KeyUp = 5,
        ScrollWheel = 6,
        Repaint = 7,
        Layout = 8,
        DragUpdated = 9,
        DragPerform = 10,
        Ignore = 11,
        Used = 12,
        ValidateCommand = 13,
        ExecuteCommand = 14,
        DragExited = 15,
        ContextClick = 16,
        MouseEnterWindow = 20,
        MouseLeaveWindow = 21,
    }

    [Flags]
    public enum EventModifiers
    {
        None = 0,
        Shift = 1,
        Control = 2,
        Alt = 4,
        Command = 8,
        Numeric = 16,
        CapsLock = 32,
        FunctionKey = 64,
    }

    public enum FocusType
    {
        Keyboard = 1,
        Passive = 2,
    }

    public enum TextAnchor
    {
        UpperLeft = 0,
        UpperCenter = 1,
        UpperRight = 2,
        MiddleLeft = 3,
        MiddleCenter = 4,
        MiddleRight = 5,
        LowerLeft = 6,
        LowerCenter = 7,
        LowerRight = 8,
    }

    public enum FontStyle
    {
        Normal = 0,
        Bold = 1,
        Italic = 2,
        BoldAndItalic = 3,
    }

    public enum TextClipping
    {
        Overflow = 0,
        Clip = 1,
    }

    public enum ScaleMode
    {
        StretchToFill = 0,
        ScaleAndCrop = 1,
        ScaleToFit = 2,
    }

    public enum ImagePosition
    {
        ImageLeft = 0,
        ImageAbove = 1,
        ImageOnly = 2,
        TextOnly = 3,
    }

    /// <summary>One IMGUI event. mousePosition is reported in the current GUI space (GUI.matrix and group offsets undone).</summary>
    public sealed partial class Event
    {
        internal static Event s_current = new Event { type = EventType.Layout };

        public static Event current
        {
            get => s_current;
            set => s_current = value ?? new Event { type = EventType.Ignore };
        }

        EventType _type;
        EventType _raw;
        internal Vector2 ScreenMouse;

        public Event()
        {
        }

        public Event(Event other)
        {
            if (other == null) return;
            _type = other._type; _raw = other._raw; ScreenMouse = other.ScreenMouse; delta = other.delta;
            button = other.button; modifiers = other.modifiers; keyCode = other.keyCode; character = other.character;
            clickCount = other.clickCount; commandName = other.commandName;
        }

        public EventType type
        {
            get => _type;
            set { _type = value; if (value != EventType.Used) _raw = value; }
        }

        public EventType rawType => _raw;

        public Vector2 mousePosition
        {
            get => GUI.ScreenToLocal(ScreenMouse);
            set => ScreenMouse = GUI.LocalToScreen(value);
        }

        internal void SetScreenMouse(Vector2 p) => ScreenMouse = p;

        public Vector2 delta { get; set; }
        public int button { get; set; }
        public EventModifiers modifiers { get; set; }
        public KeyCode keyCode { get; set; }
        public char character { get; set; }
        public int clickCount { get; set; }
        public string commandName { get; set; } = "";
        public float pressure => button >= 0 && isMouse ? 1f : 0f;

        public bool shift => (modifiers & EventModifiers.Shift) != 0;
        public bool control => (modifiers & EventModifiers.Control) != 0;
        public bool alt => (modifiers & EventModifiers.Alt) != 0;
        public bool command => (modifiers & EventModifiers.Command) != 0;
        public bool capsLock => (modifiers & EventModifiers.CapsLock) != 0;
        public bool numeric => (modifiers & EventModifiers.Numeric) != 0;
        public bool functionKey => (modifiers & EventModifiers.FunctionKey) != 0;

        public bool isKey => _type == EventType.KeyDown || _type == EventType.KeyUp;
        public bool isMouse => _type == EventType.MouseDown || _type == EventType.MouseUp || _type == EventType.MouseMove || _type == EventType.MouseDrag || _type == EventType.ContextClick;
        public bool isScrollWheel => _type == EventType.ScrollWheel;

        /// <summary>Marks the event as used: later controls see EventType.Used.</summary>
        public void Use()
        {
            _type = EventType.Used;
        }

        public static Event KeyboardEvent(string key)
        {
            return new Event { type = EventType.KeyDown, keyCode = GUIHost.ParseKeyName(key) };
        }

        public override string ToString() => "Event:" + _type + (isKey ? " " + keyCode + " '" + character + "'" : "");
    }

    public sealed partial class RectOffset
    {
        public int left, right, top, bottom;

        public RectOffset()
        {
        }

        public RectOffset(int left, int right, int top, int bottom)
        {
            this.left = left; this.right = right; this.top = top; this.bottom = bottom;
        }

        public int horizontal => left + right;
        public int vertical => top + bottom;

        public Rect Add(Rect rect) => new Rect(rect.x - left, rect.y - top, rect.width + horizontal, rect.height + vertical);
        public Rect Remove(Rect rect) => new Rect(rect.x + left, rect.y + top, rect.width - horizontal, rect.height - vertical);

        internal RectOffset Copy() => new RectOffset(left, right, top, bottom);

        public override string ToString() => $"RectOffset (l:{left} r:{right} t:{top} b:{bottom})";
    }

    /// <summary>A font handle; text is measured from its size, nothing is rasterised.</summary>
    public partial class Font : Object
    {
        public Font()
        {
        }

        public Font(string name)
        {
            this.name = name;
        }

        public string[] fontNames { get; set; } = new string[0];
        public int fontSize { get; set; }
        public bool dynamic { get; private set; }
        public int lineHeight => Mathf.RoundToInt((fontSize > 0 ? fontSize : 13) * 1.2f);

        public static Font CreateDynamicFontFromOSFont(string fontname, int size)
        {
            return CreateDynamicFontFromOSFont(new[] { fontname }, size);
        }

        public static Font CreateDynamicFontFromOSFont(string[] fontnames, int size)
        {
            var names = fontnames ?? new string[0];
            var f = new Font(names.Length > 0 ? names[0] : "Arial") { fontNames = (string[])names.Clone(), fontSize = size };
            f.dynamic = true;
            return f;
        }

        public static string[] GetOSInstalledFontNames() => new[] { "Arial" };

        public bool HasCharacter(char c) => true;
    }

    public sealed partial class GUIContent
    {
        public string text { get; set; } = "";
        public Texture image { get; set; }
        public string tooltip { get; set; } = "";

        public GUIContent()
        {
        }

        public GUIContent(string text)
        {
            this.text = text ?? "";
        }

        public GUIContent(Texture image)
        {
            this.image = image;
        }

        public GUIContent(string text, Texture image)
        {
            this.text = text ?? ""; this.image = image;
        }

        public GUIContent(string text, string tooltip)
        {
            this.text = text ?? ""; this.tooltip = tooltip ?? "";
        }

        public GUIContent(Texture image, string tooltip)
        {
            this.image = image; this.tooltip = tooltip ?? "";
        }

        public GUIContent(string text, Texture image, string tooltip)
        {
            this.text = text ?? ""; this.image = image; this.tooltip = tooltip ?? "";
        }

        public GUIContent(GUIContent src)
        {
            if (src == null) return;
            text = src.text; image = src.image; tooltip = src.tooltip;
        }

        public static GUIContent none { get; } = new GUIContent("");

        internal static GUIContent Of(string s) => new GUIContent(s ?? "");
        internal static GUIContent Of(Texture t) => new GUIContent(t);
    }

    public sealed partial class GUIStyleState
    {
        public Texture2D background { get; set; }
        public Texture2D[] scaledBackgrounds { get; set; } = new Texture2D[0];
        public Color textColor { get; set; } = new Color(0f, 0f, 0f, 1f);

        internal GUIStyleState Copy() => new GUIStyleState { background = background, scaledBackgrounds = scaledBackgrounds, textColor = textColor };
    }

    /// <summary>How a control looks; measures text from font size and character count.</summary>
    public sealed partial class GUIStyle
    {
        public string name { get; set; } = "";
        public GUIStyleState normal { get; set; } = new GUIStyleState();
        public GUIStyleState hover { get; set; } = new GUIStyleState();
        public GUIStyleState active { get; set; } = new GUIStyleState();
        public GUIStyleState focused { get; set; } = new GUIStyleState();
        public GUIStyleState onNormal { get; set; } = new GUIStyleState();
        public GUIStyleState onHover { get; set; } = new GUIStyleState();
        public GUIStyleState onActive { get; set; } = new GUIStyleState();
        public GUIStyleState onFocused { get; set; } = new GUIStyleState();
        public RectOffset border { get; set; } = new RectOffset();
        public RectOffset margin { get; set; } = new RectOffset();
        public RectOffset padding { get; set; } = new RectOffset();
        public RectOffset overflow { get; set; } = new RectOffset();
        public Font font { get; set; }
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public bool wordWrap { get; set; }
        public bool richText { get; set; } = true;
        public TextClipping clipping { get; set; }
        public ImagePosition imagePosition { get; set; }
        public Vector2 contentOffset { get; set; }
        public float fixedWidth { get; set; }
        public float fixedHeight { get; set; }
        public bool stretchWidth { get; set; } = true;
        public bool stretchHeight { get; set; }

        public GUIStyle()
        {
        }

        public GUIStyle(GUIStyle other)
        {
            if (other == null) return;
            name = other.name;
            normal = other.normal.Copy(); hover = other.hover.Copy(); active = other.active.Copy(); focused = other.focused.Copy();
            onNormal = other.onNormal.Copy(); onHover = other.onHover.Copy(); onActive = other.onActive.Copy(); onFocused = other.onFocused.Copy();
            border = other.border.Copy(); margin = other.margin.Copy(); padding = other.padding.Copy(); overflow = other.overflow.Copy();
            font = other.font; fontSize = other.fontSize; fontStyle = other.fontStyle; alignment = other.alignment;
            wordWrap = other.wordWrap; richText = other.richText; clipping = other.clipping; imagePosition = other.imagePosition;
            contentOffset = other.contentOffset; fixedWidth = other.fixedWidth; fixedHeight = other.fixedHeight;
            stretchWidth = other.stretchWidth; stretchHeight = other.stretchHeight;
        }

        static GUIStyle s_none;

        public static GUIStyle none => s_none ?? (s_none = new GUIStyle { name = "none" });

        public static implicit operator GUIStyle(string str)
        {
            var s = GUI.skin.FindStyle(str);
            return s ?? new GUIStyle { name = str };
        }

        /// <summary>The font size used for measuring: fontSize, else the font's size, else 13.</summary>
        internal int EffectiveSize
        {
            get
            {
                if (fontSize > 0) return fontSize;
                var f = font ?? GUI.skin.font;
                if (f != null && f.fontSize > 0) return f.fontSize;
                return 13;
            }
        }

        public float lineHeight => Mathf.Round(EffectiveSize * 1.2f);

        public bool isHeightDependantOnWidth => fixedHeight == 0 && wordWrap && imagePosition != ImagePosition.ImageOnly;

        static readonly Regex Tags = new Regex("</?(b|i|size|color|material|quad)(=[^>]*)?>", RegexOptions.IgnoreCase);

        internal string Shown(string text)
        {
            if (text == null) return "";
            return richText ? Tags.Replace(text, "") : text;
        }

        static bool Wide(char c) =>
            (c >= 0x1100 && c <= 0x115F) || (c >= 0x2E80 && c <= 0xA4CF) || (c >= 0xAC00 && c <= 0xD7A3) ||
            (c >= 0xF900 && c <= 0xFAFF) || (c >= 0xFE30 && c <= 0xFE4F) || (c >= 0xFF00 && c <= 0xFF60) || (c >= 0xFFE0 && c <= 0xFFE6);

        internal float TextWidth(string s)
        {
            float size = EffectiveSize;
            float narrow = (fontStyle == FontStyle.Bold || fontStyle == FontStyle.BoldAndItalic) ? 0.6f : 0.55f;
            float w = 0;
            foreach (char c in s)
            {
                if (char.IsLowSurrogate(c)) continue;
                w += Wide(c) || char.IsHighSurrogate(c) ? size : size * narrow;
            }
            return w;
        }

        internal int WrappedLines(string text, float width)
        {
            int lines = 0;
            foreach (var para in text.Split('\n'))
            {
                if (!wordWrap || width <= 0)
                {
                    lines++;
                    continue;
                }
                lines += WrapCount(para, width);
            }
            return Math.Max(1, lines);
        }

        int WrapCount(string para, float width)
        {
            // Greedy wrap: words split on spaces; wide characters may break anywhere; an over-long word breaks by character.
            int lines = 1;
            float x = 0;
            float space = TextWidth(" ");
            var word = new StringBuilder();
            void Flush()
            {
                if (word.Length == 0) return;
                float ww = TextWidth(word.ToString());
                if (x > 0 && x + ww > width)
                {
                    lines++;
                    x = 0;
                }
                if (ww > width)
                {
                    foreach (char c in word.ToString())
                    {
                        float cw = TextWidth(c.ToString());
                        if (x > 0 && x + cw > width) { lines++; x = 0; }
                        x += cw;
                    }
                }
                else
                {
                    x += ww;
                }
                word.Clear();
            }
            foreach (char c in para)
            {
                if (c == ' ')
                {
                    Flush();
                    x += space;
                }
                else if (Wide(c))
                {
                    Flush();
                    word.Append(c);
                    Flush();
                }
                else
                {
                    word.Append(c);
                }
            }
            Flush();
            return lines;
        }

        public Vector2 CalcSize(GUIContent content)
        {
            string s = Shown(content?.text);
            float w = 0;
            var lines = s.Split('\n');
            foreach (var l in lines) w = Math.Max(w, TextWidth(l));
            float h = lines.Length * lineHeight;
            if (content?.image != null)
            {
                if (imagePosition == ImagePosition.ImageAbove) { w = Math.Max(w, content.image.width); h += content.image.height; }
                else if (imagePosition == ImagePosition.ImageOnly) { w = content.image.width; h = content.image.height; }
                else if (imagePosition == ImagePosition.ImageLeft) { w += content.image.width; h = Math.Max(h, content.image.height); }
            }
            w = Mathf.Ceil(w) + padding.horizontal;
            h = Mathf.Ceil(h) + padding.vertical;
            if (fixedWidth > 0) w = fixedWidth;
            if (fixedHeight > 0) h = fixedHeight;
            return new Vector2(w, h);
        }

        public float CalcHeight(GUIContent content, float width)
        {
            if (fixedHeight > 0) return fixedHeight;
            string s = Shown(content?.text);
            int lines = WrappedLines(s, width - padding.horizontal);
            return Mathf.Ceil(lines * lineHeight) + padding.vertical;
        }

        public Vector2 CalcScreenSize(Vector2 contentSize) => new Vector2(contentSize.x + padding.horizontal, contentSize.y + padding.vertical);

        public void CalcMinMaxWidth(GUIContent content, out float minWidth, out float maxWidth)
        {
            var size = CalcSize(content);
            maxWidth = size.x;
            if (wordWrap)
            {
                float longest = 0;
                foreach (var word in Shown(content?.text).Split(' ', '\n')) longest = Math.Max(longest, TextWidth(word));
                minWidth = Mathf.Ceil(longest) + padding.horizontal;
            }
            else
            {
                minWidth = maxWidth;
            }
        }

        internal GUIStyleState StateFor(bool isHover, bool isActive, bool on, bool hasKeyboardFocus)
        {
            if (on)
            {
                if (hasKeyboardFocus) return onFocused;
                if (isActive) return onActive;
                if (isHover) return onHover;
                return onNormal;
            }
            if (hasKeyboardFocus) return focused;
            if (isActive) return active;
            if (isHover) return hover;
            return normal;
        }

        public void Draw(Rect position, bool isHover, bool isActive, bool on, bool hasKeyboardFocus)
        {
            GUI.RecordStyle("Draw", position, GUIContent.none, this, isHover, isActive, on, hasKeyboardFocus);
        }

        public void Draw(Rect position, string text, bool isHover, bool isActive, bool on, bool hasKeyboardFocus)
        {
            GUI.RecordStyle("Draw", position, GUIContent.Of(text), this, isHover, isActive, on, hasKeyboardFocus);
        }

        public void Draw(Rect position, Texture image, bool isHover, bool isActive, bool on, bool hasKeyboardFocus)
        {
            GUI.RecordStyle("Draw", position, GUIContent.Of(image), this, isHover, isActive, on, hasKeyboardFocus);
        }

        public void Draw(Rect position, GUIContent content, bool isHover, bool isActive, bool on, bool hasKeyboardFocus)
        {
            GUI.RecordStyle("Draw", position, content, this, isHover, isActive, on, hasKeyboardFocus);
        }

        public void Draw(Rect position, GUIContent content, int controlID)
        {
            Draw(position, content, controlID, false);
        }

        public void Draw(Rect position, GUIContent content, int controlID, bool on)
        {
            bool hover = GUI.HitLocal(position);
            GUI.RecordStyle("Draw", position, content, this, hover, GUIUtility.hotControl == controlID && controlID != 0, on,
                GUIUtility.keyboardControl == controlID && controlID != 0);
        }

        public override string ToString() => "GUIStyle '" + name + "'";
    }

    public sealed partial class GUISettings
    {
        public bool doubleClickSelectsWord { get; set; } = true;
        public bool tripleClickSelectsLine { get; set; } = true;
        public Color cursorColor { get; set; } = new Color(1f, 1f, 1f, 1f);
        public float cursorFlashSpeed { get; set; } = -1f;
        public Color selectionColor { get; set; } = new Color(0.24f, 0.49f, 0.91f, 1f);
    }

    public sealed partial class GUISkin : Object
    {
        public Font font { get; set; }
        public GUIStyle box { get; set; }
        public GUIStyle label { get; set; }
        public GUIStyle textField { get; set; }
        public GUIStyle textArea { get; set; }
        public GUIStyle button { get; set; }
        public GUIStyle toggle { get; set; }
        public GUIStyle window { get; set; }
        public GUIStyle horizontalSlider { get; set; }
        public GUIStyle horizontalSliderThumb { get; set; }
        public GUIStyle verticalSlider { get; set; }
        public GUIStyle verticalSliderThumb { get; set; }
        public GUIStyle horizontalScrollbar { get; set; }
        public GUIStyle verticalScrollbar { get; set; }
        public GUIStyle scrollView { get; set; }
        public GUIStyle[] customStyles { get; set; } = new GUIStyle[0];
        public GUISettings settings { get; } = new GUISettings();

        public GUISkin()
        {
            var light = new Color(0.9f, 0.9f, 0.9f, 1f);
            GUIStyle S(string n, TextAnchor a, RectOffset pad, bool wrap, Color text)
            {
                var s = new GUIStyle { name = n, alignment = a, padding = pad, wordWrap = wrap };
                s.normal.textColor = s.hover.textColor = s.active.textColor = s.focused.textColor = text;
                s.onNormal.textColor = s.onHover.textColor = s.onActive.textColor = s.onFocused.textColor = text;
                return s;
            }
            label = S("label", TextAnchor.UpperLeft, new RectOffset(2, 2, 1, 2), true, light);
            box = S("box", TextAnchor.UpperCenter, new RectOffset(4, 4, 4, 4), true, light);
            button = S("button", TextAnchor.MiddleCenter, new RectOffset(6, 6, 3, 3), false, light);
            toggle = S("toggle", TextAnchor.UpperLeft, new RectOffset(15, 0, 3, 0), false, light);
            textField = S("textfield", TextAnchor.UpperLeft, new RectOffset(3, 3, 3, 3), false, light);
            textField.clipping = TextClipping.Clip;
            textArea = S("textarea", TextAnchor.UpperLeft, new RectOffset(3, 3, 3, 3), true, light);
            textArea.clipping = TextClipping.Clip;
            window = S("window", TextAnchor.UpperCenter, new RectOffset(8, 8, 20, 8), false, light);
            horizontalSlider = S("horizontalslider", TextAnchor.UpperLeft, new RectOffset(-1, -1, 0, 0), false, light);
            horizontalSliderThumb = S("horizontalsliderthumb", TextAnchor.UpperLeft, new RectOffset(7, 7, 0, 0), false, light);
            verticalSlider = S("verticalslider", TextAnchor.UpperLeft, new RectOffset(0, 0, -1, -1), false, light);
            verticalSliderThumb = S("verticalsliderthumb", TextAnchor.UpperLeft, new RectOffset(0, 0, 7, 7), false, light);
            horizontalScrollbar = S("horizontalscrollbar", TextAnchor.UpperLeft, new RectOffset(), false, light);
            verticalScrollbar = S("verticalscrollbar", TextAnchor.UpperLeft, new RectOffset(), false, light);
            scrollView = S("scrollview", TextAnchor.UpperLeft, new RectOffset(), false, light);
        }

        public GUIStyle GetStyle(string styleName)
        {
            return FindStyle(styleName) ?? GUIStyle.none;
        }

        public GUIStyle FindStyle(string styleName)
        {
            if (string.IsNullOrEmpty(styleName)) return null;
            foreach (var s in All())
                if (s != null && string.Equals(s.name, styleName, StringComparison.OrdinalIgnoreCase)) return s;
            return null;
        }

        IEnumerable<GUIStyle> All()
        {
            yield return box; yield return label; yield return textField; yield return textArea; yield return button;
            yield return toggle; yield return window; yield return horizontalSlider; yield return horizontalSliderThumb;
            yield return verticalSlider; yield return verticalSliderThumb; yield return horizontalScrollbar;
            yield return verticalScrollbar; yield return scrollView;
            if (customStyles != null) foreach (var s in customStyles) yield return s;
        }
    }
}
