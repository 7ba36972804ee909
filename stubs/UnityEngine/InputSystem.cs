// Stand-in for the engine's newer input package (UnityEngine.InputSystem): Keyboard.current and Mouse.current
// read the same host-driven state as UnityEngine.Input.
namespace UnityEngine.InputSystem
{
    /// <summary>Keys of the input package with its numeric values.</summary>
    public enum Key
    {
        None = 0,
        Space = 1,
        Enter = 2,
        Tab = 3,
        Backquote = 4,
        Quote = 5,
        Semicolon = 6,
        Comma = 7,
        Period = 8,
        Slash = 9,
        Backslash = 10,
        LeftBracket = 11,
        RightBracket = 12,
        Minus = 13,
        Equals = 14,
        A = 15,
        B = 16,
        C = 17,
        D = 18,
        E = 19,
        F = 20,
        G = 21,
        H = 22,
        I = 23,
        J = 24,
        K = 25,
        L = 26,
        M = 27,
        N = 28,
        O = 29,
        P = 30,
        Q = 31,
        R = 32,
        S = 33,
        T = 34,
        U = 35,
        V = 36,
        W = 37,
        X = 38,
        Y = 39,
        Z = 40,
        Digit1 = 41,
        Digit2 = 42,
        Digit3 = 43,
        Digit4 = 44,
        Digit5 = 45,
        Digit6 = 46,
        Digit7 = 47,
        Digit8 = 48,
        Digit9 = 49,
        Digit0 = 50,
        LeftShift = 51,
        RightShift = 52,
        LeftAlt = 53,
        RightAlt = 54,
        LeftCtrl = 55,
        RightCtrl = 56,
        LeftMeta = 57,
        RightMeta = 58,
        ContextMenu = 59,
        Escape = 60,
        LeftArrow = 61,
        RightArrow = 62,
        UpArrow = 63,
        DownArrow = 64,
        Backspace = 65,
        PageDown = 66,
        PageUp = 67,
        Home = 68,
        End = 69,
        Insert = 70,
        Delete = 71,
        CapsLock = 72,
        NumLock = 73,
        PrintScreen = 74,
        ScrollLock = 75,
        Pause = 76,
        NumpadEnter = 77,
        NumpadDivide = 78,
        NumpadMultiply = 79,
        NumpadPlus = 80,
        NumpadMinus = 81,
        NumpadPeriod = 82,
        NumpadEquals = 83,
        Numpad0 = 84,
        Numpad1 = 85,
        Numpad2 = 86,
        Numpad3 = 87,
        Numpad4 = 88,
        Numpad5 = 89,
        Numpad6 = 90,
        Numpad7 = 91,
        Numpad8 = 92,
        Numpad9 = 93,
        F1 = 94,
        F2 = 95,
        F3 = 96,
        F4 = 97,
        F5 = 98,
        F6 = 99,
        F7 = 100,
        F8 = 101,
        F9 = 102,
        F10 = 103,
        F11 = 104,
        F12 = 105,
    }

    public abstract partial class InputControl
    {
        public string name { get; internal set; } = "";
        public string displayName => name;
    }

    /// <summary>A button read from the host-driven key state (KeyCode) of this frame.</summary>
    public partial class ButtonControl : InputControl
    {
        internal KeyCode Code;

        public bool isPressed => Code != KeyCode.None && Input.GetKey(Code);
        public bool wasPressedThisFrame => Code != KeyCode.None && Input.GetKeyDown(Code);
        public bool wasReleasedThisFrame => Code != KeyCode.None && Input.GetKeyUp(Code);
        public float ReadValue() => isPressed ? 1f : 0f;
    }

    public partial class KeyControl : ButtonControl
    {
        public Key keyCode { get; internal set; }
    }

    public partial class Vector2Control : InputControl
    {
        internal System.Func<Vector2> Read;

        public Vector2 ReadValue() => Read != null ? Read() : Vector2.zero;
    }

    public abstract partial class InputDevice : InputControl
    {
        public bool added => true;
        public bool enabled => true;
        public int deviceId { get; protected set; }
    }

    public partial class Keyboard : InputDevice
    {
        static readonly Keyboard s_keyboard = new Keyboard();
        readonly KeyControl[] _keys;

        Keyboard()
        {
            name = "Keyboard";
            deviceId = 1;
            _keys = new KeyControl[(int)Key.F12 + 1];
            for (int i = 0; i < _keys.Length; i++)
                _keys[i] = new KeyControl { keyCode = (Key)i, Code = ToKeyCode((Key)i), name = ((Key)i).ToString() };
        }

        /// <summary>The keyboard, or null when GUIHost.KeyboardPresent is false.</summary>
        public static Keyboard current => GUIHost.KeyboardPresent ? s_keyboard : null;

        public KeyControl this[Key key] => (int)key >= 0 && (int)key < _keys.Length ? _keys[(int)key] : _keys[0];

        public KeyControl spaceKey => this[Key.Space];
        public KeyControl enterKey => this[Key.Enter];
        public KeyControl escapeKey => this[Key.Escape];
        public KeyControl tabKey => this[Key.Tab];
        public KeyControl backspaceKey => this[Key.Backspace];
        public KeyControl leftShiftKey => this[Key.LeftShift];
        public KeyControl leftCtrlKey => this[Key.LeftCtrl];
        public KeyControl leftAltKey => this[Key.LeftAlt];
        public KeyControl upArrowKey => this[Key.UpArrow];
        public KeyControl downArrowKey => this[Key.DownArrow];
        public KeyControl leftArrowKey => this[Key.LeftArrow];
        public KeyControl rightArrowKey => this[Key.RightArrow];

