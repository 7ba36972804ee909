// Stand-in for the engine's input and IMGUI driver: the host-facing side. The host queues keys, text, clicks
// and wheel turns; BeginFrame latches them into Input state and IMGUI events, RunFrame runs the OnGUI passes
// and keeps what the Repaint pass drew (Drawn, ScreenText).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace UnityEngine
{
    public static partial class GUIHost
    {
        static GUIHost()
        {
            // EngineHost.Reset (between tests) also forgets queued input, focus and what was drawn.
            EngineHost.ResetHooks += Reset;
        }

        /// <summary>One thing drawn by a GUI call in the Repaint pass.</summary>
        public sealed class DrawItem
        {
            /// <summary>"Label", "Box", "Button", "Toggle", "TextField", "TextArea", "PasswordField", "Texture", "Draw" (GUIStyle.Draw), "Window", "HorizontalSlider", "VerticalSlider", "Toolbar".</summary>
            public string Kind;
            /// <summary>The text as shown (rich-text tags removed when the style has richText; masked for password fields).</summary>
            public string Text;
            /// <summary>Screen rect (top-left origin, y down) after GUI.matrix and group/scroll/window offsets.</summary>
            public Rect Rect;
            /// <summary>Effective text colour (GUI.color * GUI.contentColor * style text colour) or tint for textures.</summary>
            public Color Color;
            public bool Enabled;
            /// <summary>True when the rect lies wholly outside the enclosing group / scroll view.</summary>
            public bool Clipped;
            public bool Focused;
            /// <summary>Toggle state (Toggle, toolbar cell selected).</summary>
            public bool On;
            /// <summary>Texture name for "Texture" items.</summary>
            public string Texture;
            /// <summary>Value for sliders.</summary>
            public float Value;

            public override string ToString()
            {
                var sb = new StringBuilder();
                sb.Append(Kind).Append(" '").Append((Text ?? "").Replace("\n", "\\n")).Append("' @ ");
                sb.Append(F(Rect.x)).Append(',').Append(F(Rect.y)).Append(',').Append(F(Rect.width)).Append(',').Append(F(Rect.height));
                if (Kind == "Toggle" || Kind == "Toolbar") sb.Append(On ? " [on]" : " [off]");
                if (Kind == "HorizontalSlider" || Kind == "VerticalSlider") sb.Append(" =").Append(Value.ToString("0.###", CultureInfo.InvariantCulture));
                if (Focused) sb.Append(" [focus]");
                if (!Enabled) sb.Append(" [disabled]");
                if (!string.IsNullOrEmpty(Texture)) sb.Append(" tex=").Append(Texture);
                return sb.ToString();
            }

            static string F(float v) => Mathf.Round(v).ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>What the last Repaint pass drew, in draw order (cleared at the start of each Repaint pass).</summary>
        public static List<DrawItem> Drawn = new List<DrawItem>();

        // ---------------------------------------------------------------- input state

        static readonly HashSet<KeyCode> Held = new HashSet<KeyCode>();
        static readonly HashSet<KeyCode> Down = new HashSet<KeyCode>();
        static readonly List<List<Action>> Future = new List<List<Action>>();
        static readonly List<Event> FrameEvents = new List<Event>();
        static Vector2 _mouse = new Vector2(960f, 540f);
        static Vector2 _scroll;

        internal static Vector2 MouseGui => _mouse;
        internal static Vector2 ScrollThisFrame => _scroll;
        internal static bool IsHeld(KeyCode k) => Held.Contains(k);
        internal static bool WentDown(KeyCode k) => Down.Contains(k);

        static void Schedule(int frameOffset, Action a)
        {
            while (Future.Count <= frameOffset) Future.Add(new List<Action>());
            Future[frameOffset].Add(a);
        }

        // ---------------------------------------------------------------- host-facing commands

        /// <summary>The key goes down in the next frame and up in the frame after.</summary>
        public static void PressKey(KeyCode k)
        {
            Schedule(0, () => KeyDownNow(k));
            Schedule(1, () => KeyUpNow(k));
        }

        /// <summary>The key goes down in the next frame and stays down until ReleaseKey.</summary>
        public static void HoldKey(KeyCode k) => Schedule(0, () => KeyDownNow(k));

        /// <summary>The key goes up in the next frame.</summary>
        public static void ReleaseKey(KeyCode k) => Schedule(0, () => KeyUpNow(k));

        /// <summary>Parses a key name ("F4", "f4", "Escape", "esc", "enter", "a", "1", "space", "mouse0") into a KeyCode; None if unknown.</summary>
        public static KeyCode ParseKeyName(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return KeyCode.None;
            var s = name.Trim();
            if (Enum.TryParse(s, true, out KeyCode k) && !int.TryParse(s, out _)) return k;
            switch (s.ToLowerInvariant())
            {
                case "esc": return KeyCode.Escape;
                case "enter": return KeyCode.Return;
                case "del": return KeyCode.Delete;
                case "bs": return KeyCode.Backspace;
                case "left": return KeyCode.LeftArrow;
                case "right": return KeyCode.RightArrow;
                case "up": return KeyCode.UpArrow;
                case "down": return KeyCode.DownArrow;
                case "shift": case "left shift": return KeyCode.LeftShift;
                case "right shift": return KeyCode.RightShift;
                case "ctrl": case "control": case "left ctrl": return KeyCode.LeftControl;
                case "right ctrl": return KeyCode.RightControl;
                case "alt": case "left alt": return KeyCode.LeftAlt;
                case "right alt": return KeyCode.RightAlt;
                case "pgup": case "page up": return KeyCode.PageUp;
                case "pgdn": case "page down": return KeyCode.PageDown;
            }
            if (s.Length == 1)
            {
                char c = char.ToLowerInvariant(s[0]);
                if (c >= 'a' && c <= 'z') return (KeyCode)c;
                if (c >= '0' && c <= '9') return KeyCode.Alpha0 + (c - '0');
                if (c == ' ') return KeyCode.Space;
                if (c > 32 && c < 127 && Enum.IsDefined(typeof(KeyCode), (int)c)) return (KeyCode)c;
            }
            return KeyCode.None;
        }

        /// <summary>
        /// Types text in the next frame: each character is an IMGUI KeyDown event with that character (keyCode None).
        /// '\b' is a Backspace key event, '\n' / '\r' a Return key event,
        /// '\t' a Tab key event. Typing does not press keys for Input.GetKey.
        /// </summary>
        public static void TypeText(string s)
        {
            if (string.IsNullOrEmpty(s)) return;
            var copy = s;
            Schedule(0, () =>
            {
                foreach (char c in copy)
                {
                    KeyCode code = c == '\b' ? KeyCode.Backspace : c == '\n' || c == '\r' ? KeyCode.Return : c == '\t' ? KeyCode.Tab : KeyCode.None;
                    var e = new Event { type = EventType.KeyDown, keyCode = code, character = c == '\r' ? '\n' : c };
                    e.SetScreenMouse(_mouse);
                    FrameEvents.Add(e);
                }
            });
        }

        /// <summary>Moves the mouse to (x, y) in the next frame, presses the left button there, and releases it the frame after.</summary>
        public static void Click(float x, float y) => Click(x, y, 0);

        public static void Click(float x, float y, int button)
        {
            var p = new Vector2(x, y);
            Schedule(0, () => { MoveNow(p); MouseDownNow(button); });
            Schedule(1, () => { MoveNow(p); MouseUpNow(button); });
        }

        /// <summary>
        /// Turns the wheel by dy notches in the next frame; dy &gt; 0 scrolls down (towards later content).
        /// IMGUI gets a ScrollWheel event with delta.y = 3 * dy; Input.mouseScrollDelta.y is -dy.
        /// </summary>
        public static void Scroll(float dy)
        {
            Schedule(0, () =>
            {
                _scroll += new Vector2(0f, -dy);
                var e = new Event { type = EventType.ScrollWheel, delta = new Vector2(0f, dy * 3f) };
                e.SetScreenMouse(_mouse);
                FrameEvents.Add(e);
            });
        }

        /// <summary>Whether Keyboard.current is present (default true).</summary>
        public static bool KeyboardPresent { get; set; } = true;

        /// <summary>Forgets all queued input, held keys and IMGUI focus (for tests).</summary>
        public static void Reset()
        {
            Held.Clear(); Down.Clear(); Future.Clear(); FrameEvents.Clear();
            _scroll = Vector2.zero;
            _mouse = new Vector2(Screen.width / 2f, Screen.height / 2f);
            Drawn = new List<DrawItem>();
            Input.imeCompositionMode = IMECompositionMode.Auto;
            KeyboardPresent = true;
            GUI.ResetHostState();
        }

        // ---------------------------------------------------------------- immediate effects (run in BeginFrame)

        static void KeyDownNow(KeyCode k)
        {
            if (Held.Add(k)) Down.Add(k);
            var e = new Event { type = EventType.KeyDown, keyCode = k };
            e.SetScreenMouse(_mouse);
            FrameEvents.Add(e);
        }

        static void KeyUpNow(KeyCode k)
        {
            Held.Remove(k);
            var e = new Event { type = EventType.KeyUp, keyCode = k };
            e.SetScreenMouse(_mouse);
            FrameEvents.Add(e);
        }

        static void MoveNow(Vector2 p)
        {
            if (p == _mouse) return;
            var d = p - _mouse;
            _mouse = p;
            int b = HeldButton();
            if (b >= 0)
            {
                var e = new Event { type = EventType.MouseDrag, button = b, delta = d };
                e.SetScreenMouse(_mouse);
                FrameEvents.Add(e);
            }
        }

        static int HeldButton()
        {
            for (int i = 0; i < 7; i++) if (Held.Contains(KeyCode.Mouse0 + i)) return i;
            return -1;
        }

        static void MouseDownNow(int button)
        {
            var k = KeyCode.Mouse0 + button;
            if (Held.Add(k)) Down.Add(k);
            var e = new Event { type = EventType.MouseDown, button = button };
            e.SetScreenMouse(_mouse);
            FrameEvents.Add(e);
        }

        static void MouseUpNow(int button)
        {
            var k = KeyCode.Mouse0 + button;
            Held.Remove(k);
            var e = new Event { type = EventType.MouseUp, button = button };
            e.SetScreenMouse(_mouse);
            FrameEvents.Add(e);
        }

        // ---------------------------------------------------------------- frame loop

        /// <summary>Called by the frame loop before Update: latches queued input for this frame.</summary>
        public static void BeginFrame()
        {
            Down.Clear();
            FrameEvents.Clear();
            _scroll = Vector2.zero;
            if (Future.Count > 0)
            {
                var now = Future[0];
                Future.RemoveAt(0);
                foreach (var a in now) a();
            }
        }

        /// <summary>
        /// Called by the frame loop after LateUpdate: runs the IMGUI passes; invokeOnGui calls OnGUI on every active
        /// behaviour. For each input event of this frame a Layout pass and then a pass with that event; then a
        /// Layout pass and a Repaint pass (Drawn is cleared before the Repaint pass).
        /// </summary>
        public static void RunFrame(Action invokeOnGui)
        {
            var events = new List<Event>(FrameEvents);
            FrameEvents.Clear();
            foreach (var e in events)
            {
                RunPass(NewPlain(EventType.Layout), invokeOnGui);
                RunPass(e, invokeOnGui);
                if (e.rawType == EventType.MouseDown && e.type != EventType.Used)
                {
                    // A click that no control took drops keyboard focus.
                    GUIUtility.keyboardControl = 0;
                }
                if (e.rawType == EventType.MouseUp && e.type != EventType.Used)
                {
                    GUIUtility.hotControl = 0;
                }
            }
            RunPass(NewPlain(EventType.Layout), invokeOnGui);
            Drawn = new List<DrawItem>();
            RunPass(NewPlain(EventType.Repaint), invokeOnGui);
        }

        static Event NewPlain(EventType t)
        {
            var e = new Event { type = t };
            e.SetScreenMouse(_mouse);
            return e;
        }

        static void RunPass(Event e, Action invokeOnGui)
        {
            var prev = Event.s_current;
            Event.s_current = e;
            GUI.BeginPass();
            try
            {
                invokeOnGui?.Invoke();
            }
            finally
            {
                GUI.EndPass();
                Event.s_current = prev;
            }
        }

        // ---------------------------------------------------------------- screen dump

        internal static void Record(DrawItem d) => Drawn.Add(d);

        /// <summary>One line per visible drawn item with text (and every text box, button, toggle, slider, window).</summary>
        public static string ScreenText() => ScreenText(false);

        /// <summary>With all = true every item is listed, including empty, clipped and invisible ones.</summary>
        public static string ScreenText(bool all)
        {
            var sb = new StringBuilder();
            foreach (var d in Drawn)
            {
                if (!all && !Shown(d)) continue;
                sb.Append(d.ToString());
                if (all && d.Clipped) sb.Append(" [clipped]");
                sb.Append('\n');
            }
            return sb.ToString();
        }

        static bool Shown(DrawItem d)
        {
            if (d.Clipped) return false;
            if (d.Color.a < 0.02f) return false;
            if (!string.IsNullOrEmpty(d.Text)) return true;
            switch (d.Kind)
            {
                case "TextField":
                case "TextArea":
                case "PasswordField":
                case "Button":
                case "Toggle":
                case "Window":
                case "HorizontalSlider":
                case "VerticalSlider":
                    return true;
            }
            return false;
        }

        /// <summary>The drawn items whose text contains the given string (visible ones only).</summary>
        public static List<DrawItem> Find(string text)
        {
            var list = new List<DrawItem>();
            foreach (var d in Drawn)
                if (Shown(d) && d.Text != null && d.Text.Contains(text)) list.Add(d);
            return list;
        }
    }
}
