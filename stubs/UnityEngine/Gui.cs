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
        public bool richText { get; set; }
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

    public sealed partial class GUISkin : ScriptableObject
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

namespace UnityEngine
{
    public sealed class ExitGUIException : Exception
    {
    }

    /// <summary>Control ids, hot and keyboard control, and GUI/screen point conversion.</summary>
    public static partial class GUIUtility
    {
        /// <summary>The control that owns the mouse (pressed and not yet released); 0 for none.</summary>
        public static int hotControl { get; set; }

        /// <summary>The control with keyboard focus; 0 for none.</summary>
        public static int keyboardControl { get; set; }

        public static string systemCopyBuffer { get; set; } = "";
        public static bool hasModalWindow => false;

        public static int GetControlID(FocusType focus) => GUI.NextId();
        public static int GetControlID(int hint, FocusType focus) => GUI.NextId();
        public static int GetControlID(GUIContent contents, FocusType focus) => GUI.NextId();
        public static int GetControlID(FocusType focus, Rect position) => GUI.NextId();
        public static int GetControlID(int hint, FocusType focus, Rect position) => GUI.NextId();
        public static int GetControlID(GUIContent contents, FocusType focus, Rect position) => GUI.NextId();

        /// <summary>A point in the current GUI space to screen pixels (top-left origin).</summary>
        public static Vector2 GUIToScreenPoint(Vector2 guiPoint) => GUI.LocalToScreen(guiPoint);

        public static Vector2 ScreenToGUIPoint(Vector2 screenPoint) => GUI.ScreenToLocal(screenPoint);

        public static Rect GUIToScreenRect(Rect guiRect) => GUI.LocalToScreenRect(guiRect);

        public static Rect ScreenToGUIRect(Rect screenRect)
        {
            var a = GUI.ScreenToLocal(new Vector2(screenRect.x, screenRect.y));
            var b = GUI.ScreenToLocal(new Vector2(screenRect.x + screenRect.width, screenRect.y + screenRect.height));
            return GUI.MinMax(a, b);
        }

        public static void ScaleAroundPivot(Vector2 scale, Vector2 pivotPoint)
        {
            var p = GUI.LocalToScreen(pivotPoint);
            var t = new Vector3(p.x, p.y, 0f);
            GUI.matrix = Matrix4x4.TRS(t, Quaternion.identity, new Vector3(scale.x, scale.y, 1f)) *
                         Matrix4x4.TRS(-t, Quaternion.identity, Vector3.one) * GUI.matrix;
        }

        public static void RotateAroundPivot(float angle, Vector2 pivotPoint)
        {
            var p = GUI.LocalToScreen(pivotPoint);
            var t = new Vector3(p.x, p.y, 0f);
            GUI.matrix = Matrix4x4.TRS(t, Quaternion.Euler(0f, 0f, angle), Vector3.one) *
                         Matrix4x4.TRS(-t, Quaternion.identity, Vector3.one) * GUI.matrix;
        }

        public static void ExitGUI() => throw new ExitGUIException();
    }

    /// <summary>The immediate-mode controls. Everything drawn in the Repaint pass is recorded in GUIHost.Drawn.</summary>
    public static partial class GUI
    {
        public delegate void WindowFunction(int id);

        // ------------------------------------------------------------ state

        static readonly Color White = new Color(1f, 1f, 1f, 1f);
        static GUISkin s_skin, s_defaultSkin;

        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;
        public static Color color { get; set; } = new Color(1f, 1f, 1f, 1f);
        public static Color backgroundColor { get; set; } = new Color(1f, 1f, 1f, 1f);
        public static Color contentColor { get; set; } = new Color(1f, 1f, 1f, 1f);
        public static bool enabled { get; set; } = true;
        public static bool changed { get; set; }
        public static int depth { get; set; }
        public static string tooltip { get; set; } = "";

        public static GUISkin skin
        {
            get => s_skin ?? (s_skin = DefaultSkin);
            set => s_skin = value ?? DefaultSkin;
        }

        static GUISkin DefaultSkin => s_defaultSkin ?? (s_defaultSkin = new GUISkin { name = "DefaultSkin" });

        struct ClipFrame
        {
            public Vector2 Offset;
            public Rect Visible;
            public bool Scroll;
            public int Id;
            public Rect Position;
            public int WindowId;
            public Vector2 WindowDelta;
        }

        static readonly Rect Everywhere = new Rect(-1e7f, -1e7f, 2e7f, 2e7f);
        static readonly List<ClipFrame> s_clips = new List<ClipFrame>();
        static Vector2 s_offset;
        static Rect s_visible = Everywhere;
        static int s_idCounter;
        static string s_nextName;
        static string s_pendingFocus;
        static readonly Dictionary<string, int> s_nameToId = new Dictionary<string, int>();
        static readonly Dictionary<int, string> s_idToName = new Dictionary<int, string>();
        static int s_cursorId, s_cursor;
        static int s_toolbarCell = -1;
        static readonly Dictionary<int, Vector2> s_pendingScroll = new Dictionary<int, Vector2>();
        static int s_windowId = -1;
        static Vector2 s_windowDelta;