        /// <summary>Stand-in state: whether the input method was enabled by SetIMEEnabled.</summary>
        public bool imeEnabled { get; private set; }

        /// <summary>Stand-in state: the last candidate-window position given to SetIMECursorPosition.</summary>
        public Vector2 imeCursorPosition { get; private set; }

        public void SetIMEEnabled(bool enabled) => imeEnabled = enabled;

        public void SetIMECursorPosition(Vector2 position) => imeCursorPosition = position;

        public static KeyCode ToKeyCode(Key key)
        {
            if (key >= Key.A && key <= Key.Z) return KeyCode.A + (key - Key.A);
            if (key >= Key.Digit1 && key <= Key.Digit9) return KeyCode.Alpha1 + (key - Key.Digit1);
            if (key >= Key.Numpad0 && key <= Key.Numpad9) return KeyCode.Keypad0 + (key - Key.Numpad0);
            if (key >= Key.F1 && key <= Key.F12) return KeyCode.F1 + (key - Key.F1);
            switch (key)
            {
                case Key.Space: return KeyCode.Space;
                case Key.Enter: return KeyCode.Return;
                case Key.Tab: return KeyCode.Tab;
                case Key.Backquote: return KeyCode.BackQuote;
                case Key.Quote: return KeyCode.Quote;
                case Key.Semicolon: return KeyCode.Semicolon;
                case Key.Comma: return KeyCode.Comma;
                case Key.Period: return KeyCode.Period;
                case Key.Slash: return KeyCode.Slash;
                case Key.Backslash: return KeyCode.Backslash;
                case Key.LeftBracket: return KeyCode.LeftBracket;
                case Key.RightBracket: return KeyCode.RightBracket;
                case Key.Minus: return KeyCode.Minus;
                case Key.Equals: return KeyCode.Equals;
                case Key.Digit0: return KeyCode.Alpha0;
                case Key.LeftShift: return KeyCode.LeftShift;
                case Key.RightShift: return KeyCode.RightShift;
                case Key.LeftAlt: return KeyCode.LeftAlt;
                case Key.RightAlt: return KeyCode.RightAlt;
                case Key.LeftCtrl: return KeyCode.LeftControl;
                case Key.RightCtrl: return KeyCode.RightControl;
                case Key.LeftMeta: return KeyCode.LeftCommand;
                case Key.RightMeta: return KeyCode.RightCommand;
                case Key.ContextMenu: return KeyCode.Menu;
                case Key.Escape: return KeyCode.Escape;
                case Key.LeftArrow: return KeyCode.LeftArrow;
                case Key.RightArrow: return KeyCode.RightArrow;
                case Key.UpArrow: return KeyCode.UpArrow;
                case Key.DownArrow: return KeyCode.DownArrow;
                case Key.Backspace: return KeyCode.Backspace;
                case Key.PageDown: return KeyCode.PageDown;
                case Key.PageUp: return KeyCode.PageUp;
                case Key.Home: return KeyCode.Home;
                case Key.End: return KeyCode.End;
                case Key.Insert: return KeyCode.Insert;
                case Key.Delete: return KeyCode.Delete;
                case Key.CapsLock: return KeyCode.CapsLock;
                case Key.NumLock: return KeyCode.Numlock;
                case Key.PrintScreen: return KeyCode.Print;
                case Key.ScrollLock: return KeyCode.ScrollLock;
                case Key.Pause: return KeyCode.Pause;
                case Key.NumpadEnter: return KeyCode.KeypadEnter;
                case Key.NumpadDivide: return KeyCode.KeypadDivide;
                case Key.NumpadMultiply: return KeyCode.KeypadMultiply;
                case Key.NumpadPlus: return KeyCode.KeypadPlus;
                case Key.NumpadMinus: return KeyCode.KeypadMinus;
                case Key.NumpadPeriod: return KeyCode.KeypadPeriod;
                case Key.NumpadEquals: return KeyCode.KeypadEquals;
                default: return KeyCode.None;
            }
        }
    }

    public partial class Mouse : InputDevice
    {
        static readonly Mouse s_mouse = new Mouse();

        Mouse()
        {
            name = "Mouse";
            deviceId = 2;
        }

        public static Mouse current => s_mouse;

        public ButtonControl leftButton { get; } = new ButtonControl { Code = KeyCode.Mouse0 };
        public ButtonControl rightButton { get; } = new ButtonControl { Code = KeyCode.Mouse1 };
        public ButtonControl middleButton { get; } = new ButtonControl { Code = KeyCode.Mouse2 };

        /// <summary>Screen pixels, origin at the bottom left.</summary>
        public Vector2Control position { get; } = new Vector2Control { Read = () => { var p = Input.mousePosition; return new Vector2(p.x, p.y); } };

        /// <summary>Wheel this frame, 120 per notch, y positive scrolling up.</summary>
        public Vector2Control scroll { get; } = new Vector2Control { Read = () => Input.mouseScrollDelta * 120f };
    }
}
