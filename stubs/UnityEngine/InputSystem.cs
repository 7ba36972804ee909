// Stand-in for the engine's newer input package (UnityEngine.InputSystem): Keyboard.current and its
// input-method switches.
namespace UnityEngine.InputSystem
{
    public partial class Keyboard
    {
        static readonly Keyboard s_keyboard = new Keyboard();

        Keyboard()
        {
        }

        /// <summary>The keyboard, or null when GUIHost.KeyboardPresent is false.</summary>
        public static Keyboard current => GUIHost.KeyboardPresent ? s_keyboard : null;

        /// <summary>Stand-in state: whether the input method was enabled by SetIMEEnabled.</summary>
        public bool imeEnabled { get; private set; }

        /// <summary>Stand-in state: the last candidate-window position given to SetIMECursorPosition.</summary>
        public Vector2 imeCursorPosition { get; private set; }

        public void SetIMEEnabled(bool enabled) => imeEnabled = enabled;

        public void SetIMECursorPosition(Vector2 position) => imeCursorPosition = position;
    }
}