        internal static void BeginPass()
        {
            matrix = Matrix4x4.identity;
            color = White;
            backgroundColor = White;
            contentColor = White;
            enabled = true;
            changed = false;
            depth = 0;
            s_clips.Clear();
            s_offset = Vector2.zero;
            s_visible = Everywhere;
            s_idCounter = 0;
            s_nextName = null;
            s_windowId = -1;
            s_windowDelta = Vector2.zero;
        }

        internal static void EndPass()
        {
            s_clips.Clear();
            s_offset = Vector2.zero;
            s_visible = Everywhere;
            s_nextName = null;
        }

        internal static void ResetHostState()
        {
            GUIUtility.hotControl = 0;
            GUIUtility.keyboardControl = 0;
            s_nameToId.Clear();
            s_idToName.Clear();
            s_pendingFocus = null;
            s_cursorId = 0;
            s_toolbarCell = -1;
            s_pendingScroll.Clear();
            BeginPass();
        }

        internal static int NextId()
        {
            int id = ++s_idCounter;
            if (s_nextName != null)
            {
                if (s_idToName.TryGetValue(id, out var oldName) && s_nameToId.TryGetValue(oldName, out var oldId) && oldId == id) s_nameToId.Remove(oldName);
                s_idToName[id] = s_nextName;
                s_nameToId[s_nextName] = id;
                if (s_pendingFocus == s_nextName)
                {
                    GUIUtility.keyboardControl = id;
                    s_pendingFocus = null;
                }
                s_nextName = null;
            }
            else if (s_idToName.TryGetValue(id, out var old))
            {
                s_idToName.Remove(id);
                if (s_nameToId.TryGetValue(old, out var oid) && oid == id) s_nameToId.Remove(old);
            }
            return id;
        }

        // ------------------------------------------------------------ coordinates

        static Vector2 RootToScreen(Vector2 p)
        {
            var v = matrix.MultiplyPoint3x4(new Vector3(p.x, p.y, 0f));
            return new Vector2(v.x, v.y);
        }

        static Matrix4x4 s_invFor = Matrix4x4.identity, s_inv = Matrix4x4.identity;

        static Vector2 ScreenToRoot(Vector2 p)
        {
            var m = matrix;
            if (!m.Equals(s_invFor))
            {
                s_invFor = m;
                s_inv = m.inverse;
            }
            var v = s_inv.MultiplyPoint3x4(new Vector3(p.x, p.y, 0f));
            return new Vector2(v.x, v.y);
        }

        internal static Vector2 LocalToScreen(Vector2 p) => RootToScreen(p + s_offset);

        internal static Vector2 ScreenToLocal(Vector2 p) => ScreenToRoot(p) - s_offset;

        internal static Rect MinMax(Vector2 a, Vector2 b)
        {
            float x0 = Math.Min(a.x, b.x), y0 = Math.Min(a.y, b.y), x1 = Math.Max(a.x, b.x), y1 = Math.Max(a.y, b.y);
            return new Rect(x0, y0, x1 - x0, y1 - y0);
        }

        internal static Rect LocalToScreenRect(Rect r) =>
            MinMax(LocalToScreen(new Vector2(r.x, r.y)), LocalToScreen(new Vector2(r.x + r.width, r.y + r.height)));

        static Rect LocalToRoot(Rect r) => new Rect(r.x + s_offset.x, r.y + s_offset.y, r.width, r.height);

        static Rect Intersect(Rect a, Rect b)
        {
            float x0 = Math.Max(a.x, b.x), y0 = Math.Max(a.y, b.y);
            float x1 = Math.Min(a.x + a.width, b.x + b.width), y1 = Math.Min(a.y + a.height, b.y + b.height);
            return new Rect(x0, y0, Math.Max(0f, x1 - x0), Math.Max(0f, y1 - y0));
        }

        static bool Touches(Rect a, Rect b) =>
            a.x <= b.x + b.width && a.x + a.width >= b.x && a.y <= b.y + b.height && a.y + a.height >= b.y;

        /// <summary>True when the mouse (in the current GUI space) is inside r and inside the enclosing group/scroll view.</summary>
        internal static bool HitLocal(Rect r)
        {
            var m = Event.current.mousePosition;
            return r.Contains(m) && s_visible.Contains(m + s_offset);
        }

        static void PushClip(Rect positionLocal, Vector2 contentOffset, bool scroll, int id)
        {
            s_clips.Add(new ClipFrame
            {
                Offset = s_offset, Visible = s_visible, Scroll = scroll, Id = id, Position = positionLocal,
                WindowId = s_windowId, WindowDelta = s_windowDelta,
            });
            var root = LocalToRoot(positionLocal);
            s_visible = Intersect(s_visible, root);
            s_offset = new Vector2(root.x, root.y) + contentOffset;
        }

