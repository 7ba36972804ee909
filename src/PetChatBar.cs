/*
 * A static chat input with two entry points that share the Open, _text and _openFrame state. Tick
 * polls the T key and opens the bar when Wanted holds; while the bar is open, Tick keeps
 * suppressing game input and closes the bar if the game leaves a chat-capable state. Draw runs in
 * immediate-mode GUI: it renders the bar, reads the text field, sends on Enter and closes on
 * Escape. Sending trims the text, closes the bar first, and passes any non-empty message to
 * PetAi.Current.Chat.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace PetCompanion;

/// <summary>
/// T opens a text bar while no menu is up; what is typed is sent to the pet's AI.
/// </summary>
internal static class PetChatBar
{
    /// <summary>
    /// Used both to name the text field and to check and restore keyboard focus on every GUI pass.
    /// </summary>
    private const string Field = "PetChatField";
    private static string _text = "";
    /// <summary>
    /// Draw discards the text field's output until more than one frame has passed since this frame.
    /// </summary>
    private static int _openFrame;
    private static GUIStyle _style;
    /// <summary>
    /// Empty exception list, so DisableControlsExcept blocks every control.
    /// </summary>
    private static readonly List<InputKey> NoKeys = new();
    internal static bool Open { get; private set; }

    /// <summary>
    /// Every condition must hold: chat enabled in config, AI ready, a current pet AI, single
    /// player, not the menu level, no menu page open and the pet menu closed.
    /// </summary>
    private static bool Wanted() => TuneConfig.Chat.Value && AiConfig.Ready &&
                                    PetAi.Current != null && !SemiFunc.IsMultiplayer() &&
                                    !SemiFunc.MenuLevel() && MenuManager.instance != null &&
                                    MenuManager.instance.currentMenuPage == null && !PetMenu.Open;

    internal static void Tick()
    {
        if (Open)
        {
            // While the bar is open, the T check is skipped, so pressing T again neither reopens
            // the bar nor clears the text.
            Keep();
            return;
        }

        if (!Input.GetKeyDown(KeyCode.T) || !Wanted())
        {
            return;
        }

        Open = true;
        _text = "";
        _openFrame = Time.frameCount;
        // IME composition is switched on so composed input can be typed; Close returns it to Auto.
        Input.imeCompositionMode = IMECompositionMode.On;
    }

    private static void Keep()
    {
        // a menu opened, or the game moved to multiplayer or the menu level
        if (!Wanted() && !PetMenu.Open && (SemiFunc.IsMultiplayer() || SemiFunc.MenuLevel() ||
            (MenuManager.instance != null && MenuManager.instance.currentMenuPage != null)))
        {
            // Losing only the config flag, AI readiness or PetAi.Current does not close the bar.
            // Only multiplayer, the menu level or an open menu page close it, and never while
            // PetMenu is open.
            Close();
            return;
        }

        try
        {
            var im = InputManager.instance;
            if (im != null)
            {
                // Each call disables input for 0.2 s, so repeating it every Tick keeps input
                // blocked while the bar is open and lets it return shortly after the bar closes.
                im.DisableMovement(0.2f);
                im.DisableAiming(0.2f);
                im.DisableControlsExcept(0.2f, NoKeys);
            }

            if (CameraAim.Instance != null)
            {
                CameraAim.Instance.OverrideAimStop();
            }
        }
        catch (Exception e)
        {
            // A failure here is only logged; the bar stays open.
            Plugin.Log.LogWarning("Chat bar input: " + e.Message);
        }
    }

    private static void Close()
    {
        Open = false;
        _text = "";
        // Clearing focus stops further keys going to the text field.
        GUI.FocusControl(null);
        Input.imeCompositionMode = IMECompositionMode.Auto;
    }

    private static void Send()
    {
        var msg = _text.Trim();
        // Close clears _text, so the trimmed message is taken before calling it.
        Close();
        if (msg.Length > 0 && PetAi.Current != null)
        {
            PetAi.Current.Chat(msg);
        }
    }

    internal static void Draw()
    {
        if (!Open)
        {
            return;
        }

        var e = Event.current;
        // Enter and Escape are consumed before the text field is drawn, so the field never
        // receives them.
        if (e.type == EventType.KeyDown && (e.keyCode == KeyCode.Return || e.keyCode == KeyCode.KeypadEnter))
        {
            e.Use();
            Send();
            return;
        }

        if (e.type == EventType.KeyDown && e.keyCode == KeyCode.Escape)
        {
            e.Use();
            Close();
            return;
        }

        var old = GUI.matrix;
        try
        {
            // Scale against a 1080-pixel height, clamped. A 2160-high screen gives 2.0, clamped to
            // 1.6; a 720-high screen gives 0.67, raised to 0.8. W and H are the screen size in
            // these scaled units.
            var s = Mathf.Clamp(Screen.height / 1080f, 0.8f, 1.6f);
            GUI.matrix = Matrix4x4.Scale(new Vector3(s, s, 1f));
            var W = Screen.width / s;
            var H = Screen.height / s;
            const float w = 640f;
            // A 640-unit-wide bar, centred horizontally, sitting 150 units above the bottom edge.
            var r = new Rect((W - w) / 2f, H - 150f, w, 56f);
            Ui.Pill(r, Ui.Bg, 28);
            Ui.Pill(new Rect(r.x + 6f, r.y + 6f, r.width - 12f, r.height - 12f), Ui.Well, 22);
            Ui.Text(new Rect(r.x + 22f, r.y, 120f, r.height), Lang.U("ui_chat"), 15, Ui.Accent,
                TextAnchor.MiddleLeft, true, false);
            Style();
            GUI.SetNextControlName(Field);
            var fr = new Rect(r.x + 120f, r.y + 10f, r.width - 140f, r.height - 20f);
            Ime.Want(fr);
            // The field accepts at most 80 characters.
            var t = GUI.TextField(fr, _text, 80, _style);
            // the key that opened the bar types itself first, on Windows
            if (Time.frameCount - _openFrame > 1)
            {
                // On the skipped frames _text stays empty, because the field's result is thrown
                // away.
                _text = t;
            }

            if (GUI.GetNameOfFocusedControl() != Field)
            {
                // Refocusing on every pass keeps typing going into the field even after a click
                // elsewhere.
                GUI.FocusControl(Field);
            }

            Ui.Text(new Rect(r.x, r.yMax + 4f, r.width, 22f), Lang.U("ui_chat_d"), 13, Ui.Dim,
                TextAnchor.MiddleCenter, false, false);
        }
        finally
        {
            // Restored in finally, so later GUI drawing is not left scaled if anything above
            // throws.
            GUI.matrix = old;
        }
    }

    private static void Style()
    {
        // Built lazily here because GUI.skin can only be read during an OnGUI call.
        if (_style == null)
        {
            _style = new GUIStyle(GUI.skin.textField)
            {
                fontSize = 18, alignment = TextAnchor.MiddleLeft, padding = new RectOffset(4, 4, 0, 0),
            };
            // With backgrounds cleared, only the pills drawn beneath show through.
            _style.normal.background = _style.hover.background = _style.focused.background =
                _style.active.background = null;
            _style.normal.textColor = _style.hover.textColor = _style.focused.textColor =
                _style.active.textColor = Ui.Ink;
        }
    }
}
