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
            // Read-only in this stub, while Unity's Event.current can also be set.
            get => s_current;
        }

        EventType _type;
        EventType _raw;
        internal Vector2 ScreenMouse;

        public Event()
        {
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
        }

        internal void SetScreenMouse(Vector2 p) => ScreenMouse = p;

        public Vector2 delta { get; set; }
        public int button { get; set; }
        public KeyCode keyCode { get; set; }
        public char character { get; set; }

        public bool isKey => _type == EventType.KeyDown || _type == EventType.KeyUp;

        /// <summary>Marks the event as used: later controls see EventType.Used.</summary>
        public void Use()
        {
            _type = EventType.Used;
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

        public int fontSize { get; set; }

        public static Font CreateDynamicFontFromOSFont(string[] fontnames, int size)
        {
            var names = fontnames ?? new string[0];
            // No OS font is looked up, unlike Unity. The font only takes the first name, or
            // "Arial" when none is given, and the size, which feeds text measuring.
            var f = new Font(names.Length > 0 ? names[0] : "Arial") { fontSize = size };
            return f;
        }
    }

    public sealed partial class GUIContent
    {
        public string text { get; set; } = "";
        public Texture image { get; set; }

        public GUIContent()
        {
        }

        public GUIContent(string text)
        {
            this.text = text ?? "";
        }

        public static GUIContent none { get; } = new GUIContent("");

        internal static GUIContent Of(string s) => new GUIContent(s ?? "");
    }

    public sealed partial class GUIStyleState
    {
        public Texture2D background { get; set; }
        public Color textColor { get; set; } = new Color(0f, 0f, 0f, 1f);

        internal GUIStyleState Copy() => new GUIStyleState { background = background, textColor = textColor };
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
        public RectOffset padding { get; set; } = new RectOffset();
        public Font font { get; set; }
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public bool wordWrap { get; set; }
        public bool richText { get; set; }
        public TextClipping clipping { get; set; }
        public ImagePosition imagePosition { get; set; }
        public float fixedWidth { get; set; }
        public float fixedHeight { get; set; }

        public GUIStyle()
        {
        }

        public GUIStyle(GUIStyle other)
        {
            if (other == null) return;
            name = other.name;
            normal = other.normal.Copy(); hover = other.hover.Copy(); active = other.active.Copy(); focused = other.focused.Copy();
            onNormal = other.onNormal.Copy(); onHover = other.onHover.Copy(); onActive = other.onActive.Copy(); onFocused = other.onFocused.Copy();
            border = other.border.Copy(); padding = other.padding.Copy();
            font = other.font; fontSize = other.fontSize; fontStyle = other.fontStyle; alignment = other.alignment;
            wordWrap = other.wordWrap; richText = other.richText; clipping = other.clipping; imagePosition = other.imagePosition;
            fixedWidth = other.fixedWidth; fixedHeight = other.fixedHeight;
        }

        static GUIStyle s_none;

        public static GUIStyle none => s_none ?? (s_none = new GUIStyle { name = "none" });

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

        /// <summary>
        /// Estimated as 1.2 × size and rounded, so size 13 gives 16, where Unity reads the font's
        /// line height.
        /// </summary>
        public float lineHeight => Mathf.Round(EffectiveSize * 1.2f);

        static readonly Regex Tags = new Regex("</?(b|i|size|color|material|quad)(=[^>]*)?>", RegexOptions.IgnoreCase);

        internal string Shown(string text)
        {
            if (text == null) return "";
            // Rich-text tags are only stripped, so <size> and <b> change neither the measured
            // width nor the recorded text, as they would in Unity.
            return richText ? Tags.Replace(text, "") : text;
        }

        static bool Wide(char c) =>
            (c >= 0x1100 && c <= 0x115F) || (c >= 0x2E80 && c <= 0xA4CF) || (c >= 0xAC00 && c <= 0xD7A3) ||
            (c >= 0xF900 && c <= 0xFAFF) || (c >= 0xFE30 && c <= 0xFE4F) || (c >= 0xFF00 && c <= 0xFF60) || (c >= 0xFFE0 && c <= 0xFFE6);

        /// <summary>
        /// Unity measures with the font's glyph metrics. Here each UTF-16 unit counts 0.55 × size
        /// (0.6 when bold), and wide characters and surrogate pairs count a full size. At size 13,
        /// "Hi" measures 2 × 7.15 = 14.3.
        /// </summary>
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

        /// <summary>
        /// With the default label style at size 13, "Hi" gives ceil(14.3) + 4 = 19 wide and 16 + 3
        /// = 19 high.
        /// </summary>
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

        public void Draw(Rect position, GUIContent content, bool isHover, bool isActive, bool on, bool hasKeyboardFocus)
        {
            // Nothing is rendered, unlike Unity: in the Repaint pass the call is only recorded,
            // and in other passes it does nothing.
            GUI.RecordStyle("Draw", position, content, this, isHover, isActive, on, hasKeyboardFocus);
        }

        public override string ToString() => "GUIStyle '" + name + "'";
    }

    public sealed partial class GUISkin : ScriptableObject
    {
        public Font font { get; set; }
        public GUIStyle box { get; set; }
        public GUIStyle label { get; set; }
        public GUIStyle textField { get; set; }
        public GUIStyle scrollView { get; set; }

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
            textField = S("textfield", TextAnchor.UpperLeft, new RectOffset(3, 3, 3, 3), false, light);
            textField.clipping = TextClipping.Clip;
            scrollView = S("scrollview", TextAnchor.UpperLeft, new RectOffset(), false, light);
        }
    }
}

