/*
 * Draws the mod's in-game settings window with Unity's immediate-mode GUI and writes each edit
 * straight into BepInEx config entries. Tick runs while the menu is open and holds off game
 * movement, aiming and the cursor; Draw runs from OnGUI, scales the GUI and calls Frame, which
 * draws the backdrop, sidebar, save button and Content. Content hands a scroll view to Scroller,
 * which resets the shared layout cursor _y and width _w and then calls Page, which picks a page
 * builder by _tab. Every row helper claims space by advancing _y, and the final _y becomes the
 * content height used by the next pass. Hovered rows leave their description in _hintNow during
 * Repaint for the footer, and Toggle suspends config auto-saving while open and saves once on
 * close.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx.Configuration;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace PetCompanion
{
    // The in-game settings screen, in a sidebar layout.
    internal static class PetMenu
    {
        /// <summary>
        /// Only Toggle changes this. Tick and Draw both return at once while it is false.
        /// </summary>
        internal static bool Open { get; private set; }

        /// <summary>
        /// An empty exemption list, so DisableControlsExcept in Tick leaves no key working while
        /// the menu is up.
        /// </summary>
        static readonly List<InputKey> NoKeys = new List<InputKey>();
        /// <summary>
        /// Index into Tabs. Page's switch maps 0 to 7 to their pages and sends every other value,
        /// here 8, to the settings page.
        /// </summary>
        static int _tab;
        /// <summary>
        /// Language keys passed to Lang.U for the sidebar and page title. Their order must match
        /// Page's switch and the i == 4 AI status light in Sidebar; a new tab means changing all
        /// three.
        /// </summary>
        static readonly string[] Tabs = { "ui_t0", "ui_tv", "ui_tp", "ui_t1", "ui_t2", "ui_t3", "ui_t4", "ui_t5", "ui_t6" };
        /// <summary>
        /// A one-off message such as the outfit-wait note. OutfitRow shows it in the footer for 3
        /// seconds after _noteAt.
        /// </summary>
        static string _note = "";
        /// <summary>
        /// Starts 10 seconds in the past so no stale note appears at startup.
        /// </summary>
        static float _noteAt = -10f;
        /// <summary>
        /// Cleared at the start of every Repaint in Frame and refilled by whichever control is
        /// hovered in that same Repaint, so it never outlives the hover.
        /// </summary>
        static string _hintNow = "";
        static Vector2 _scroll;
        /// <summary>
        /// Height the page used on the previous pass. Scroller clamps the scroll against it before
        /// remeasuring, so the limits lag one pass behind any change in content.
        /// </summary>
        static float _contentH;
        /// <summary>
        /// Opening fade from 0 to 1, raised only on Repaint at 6 per second, so it takes about a
        /// sixth of a second. Toggle resets it to 0.
        /// </summary>
        static float _open01;
        /// <summary>
        /// Set by the close button; Draw calls Toggle only after the whole frame is drawn, so the
        /// menu never closes in the middle of drawing.
        /// </summary>
        static bool _closeNext;
        /// <summary>
        /// Layout cursor: the top of the next row inside the scroll view. Scroller sets it to 0
        /// before each page and reads it back as the content height.
        /// </summary>
        static float _y;
        /// <summary>
        /// Usable content width, set by Scroller each pass: view width minus 14 when a scroll bar
        /// is shown.
        /// </summary>
        static float _w;
        /// <summary>
        /// Index 0 is the speech-to-text group and 1 the text-to-speech group, as Foldout is called
        /// in PageAi.
        /// </summary>
        static readonly bool[] Fold = { false, false }; // AI -> STT, TTS groups
        static string _chatText = "";
        /// <summary>
        /// SaveButton shows the saved label for 1.6 seconds after this time.
        /// </summary>
        static float _savedAt = -10f;
        /// <summary>
        /// Index 0 is the follow card and 1 the roam card; follow starts unfolded.
        /// </summary>
        static readonly bool[] MoveFold = { true, false }; // Follow, Roam

        // In the host's menu the game's own outfit picker is reachable.
        static void RequestOutfit()
        {
            // Only records the request; Tick acts on it on its next run, outside OnGUI, and closes
            // this menu if the picker opens.
            _openOutfit = true;
        }

        static bool _openOutfit;   // picker wanted, but its scene has not loaded yet

        /// <summary>
        /// Flips Open and resets shared UI state, including keyboard focus and the fade, so each
        /// opening starts clean. While the menu is open, SaveOnConfigSet is turned off so every
        /// slider step does not rewrite the config file; closing turns it back on and saves config
        /// and secrets once.
        /// </summary>
        internal static void Toggle()
        {
            Open = !Open;
            Ui.Reset();
            GUI.FocusControl(null);
            _open01 = 0f;
            _closeNext = false;
            // Closing undoes the hide override that Tick keeps reapplying to the game's menu
            // cursor.
            if (!Open && MenuCursor.instance != null)
            {
                MenuCursor.instance.OverrideHideReset();
            }
            if (Plugin.Inst != null)
            {
                Plugin.Inst.Config.SaveOnConfigSet = !Open;
                if (!Open)
                {
                    Plugin.Inst.Config.Save();   // write the settings once, on close
                    // Secrets have a save of their own, so both are written on close.
                    AiConfig.SaveSecrets();
                }
            }
        }

        /// <summary>
        /// Model names cached by ModelRow and refreshed at most every 2 seconds, so the list is not
        /// rebuilt on every GUI event.
        /// </summary>
        static List<string> _models = new List<string>();
        static float _modelsAt = -10f;

        // Lock the game (movement cursor camera) while the menu is up.
        internal static void Tick()
        {
            if (!Open) return;
            // A pending outfit request is handled here. If MenuHook opens the picker, this menu
            // closes and the tick stops; otherwise a wait note shows for 3 seconds.
            if (_openOutfit)
            {
                _openOutfit = false;
                if (MenuHook.OpenFromPetMenu())
                {
                    Toggle();
                    return;
                }
                _note = Lang.U("ui_outfit_wait");
                _noteAt = Time.unscaledTime;
            }
            // A failure in the game's managers only logs a warning, so the Escape check below
            // still runs.
            try
            {
                InputManager im = InputManager.instance;
                if (im != null)
                {
                    // Every lock lasts 0.2 seconds and is renewed each tick, so the game gets
                    // control back within 0.2 seconds once the menu closes and Tick stops locking.
                    im.DisableMovement(0.2f);
                    im.DisableAiming(0.2f);
                    im.DisableControlsExcept(0.2f, NoKeys);
                }
                if (CursorManager.instance != null)
                {
                    CursorManager.instance.Unlock(0.2f);
                }
                if (MenuCursor.instance != null)
                {
                    MenuCursor.instance.OverrideHide(0.2f);
                }
                if (CameraAim.Instance != null)
                {
                    CameraAim.Instance.OverrideAimStop();
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Menu input: " + e.Message);
            }
            // Escape closes the menu only when no key box is listening and no text field is
            // typing; while typing, Frame uses Escape first to drop focus.
            if (Input.GetKeyDown(KeyCode.Escape) && !Ui.Listening && !Ui.Typing)
            {
                Toggle();
            }
        }

        // ------------------------------------------------------------ frame --

        static void Status(out string text, out Color col)
        {
            if (!AiConfig.On.Value)
            {
                text = Lang.U("ui_ai_off");
                col = Ui.Dim;
                return;
            }
            if (String.IsNullOrWhiteSpace(AiConfig.Url.Value) || String.IsNullOrWhiteSpace(AiConfig.Model.Value))
            {
                text = Lang.U("ui_ai_setup");
                col = Ui.Warn;
                return;
            }
            if (String.IsNullOrWhiteSpace(AiConfig.Key.Value))
            {
                text = Lang.U("ui_ai_nokey");
                col = Ui.Warn;
                return;
            }
            text = Lang.U("ui_ai_ready");
            col = Ui.Good;
        }

        // The AI tab's big master switch.
        static void Hero()
        {
            // The banner is 104 tall, and _y moves 116, leaving 12 of space before the next card.
            Rect r = new Rect(0, _y, _w, 104);
            _y += 116;
            Ui.Pill(r, new Color(Ui.Accent.r, Ui.Accent.g, Ui.Accent.b, 0.20f), 18);
            Ui.Text(new Rect(r.x + 24, r.y + 16, r.width - 160, 30), Lang.U("ui_ai_title"), 22, Ui.Ink, TextAnchor.MiddleLeft, true);
            Ui.Text(new Rect(r.x + 24, r.y + 46, r.width - 160, 22), Lang.U("ui_ai_sub"), 14, Ui.Dim, TextAnchor.MiddleLeft);
            string text;
            Color col;
            Status(out text, out col);
            Rect status = new Rect(r.x + 24, r.y + 72, 190, 22);
            Ui.Pill(new Rect(status.x, status.y + 7, 8, 8), col, 4);
            Ui.Text(new Rect(status.x + 16, status.y, status.width, status.height), text, 13, col, TextAnchor.MiddleLeft, true);
            Rect toggle = new Rect(r.xMax - 92, r.center.y - 18, 68, 36);
            // The hint is set only on Repaint, matching Frame, which clears _hintNow on Repaint.
            if (Ui.Over(r) && Event.current.type == EventType.Repaint)
            {
                _hintNow = ConfigText.DescOf(ConfigText.Find("ai"));
            }
            // The whole banner rect goes to Ui.Toggle along with the switch rect, so it can serve
            // as the hit area.
            AiConfig.On.Value = Ui.Toggle(toggle, r, AiConfig.On.Value);
        }

        /// <summary>
        /// Draws a collapsible group header and returns the group's open state after this pass's
        /// click, so a click opens or closes the group's rows in the same pass.
        /// </summary>
        static bool Foldout(int i, string title)
        {
            // A closed group is only a header now, so they sit close together.
            Rect r = new Rect(0, _y, _w, 44);
            _y += 52;
            Ui.Pill(r, Ui.Over(r) ? Ui.CardHot : Ui.Card, 14);
            Ui.Text(new Rect(r.x + 18, r.y, r.width - 60, r.height), title, 16, Ui.Ink, TextAnchor.MiddleLeft, true);
            Ui.Text(new Rect(r.xMax - 44, r.y, 30, r.height), Fold[i] ? "-" : "+", 22, Ui.Dim, TextAnchor.MiddleCenter, true);
            if (Ui.Click(r))
            {
                Fold[i] = !Fold[i];
            }
            return Fold[i];
        }

        /// <summary>
        /// The persona text box fills the card under its name. Its name and hover description come
        /// from the aiPersona entry in ConfigText.
        /// </summary>
        static void PersonaCard()
        {
            ConfigText.Row row = ConfigText.Find("aiPersona");
            Rect r = new Rect(0, _y, _w, 178);
            _y += 190;
            bool over = Ui.Over(r);
            if (over && Event.current.type == EventType.Repaint)
            {
                _hintNow = ConfigText.DescOf(row);
            }
            Ui.Pill(r, over ? Ui.CardHot : Ui.Card, 14);
            Ui.Text(new Rect(r.x + 18, r.y + 6, r.width - 36, 30), ConfigText.NameOf(row), 16, Ui.Ink, TextAnchor.MiddleLeft);
            AiConfig.Persona.Value = Ui.Field(new Rect(r.x + 12, r.y + 40, r.width - 24, r.height - 52), AiConfig.Persona.Value, false, true);
        }

        // ----------------------------------------------------- AI tab pieces --

        static void PageAi()
        {
            // Hero is drawn before controls are disabled, so the master switch stays usable when
            // AI is off.
            Hero();
            bool live = AiConfig.On.Value;
            bool outer = GUI.enabled;
            // With AI off, every row below is disabled and drawn at 40% opacity. The finally block
            // puts back GUI.enabled and the fade even if a row throws.
            GUI.enabled = outer && live;
            Ui.Fade = live ? 1f : 0.40f;
            try
            {
                ChatCard();
                LlmPresets();
                TextRow("aiUrl", AiConfig.Url);
                TextRow("aiKey", AiConfig.Key, true);
                TextRow("aiModel", AiConfig.Model);
                TestLlm();
                ModeRow();
                ToggleRow("aiSkills", TuneConfig.Skills);
                ToggleRow("aiChat", TuneConfig.Chat);
                ToggleRow("aiVoice", TuneConfig.AiVoice);
                PersonaCard();
                if (Foldout(0, Lang.U("ui_stt")))
                {
                    SttPresets();
                    TextRow("sttUrl", AiConfig.SttUrl);
                    TextRow("sttKey", AiConfig.SttKey, true);
                    TextRow("sttModel", AiConfig.SttModel);
                    TestStt();
                }
                if (Foldout(1, Lang.U("ui_tts")))
                {
                    TtsPresets();
                    TextRow("ttsUrl", AiConfig.TtsUrl);
                    TextRow("ttsKey", AiConfig.TtsKey, true);
                    TextRow("ttsModel", AiConfig.TtsModel);
                    TextRow("ttsVoice", AiConfig.TtsVoice);
                    TextRow("ttsStyle", AiConfig.TtsStyle);
                    TestTts();
                }
            }
            finally
            {
                GUI.enabled = outer;
                Ui.Fade = 1f;
            }
        }

        static void ModeRow()
        {
            // The config stores the English values, while the segments show localised labels at
            // the same indexes.
            Rect r = Row("aiMode", RowH);
            string[] values = { "Talk only", "Key events", "All events" };
            string[] labels = { Lang.U("ui_m0"), Lang.U("ui_m1"), Lang.U("ui_m2") };
            // Gives -1 for a stored value that is not one of the three; the first segment is then
            // shown as selected.
            int at = Array.IndexOf(values, TuneConfig.AiMode.Value);
            int picked = Ui.Segments(new Rect(r.xMax - 330, r.y + 8, 330, r.height - 16), labels, Mathf.Max(0, at));
            // With an unknown stored value, at is -1, so any index Segments returns differs from
            // it and the matching English value is written.
            if (picked != at)
            {
                TuneConfig.AiMode.Value = values[picked];
            }
        }

        // Talking to the pet, right on this tab.
        static void ChatCard()
        {
            // Chat works only when AI is on, the setup is ready and a pet exists. The hint names
            // the first of these that fails.
            PetAi live = PetAi.Current;
            bool usable = AiConfig.On.Value && AiConfig.Ready && live != null;
            string hint = !AiConfig.On.Value ? Lang.U("ui_aichat_off")
                : !AiConfig.Ready ? Lang.U("ui_aichat_setup")
                : live == null ? Lang.U("ui_aichat_nopet")
                : Lang.U("ui_aichat_sub");
            // Card is 372 tall; moving _y by 384 leaves 12 of space.
            Rect card = new Rect(0, _y, _w, 372);
            _y += 384;
            Ui.Pill(card, Ui.Card, 16);
            Ui.Text(new Rect(card.x + 18, card.y + 8, card.width - 36, 28), Lang.U("ui_aichat_title"), 18, Ui.Ink, TextAnchor.MiddleLeft, true);
            Ui.Text(new Rect(card.x + 18, card.y + 34, card.width - 36, 22), hint, 13, usable ? Ui.Dim : Ui.Warn, TextAnchor.MiddleLeft);

            Rect log = new Rect(card.x + 14, card.y + 64, card.width - 28, 238);
            Ui.Pill(log, Ui.Well, 12);
            // The style is built once, on first draw, because GUI.skin can only be read inside
            // OnGUI.
            if (_logStyle == null)
            {
                _logStyle = new GUIStyle(GUI.skin.label) { fontSize = 14, wordWrap = true, font = Plugin.UiFont, padding = new RectOffset(0, 0, 0, 0) };
            }
            if (PetAi.Log.Count == 0)
            {
                Ui.Text(log, Lang.U("ui_aichat_empty"), 14, Ui.Dim, TextAnchor.MiddleCenter);
            }
            // Lines are placed from newest to oldest, upward from the bottom of the well. Space is
            // kept free for the thinking line while the pet is thinking.
            float w = log.width - 28;
            float avail = log.yMax - 8 - (live != null && live.Thinking ? 22 : 0);
            for (int i = PetAi.Log.Count - 1; i >= 0; i--)
            {
                PetAi.Line l = PetAi.Log[i];
                string text = Lang.U(l.Pet ? "ui_aichat_pet" : "ui_aichat_you") + ": " + l.Text;
                float h = _logStyle.CalcHeight(new GUIContent(text), w) + 6;
                // Stops at the first line that would cross the top margin, so the oldest lines
                // drop out of view. For example, if 60 units are free and the next line needs 70,
                // it and every older line are skipped.
                if (avail - h < log.y + 6)
                {
                    break;
                }
                avail -= h;
                Ui.Text(new Rect(log.x + 14, avail, w, h), text, 14, l.Pet ? Ui.Accent : Ui.Ink, TextAnchor.UpperLeft, false, true);
            }
            if (live != null && live.Thinking)
            {
                // Adds one to three dots, cycling three times a second.
                Ui.Text(new Rect(log.x + 14, log.yMax - 28, w, 22), Lang.U("ui_aichat_think") + new string('.', 1 + ((int)(Time.unscaledTime * 3) % 3)), 13, Ui.Dim, TextAnchor.MiddleLeft);
            }

            bool outer = GUI.enabled;
            GUI.enabled = outer && usable;
            Rect inp = new Rect(card.x + 14, card.yMax - 58, card.width - 28 - 108, 44);
            _chatText = Ui.Field(inp, _chatText, false, false);
            // The field's control name is kept so pressing Enter in it, reported through
            // Ui.Submitted, counts as Send.
            string id = Ui.LastName;
            bool enter = Ui.Submitted == id;
            bool go = Ui.Button(new Rect(inp.xMax + 10, inp.y, 98, 44), Lang.U("ui_aichat_send"), Ui.Accent, 16);
            if ((enter || go) && usable && !String.IsNullOrWhiteSpace(_chatText))
            {
                // The box is cleared only when Talk accepts the text, so a refused message stays
                // for another try.
                if (live.Talk(_chatText))
                {
                    _chatText = "";
                }
                GUI.FocusControl(id);   // keep typing fast
            }
            GUI.enabled = outer;
        }

        /// <summary>
        /// Style used only to measure wrapped chat line heights; ChatCard builds it on first use.
        /// </summary>
        static GUIStyle _logStyle;

        // ------------------------------------------------------------ cursor --

        static Texture2D _cursor;

        /// <summary>
        /// Default row pitch. Row draws the card 8 shorter, so this leaves an 8-unit gap between
        /// rows.
        /// </summary>
        const float RowH = 56f;

        // A plain arrow pointer, drawn once into a texture.
        static Texture2D Arrow()
        {
            // HideAndDontSave keeps the generated texture out of the scene, unsaved and not
            // unloaded with unused assets, so the cached cursor stays valid.
            Texture2D t = new Texture2D(32, 32, TextureFormat.RGBA32, false);
            t.hideFlags = HideFlags.HideAndDontSave;
            t.filterMode = FilterMode.Bilinear;
            t.wrapMode = TextureWrapMode.Clamp;
            const float cut = 1.6f;   // black rim, so it shows on any screen
            // Outline corners in 32-pixel space with y growing downward from the top-left corner,
            // tip first at (3, 2).
            Vector2[] arrow =
            {
                new Vector2(3f, 2f),  new Vector2(3f, 24f), new Vector2(9f, 18.5f),
                new Vector2(13.5f, 28f), new Vector2(17f, 26.5f),
                new Vector2(12.5f, 17.5f), new Vector2(20.5f, 17.5f)
            };
            Color32[] pix = new Color32[32 * 32];
            Vector2 p = new Vector2();
            for (int y = 0; y < 32; y++)
            {
                for (int x = 0; x < 32; x++)
                {
                    p.x = x + 0.5f;
                    // Unity texture rows start at the bottom, so row y is flipped into the
                    // top-down polygon space.
                    p.y = (31 - y) + 0.5f;   // pixel rows run top-down
                    float d = Edge(arrow, p);                    // + inside, - outside
                    // Inside the outline is white; up to 1.6 pixels outside is a dark rim;
                    // everything beyond is transparent. For example, a pixel centre 1 pixel
                    // outside the edge has d = -1, which is above -1.6, so it becomes rim.
                    pix[y * 32 + x] = d > 0
                        ? new Color32(255, 255, 255, 255)
                        : d > -cut
                            ? new Color32(15, 15, 25, 235)
                            : new Color32(0, 0, 0, 0);
                }
            }
            t.SetPixels32(pix);
            t.Apply();
            return t;
        }

        // Signed distance from a point to the polygon's outline, positive inside.
        static float Edge(Vector2[] poly, Vector2 p)
        {
            // Finds inside or outside by even-odd ray crossing, and the distance by taking the
            // nearest point on each edge segment.
            bool inside = false;
            float nearest = float.MaxValue;
            // j trails i, so the last edge joins the last corner back to the first.
            for (int i = 0, j = poly.Length - 1; i < poly.Length; j = i++)
            {
                Vector2 a = poly[j];
                Vector2 b = poly[i];
                // The division runs only when the edge crosses the point's height, which means a.y
                // and b.y differ, so a horizontal edge never divides by zero.
                if ((a.y > p.y) != (b.y > p.y) && p.x < (b.x - a.x) * (p.y - a.y) / (b.y - a.y) + a.x)
                {
                    inside = !inside;
                }
                Vector2 ab = b - a;
                // Projects the point onto the edge and clamps to the segment, so ends are measured
                // to the corner rather than to the infinite line.
                float t = Mathf.Clamp01(Vector2.Dot(p - a, ab) / ab.sqrMagnitude);
                nearest = Mathf.Min(nearest, Vector2.Distance(p, a + ab * t));
            }
            return inside ? nearest : -nearest;
        }

        // OnGUI draws no pointer of its own, so the menu draws one.
        static void DrawCursor()
        {
            // Only drawn on Repaint; the texture is created on the first draw and kept.
            if (Event.current.type != EventType.Repaint)
            {
                return;
            }
            if (_cursor == null)
            {
                _cursor = Arrow();
            }
            Vector2 m = Event.current.mousePosition;   // GUI space already
            Color c = GUI.color;
            // The pointer fades with the menu through Ui.Fade.
            GUI.color = new Color(1, 1, 1, Ui.Fade);
            // The arrow's tip sits at (3, 2) in the texture, so that is where the mouse goes.
            GUI.DrawTexture(new Rect(m.x - 3, m.y - 2, 32, 32), _cursor);
            GUI.color = c;
        }

        // ------------------------------------------------- shell & sidebar --

        internal static void Draw()
        {
            if (!Open)
            {
                return;
            }
            Matrix4x4 old = GUI.matrix;
            bool oldEnabled = GUI.enabled;
            try
            {
                // GUI scale follows screen height against 1080, limited to 0.8 to 1.6. At 1440
                // high the scale is about 1.33; at 720 it would be 0.67 and is raised to 0.8.
                float scale = Mathf.Clamp(Screen.height / 1080f, 0.8f, 1.6f);  // big screens read small otherwise
                GUI.matrix = Matrix4x4.Scale(new Vector3(scale, scale, 1f));
                // Frame gets the screen size in scaled units, so its layout fills the whole screen
                // under the scaling matrix.
                Frame(Screen.width / scale, Screen.height / scale);
                DrawCursor();
            }
            finally
            {
                // Matrix, enabled state, fade and clip are restored even if drawing throws, so no
                // other GUI code inherits them.
                GUI.matrix = old;
                GUI.enabled = oldEnabled;
                Ui.Fade = 1f;
                Ui.Clip = Ui.Everything;
            }
            if (_closeNext)
            {
                Toggle();
            }
        }

        // The settings window drawn into a `sw` x `sh` space starting at (0, 0).
        static void Frame(float sw, float sh)
        {
            Event e = Event.current;
            // Drawing starts with Ui.BeginFrame on every GUI event, not only on Repaint.
            Ui.BeginFrame();

            if (e.type == EventType.Repaint)
            {
                _hintNow = "";
                // The fade advances only on Repaint, so the many other GUI events in a frame do
                // not speed it up.
                _open01 = Mathf.MoveTowards(_open01, 1f, Time.unscaledDeltaTime * 6f);  // fade in
            }
            Ui.Fade = _open01;

            // Dark, mostly opaque wash over the whole screen behind the panel.
            Ui.Fill(new Rect(0, 0, sw, sh), new Color(0f, 0f, 0f, 0.55f));

            // The panel is at most 920 by 620 and keeps a 30-unit margin on each side. For
            // example, a 1280 by 720 screen at scale 0.8 gives 1600 by 900 units, so the full 920
            // by 620 fits.
            float w = Mathf.Min(920f, sw - 60f);
            float h = Mathf.Min(620f, sh - 60f);
            Rect panel = new Rect((sw - w) / 2, (sh - h) / 2, w, h);

            // Clicks and wheel turns outside the panel are marked used, so later GUI code ignores
            // them.
            if ((e.type == EventType.MouseDown || e.type == EventType.ScrollWheel) && !panel.Contains(e.mousePosition))
            {
                e.Use();
            }
            if (e.type == EventType.KeyDown && e.keyCode == KeyCode.Escape && Ui.Typing)
            {
                GUI.FocusControl(null);   // Esc kicks the keyboard out first
                e.Use();
            }

            Ui.Pill(panel, Ui.Bg, 20);

            // Sidebar is 210 wide, the full panel height.
            Rect side = new Rect(panel.x, panel.y, 210, h);
            Ui.Pill(side, Ui.Side, 20);
            // The sidebar's right 24 units are filled square, so its rounded right edge does not
            // show against the content.
            Ui.Fill(new Rect(side.xMax - 24, side.y, 24, side.height), Ui.Side);
            Sidebar(side);
            SaveButton(side);

            // Content starts 28 right of the sidebar, 22 below the panel top, with matching
            // margins on the other sides.
            Content(new Rect(side.xMax + 28, panel.y + 22, w - 210 - 56, h - 44));
        }

        static void Sidebar(Rect side)
        {
            Ui.Text(new Rect(side.x + 24, side.y + 22, 170, 30), Lang.U("ui_title"), 21, Ui.Ink, TextAnchor.MiddleLeft, true);
            Ui.Text(new Rect(side.x + 24, side.y + 50, 170, 20), "v" + Plugin.Version, 12, Ui.Dim, TextAnchor.MiddleLeft);

            Rect r = new Rect();
            for (int i = 0; i < Tabs.Length; i++)
            {
                // Tabs are 40 tall at 46 spacing, starting 92 below the sidebar top, under the
                // title and version.
                r = new Rect(side.x + 12, side.y + 92 + i * 46, side.width - 24, 40);
                bool sel = i == _tab;
                if (sel)
                {
                    Ui.Pill(r, new Color(Ui.Accent.r, Ui.Accent.g, Ui.Accent.b, 0.28f), 14);
                    Ui.Pill(new Rect(r.x + 8, r.y + 11, 4, 20), Ui.Accent, 2);
                }
                else if (Ui.Hover(r))
                {
                    Ui.Pill(r, Ui.Card, 14);
                }
                Ui.Text(new Rect(r.x + 26, r.y, r.width - 50, r.height), Lang.U(Tabs[i]), 16, sel ? Color.white : Ui.Dim, TextAnchor.MiddleLeft, sel);
                if (i == 4)   // AI: is there a working setup?
                {
                    // The AI light is green when the setup is ready, the warning colour when AI is
                    // on but not ready, and faint white when AI is off.
                    Color led = AiConfig.Ready ? Ui.Good : (AiConfig.On.Value ? Ui.Warn : new Color(1, 1, 1, 0.25f));
                    Ui.Pill(new Rect(r.xMax - 22, r.center.y - 4, 8, 8), led, 4);
                }
                if (Ui.Click(r))
                {
                    // Switching tabs resets scroll to the top and drops keyboard focus.
                    _tab = i;
                    _scroll = Vector2.zero;
                    GUI.FocusControl(null);
                }
            }
        }

        static void SaveButton(Rect side)
        {
            Rect r = new Rect(side.x + 14, side.yMax - 62, side.width - 28, 42);
            bool saved = Time.unscaledTime - _savedAt < 1.6f;
            // Shows the saved label in the good colour for 1.6 seconds after a save that worked.
            if (Ui.Button(r, Lang.U(saved ? "ui_saved" : "ui_save"), saved ? Ui.Good : Ui.Accent, 16))
            {
                try
                {
                    // Writes config, secrets and outfits in that order. If any step throws, a
                    // warning is logged and _savedAt stays unchanged, so no saved label appears.
                    Plugin.Inst.Config.Save();
                    AiConfig.SaveSecrets();
                    OutfitStore.Save();
                    _savedAt = Time.unscaledTime;
                }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning("Save settings: " + e.Message);
                }
            }
            if (Ui.Over(r) && Event.current.type == EventType.Repaint)
            {
                // The save button's own description goes to the footer on hover.
                _hintNow = Lang.U("ui_save_d");
            }
        }

        // -------------------------------------------------------- tab content --

        static void Content(Rect c)
        {
            Ui.Text(new Rect(c.x, c.y, c.width - 50, 36), Lang.U(Tabs[_tab]), 25, Ui.Ink, TextAnchor.MiddleLeft, true);
            // Only marks the close; Draw closes after the frame is drawn.
            if (Ui.Button(new Rect(c.xMax - 34, c.y + 1, 34, 34), "x", Ui.Card, 18))
            {
                _closeNext = true;
            }

            // The scroll area leaves 54 at the top for the title and 34 at the bottom for the
            // footer line.
            Scroller(new Rect(c.x, c.y + 54, c.width, c.height - 54 - 34));

            Rect hint = new Rect(c.x, c.yMax - 28, c.width, 26);
            // Without a hover hint, the footer shows the default line, filled with the current
            // menu key.
            string show = _hintNow.Length > 0 ? _hintNow : Lang.U("ui_foot", Plugin.MenuKey.Value);
            Ui.Text(hint, show, 13, Ui.Dim, TextAnchor.MiddleLeft, false, true);
        }

        // ------------------------------------------------------------ rows --

        // A behaviour mode as its own card, its details a fold below.
        static bool ModeCard(int i, string title, string desc, bool active)
        {
            Rect r = new Rect(0, _y, _w, 74);
            _y += 82;
            bool over = Ui.Over(r);
            Ui.Pill(r, active ? new Color(Ui.Accent.r, Ui.Accent.g, Ui.Accent.b, 0.22f)
                             : over ? Ui.CardHot : Ui.Card, 16);
            Ui.Text(new Rect(r.x + 18, r.y + 10, r.width - 190, 28), title, 18, Ui.Ink, TextAnchor.MiddleLeft, true);
            Ui.Text(new Rect(r.x + 18, r.y + 38, r.width - 190, 30), desc, 13, Ui.Dim, TextAnchor.UpperLeft, false, true);
            Ui.Text(new Rect(r.xMax - 118, r.y, 30, r.height), MoveFold[i] ? "-" : "+", 22, Ui.Dim, TextAnchor.MiddleCenter, true);
            Rect toggle = new Rect(r.xMax - 80, r.center.y - 16, 60, 32);
            bool now = Ui.Toggle(toggle, toggle, active);   // its own button, so a click is not a fold
            if (Ui.Click(new Rect(r.x, r.y, r.width - 90, r.height)))
            {
                MoveFold[i] = !MoveFold[i];
            }
            return now;
        }

        static void PageMove()
        {
            // Read once, so both cards below compare against the mode as it was at the start of
            // this pass.
            bool roam = Plugin.Roam;

            bool follow = ModeCard(0, Lang.U("ui_mv_follow"), Lang.U("ui_mv_follow_d"), !roam);
            // The follow card shows on when not roaming, so equal values mean its switch was
            // flipped. For example, in follow mode follow is true and roam false; switching follow
            // off makes both false, so the mode becomes Roam.
            if (follow == roam)
            {
                Plugin.MoveMode.Value = follow ? "Follow" : "Roam";
            }
            if (MoveFold[0])
            {
                // While roaming, the follow settings are only dimmed to half opacity; they stay
                // editable.
                Ui.Fade = roam ? 0.5f : 1f;
                SliderRow("start", Plugin.StartDistance);
                SliderRow("stop", Plugin.StopDistance);
                ToggleRow("wander", Plugin.Wander);
                SliderRow("radius", Plugin.WanderRadius);
                Ui.Fade = 1f;
                Gap(4);
            }

            bool on = ModeCard(1, Lang.U("ui_mv_roam"), Lang.U("ui_mv_roam_d"), roam);
            // The roam switch directly holds the roam state, so any difference from roam is a
            // change.
            if (on != roam)
            {
                Plugin.MoveMode.Value = on ? "Roam" : "Follow";
            }
            if (MoveFold[1])
            {
                Rect n = new Rect(0, _y, _w, 76);
                _y += 84;
                Ui.Pill(n, Ui.Card, 14);
                Ui.Text(new Rect(n.x + 18, n.y + 6, n.width - 36, n.height - 12), Lang.U("ui_mv_roam_n"), 14, Ui.Dim, TextAnchor.UpperLeft, false, true);
            }

            Title(Lang.U("ui_mv_one"));
        }

        // --------------------------------------------------------------- pages --

        static void Page()
        {
            // Cases must match the order of Tabs. Index 8 and any other value go to the settings
            // page.
            switch (_tab)
            {
                case 0: PagePet(); break;
                case 1: PageVrm(); break;
                case 2: PagePlayers(); break;
                case 3: PageMove(); break;
                case 4: PageAi(); break;
                case 5: PageVoice(); break;
                case 6: PageBehave(); break;
                case 7: PageKeys(); break;
                default: PageSettings(); break;
            }
            // A little space after the last row, counted in the measured content height.
            Gap(6f);
        }

        static void PagePet()
        {
            OutfitRow();
            ToggleRow("enabled", Plugin.Enabled);
            ModelRow();
            ToggleRow("talk", Plugin.Talk);
            ToggleRow("toast", Plugin.ShowToast);
            LanguageRow();
        }

        // The game's own outfit picker.
        static void OutfitRow()
        {
            Rect r = Row(Lang.U("ui_outfit_row"), Lang.U("ui_outfit_row_d"), RowH);
            // The outfit-wait note from Tick stays in the footer for 3 seconds.
            bool fresh = Time.unscaledTime - _noteAt < 3f;
            // While MenuHook is not ready, the button is drawn faint but still clicks; Tick then
            // shows the wait note.
            Color look = MenuHook.Ready ? Ui.Accent : new Color(1, 1, 1, 0.18f);
            if (Ui.Button(new Rect(r.xMax - 170, r.y + 8, 170, r.height - 16), Lang.U("ui_outfit_go"), look, 16))
            {
                RequestOutfit();
            }
            if (fresh)
            {
                _hintNow = _note;
            }
        }

        // The plain model picker; while a VRM model is in use it only says so.
        static void ModelRow()
        {
            Rect r = Row("model", RowH);
            // With VRM in use the model stepper is replaced by a dim note.
            if (Plugin.UseVrm.Value)
            {
                Ui.Text(new Rect(r.x, r.y, r.width, r.height), Lang.U("ui_vrm_one"), 13, new Color(1, 1, 1, 0.45f), TextAnchor.MiddleLeft);
                return;
            }
            if (Time.unscaledTime - _modelsAt > 2f)
            {
                _modelsAt = Time.unscaledTime;
                _models = Models.List();
            }
            string cur = Plugin.Model.Value;
            // The current model is matched case-insensitively; -1 when it is not in the list.
            int at = _models.FindIndex(n => n.Equals(cur, StringComparison.OrdinalIgnoreCase));
            string shown = Models.Shown(cur);
            int step = Ui.Stepper(new Rect(r.xMax - 260, r.y, 260, r.height), shown);
            if (step != 0 && _models.Count > 0)
            {
                // Wraps around the list, and a model not in the list counts as index 0. For
                // example, with 5 models, at 4 and step +1 give (4+1+5) % 5 = 0; at 0 and step -1
                // give 4.
                Plugin.Model.Value = _models[((at >= 0 ? at : 0) + step + _models.Count) % _models.Count];
            }
        }

        static void LanguageRow()
        {
            LanguageStepper(Lang.U("ui_plang"), Lang.U("ui_plang_d"), Lang.Cur);
        }

        static void LanguageStepper(string name, string desc, ConfigEntry<string> e)
        {
            Rect r = Row(name, desc, RowH);
            string[] ops = Lang.Options;
            int at = Array.IndexOf(ops, e.Value);
            int step = Ui.Stepper(new Rect(r.xMax - 260, r.y, 260, r.height), ops[Mathf.Max(0, at)]);
            if (step != 0)
            {
                // The double modulo keeps the index positive. For example, with 3 options, at 0
                // and step -1 give ((-1 % 3) + 3) % 3 = 2.
                e.Value = ops[((Mathf.Max(0, at) + step) % ops.Length + ops.Length) % ops.Length];
            }
        }

        static void PageSettings()
        {
            LanguageStepper(Lang.U("ui_uilang"), Lang.U("ui_uilang_d"), Lang.UiCur);
        }

        static void PageVoice()
        {
            ToggleRow("voice", Plugin.Voice);
            // Volume is shown as a percentage; pitch and speed as plain numbers.
            SliderRow("vVolume", TuneConfig.Volume, true);
            SliderRow("vPitch", TuneConfig.Pitch);
            SliderRow("vSpeed", TuneConfig.Speed);
        }

        static void PageBehave()
        {
            SliderRow("fSpeak", TuneConfig.SpeakChance, true);
            SliderRow("fAct", TuneConfig.ActChance, true);
            ToggleRow("care", Plugin.Care);
            // Carrying only works while the host has this mod, so these are greyed elsewhere.
            LockedToggleRow("carry", TuneConfig.Carry, !Plugin.HostHasMod);
            LockedToggleRow("carryExtract", TuneConfig.CarryExtract, !Plugin.HostHasMod);
            LockedToggleRow("carryCart", TuneConfig.CarryCart, !Plugin.HostHasMod);
            LockedToggleRow("carryPlayer", TuneConfig.CarryPlayer, !Plugin.HostHasMod);
            LockedToggleRow("carrySmash", TuneConfig.CarrySmash, !Plugin.HostHasMod);
            // Revive count uses a stepper limited by the entry's integer range.
            IntRow("reviveMax", TuneConfig.ReviveMax);
            SliderRow("reviveMock", TuneConfig.ReviveMock, true);
            ToggleRow("esp", Plugin.Esp);
        }

        static void PageKeys()
        {
            Title(Lang.U("ui_keys_d"));
            KeyRow("keyMenu", Plugin.MenuKey);
            KeyRow("keyToggle", Plugin.ToggleKey);
            KeyRow("keyPat", Plugin.PatKey);
            KeyRow("keyCall", Plugin.CallKey);
            KeyRow("keyWarp", Plugin.WarpKey);
            KeyRow("keyTalk", AiConfig.TalkKey);
            KeyRow("keyEsp", Plugin.EspKey);
            KeyRow("keyNext", Plugin.NextModelKey);
            KeyRow("keyDump", Plugin.DumpKey);
        }

        static void PagePlayers()
        {
            Title(Lang.U("ui_pl_head"));
            // No player list outside a room; a note is shown and nothing else.
            Player[] ps = PhotonNetwork.InRoom ? PhotonNetwork.PlayerList : null;
            // The note also appears when only the local player is in the room, but the rows still
            // follow.
            if (ps == null || ps.Length <= 1)
            {
                Note(Lang.U("ui_pl_none"));
            }
            if (ps == null)
            {
                return;
            }
            List<Player> list = new List<Player>(ps);
            // Moves the local player to the top; other players keep no set order among themselves.
            list.Sort((a, b) => (b.IsLocal == a.IsLocal) ? 0 : (b.IsLocal ? 1 : -1));  // self on top
            foreach (Player p in list)
            {
                PlayerRow(p);
            }
        }

        static void PlayerRow(Player p)
        {
            // A remote player counts as having the mod only if a "pet.ver" custom property is
            // present.
            bool has = p.IsLocal || (p.CustomProperties != null && p.CustomProperties.ContainsKey("pet.ver"));
            string model = null;
            object mo;
            if (has && p.CustomProperties != null && p.CustomProperties.TryGetValue("pet.model", out mo))
            {
                model = mo as string;
            }
            if (p.IsLocal)   // Photon does not echo your own properties back
            {
                // The local row reads its model from the local config; an empty name with the pet
                // off gives the no-pet label.
                model = !Plugin.Enabled.Value ? "" : (Plugin.UseVrm.Value ? Plugin.VrmModel.Value : Plugin.Model.Value);
            }

            Rect card = new Rect(0, _y, _w, 76);
            _y += 84;
            Ui.Pill(card, Ui.Card, 14);
            // One key per player for PetPrefs; the three switches share it.
            string key = PetPrefs.KeyOf(p);
            string nick = (String.IsNullOrEmpty(p.NickName) ? "?" : p.NickName) + (p.IsLocal ? "  (" + Lang.U("ui_pl_you") + ")" : "");
            string shown = !has ? Lang.U("ui_pl_nomod") : (String.IsNullOrEmpty(model) ? Lang.U("ui_pl_nopet") : Models.Shown(model));
            Ui.Text(new Rect(card.x + 18, card.y + 10, card.width * 0.38f, 28), nick, 17, Ui.Ink, TextAnchor.MiddleLeft, true);
            Ui.Text(new Rect(card.x + 18, card.y + 38, card.width * 0.38f, 28), shown, 13, (has && !String.IsNullOrEmpty(model)) ? Ui.Dim : Ui.Warn, TextAnchor.MiddleLeft);

            // Switches are offered only for remote players who have the mod and an active pet.
            if (!p.IsLocal && has && !String.IsNullOrEmpty(model))
            {
                // The switches share the right 58% of the card, split into three equal columns.
                float x0 = card.x + card.width * 0.42f;
                float cw = (card.xMax - 12 - x0) / 3f;
                // The flags Hide, Mute and Text are separate bits, so the three switches combine in
                // one value per player key.
                Switch(new Rect(x0, card.y, cw, card.height), Lang.U("ui_pl_hide"), key, PetPrefs.Hide);
                Switch(new Rect(x0 + cw, card.y, cw, card.height), Lang.U("ui_pl_mute"), key, PetPrefs.Mute);
                Switch(new Rect(x0 + cw * 2, card.y, cw, card.height), Lang.U("ui_pl_text"), key, PetPrefs.Text);
            }
        }

        static void Switch(Rect r, string label, string key, int flag)
        {
            Ui.Text(new Rect(r.x, r.y + 8, r.width, 24), label, 12, Ui.Dim, TextAnchor.MiddleCenter);
            Rect knob = new Rect(r.center.x - 26, r.y + 36, 52, 28);
            // PetPrefs is written only when the switch actually changes.
            bool before = PetPrefs.Has(key, flag);
            bool now = Ui.Toggle(knob, new Rect(r.x, r.y + 32, r.width, 40), before);
            if (now != before)
            {
                PetPrefs.Set(key, flag, now);
            }
        }

        /// <summary>
        /// Draws a card of preset chips and returns the one clicked this pass, or null. A chip is
        /// highlighted when its URL matches currentUrl through AiPresets.Same, and local presets
        /// get a green dot.
        /// </summary>
        static AiPresets.Preset PresetCard(string title, AiPresets.Preset[] list, string currentUrl, string note)
        {
            // Chip width is a quarter of the inner width minus gaps, at least 120. For example, at
            // _w 600, cw = (600 - 60) / 4 = 135 and cols = floor((564 + 8) / 143) = 4.
            float cw = Mathf.Max(120f, (_w - 36 - 24) / 4f);
            int cols = Mathf.Max(1, Mathf.FloorToInt((_w - 36 + 8) / (cw + 8)));
            // Rows are rounded up, so 5 presets in 4 columns take 2 rows.
            int rows = (list.Length + cols - 1) / cols;
            bool has = note.Length > 0;
            // Height is 40 for the title, 42 per row of chips, 24 more when a note is shown, plus
            // 4.
            Rect card = new Rect(0, _y, _w, 40 + rows * 42 + (has ? 24 : 0) + 4);
            _y += card.height + 8;
            Ui.Pill(card, Ui.Card, 14);
            Ui.Text(new Rect(card.x + 18, card.y + 4, card.width - 36, 32), title, 15, Ui.Ink, TextAnchor.MiddleLeft, true);
            AiPresets.Preset chosen = null;
            for (int i = 0; i < list.Length; i++)
            {
                AiPresets.Preset p = list[i];
                Rect chip = new Rect(card.x + 18 + (i % cols) * (cw + 8), card.y + 40 + (i / cols) * 42, cw, 34);
                bool on = AiPresets.Same(p.Url, currentUrl);
                Ui.Pill(chip, on ? Ui.Accent : (Ui.Hover(chip) ? Ui.CardHot : Ui.Well), 17);
                Ui.Text(chip, p.Name, 14, on ? Color.white : Ui.Ink, TextAnchor.MiddleCenter, on);
                if (p.Local)
                {
                    Ui.Pill(new Rect(chip.xMax - 18, chip.y + 4, 8, 8), Ui.Good, 4);
                }
                if (Ui.Click(chip))
                {
                    chosen = p;
                }
            }
            if (has)
            {
                Ui.Text(new Rect(card.x + 18, card.yMax - 28, card.width - 36, 22), note, 13, Ui.Warn, TextAnchor.MiddleLeft);
            }
            return chosen;
        }

        // A non-local preset needs a key of its own unless it shares the LLM's host
        // and that one has a key.
        static bool NeedsOwnKey(string url, string own, AiPresets.Preset[] list)
        {
            if (!String.IsNullOrWhiteSpace(own))
            {
                return false;
            }
            foreach (AiPresets.Preset p in list)
            {
                if (AiPresets.Same(p.Url, url) && !p.Local)
                {
                    string otherHost = AiPresets.Host(url);   // a preset on the current vendor keeps the key
                    return otherHost != AiPresets.Host(AiConfig.Url.Value) || String.IsNullOrWhiteSpace(AiConfig.Key.Value);
                }
            }
            return false;
        }

        static void LlmPresets()
        {
            // The key note shows only when AI is on, the key is empty, the URL is not local and
            // the URL is not empty after AiPresets.Norm.
            string note = AiConfig.On.Value && String.IsNullOrWhiteSpace(AiConfig.Key.Value) && !IsLocal(AiConfig.Url.Value) && AiPresets.Norm(AiConfig.Url.Value).Length > 0
                ? Lang.U("ui_p_key")
                : "";
            AiPresets.Preset p = PresetCard(Lang.U("ui_p_llm"), AiPresets.Llm, AiConfig.Url.Value, note);
            if (p != null)
            {
                // Picking a preset fills URL and model and turns on JSON mode and thinking off
                // together.
                AiConfig.Url.Value = p.Url;
                AiConfig.Model.Value = p.Model;
                AiClient.JsonMode = true;
                AiClient.ThinkOff = true;   // a reply must be one JSON object
            }
        }

        static bool IsLocal(string url)
        {
            string h = AiPresets.Host(url);
            return h == "localhost" || h == "127.0.0.1";
        }

        static void SttPresets()
        {
            // The dropdown reflects the LLM vendor until you pick these by hand.
            string url = AiPresets.Norm(AiConfig.SttUrl.Value).Length > 0 ? AiConfig.SttUrl.Value : AiConfig.Url.Value;
            // The note is checked against the same URL the card highlights, so it can reflect the
            // LLM URL while the speech-to-text URL is empty.
            string note = NeedsOwnKey(url, AiConfig.SttKey.Value, AiPresets.Stt) ? Lang.U("ui_p_own") : "";
            AiPresets.Preset p = PresetCard(Lang.U("ui_p_voice"), AiPresets.Stt, url, note);
            if (p != null)
            {
                AiConfig.SttUrl.Value = p.Url;
                AiConfig.SttModel.Value = p.Model;
            }
        }

        static void TtsPresets()
        {
            // Text-to-speech has no fallback: its own URL is used even when empty.
            string note = NeedsOwnKey(AiConfig.TtsUrl.Value, AiConfig.TtsKey.Value, AiPresets.Tts) ? Lang.U("ui_p_own") : "";
            AiPresets.Preset p = PresetCard(Lang.U("ui_p_voice"), AiPresets.Tts, AiConfig.TtsUrl.Value, note);
            if (p != null)
            {
                AiConfig.TtsUrl.Value = p.Url;
                AiConfig.TtsModel.Value = p.Model;
                // A text-to-speech preset also sets the voice, unlike the speech-to-text one.
                AiConfig.TtsVoice.Value = p.Voice;
            }
        }

        // ------------------------------------------------------------ layout --

        static void Scroller(Rect view)
        {
            Event e = Event.current;
            // Scroll limit comes from last pass's content height; zero when the content fits.
            float max = Mathf.Max(0f, _contentH - view.height);
            // The wheel scrolls 28 units per step and is consumed here, except while a key box is
            // listening.
            if (e.type == EventType.ScrollWheel && view.Contains(e.mousePosition) && !Ui.Listening)
            {
                _scroll.y = Mathf.Clamp(_scroll.y + e.delta.y * 28f, 0f, max);
                e.Use();
            }
            // Clamped again every event, since content can shrink when groups fold or tabs change.
            _scroll.y = Mathf.Clamp(_scroll.y, 0f, max);

            // Keeps 14 units free on the right for the scroll bar when one is needed.
            _w = view.width - (max > 0 ? 14f : 0f);
            // The built-in scroll bars are hidden with empty styles; a thin bar is drawn below
            // instead.
            _scroll = GUI.BeginScrollView(view, _scroll, new Rect(0, 0, _w, Mathf.Max(_contentH, view.height)),
                false, false, GUIStyle.none, GUIStyle.none);
            // Rows off-screen skip their own controls, so the clip follows the scroll.
            Ui.Clip = new Rect(0, _scroll.y, view.width, view.height);
            // _y restarts at 0, the page lays itself out, and its final _y becomes the height for
            // the next pass.
            _y = 0f;
            Page();
            _contentH = _y;
            Ui.Clip = Ui.Everything;   // scroll bar and text boxes below have no clip of their own
            GUI.EndScrollView();

            if (max > 0f)
            {
                // Bar height is the visible fraction of the view, at least 30. For example, view
                // 400 and content 800 give 200, placed by the scroll fraction over the remaining
                // 200.
                float barH = Mathf.Max(30f, view.height * view.height / _contentH);
                float barY = view.y + (view.height - barH) * (_scroll.y / max);
                Ui.Pill(new Rect(view.xMax - 6, barY, 5, barH), new Color(1, 1, 1, 0.25f), 2);
            }
        }

        // A setting row: name and, on hover, its description up in the hint line.
        // Row reads its text by id (ConfigText); the two-argument form is for
        // the rows that are not a setting at all.
        static Rect Row(string id, float h = RowH)
        {
            // Without a ConfigText entry, the id itself is shown as the name, with no description.
            ConfigText.Row r = ConfigText.Find(id);
            return Row(r != null ? ConfigText.NameOf(r) : id, r != null ? ConfigText.DescOf(r) : "", h);
        }

        static Rect Row(string name, string desc, float h = RowH)
        {
            // The row card is h - 8 tall, and _y moves by the full h.
            Rect r = new Rect(0, _y, _w, h - 8);
            _y += h;
            bool over = Ui.Over(r);
            if (over && desc.Length > 0 && Event.current.type == EventType.Repaint)
            {
                _hintNow = desc;
            }
            Ui.Pill(r, over ? Ui.CardHot : Ui.Card, 14);
            Ui.Text(new Rect(r.x + 18, r.y, r.width * 0.42f, r.height), name, 16, Ui.Ink, TextAnchor.MiddleLeft);
            // Returns the control area: the right 54% of the row, minus 16 of padding.
            return new Rect(r.x + r.width * 0.46f, r.y, r.width * 0.54f - 16, r.height);
        }

        static void Gap(float h)
        {
            _y += h;
        }

        static void Title(string text)
        {
            // Small heading drawn at the current _y; it takes 30 units.
            Ui.Text(new Rect(6, _y + 2, _w, 24), text, 13, Ui.Dim, TextAnchor.LowerLeft, true);
            _y += 30;
        }

        // ----------------------------------------------------------------- --

        // Settings that only work with the host's mod, so the switch is held off
        // and greyed until then.
        static void LockedToggleRow(string id, ConfigEntry<bool> e, bool locked)
        {
            if (!locked)
            {
                ToggleRow(id, e);
                return;
            }
            Rect r = Row(id);
            Color was = GUI.color;
            GUI.color = new Color(1, 1, 1, 0.35f);
            // A faint switch that is always off and has a zero-size hit area, so it can't be
            // clicked and the entry's value is never touched while locked.
            Ui.Toggle(new Rect(r.xMax - 52, r.center.y - 14, 52, 28), new Rect(0, 0, 0, 0), false);
            GUI.color = was;
            Ui.Text(new Rect(r.x, r.y, r.width - 66, r.height), Lang.U("ui_carry_locked"), 13, new Color(1, 1, 1, 0.45f), TextAnchor.MiddleLeft);
        }

        static void ToggleRow(string id, ConfigEntry<bool> e)
        {
            Rect r = Row(id);
            Rect knob = new Rect(r.xMax - 52, r.center.y - 14, 52, 28);
            // The whole row width is passed as the hit area, not just the knob.
            Rect row = new Rect(0, r.y, _w, r.height);   // whole row clicks
            e.Value = Ui.Toggle(knob, row, e.Value);
        }

        // The range comes from the config entry itself, so the limits and the files
        // it saves can never drift apart.
        static void Range(ConfigEntryBase e, out float lo, out float hi)
        {
            // Defaults to 0 to 1 when the entry has no description or no numeric range.
            lo = 0f; hi = 1f;
            AcceptableValueRange<float> fr = e.Description != null ? e.Description.AcceptableValues as AcceptableValueRange<float> : null;
            if (fr != null)
            {
                lo = fr.MinValue; hi = fr.MaxValue; return;
            }
            AcceptableValueRange<int> ir = e.Description != null ? e.Description.AcceptableValues as AcceptableValueRange<int> : null;
            if (ir != null)
            {
                // An integer range is turned into floats so sliders and steppers share one path.
                lo = ir.MinValue; hi = ir.MaxValue;
            }
        }

        static void SliderRow(string id, ConfigEntry<float> e, bool percent = false)
        {
            Rect r = Row(id);
            float lo, hi;
            Range(e, out lo, out hi);
            // Percentages multiply by 100 and round, so 0.25 shows 25%; other values show up to
            // two decimals with invariant formatting.
            string shown = percent ? Mathf.RoundToInt(e.Value * 100f) + "%" : e.Value.ToString("0.##", CultureInfo.InvariantCulture);
            Ui.Text(new Rect(r.xMax - 64, r.y, 64, r.height), shown, 15, Ui.Dim, TextAnchor.MiddleRight);
            // The slider works in 0 to 1 and is mapped to the entry's range. For example, range 0
            // to 2 with value 0.5 gives position 0.25.
            float t = Ui.Slider(new Rect(r.x, r.y, r.width - 80, r.height), Mathf.InverseLerp(lo, hi, e.Value));
            float v = Mathf.Lerp(lo, hi, t);
            v = Mathf.Round(v * 100f) / 100f;   // keep disk readable
            // Writes only on a real change. For example, 0.333 loaded from file rounds to 0.33, a
            // difference of 0.003, so the entry is left alone.
            if (Mathf.Abs(v - e.Value) > 0.004f)
            {
                e.Value = Mathf.Clamp(v, lo, hi);
            }
        }

        static void IntRow(string id, ConfigEntry<int> e)
        {
            Rect r = Row(id);
            float lo, hi;
            Range(e, out lo, out hi);
            int step = Ui.Stepper(new Rect(r.xMax - 190, r.y, 190, r.height), e.Value.ToString());
            // Clamped to the entry's range each pass, so an out-of-range stored value is corrected
            // on draw. With no range this is 0 to 1.
            e.Value = Mathf.Clamp(e.Value + step, (int)lo, (int)hi);
        }

        static void KeyRow(string id, ConfigEntry<KeyCode> e)
        {
            Rect r = Row(id);
            e.Value = Ui.KeyBox(new Rect(r.xMax - 170, r.y + 10, 170, r.height - 20), e.Value);
        }

        static void TextRow(string id, ConfigEntry<string> e, bool secret = false)
        {
            Rect r = Row(id);
            // The text box reaches 40 units left into the name column for more room.
            e.Value = Ui.Field(new Rect(r.x - 40, r.y + 9, r.width + 40, r.height - 18), e.Value, secret, false);
        }

        // ---------------------------------------------------------- connection --

        // One test: say what is loading while it runs, and when a check fails show
        // its own line as you read it instead of squeezing it onto the button.
        static bool TestRow(string label, PetTest.Result r)
        {
            // A failed test that has detail text takes an 80-tall row, with the detail on its own
            // line.
            bool problem = r.Done && !r.Ok && r.Detail.Length > 0;
            Rect row = new Rect(0, _y, _w, problem ? 80f : RowH);
            _y += row.height + 8;
            Ui.Pill(row, Ui.Card, 14);
            Ui.Text(new Rect(row.x + 18, row.y + (problem ? 6f : 0f), row.width * 0.3f, problem ? 40f : row.height - 8), label, 16, Ui.Ink, TextAnchor.MiddleLeft);

            // Dim while running or not yet run, green on success, warning colour on failure.
            Color color = r.Running ? Ui.Dim : (!r.Done ? Ui.Dim : (r.Ok ? Ui.Good : Ui.Warn));
            // While running, cycles one to three dots and shows seconds since Started; afterwards
            // shows the result text, plus the duration only for a success with a positive time.
            string text = r.Running
                ? Lang.U("ui_t_run") + new string('.', 1 + ((int)(Time.unscaledTime * 3) % 3)) + "  " + (Time.unscaledTime - r.Started).ToString("0.0") + "s"
                : (!r.Done ? Lang.U("ui_t_idle") : r.Text + (r.Ok && r.Seconds > 0f ? "  " + r.Seconds.ToString("0.0") + "s" : ""));
            float th = problem ? 40f : row.height - 8;
            Ui.Text(new Rect(row.x + row.width * 0.3f, row.y + (problem ? 6f : 0f), row.width * 0.7f - 150, th), text, 14, color,
                TextAnchor.MiddleLeft, r.Done, true);
            if (problem)
            {
                Ui.Text(new Rect(row.x + 18, row.y + 44f, row.width - 36, 30), r.Detail, 12, Ui.Dim, TextAnchor.UpperLeft, false, true);
            }

            Rect btn = new Rect(row.xMax - 128, row.y + 9, 110, 38);
            bool clicked = false;
            bool outer = GUI.enabled;
            // The button is disabled while its test runs, so a test can't be started twice.
            GUI.enabled = outer && !r.Running;
            if (Ui.Button(btn, Lang.U("ui_t_btn"), r.Running ? Ui.Well : Ui.Accent, 15))
            {
                clicked = true;
            }
            GUI.enabled = outer;
            return clicked;
        }

        static void TestLlm()
        {
            if (TestRow(Lang.U("ui_t_llm"), PetTest.Llm))
            {
                PetTest.RunLlm();
            }
        }

        static void TestStt()
        {
            if (TestRow(Lang.U("ui_t_stt"), PetTest.Stt))
            {
                PetTest.RunStt();
            }
        }

        static void TestTts()
        {
            if (TestRow(Lang.U("ui_t_tts"), PetTest.Tts))
            {
                // This status row reads PetTest.Tts, while the click runs PetTestVoice.Run.
                PetTestVoice.Run();
            }
        }

        // ------------------------------------------------------------ models (VRM) --

        static List<string> _chars = new List<string>();
        static float _charsAt = -10f;

        static void PageVrm()
        {
            ToggleRow("useVrm", Plugin.UseVrm);

            // VRM list cached and refreshed at most every 2 seconds.
            if (Time.unscaledTime - _charsAt > 2f)
            {
                _charsAt = Time.unscaledTime;
                _chars = Models.VrmList();
            }

            if (_chars.Count == 0)
            {
                Note(Lang.U("ui_vrm_none"));
            }
            else
            {
                CharacterInfo();
                // The shipped Genshin MMD characters get a group of their own; every
                // other MMD model goes in with the VRM ones.
                HashSet<string> genshinNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
                {
                    "Ayaka", "Furina_Genshin", "Ganyu", "Hutao", "Keqing", "Klee",
                    "Lumine", "Nahida", "Paimon", "Raiden_Shogun", "Yae_Miko", "Zhongli"
                };
                // PMX files whose name, after turning '/' into the path separator and dropping the
                // extension, is in the set above (case ignored) make up group 1. Other PMX files
                // join the non-PMX models in group 0.
                List<string> genshin = _chars.FindAll(n => Models.IsPmx(n) && genshinNames.Contains(System.IO.Path.GetFileNameWithoutExtension(n.Replace('/', System.IO.Path.DirectorySeparatorChar))));
                List<string> otherMmd = _chars.FindAll(n => Models.IsPmx(n) && !genshinNames.Contains(System.IO.Path.GetFileNameWithoutExtension(n.Replace('/', System.IO.Path.DirectorySeparatorChar))));
                List<string> vrm = _chars.FindAll(n => !Models.IsPmx(n));
                vrm.AddRange(otherMmd);   // group 0 is "non-genshin MMD + all VRM models"
                Group(0, Lang.U("ui_grp_vrm"), vrm);
                Group(1, Lang.U("ui_grp_mmd"), genshin);
            }
            FolderRow();
            Title(Lang.U("ui_vrm_one"));
        }

        static readonly bool[] GroupOpen = { true, true };

        /// <summary>
        /// An empty list draws nothing and takes no space. Clicking the header toggles the list.
        /// </summary>
        static void Group(int id, string title, List<string> items)
        {
            if (items.Count == 0)
            {
                return;
            }
            Rect head = new Rect(0, _y, _w, 44);
            _y += 52;
            bool over = Ui.Over(head);
            Ui.Pill(head, over ? Ui.CardHot : Ui.Card, 14);
            Ui.Text(new Rect(head.x + 18, head.y, 28, head.height), GroupOpen[id] ? "v" : ">", 16, Ui.Accent, TextAnchor.MiddleLeft, true);
            Ui.Text(new Rect(head.x + 44, head.y, head.width - 120, head.height), title, 16, Ui.Ink, TextAnchor.MiddleLeft, true);
            Ui.Text(new Rect(head.xMax - 80, head.y, 64, head.height), items.Count.ToString(), 14, Ui.Dim, TextAnchor.MiddleRight);
            if (Ui.Click(head))
            {
                GroupOpen[id] = !GroupOpen[id];
            }
            if (GroupOpen[id])
            {
                // At least two columns of about 168 units. For example, at _w 700 there are 4
                // columns, cw = (700 - 30) / 4 = 167.5 and ch = 167.5 × 1.28 + 38 ≈ 252.4.
                int cols = Mathf.Max(2, (int)(_w / 168f));
                float gap = 10f;
                float cw = (_w - gap * (cols - 1)) / cols;
                float ch = cw * 1.28f + 38;
                for (int i = 0; i < items.Count; i++)
                {
                    // Cards are placed in a grid from the current _y without advancing it; _y
                    // moves once after all rows.
                    Card(new Rect((i % cols) * (cw + gap), _y + (i / cols) * (ch + gap), cw, ch), items[i]);
                }
                _y += ((items.Count + cols - 1) / cols) * (ch + gap) + 6;
            }
        }

        static void Card(Rect r, string name)
        {
            // A card is marked only while VRM is in use and its name matches, ignoring case.
            bool chosen = Plugin.UseVrm.Value && String.Equals(name, Plugin.VrmModel.Value, StringComparison.OrdinalIgnoreCase);
            bool over = Ui.Over(r);
            if (chosen)
            {
                Ui.Pill(r, Ui.Accent, 12);
                // The chosen card keeps a 3-unit accent border around the inner card.
                r = new Rect(r.x + 3, r.y + 3, r.width - 6, r.height - 6);
            }
            Ui.Pill(r, over ? Ui.CardHot : Ui.Card, 10);
            Rect pic = new Rect(r.x + 6, r.y + 6, r.width - 12, r.height - 50);
            Ui.Pill(pic, Ui.Well, 8);
            if (Ui.Clip.Overlaps(r)) // a Texture2D load per card is the costly part
            {
                Texture2D t = VrmInfo.Of(name).Preview(name);
                if (t != null)
                {
                    // One scale for both axes, so the preview fits the frame and keeps its aspect
                    // ratio, centred.
                    float k = Mathf.Min(pic.width / t.width, pic.height / t.height);
                    GUI.DrawTexture(new Rect(pic.center.x - t.width * k / 2, pic.center.y - t.height * k / 2, t.width * k, t.height * k), t, ScaleMode.ScaleToFit);
                }
            }
            Ui.Text(new Rect(r.x + 8, r.yMax - 42, r.width - 16, 38), Models.Shown(name), 13, chosen ? Ui.Ink : Ui.Dim, TextAnchor.MiddleCenter, chosen, true);
            if (Ui.Click(r))
            {
                // Clicking a card picks that model and turns VRM on.
                Plugin.VrmModel.Value = name;
                Plugin.UseVrm.Value = true;
            }
        }

        static void Note(string text)
        {
            // Info card 76 tall with wrapped dim text; takes 84.
            Rect r = new Rect(0, _y, _w, 76);
            _y += 84;
            Ui.Pill(r, Ui.Card, 14);
            Ui.Text(new Rect(r.x + 18, r.y + 6, r.width - 36, r.height - 12), text, 14, Ui.Dim, TextAnchor.UpperLeft, false, true);
        }

        // A character's own name and credits, shown while it is the one in use.
        static void CharacterInfo()
        {
            // Nothing is drawn when no VRM model is set.
            string name = Plugin.VrmModel.Value;
            if (String.IsNullOrEmpty(name))
            {
                return;
            }
            VrmInfo info = VrmInfo.Of(name);
            string who = info.Author != null ? "  |  " + info.Author : "";
            string lic = info.Licence != null ? "  |  " + info.Licence : "";

            Texture2D pv = info.Preview(name);
            float h = pv != null ? 150 : 62;     // sit snug under the picker above, not in a gap
            Rect r = new Rect(0, _y, _w, h);
            _y += h + 8;
            Ui.Pill(r, Ui.Card, 14);
            float tx = r.x + 18;
            if (pv != null)
            {
                // Preview width follows its aspect ratio at the card's inner height; text starts
                // 16 to its right.
                float pw = (h - 16) * pv.width / pv.height;
                GUI.DrawTexture(new Rect(r.x + 8, r.y + 8, pw, h - 16), pv, ScaleMode.ScaleToFit);
                tx = r.x + 8 + pw + 16;
            }
            float tw = r.xMax - tx - 18;
            // Title and credits form a 62-tall block centred in the card.
            Ui.Text(new Rect(tx, r.y + (h - 62) / 2, tw, 26), info.Title, 17, Ui.Ink, TextAnchor.MiddleLeft, true);
            Ui.Text(new Rect(tx, r.y + (h - 62) / 2 + 26, tw, 36), name + who + lic, 12, Ui.Dim, TextAnchor.UpperLeft, false, true);
        }

        // Opens the models folder in Explorer.
        static void FolderRow()
        {
            // The folder path is the hover description; an empty string when no folder is known.
            Rect r = Row(Lang.U("ui_vrm_folder"), Models.Folder ?? "");
            if (Ui.Button(new Rect(r.xMax - 170, r.y + 8, 170, r.height - 16), Lang.U("ui_vrm_open"), Ui.Accent, 16))
            {
                try
                {
                    // The path is quoted so spaces in it reach explorer.exe as one argument; a
                    // failure is only logged.
                    System.Diagnostics.Process.Start("explorer.exe", "\"" + Models.Folder + "\"");
                }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning("Open models folder: " + e.Message);
                }
            }
        }
    }
}