        static ClipFrame PopClip()
        {
            if (s_clips.Count == 0) return default;
            var f = s_clips[s_clips.Count - 1];
            s_clips.RemoveAt(s_clips.Count - 1);
            s_offset = f.Offset;
            s_visible = f.Visible;
            return f;
        }

        // ------------------------------------------------------------ recording

        static Color Mul(Color a, Color b) => new Color(a.r * b.r, a.g * b.g, a.b * b.b, a.a * b.a);

        static bool Repainting => Event.current.type == EventType.Repaint;

        internal static GUIHost.DrawItem RecordStyle(string kind, Rect position, GUIContent content, GUIStyle style,
            bool isHover, bool isActive, bool on, bool hasKeyboardFocus)
        {
            if (!Repainting) return null;
            style = style ?? GUIStyle.none;
            var st = style.StateFor(isHover, isActive, on, hasKeyboardFocus);
            string raw = content?.text ?? "";
            var c = raw.Length > 0 ? Mul(Mul(color, contentColor), st.textColor) : Mul(color, backgroundColor);
            var d = Record(kind, position, style.Shown(raw), raw, c);
            d.FontSize = style.EffectiveSize;
            d.On = on;
            d.Focused = hasKeyboardFocus;
            if (content?.image != null) d.Texture = content.image.name;
            return d;
        }

        static GUIHost.DrawItem Record(string kind, Rect position, string text, string raw, Color c)
        {
            var d = new GUIHost.DrawItem
            {
                Kind = kind, Text = text ?? "", Raw = raw ?? "", Rect = LocalToScreenRect(position), Color = c,
                Enabled = enabled, Clipped = !Touches(LocalToRoot(position), s_visible), Depth = depth,
            };
            GUIHost.Record(d);
            return d;
        }

        // ------------------------------------------------------------ labels, boxes, textures

        public static void Label(Rect position, string text) => Label(position, GUIContent.Of(text), skin.label);
        public static void Label(Rect position, Texture image) => Label(position, GUIContent.Of(image), skin.label);
        public static void Label(Rect position, GUIContent content) => Label(position, content, skin.label);
        public static void Label(Rect position, string text, GUIStyle style) => Label(position, GUIContent.Of(text), style);
        public static void Label(Rect position, Texture image, GUIStyle style) => Label(position, GUIContent.Of(image), style);

        public static void Label(Rect position, GUIContent content, GUIStyle style)
        {
            RecordStyle("Label", position, content, style, false, false, false, false);
        }

        public static void Box(Rect position, string text) => Box(position, GUIContent.Of(text), skin.box);
        public static void Box(Rect position, Texture image) => Box(position, GUIContent.Of(image), skin.box);
        public static void Box(Rect position, GUIContent content) => Box(position, content, skin.box);
        public static void Box(Rect position, string text, GUIStyle style) => Box(position, GUIContent.Of(text), style);
        public static void Box(Rect position, Texture image, GUIStyle style) => Box(position, GUIContent.Of(image), style);

        public static void Box(Rect position, GUIContent content, GUIStyle style)
        {
            RecordStyle("Box", position, content, style, false, false, false, false);
        }