namespace UnityEngine
{
    /// <summary>Control ids, hot and keyboard control, and GUI/screen point conversion.</summary>
    public static partial class GUIUtility
    {
        /// <summary>The control that owns the mouse (pressed and not yet released); 0 for none.</summary>
        public static int hotControl { get; set; }

        /// <summary>The control with keyboard focus; 0 for none.</summary>
        public static int keyboardControl { get; set; }

        /// <summary>
        /// Unity uses the FocusType to tell keyboard-focusable controls from passive ones, but it
        /// is ignored here. Ids are just 1, 2, 3 in call order, restarting at each BeginPass.
        /// </summary>
        public static int GetControlID(FocusType focus) => GUI.NextId();

        /// <summary>A point in the current GUI space to screen pixels (top-left origin).</summary>
        public static Vector2 GUIToScreenPoint(Vector2 guiPoint) => GUI.LocalToScreen(guiPoint);
    }

    /// <summary>The immediate-mode controls. Everything drawn in the Repaint pass is recorded in GUIHost.Drawn.</summary>
    public static partial class GUI
    {
        // ------------------------------------------------------------ state

        static readonly Color White = new Color(1f, 1f, 1f, 1f);
        static GUISkin s_skin, s_defaultSkin;

        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;
        public static Color color { get; set; } = new Color(1f, 1f, 1f, 1f);
        public static Color backgroundColor { get; set; } = new Color(1f, 1f, 1f, 1f);
        public static Color contentColor { get; set; } = new Color(1f, 1f, 1f, 1f);
        public static bool enabled { get; set; } = true;

        public static GUISkin skin
        {
            get => s_skin ?? (s_skin = DefaultSkin);
        }

        static GUISkin DefaultSkin => s_defaultSkin ?? (s_defaultSkin = new GUISkin { name = "DefaultSkin" });

        struct ClipFrame
        {
            public Vector2 Offset;
            public Rect Visible;
            public bool Scroll;
            public int Id;
            public Rect Position;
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
        static readonly Dictionary<int, Vector2> s_pendingScroll = new Dictionary<int, Vector2>();

        internal static void BeginPass()
        {
            matrix = Matrix4x4.identity;
            color = White;
            backgroundColor = White;
            contentColor = White;
            enabled = true;
            s_clips.Clear();
            s_offset = Vector2.zero;
            s_visible = Everywhere;
            s_idCounter = 0;
            s_nextName = null;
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
            var d = Record(kind, position, style.Shown(raw), c);
            d.On = on;
            d.Focused = hasKeyboardFocus;
            if (content?.image != null) d.Texture = content.image.name;
            return d;
        }

        static GUIHost.DrawItem Record(string kind, Rect position, string text, Color c)
        {
            var d = new GUIHost.DrawItem
            {
                Kind = kind, Text = text ?? "", Rect = LocalToScreenRect(position), Color = c,
                Enabled = enabled, Clipped = !Touches(LocalToRoot(position), s_visible),
            };
            GUIHost.Record(d);
            return d;
        }

        // ------------------------------------------------------------ labels, boxes, textures

        public static void Label(Rect position, string text, GUIStyle style) => Label(position, GUIContent.Of(text), style);

        public static void Label(Rect position, GUIContent content, GUIStyle style)
        {
            RecordStyle("Label", position, content, style, false, false, false, false);
        }

        public static void Box(Rect position, string text, GUIStyle style) => Box(position, GUIContent.Of(text), style);

        public static void Box(Rect position, GUIContent content, GUIStyle style)
        {
            RecordStyle("Box", position, content, style, false, false, false, false);
        }

        public static void DrawTexture(Rect position, Texture image) => DrawTexture(position, image, ScaleMode.StretchToFill, true, 0f);
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode) => DrawTexture(position, image, scaleMode, true, 0f);

        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend, float imageAspect)
        {
            if (!Repainting || image == null) return;
            var r = position;
            // Only ScaleToFit changes the rect, and alphaBlend is ignored. ScaleAndCrop is
            // recorded like StretchToFill, while Unity crops the image to fill the rect.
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
            var d = Record("Texture", r, "", color);
            d.Texture = image.name;
        }

        // ------------------------------------------------------------ text

        public static string TextField(Rect position, string text, GUIStyle style) => TextField(position, text, -1, style);

        public static string TextField(Rect position, string text, int maxLength, GUIStyle style) =>
            DoText(position, text, maxLength, style, false, '\0', "TextField");

        public static string TextArea(Rect position, string text, GUIStyle style) => TextArea(position, text, -1, style);

        public static string TextArea(Rect position, string text, int maxLength, GUIStyle style) =>
            DoText(position, text, maxLength, style, true, '\0', "TextArea");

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
                            // Unity puts the cursor at the click point and lets a drag select
                            // text. Here a press always puts the cursor at the end and selects
                            // nothing.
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
                            }
                        }
                        break;
                }
            }
            if (maxLength >= 0 && text.Length > maxLength) text = text.Substring(0, maxLength);
            if (e.type == EventType.Repaint)
            {
                string shown = mask != '\0' ? new string(mask, text.Length) : text;
                RecordStyle(kind, position, GUIContent.Of(shown), style, enabled && HitLocal(position), GUIUtility.hotControl == id, false, focused);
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
                // In a text area, Unity's Up and Down arrows move one line. Here they jump to the
                // start or end of the whole text, as Home and End do.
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

        // ------------------------------------------------------------ scroll views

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
            // Unity draws the background style and scroll bars and reserves room for the bars.
            // Here none of these styles is used, so the range is only how far viewRect exceeds
            // position: a 100-high view in a 60-high position scrolls 0 to 40.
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
    }
}
