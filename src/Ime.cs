using System;
using UnityEngine;

namespace PetCompanion
{
    // The game keeps the IME switched off, so text that needs composing
    // (Japanese and the like) cannot be typed into the chat. While the typing
    // box is shown, switch the IME on and ask for it again every frame. A few
    // frames after the box is gone, switch it off again unless the chat is
    // still active.
    internal static class Ime
    {
        /// <summary>
        /// True while this class has switched the IME on; Want and Tick are the only places that
        /// change it.
        /// </summary>
        private static bool _on;
        private static int _lastFrame = -100;

        // called while the typing box is on screen
        internal static void Want(Rect guiRect)
        {
            try
            {
                var kb = UnityEngine.InputSystem.Keyboard.current;
                if (kb == null) return;   // no keyboard, we will try again next frame
                _lastFrame = Time.frameCount;
                // Switching on happens only on the first request after an off, but the candidate
                // window position is updated on every call.
                if (!_on)
                {
                    _on = true;
                    kb.SetIMEEnabled(true);
                    Input.imeCompositionMode = IMECompositionMode.On;
                }
                // put the candidate window where the box is
                var screen = GUIUtility.GUIToScreenPoint(new Vector2(guiRect.x + 8f, guiRect.yMax + 2f));
                kb.SetIMECursorPosition(screen);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("IME: " + ex.Message);
                _lastFrame = -100;   // try again next frame
            }
        }

        // kept on for a couple of frames after the last request, then off
        // again unless the chat is still active
        internal static void Tick()
        {
            // Nothing happens until three frames have passed since the last Want. With Want at
            // frame 100, Tick at 102 returns and Tick at 103 switches off, so a box skipped for a
            // frame or two keeps the IME on.
            if (!_on || Time.frameCount - _lastFrame < 3) return;
            // Cleared before the calls, so a throwing call is not repeated every frame; the next
            // Want switches it on again.
            _on = false;
            try
            {
                bool still = ChatManager.instance != null && ChatManager.instance.chatActive;
                var kb = UnityEngine.InputSystem.Keyboard.current;
                if (kb != null && !still)
                {
                    kb.SetIMEEnabled(false);
                    Input.imeCompositionMode = IMECompositionMode.Off;
                }
            }
            catch (Exception ex) { Plugin.Log.LogWarning("IME: " + ex.Message); }
        }
    }
}