        public static void DrawTexture(Rect position, Texture image) => DrawTexture(position, image, ScaleMode.StretchToFill, true, 0f);
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode) => DrawTexture(position, image, scaleMode, true, 0f);
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend) => DrawTexture(position, image, scaleMode, alphaBlend, 0f);

        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend, float imageAspect)
        {
            if (!Repainting || image == null) return;
            var r = position;
            if (scaleMode == ScaleMode.ScaleToFit)
            {
                float aspect = imageAspect > 0 ? imageAspect : (image.height > 0 ? (float)image.width / image.height : 1f);
                if (position.height > 0 && aspect > 0)
                {
                    float rectAspect = position.width / position.height;
                    if (rectAspect > aspect)
                    {
                        float w = position.height * aspect;
                        r = new Rect(position.x + (position.width - w) / 2f, position.y, w, position.height);
                    }
                    else
                    {
                        float h = position.width / aspect;
                        r = new Rect(position.x, position.y + (position.height - h) / 2f, position.width, h);
                    }
                }
            }
            var d = Record("Texture", r, "", "", color);
            d.Texture = image.name;
        }

        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords) => DrawTexture(position, image);
        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords, bool alphaBlend) => DrawTexture(position, image);

        // ------------------------------------------------------------ buttons and toggles

        public static bool Button(Rect position, string text) => Button(position, GUIContent.Of(text), skin.button);
        public static bool Button(Rect position, Texture image) => Button(position, GUIContent.Of(image), skin.button);
        public static bool Button(Rect position, GUIContent content) => Button(position, content, skin.button);
        public static bool Button(Rect position, string text, GUIStyle style) => Button(position, GUIContent.Of(text), style);
        public static bool Button(Rect position, Texture image, GUIStyle style) => Button(position, GUIContent.Of(image), style);

        /// <summary>True in the pass of the MouseUp that ends a press which started on this button, with the mouse still over it.</summary>
        public static bool Button(Rect position, GUIContent content, GUIStyle style)
        {
            int id = GUIUtility.GetControlID(FocusType.Passive);
            var e = Event.current;
            switch (e.type)
            {
                case EventType.MouseDown:
                    if (enabled && e.button == 0 && HitLocal(position))
                    {
                        GUIUtility.hotControl = id;
                        e.Use();
                    }
                    break;
                case EventType.MouseDrag:
                    if (GUIUtility.hotControl == id) e.Use();
                    break;
                case EventType.MouseUp:
                    if (GUIUtility.hotControl == id)
                    {
                        GUIUtility.hotControl = 0;
                        e.Use();
                        if (HitLocal(position))
                        {
                            changed = true;
                            return true;
                        }
                    }
                    break;
                case EventType.Repaint:
                    RecordStyle("Button", position, content, style, enabled && HitLocal(position), GUIUtility.hotControl == id, false, false);
                    break;
            }
            return false;
        }

        public static bool RepeatButton(Rect position, string text) => RepeatButton(position, GUIContent.Of(text), skin.button);
        public static bool RepeatButton(Rect position, Texture image) => RepeatButton(position, GUIContent.Of(image), skin.button);
        public static bool RepeatButton(Rect position, GUIContent content) => RepeatButton(position, content, skin.button);
        public static bool RepeatButton(Rect position, string text, GUIStyle style) => RepeatButton(position, GUIContent.Of(text), style);
        public static bool RepeatButton(Rect position, Texture image, GUIStyle style) => RepeatButton(position, GUIContent.Of(image), style);

        /// <summary>True on the press and in every later pass while the press lasts and the mouse is over the button.</summary>
        public static bool RepeatButton(Rect position, GUIContent content, GUIStyle style)
        {
            int id = GUIUtility.GetControlID(FocusType.Passive);
            var e = Event.current;
            switch (e.type)
            {
                case EventType.MouseDown:
                    if (enabled && e.button == 0 && HitLocal(position))
                    {
                        GUIUtility.hotControl = id;
                        e.Use();
                        return true;
                    }
                    return false;
                case EventType.MouseUp:
                    if (GUIUtility.hotControl == id)
                    {
                        GUIUtility.hotControl = 0;
                        e.Use();
                    }
                    return false;
                case EventType.Repaint:
                    RecordStyle("Button", position, content, style, enabled && HitLocal(position), GUIUtility.hotControl == id, false, false);
                    return GUIUtility.hotControl == id && HitLocal(position);
                default:
                    return GUIUtility.hotControl == id && HitLocal(position);
            }
        }

        public static bool Toggle(Rect position, bool value, string text) => Toggle(position, value, GUIContent.Of(text), skin.toggle);
        public static bool Toggle(Rect position, bool value, Texture image) => Toggle(position, value, GUIContent.Of(image), skin.toggle);
        public static bool Toggle(Rect position, bool value, GUIContent content) => Toggle(position, value, content, skin.toggle);
        public static bool Toggle(Rect position, bool value, string text, GUIStyle style) => Toggle(position, value, GUIContent.Of(text), style);
        public static bool Toggle(Rect position, bool value, Texture image, GUIStyle style) => Toggle(position, value, GUIContent.Of(image), style);

        /// <summary>Flips on the MouseUp that ends a press which started on the toggle, with the mouse still over it.</summary>
        public static bool Toggle(Rect position, bool value, GUIContent content, GUIStyle style)
        {
            int id = GUIUtility.GetControlID(FocusType.Passive);
            var e = Event.current;
            switch (e.type)
            {
                case EventType.MouseDown:
                    if (enabled && e.button == 0 && HitLocal(position))
                    {
                        GUIUtility.hotControl = id;
                        e.Use();
                    }
                    break;
                case EventType.MouseDrag:
                    if (GUIUtility.hotControl == id) e.Use();
                    break;
                case EventType.MouseUp:
                    if (GUIUtility.hotControl == id)
                    {
                        GUIUtility.hotControl = 0;
                        e.Use();
                        if (HitLocal(position))
                        {
                            changed = true;
                            value = !value;
                        }
                    }
                    break;
                case EventType.Repaint:
                    RecordStyle("Toggle", position, content, style, enabled && HitLocal(position), GUIUtility.hotControl == id, value, false);
                    break;
            }
            return value;
        }

        public static int Toolbar(Rect position, int selected, string[] texts) => Toolbar(position, selected, Contents(texts), skin.button);
        public static int Toolbar(Rect position, int selected, Texture[] images) => Toolbar(position, selected, Contents(images), skin.button);
        public static int Toolbar(Rect position, int selected, GUIContent[] contents) => Toolbar(position, selected, contents, skin.button);
        public static int Toolbar(Rect position, int selected, string[] texts, GUIStyle style) => Toolbar(position, selected, Contents(texts), style);
        public static int Toolbar(Rect position, int selected, Texture[] images, GUIStyle style) => Toolbar(position, selected, Contents(images), style);

        public static int Toolbar(Rect position, int selected, GUIContent[] contents, GUIStyle style) =>
            Grid(position, selected, contents, contents?.Length ?? 0, style, "Toolbar");

        public static int SelectionGrid(Rect position, int selected, string[] texts, int xCount) => Grid(position, selected, Contents(texts), xCount, skin.button, "Toolbar");
        public static int SelectionGrid(Rect position, int selected, GUIContent[] content, int xCount) => Grid(position, selected, content, xCount, skin.button, "Toolbar");
        public static int SelectionGrid(Rect position, int selected, string[] texts, int xCount, GUIStyle style) => Grid(position, selected, Contents(texts), xCount, style, "Toolbar");
        public static int SelectionGrid(Rect position, int selected, GUIContent[] contents, int xCount, GUIStyle style) => Grid(position, selected, contents, xCount, style, "Toolbar");

        static GUIContent[] Contents(string[] texts)
        {
            var list = new GUIContent[texts?.Length ?? 0];
            for (int i = 0; i < list.Length; i++) list[i] = GUIContent.Of(texts[i]);
            return list;
        }

        static GUIContent[] Contents(Texture[] images)
        {
            var list = new GUIContent[images?.Length ?? 0];
            for (int i = 0; i < list.Length; i++) list[i] = GUIContent.Of(images[i]);
            return list;
        }

        static Rect Cell(Rect position, int i, int count, int xCount)
        {
            xCount = Math.Max(1, xCount);
            int rows = Math.Max(1, (count + xCount - 1) / xCount);
            float w = position.width / xCount, h = position.height / rows;
            return new Rect(position.x + (i % xCount) * w, position.y + (i / xCount) * h, w, h);
        }

        static int CellAt(Rect position, int count, int xCount)
        {
            for (int i = 0; i < count; i++)
                if (HitLocal(Cell(position, i, count, xCount))) return i;
            return -1;
        }

        static int Grid(Rect position, int selected, GUIContent[] contents, int xCount, GUIStyle style, string kind)
        {
            int id = GUIUtility.GetControlID(FocusType.Passive);
            int count = contents?.Length ?? 0;
            if (count == 0) return selected;
            var e = Event.current;
            switch (e.type)
            {
                case EventType.MouseDown:
                    if (enabled && e.button == 0)
                    {
                        int i = CellAt(position, count, xCount);
                        if (i >= 0)
                        {
                            GUIUtility.hotControl = id;
                            s_toolbarCell = i;
                            e.Use();
                        }
                    }
                    break;
                case EventType.MouseDrag:
                    if (GUIUtility.hotControl == id) e.Use();
                    break;
                case EventType.MouseUp:
                    if (GUIUtility.hotControl == id)
                    {
                        GUIUtility.hotControl = 0;
                        e.Use();
                        int i = CellAt(position, count, xCount);
                        if (i >= 0 && i == s_toolbarCell && i != selected)
                        {
                            changed = true;
                            selected = i;
                        }
                        s_toolbarCell = -1;
                    }
                    break;
                case EventType.Repaint:
                    for (int i = 0; i < count; i++)
                    {
                        var cell = Cell(position, i, count, xCount);
                        RecordStyle(kind, cell, contents[i], style, enabled && HitLocal(cell), false, i == selected, false);
                    }
                    break;
            }
            return selected;
        }

        // ------------------------------------------------------------ sliders

        public static float HorizontalSlider(Rect position, float value, float leftValue, float rightValue) =>
            Slider(position, value, leftValue, rightValue, skin.horizontalSlider, true, "HorizontalSlider");

        public static float HorizontalSlider(Rect position, float value, float leftValue, float rightValue, GUIStyle slider, GUIStyle thumb) =>
            Slider(position, value, leftValue, rightValue, slider, true, "HorizontalSlider");

        public static float VerticalSlider(Rect position, float value, float topValue, float bottomValue) =>
            Slider(position, value, topValue, bottomValue, skin.verticalSlider, false, "VerticalSlider");

        public static float VerticalSlider(Rect position, float value, float topValue, float bottomValue, GUIStyle slider, GUIStyle thumb) =>
            Slider(position, value, topValue, bottomValue, slider, false, "VerticalSlider");

        public static float Slider(Rect position, float value, float size, float start, float end, GUIStyle slider, GUIStyle thumb, bool horiz, int id) =>
            Slider(position, value, start, end, slider, horiz, horiz ? "HorizontalSlider" : "VerticalSlider");

        /// <summary>A press on the slider jumps the value to the mouse; dragging follows it; the release ends the drag.</summary>
        static float Slider(Rect position, float value, float start, float end, GUIStyle style, bool horiz, string kind)
        {
            int id = GUIUtility.GetControlID(FocusType.Passive);
            var e = Event.current;
            float FromMouse()
            {
                var m = e.mousePosition;
                float t = horiz
                    ? (position.width > 0 ? (m.x - position.x) / position.width : 0f)
                    : (position.height > 0 ? (m.y - position.y) / position.height : 0f);
                return start + Mathf.Clamp01(t) * (end - start);
            }
            float before = value;
            switch (e.type)
            {
                case EventType.MouseDown:
                    if (enabled && e.button == 0 && HitLocal(position))
                    {
                        GUIUtility.hotControl = id;
                        value = FromMouse();
                        e.Use();
                    }
                    break;
                case EventType.MouseDrag:
                    if (GUIUtility.hotControl == id)
                    {
                        value = FromMouse();
                        e.Use();
                    }
                    break;
                case EventType.MouseUp:
                    if (GUIUtility.hotControl == id)
                    {
                        GUIUtility.hotControl = 0;
                        e.Use();
                    }
                    break;
                case EventType.Repaint:
                    var d = RecordStyle(kind, position, GUIContent.none, style, enabled && HitLocal(position), GUIUtility.hotControl == id, false, false);
                    if (d != null) d.Value = value;
                    break;
            }
            if (value != before) changed = true;
            return value;
        }

        // ------------------------------------------------------------ text

        public static string TextField(Rect position, string text) => TextField(position, text, -1, skin.textField);
        public static string TextField(Rect position, string text, int maxLength) => TextField(position, text, maxLength, skin.textField);
        public static string TextField(Rect position, string text, GUIStyle style) => TextField(position, text, -1, style);

        public static string TextField(Rect position, string text, int maxLength, GUIStyle style) =>
            DoText(position, text, maxLength, style, false, '\0', "TextField");

        public static string TextArea(Rect position, string text) => TextArea(position, text, -1, skin.textArea);
        public static string TextArea(Rect position, string text, int maxLength) => TextArea(position, text, maxLength, skin.textArea);
        public static string TextArea(Rect position, string text, GUIStyle style) => TextArea(position, text, -1, style);

        public static string TextArea(Rect position, string text, int maxLength, GUIStyle style) =>
            DoText(position, text, maxLength, style, true, '\0', "TextArea");

        public static string PasswordField(Rect position, string password, char maskChar) => PasswordField(position, password, maskChar, -1, skin.textField);
        public static string PasswordField(Rect position, string password, char maskChar, int maxLength) => PasswordField(position, password, maskChar, maxLength, skin.textField);
        public static string PasswordField(Rect position, string password, char maskChar, GUIStyle style) => PasswordField(position, password, maskChar, -1, style);

        public static string PasswordField(Rect position, string password, char maskChar, int maxLength, GUIStyle style) =>
            DoText(position, password, maxLength, style, false, maskChar == '\0' ? '*' : maskChar, "PasswordField");

        /// <summary>
        /// A press inside takes keyboard focus. While focused, KeyDown events edit the text at the cursor (which starts
        /// at the end): printable characters insert, Backspace/Delete remove, Left/Right/Home/End move, Return inserts a
        /// newline only in a text area (a single-line field leaves Return and Escape unused for the caller).
        /// </summary>
        static string DoText(Rect position, string text, int maxLength, GUIStyle style, bool multiline, char mask, string kind)
        {
            int id = GUIUtility.GetControlID(FocusType.Keyboard);
            text = text ?? "";
            style = style ?? GUIStyle.none;
            var e = Event.current;
            bool focused = GUIUtility.keyboardControl == id;
            if (enabled)
            {
                switch (e.type)
                {
                    case EventType.MouseDown:
                        if (e.button == 0 && HitLocal(position))
                        {
                            GUIUtility.keyboardControl = id;
                            GUIUtility.hotControl = id;
                            s_cursorId = id;
                            s_cursor = text.Length;
                            focused = true;
                            e.Use();
                        }
                        break;
                    case EventType.MouseDrag:
                        if (GUIUtility.hotControl == id) e.Use();
                        break;
                    case EventType.MouseUp:
                        if (GUIUtility.hotControl == id)
                        {
                            GUIUtility.hotControl = 0;
                            e.Use();
                        }
                        break;
                    case EventType.KeyDown:
                        if (focused)
                        {
                            var edited = Edit(id, text, e, maxLength, multiline);
                            if (edited != null && edited != text)
                            {
                                text = edited;
                                changed = true;
                            }
                        }
                        break;
                }
            }
            if (maxLength >= 0 && text.Length > maxLength) text = text.Substring(0, maxLength);
            if (e.type == EventType.Repaint)
            {
                string shown = mask != '\0' ? new string(mask, text.Length) : text;
                var d = RecordStyle(kind, position, GUIContent.Of(shown), style, enabled && HitLocal(position), GUIUtility.hotControl == id, false, focused);
                if (d != null && s_idToName.TryGetValue(id, out var n)) d.Name = n;
            }
            return text;
        }

        static string Edit(int id, string text, Event e, int maxLength, bool multiline)
        {
            int cursor = s_cursorId == id ? Mathf.Clamp(s_cursor, 0, text.Length) : text.Length;
            string result = text;
            bool used = true;
            switch (e.keyCode)
            {
                case KeyCode.Backspace:
                    if (cursor > 0)
                    {
                        int n = cursor >= 2 && char.IsLowSurrogate(text[cursor - 1]) && char.IsHighSurrogate(text[cursor - 2]) ? 2 : 1;
                        result = text.Remove(cursor - n, n);
                        cursor -= n;
                    }
                    break;
                case KeyCode.Delete:
                    if (cursor < text.Length) result = text.Remove(cursor, 1);
                    break;
                case KeyCode.LeftArrow:
                    cursor = Math.Max(0, cursor - 1);
                    break;
                case KeyCode.RightArrow:
                    cursor = Math.Min(text.Length, cursor + 1);
                    break;
                case KeyCode.Home:
                case KeyCode.UpArrow:
                    cursor = 0;
                    break;
                case KeyCode.End:
                case KeyCode.DownArrow:
                    cursor = text.Length;
                    break;
                case KeyCode.Return:
                case KeyCode.KeypadEnter:
                    if (multiline && (maxLength < 0 || text.Length < maxLength))
                    {
                        result = text.Insert(cursor, "\n");
                        cursor++;
                    }
                    else
                    {
                        used = multiline;
                    }
                    break;
                default:
                    char c = e.character;
                    if (c == '\0' || char.IsControl(c))
                    {
                        used = false;
                        break;
                    }
                    if (maxLength < 0 || text.Length < maxLength)
                    {
                        result = text.Insert(cursor, c.ToString());
                        cursor++;
                    }
                    break;
            }
            s_cursorId = id;
            s_cursor = cursor;
            if (used) e.Use();
            return result;
        }

        // ------------------------------------------------------------ focus

        public static void SetNextControlName(string name) => s_nextName = name;

        /// <summary>The name of the control with keyboard focus, or "".</summary>
        public static string GetNameOfFocusedControl()
        {
            int k = GUIUtility.keyboardControl;
            return k != 0 && s_idToName.TryGetValue(k, out var n) ? n : "";
        }

        /// <summary>Moves keyboard focus to the named control (null or "" clears focus).</summary>
        public static void FocusControl(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                GUIUtility.keyboardControl = 0;
                s_pendingFocus = null;
                return;
            }
            if (s_nameToId.TryGetValue(name, out var id))
            {
                GUIUtility.keyboardControl = id;
                s_cursorId = 0;
                s_pendingFocus = null;
            }
            else
            {
                s_pendingFocus = name;
            }
        }

        public static void UnfocusWindow()
        {
        }

        public static void FocusWindow(int windowID)
        {
        }

        public static void BringWindowToFront(int windowID)
        {
        }

        public static void BringWindowToBack(int windowID)
        {
        }

        // ------------------------------------------------------------ groups, scroll views, windows

        public static void BeginGroup(Rect position) => BeginGroup(position, GUIContent.none, GUIStyle.none);
        public static void BeginGroup(Rect position, string text) => BeginGroup(position, GUIContent.Of(text), GUIStyle.none);
        public static void BeginGroup(Rect position, Texture image) => BeginGroup(position, GUIContent.Of(image), GUIStyle.none);
        public static void BeginGroup(Rect position, GUIContent content) => BeginGroup(position, content, GUIStyle.none);
        public static void BeginGroup(Rect position, GUIStyle style) => BeginGroup(position, GUIContent.none, style);
        public static void BeginGroup(Rect position, string text, GUIStyle style) => BeginGroup(position, GUIContent.Of(text), style);
        public static void BeginGroup(Rect position, Texture image, GUIStyle style) => BeginGroup(position, GUIContent.Of(image), style);

        /// <summary>Later controls are placed relative to position's corner and clipped to it until EndGroup.</summary>
        public static void BeginGroup(Rect position, GUIContent content, GUIStyle style)
        {
            GUIUtility.GetControlID(FocusType.Passive);
            if (content != null && (!string.IsNullOrEmpty(content.text) || content.image != null))
                RecordStyle("Group", position, content, style, false, false, false, false);
            PushClip(position, Vector2.zero, false, 0);
        }

        public static void EndGroup() => PopClip();

        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect) =>
            BeginScrollView(position, scrollPosition, viewRect, false, false, skin.horizontalScrollbar, skin.verticalScrollbar, skin.scrollView);

        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect, bool alwaysShowHorizontal, bool alwaysShowVertical) =>
            BeginScrollView(position, scrollPosition, viewRect, alwaysShowHorizontal, alwaysShowVertical, skin.horizontalScrollbar, skin.verticalScrollbar, skin.scrollView);

        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect, GUIStyle horizontalScrollbar, GUIStyle verticalScrollbar) =>
            BeginScrollView(position, scrollPosition, viewRect, false, false, horizontalScrollbar, verticalScrollbar, skin.scrollView);

        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect, bool alwaysShowHorizontal, bool alwaysShowVertical,
            GUIStyle horizontalScrollbar, GUIStyle verticalScrollbar) =>
            BeginScrollView(position, scrollPosition, viewRect, alwaysShowHorizontal, alwaysShowVertical, horizontalScrollbar, verticalScrollbar, skin.scrollView);

        /// <summary>
        /// Returns the scroll position clamped to the content (plus any wheel turn the matching EndScrollView took in an
        /// earlier pass); later controls are offset by it and clipped to position until EndScrollView. No scroll bars.
        /// </summary>
        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect, bool alwaysShowHorizontal, bool alwaysShowVertical,
            GUIStyle horizontalScrollbar, GUIStyle verticalScrollbar, GUIStyle background)
        {
            int id = GUIUtility.GetControlID(FocusType.Passive);
            if (s_pendingScroll.TryGetValue(id, out var add))
            {
                scrollPosition += add;
                s_pendingScroll.Remove(id);
            }
            float maxX = Math.Max(0f, viewRect.width - position.width);
            float maxY = Math.Max(0f, viewRect.height - position.height);
            scrollPosition = new Vector2(Mathf.Clamp(scrollPosition.x, 0f, maxX), Mathf.Clamp(scrollPosition.y, 0f, maxY));
            var offset = new Vector2(Mathf.Round(-scrollPosition.x - viewRect.x), Mathf.Round(-scrollPosition.y - viewRect.y));
            PushClip(position, offset, true, id);
            return scrollPosition;
        }

        public static void EndScrollView() => EndScrollView(true);

        public static void EndScrollView(bool handleScrollWheel)
        {
            var f = PopClip();
            var e = Event.current;
            if (handleScrollWheel && f.Scroll && e.type == EventType.ScrollWheel && HitLocal(f.Position))
            {
                s_pendingScroll.TryGetValue(f.Id, out var p);
                s_pendingScroll[f.Id] = p + e.delta * 20f;
                e.Use();
            }
        }

        public static void ScrollTo(Rect position)
        {
        }

        public static Rect Window(int id, Rect clientRect, WindowFunction func, string text) => Window(id, clientRect, func, GUIContent.Of(text), skin.window);
        public static Rect Window(int id, Rect clientRect, WindowFunction func, Texture image) => Window(id, clientRect, func, GUIContent.Of(image), skin.window);
        public static Rect Window(int id, Rect clientRect, WindowFunction func, GUIContent content) => Window(id, clientRect, func, content, skin.window);
        public static Rect Window(int id, Rect clientRect, WindowFunction func, string text, GUIStyle style) => Window(id, clientRect, func, GUIContent.Of(text), style);
        public static Rect Window(int id, Rect clientRect, WindowFunction func, Texture image, GUIStyle style) => Window(id, clientRect, func, GUIContent.Of(image), style);

        /// <summary>Draws the window frame, runs func with controls relative to the window, and returns the rect moved by any DragWindow drag.</summary>
        public static Rect Window(int id, Rect clientRect, WindowFunction func, GUIContent content, GUIStyle style)
        {
            RecordStyle("Window", clientRect, content, style, false, false, false, false);
            PushClip(clientRect, Vector2.zero, false, 0);
            s_windowId = id;
            s_windowDelta = Vector2.zero;
            Vector2 moved;
            var oldColor = color;
            var oldEnabled = enabled;
            var oldMatrix = matrix;
            try
            {
                func?.Invoke(id);
            }
            finally
            {
                moved = s_windowDelta;
                var f = PopClip();
                s_windowId = f.WindowId;
                s_windowDelta = f.WindowDelta;
                color = oldColor;
                enabled = oldEnabled;
                matrix = oldMatrix;
            }
            return new Rect(clientRect.x + moved.x, clientRect.y + moved.y, clientRect.width, clientRect.height);
        }

        public static Rect ModalWindow(int id, Rect clientRect, WindowFunction func, string text) => Window(id, clientRect, func, text);
        public static Rect ModalWindow(int id, Rect clientRect, WindowFunction func, GUIContent content) => Window(id, clientRect, func, content);
        public static Rect ModalWindow(int id, Rect clientRect, WindowFunction func, string text, GUIStyle style) => Window(id, clientRect, func, text, style);
        public static Rect ModalWindow(int id, Rect clientRect, WindowFunction func, GUIContent content, GUIStyle style) => Window(id, clientRect, func, content, style);

        public static void DragWindow() => DragWindow(new Rect(0f, 0f, 10000f, 10000f));

        /// <summary>Inside a window function: a press in position (window space) starts a drag that moves the window.</summary>
        public static void DragWindow(Rect position)
        {
            int id = GUIUtility.GetControlID(FocusType.Passive);
            var e = Event.current;
            if (s_windowId < 0) return;
            switch (e.type)
            {
                case EventType.MouseDown:
                    if (e.button == 0 && HitLocal(position))
                    {
                        GUIUtility.hotControl = id;
                        e.Use();
                    }
                    break;
                case EventType.MouseDrag:
                    if (GUIUtility.hotControl == id)
                    {
                        var now = ScreenToRoot(e.ScreenMouse);
                        var before = ScreenToRoot(e.ScreenMouse - e.delta);
                        s_windowDelta += now - before;
                        e.Use();
                    }
                    break;
                case EventType.MouseUp:
                    if (GUIUtility.hotControl == id)
                    {
                        GUIUtility.hotControl = 0;
                        e.Use();
                    }
                    break;
            }
        }
    }
}
