using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using ExitGames.Client.Photon;

namespace PetCompanion
{
    /// <summary>
    /// The player’s own knobs for timing, voice, carrying, revives and how the AI is used.
    /// </summary>
    internal static class TuneConfig
    {
        internal static ConfigEntry<float> Volume, Pitch, Speed;
        internal static ConfigEntry<float> SpeakChance, ActChance;
        internal static ConfigEntry<int> ReviveMax;
        internal static ConfigEntry<float> ReviveMock;
        /// <summary>
        /// How often the pet asks the model. Talk only answers you; Key events adds danger,
        /// hurt and the big finds; All events asks about anything, which costs the most.
        /// </summary>
        internal static ConfigEntry<string> AiMode;
        /// <summary>Whether the game knowledge rides along with each request. Off = a cheaper, generic brain.</summary>
        internal static ConfigEntry<bool> Skills;
        /// <summary>Let game chat lines reach the pet.</summary>
        internal static ConfigEntry<bool> Chat;
        internal static ConfigEntry<bool> Carry;
        internal static ConfigEntry<bool> CarryExtract, CarryCart, CarryPlayer, CarrySmash;
        /// <summary>Let the AI choose the pet's speech volume and speed from its mood.</summary>
        internal static ConfigEntry<bool> AiVoice;

        // The mode is a word on purpose: the menu shows the setting and the player picks it.
        internal const string ModeTalk = "Talk only", ModeKey = "Key events", ModeAll = "All events";

        /// <summary>
        /// Slot 1 takes the Chinese text, and the other four slots reuse the English.
        /// </summary>
        static ConfigText.Row R(string[] sec, string id, string en, string zh, string descEn, string descZh)
            => new ConfigText.Row { Id = id, Sec = sec, Name = new[] { en, zh, en, en, en }, Desc = new[] { descEn, descZh, descEn, descEn, descEn } };

        internal static void Bind()
        {
            // Each key here is the same string as a row Id in Rows, so rename both together.
            Volume = LangHost.B<float>("vVolume", 0.6f, new AcceptableValueRange<float>(0f, 2f));
            Pitch = LangHost.B<float>("vPitch", 1f, new AcceptableValueRange<float>(0.5f, 2f));
            Speed = LangHost.B<float>("vSpeed", 0.85f, new AcceptableValueRange<float>(0.5f, 1.6f));
            SpeakChance = LangHost.B<float>("fSpeak", 1f, new AcceptableValueRange<float>(0f, 1f));
            // ActChance goes up to 2, twice the normal rate, while SpeakChance stops at 1.
            ActChance = LangHost.B<float>("fAct", 1f, new AcceptableValueRange<float>(0f, 2f));
            ReviveMax = LangHost.B<int>("reviveMax", 3, new AcceptableValueRange<int>(0, 99));
            ReviveMock = LangHost.B<float>("reviveMock", 0.3f, new AcceptableValueRange<float>(0f, 1f));
            // The default and the accepted values are the three mode constants, so a stored word
            // must match one of them exactly.
            AiMode = LangHost.B<string>("aiMode", ModeKey, new AcceptableValueList<string>(ModeTalk, ModeKey, ModeAll));
            Skills = LangHost.B<bool>("aiSkills", true, null);
            Chat = LangHost.B<bool>("aiChat", true, null);
            Carry = LangHost.B<bool>("carry", true, null);
            CarryExtract = LangHost.B<bool>("carryExtract", true, null);
            CarryCart = LangHost.B<bool>("carryCart", true, null);
            CarryPlayer = LangHost.B<bool>("carryPlayer", true, null);
            CarrySmash = LangHost.B<bool>("carrySmash", true, null);
            AiVoice = LangHost.B<bool>("aiVoice", true, null);
        }

        /// <summary>
        /// Five entries per section, in the same slot order as each row's Name and Desc.
        /// </summary>
        static readonly string[] SecVoice = { "5.Voice", "5.声音", "5.Voice", "5.Voice", "5.Voice" };
        static readonly string[] SecFreq = { "6.Frequency", "6.频率", "6.Frequency", "6.Frequency", "6.Frequency" };
        static readonly string[] SecGen = { "1.General", "1.常规", "1.一般", "1.일반", "1.Chung" };
        static readonly string[] SecAi = { "4.AI", "4.AI 大模型", "4.AI", "4.AI", "4.AI" };

        /// <summary>
        /// The menu rows: section, key, and the name and description per language.
        /// </summary>
        internal static readonly ConfigText.Row[] Rows =
        {
            R(SecVoice, "vVolume", "Pet voice volume", "宠物说话音量",
                "1 = as loud as before. Also follows the game's text to speech volume.", "1 = 和以前一样大。同时受游戏里文字转语音音量影响。"),
            R(SecVoice, "vPitch", "Pet voice pitch", "宠物说话音高",
                "Lower is deeper, higher is squeakier. 1 = the new default.", "越小越低沉，越大越尖。1 = 新的默认值。"),
            R(SecVoice, "vSpeed", "Pet speech speed", "宠物说话速度",
                "Speed of the voice. Pitch stays the same when you change it.", "语速。改变语速时音高保持不变。"),
            R(SecFreq, "fSpeak", "Talk chance", "说话概率",
                "Chance that the pet says an unimportant line. 1 = always, 0 = only important lines (hurt, danger, when you talk to it).",
                "宠物说不重要台词的概率。1 = 总是说，0 = 只说重要的（受伤、危险、你对它说话时）。"),
            R(SecFreq, "fAct", "Behavior chance", "行为概率",
                "How often the pet does things on its own (roaming, spinning, rolling, visiting people). 1 = normal, 0 = almost never.",
                "宠物自己做事的频率（闲逛、转圈、翻滚、找人互动）。1 = 正常，0 = 几乎不做。"),
            R(SecGen, "carry", "Carry items", "搬运物品",
                "The pet lifts loot over its head and carries it to an active extraction point, else a cart, else in front of an idle extraction point. Needs the host to run this mod too; locked otherwise.",
                "宠物双手举起贵重物品，搬到已激活的提取点，否则搬进推车，再否则放在未激活提取点前。房主也需要装有这个模组，否则锁定。"),
            R(SecGen, "carryExtract", "Carry to extraction point", "搬运到提取点",
                "Allow the pet to carry items to the extraction point. Needs the host to run this mod too; greyed out otherwise.",
                "允许宠物把物品搬到提取点。需要房主也装了这个模组，否则灰色锁定。"),
            R(SecGen, "carryCart", "Carry to cart", "搬运到推车",
                "Allow the pet to carry items into a cart. Needs the host to run this mod too; greyed out otherwise.",
                "允许宠物把物品搬进推车。需要房主也装了这个模组，否则灰色锁定。"),
            R(SecGen, "carryPlayer", "Carry to player", "搬运到玩家面前",
                "Allow the pet to carry items to you and hold them up for you to take. After ten seconds it puts the item down, delivers it itself, or throws it angrily. Needs the host to run this mod too; greyed out otherwise.",
                "允许宠物把物品搬到你面前并举着等你拿。十秒没人拿，它会把物品放到地上、自己搬去交货，或者生气地丢掉。需要房主也装了这个模组，否则灰色锁定。"),
            R(SecGen, "carrySmash", "Angry throw at player", "生气砸玩家",
                "When nobody takes the held item for ten seconds, the pet may angrily throw it at you. It can hurt you and lower the item's value. Needs the host to run this mod too; greyed out otherwise.",
                "举着的物品满十秒没人拿时，宠物可能生气地朝你砸过来，会让你受伤，也会让物品掉价。需要房主也装了这个模组，否则灰色锁定。"),
            R(SecGen, "reviveMax", "Max revives per level", "每关最多复活次数",
                "How many times the pet may revive you in one level. 0 = never. The count starts again on every new level.",
                "宠物每关最多能帮你复活几次。0 = 不复活。每进入新关卡重新计数。"),
            R(SecGen, "reviveMock", "Mock before reviving", "复活前嘲笑概率",
                "Chance that the pet circles your skull and laughs at you before it starts reviving you.",
                "宠物开始复活你之前，先绕着你的头转圈嘲笑的概率。"),
            R(SecAi, "aiMode", "AI usage", "AI 使用范围",
                "Talk only = the model answers only when you talk or type to the pet (cheapest). Key events = also for danger, hurt and big finds. All events = everything (most expensive). Other moments use the built-in lines.",
                "仅对话 = 只有你说话或打字时才调用大模型（最省钱）。关键事件 = 另外包括危险、受伤、大发现。全部事件 = 所有事件都问模型（最贵）。其余时刻用内置台词。"),
            R(SecAi, "aiSkills", "Send game knowledge", "发送游戏知识",
                "Send the built-in game knowledge (skills) to the model so it understands the game. Turn off to save tokens.",
                "把内置的游戏知识（skills）发给模型，让它理解游戏。关闭可以省 token。"),
            R(SecAi, "aiVoice", "Voice follows mood", "语气跟随情绪",
                "With the AI on, the pet's volume and speed follow its mood and what it says (the volume, speed and pitch settings are ignored). Turn off to always use the settings.",
                "开启 AI 后，宠物的音量和语速会按情绪和说的内容自动变化（音量、语速、音高设置不再生效）。关闭则始终用设置值。"),
            R(SecAi, "aiChat", "Chat to pet", "聊天框对话",
                "When on, what you type in the game chat (T) is also sent to the pet and it answers.",
                "开启后，你在游戏聊天框（T）里打的字也会发给宠物，它会回应。"),
        };
    }

    /// <summary>
    /// The pet's own window, drawn in immediate mode with the game's font: dark cards,
    /// pill buttons, switches, sliders and steppers.
    /// </summary>
    internal static class Ui
    {
        internal static readonly Color Bg = new Color(0.07f, 0.07f, 0.10f, 0.98f);
        internal static readonly Color Side = new Color(0.04f, 0.04f, 0.07f, 1f);
        internal static readonly Color Card = new Color(1f, 1f, 1f, 0.055f);
        internal static readonly Color CardHot = new Color(1f, 1f, 1f, 0.10f);
        /// <summary>The violet used for selections and active controls.</summary>
        internal static readonly Color Accent = new Color(0.55f, 0.40f, 1f, 1f);
        internal static readonly Color Ink = new Color(0.93f, 0.93f, 0.97f, 1f);
        /// <summary>
        /// This is Ink at 55% alpha.
        /// </summary>
        internal static readonly Color Dim = new Color(0.93f, 0.93f, 0.97f, 0.55f);
        internal static readonly Color Good = new Color(0.35f, 0.85f, 0.55f, 1f);
        internal static readonly Color Warn = new Color(1f, 0.72f, 0.3f, 1f);
        internal static readonly Color Well = new Color(0f, 0f, 0f, 0.35f);
        /// <summary>
        /// How opaque the whole window is right now. Pills and text scale their alpha by it,
        /// so the panel fades as one.
        /// </summary>
        internal static float Fade = 1f;

        // Controls only react to the mouse inside Clip as well as their own rect, so rows
        // scrolled out of view stay inert.
        internal static readonly Rect Everything = new Rect(-99999, -99999, 199998, 199998);
        /// <summary>
        /// The default Clip spans ±99999, so it never stops a control from reacting.
        /// </summary>
        internal static Rect Clip = Everything;
        internal static bool Over(Rect r)
        {
            var p = Event.current.mousePosition;
            return r.Contains(p) && Clip.Contains(p);
        }
        /// <summary>
        /// Disabled controls never hover or click.
        /// </summary>
        internal static bool Hover(Rect r) => GUI.enabled && Over(r);
        /// <summary>
        /// Use the press ourselves so it does not also reach what lies under the panel.
        /// </summary>
        internal static bool Click(Rect r)
        {
            var e = Event.current;
            // Left button only. After Use() the event type is Used, so later controls in the same
            // pass see no press.
            if (e.type == EventType.MouseDown && e.button == 0 && Hover(r)) { e.Use(); return true; }
            return false;
        }

        static GUIStyle _text, _field, _area;
        /// <summary>The key box currently waiting for a key, or -1.</summary>
        static int _listen = -1, _fields;
        static int _keyBoxes;
        internal static bool Typing { get; private set; }
        internal static bool Listening => _listen >= 0;
        /// <summary>
        /// Submitted holds the name of the field that got Enter in this pass. LastName is the name
        /// of the most recent field drawn.
        /// </summary>
        internal static string Submitted, LastName;

        /// <summary>
        /// Clears listening, typing, fade and clip so the window starts plain when reopened.
        /// </summary>
        internal static void Reset() { _listen = -1; Typing = false; Fade = 1; Clip = Everything; }

        static Texture2D Tex(int r)
        {
            // The texture holds a full circle of diameter 2r, and the style's border of r slices
            // it into corners and stretchable edges. With r = 12 it is 24×24.
            int n = r * 2;
            var t = new Texture2D(n, n, TextureFormat.RGBA32, false);
            // Kept out of scene saving and unloading, so the cached texture lives on across scene
            // changes.
            t.hideFlags = HideFlags.HideAndDontSave;
            // Clamp keeps bilinear filtering from pulling in texels from the opposite edge.
            t.wrapMode = TextureWrapMode.Clamp;
            t.filterMode = FilterMode.Bilinear;
            var px = new Color32[n * n];
            for (int y = 0; y < n; y++)
                for (int x = 0; x < n; x++)
                {
                    // Distance from the centre gives a circle with a one-pixel soft edge.
                    float dx = x + 0.5f - r, dy = y + 0.5f - r;
                    // With r = 12, a pixel centre 11.5 or nearer gets alpha 1, exactly 12 gets
                    // 0.5, and 12.5 or farther gets 0.
                    float a = Mathf.Clamp01(r - Mathf.Sqrt(dx * dx + dy * dy) + 0.5f);
                    // White on purpose: GUI.color tints it, so one texture serves every colour.
                    px[y * n + x] = new Color32(255, 255, 255, (byte)(a * 255));
                }
            t.SetPixels32(px);
            // Uploads the pixels to the GPU. SetPixels32 alone only changes the CPU copy.
            t.Apply();
            return t;
        }
        // One rounded style per radius, its border as wide as the radius so the caps keep
        // their shape whatever size the rect is stretched to.
        static readonly Dictionary<int, GUIStyle> Pills = new Dictionary<int, GUIStyle>();

        internal static void Pill(Rect r, Color c, int radius = 12)
        {
            // Draws only in the Repaint pass, so calling it during layout or input passes does
            // nothing and never doubles the picture.
            if (Event.current.type != EventType.Repaint) return;
            // The radius is held between 1 and half the shorter side, so the two caps never
            // overlap. A 40×20 rect asked for radius 12 gets 10.
            int q = Mathf.Clamp(radius, 1, Mathf.Max(1, Mathf.FloorToInt(Mathf.Min(r.width, r.height) / 2)));
            // Each distinct radius builds one texture and style, and every later pill of that
            // radius reuses them.
            if (!Pills.TryGetValue(q, out var pill))
            {
                pill = new GUIStyle { border = new RectOffset(q, q, q, q) };
                pill.normal.background = Tex(q);
                Pills[q] = pill;
            }
            // Scales the copy's alpha by Fade, since Color is a struct. GUI.color is put back
            // afterwards so later controls keep their own tint.
            c.a *= Fade;
            var prev = GUI.color;
            GUI.color = c;
            pill.Draw(r, GUIContent.none, false, false, false, false);
            GUI.color = prev;
        }

        internal static void Fill(Rect r, Color c)
        {
            if (Event.current.type != EventType.Repaint) return;
            var p = GUI.color; GUI.color = c;
            GUI.DrawTexture(r, Texture2D.whiteTexture);
            GUI.color = p;
        }

        // Every pass numbers fields and key boxes from zero again so they keep their names.
        internal static void BeginFrame()
        {
            // Submitted lasts one pass. Read it right after the Field call, in the pass where
            // Enter was pressed.
            Submitted = null; _fields = 0; _keyBoxes = 0;
            // Typing changes only in the Layout pass, so it holds steady for the event that
            // follows. The "pm" prefix is the one Field gives its control names, so this means one
            // of those fields has keyboard focus.
            if (Event.current.type == EventType.Layout)
                Typing = (GUI.GetNameOfFocusedControl() ?? "").StartsWith("pm");
        }

        static GUIStyle _hidden;

        /// <summary>Rounded text fields without Unity's default background.</summary>
        static GUIStyle FieldStyle(bool multi)
        {
            var s = multi ? _area : _field;
            if (s == null)
            {
                s = new GUIStyle(GUI.skin.textField)
                {
                    font = Plugin.UiFont, fontSize = 14,
                    alignment = multi ? TextAnchor.UpperLeft : TextAnchor.MiddleLeft,
                    wordWrap = multi, clipping = TextClipping.Clip,
                };
                // The 12 px left and right padding matches the 12 px inset of the masked and
                // disabled text, so the stars sit where typed text would.
                s.padding = new RectOffset(12, 12, multi ? 8 : 0, 4);
                // With no backgrounds, the pill drawn behind shows through in every state.
                s.normal.background = s.focused.background = s.hover.background = s.active.background = null;
                s.normal.textColor = s.focused.textColor = s.hover.textColor = s.active.textColor = Ink;
                if (multi) _area = s; else _field = s;
            }
            return s;
        }

        internal static string Field(Rect r, string value, bool secret = false, bool multi = false)
        {
            const string P = "pm";

            // Names come from call order, so fields must be drawn in the same order every pass or
            // focus lands on a different field.
            string name = LastName = P + (_fields++);
            // Read before the text control is drawn, so it is the focus as this pass began.
            bool focused = GUI.GetNameOfFocusedControl() == name;
            // A focused field gets a darker well.
            Pill(r, focused ? new Color(0f, 0f, 0f, 0.55f) : Well, multi ? 12 : (int)(r.height / 2));
            // A disabled field only shows its value. It still takes the control id its text control
            // would, so the fields after it keep theirs and the focus stays where it is.
            if (!GUI.enabled)
            {
                GUIUtility.GetControlID(FocusType.Keyboard);
                Text(new Rect(r.x + 12, r.y, r.width - 24, r.height),
                     secret ? new string('*', Mathf.Min((value ?? "").Length, 24)) : value, 14, Dim,
                     multi ? TextAnchor.UpperLeft : TextAnchor.MiddleLeft, false, multi);
                return value;
            }
            // A secret shows its real text only while focused.
            bool mask = secret && !focused;
            var style = FieldStyle(multi);
            if (mask)
            {
                // Hand IMGUI a style whose text is invisible, then draw the asterisks ourselves.
                if (_hidden == null)
                { _hidden = new GUIStyle(FieldStyle(false)); var c = new Color(0, 0, 0, 0); _hidden.normal.textColor = _hidden.focused.textColor = _hidden.hover.textColor = _hidden.active.textColor = c; }
                style = _hidden;
                // Draws at most 24 stars so a long secret stays inside the box. An empty or null
                // value shows nothing.
                Text(new Rect(r.x + 12, r.y, r.width - 24, r.height),
                     string.IsNullOrEmpty(value) ? "" : new string('*', Mathf.Min(value.Length, 24)), 14, Dim);
            }
            // Tell the IME where the focused field is.
            if (focused) Ime.Want(r);
            // This must come directly before the TextField or TextArea call that takes the name.
            GUI.SetNextControlName(name);
            var edited = multi ? GUI.TextArea(r, value ?? "", style) : GUI.TextField(r, value ?? "", style);
            var e = Event.current;
            // Only single-line fields submit on Enter, because a text area needs Enter for new
            // lines. Dropping focus ends typing, and using the event stops anything else from
            // reacting to it.
            if (!multi && focused && e.type == EventType.KeyDown && (e.keyCode == KeyCode.Return || e.keyCode == KeyCode.KeypadEnter))
            { Submitted = name; GUI.FocusControl(null); e.Use(); }
            return edited;
        }

        /// <summary>Click, then press a key to bind it: Escape keeps the old one, Backspace or Delete clears it.</summary>
        internal static KeyCode KeyBox(Rect r, KeyCode key)
        {
            // Box ids also come from call order, so the listening box stays the same one only
            // while boxes are drawn in a fixed order.
            int id = _keyBoxes++;
            bool on = _listen == id;
            var e = Event.current;
            // KeyDown events that carry only a typed character have KeyCode.None and are skipped,
            // so the box keeps waiting for a real key.
            if (on && e.type == EventType.KeyDown && e.keyCode != KeyCode.None)
            {
                _listen = -1; e.Use();
                if (e.keyCode == KeyCode.Escape) return key;
                return e.keyCode == KeyCode.Backspace || e.keyCode == KeyCode.Delete ? KeyCode.None : e.keyCode;
            }
            // Clicking the listening box again cancels, and clicking another box moves listening
            // to it. Clearing focus keeps a text field from also taking the key.
            if (Click(r)) { GUI.FocusControl(null); _listen = on ? -1 : id; }
            Pill(r, on ? Accent : Hover(r) ? CardHot : Well, (int)(r.height / 2));
            Text(r, on ? Lang.U("ui_press") : key == KeyCode.None ? Lang.U("ui_none") : key.ToString(), 14,
                 on ? Color.white : Ink, TextAnchor.MiddleCenter, true);
            return key;
        }

        /// <summary>The eased knob position per switch.</summary>
        static readonly Dictionary<int, float> Anim = new Dictionary<int, float>();
        static readonly GUIContent Content = new GUIContent();

        internal static void Text(Rect r, string s, int size, Color c,
            TextAnchor a = TextAnchor.MiddleLeft, bool bold = false, bool wrap = false)
        {
            if (Event.current.type != EventType.Repaint) return;
            // One style and one GUIContent are shared and reset on every call. Rich text is off so
            // any tags in the text show as written.
            if (_text == null) _text = new GUIStyle(GUI.skin.label) { font = Plugin.UiFont, richText = false, clipping = TextClipping.Clip };
            _text.fontSize = size; _text.alignment = a; _text.fontStyle = bold ? FontStyle.Bold : FontStyle.Normal; _text.wordWrap = wrap;
            c.a *= Fade;
            _text.normal.textColor = c; Content.text = s ?? "";
            _text.Draw(r, Content, false, false, false, false);
        }

        internal static bool Button(Rect r, string text, Color c, int size = 15)
        {
            bool hot = Hover(r);
            Pill(r, hot ? Color.Lerp(c, Color.white, 0.18f) : c, (int)(r.height / 2));
            Text(r, text, size, Ink, TextAnchor.MiddleCenter, true);
            // Click is checked after drawing. In the Repaint pass it is always false, yet the
            // button is still drawn.
            return Click(r);
        }

        /// <summary>Segmented picker; returns the new index.</summary>
        internal static int Segments(Rect r, string[] items, int sel)
        {
            // Cells split the width evenly and are inset 2 px. The click's index is returned, and
            // the highlight follows on the next pass. Without a click, sel comes back unchanged.
            float w = r.width / items.Length; int here = sel;
            Pill(r, Well, (int)(r.height / 2));
            for (int i = 0; i < items.Length; i++)
            {
                var cell = new Rect(r.x + w * i + 2, r.y + 2, w - 4, r.height - 4);
                if (i == sel) Pill(cell, Accent, (int)(cell.height / 2));
                else if (Hover(cell)) Pill(cell, CardHot, (int)(cell.height / 2));
                Text(cell, items[i], 14, i == sel ? Color.white : Dim, TextAnchor.MiddleCenter, i == sel);
                if (Click(cell)) here = i;
            }
            return here;
        }

        internal static bool Toggle(Rect r, Rect hit, bool on)
        {
            // Control ids depend on call order, so each Anim entry stays with its switch only
            // while switches are drawn in the same order.
            int id = GUIUtility.GetControlID(FocusType.Passive);
            Anim.TryGetValue(id, out float t);
            // Unscaled time keeps the knob moving while the game is paused. At 9 per second, a
            // full slide takes about 0.11 s; it moves on the repaint only, once a frame.
            if (Event.current.type == EventType.Repaint) t = Mathf.MoveTowards(t, on ? 1 : 0, Time.unscaledDeltaTime * 9f);
            Anim[id] = t;
            // The returned value flips at once, and the knob catches up over the next frames.
            if (Click(hit)) on = !on;
            Pill(r, Color.Lerp(new Color(1, 1, 1, 0.16f), Accent, t), (int)(r.height / 2));
            float q = r.height - 6; // full diameter of the knob
            // Knob travel is the width minus the diameter minus 6. A 44×24 switch has an 18 px
            // knob moving from x+3 to x+23, ending 3 px from the right edge.
            Pill(new Rect(r.x + 3 + (r.width - q - 6) * t, r.y + 3, q, q), Color.white, (int)(q / 2));
            return on;
        }

        /// <summary>A custom slider with a real hit area; returns the new 0..1 value.</summary>
        internal static float Slider(Rect r, float t01)
        {
            int id = GUIUtility.GetControlID(FocusType.Passive);
            var e = Event.current;
            var groove = new Rect(r.x, r.center.y - 3, r.width, 6);
            // The hit area reaches 6 px past each end so the knob can be grabbed at 0 and at 1.
            if (e.type == EventType.MouseDown && e.button == 0 && Hover(new Rect(r.x - 6, r.y, r.width + 12, r.height)))
            { GUIUtility.hotControl = id; e.Use(); t01 = Mathf.Clamp01((e.mousePosition.x - r.x) / r.width); }
            else if (GUIUtility.hotControl == id && e.type == EventType.MouseDrag)
            { e.Use(); t01 = Mathf.Clamp01((e.mousePosition.x - r.x) / r.width); }
            else if (GUIUtility.hotControl == id && e.type == EventType.MouseUp)
            { GUIUtility.hotControl = 0; e.Use(); }
            Pill(groove, Well, 3);
            // The fill is at least 6 px wide, so at 0 it still shows as a round dot.
            Pill(new Rect(groove.x, groove.y, Mathf.Max(6, groove.width * t01), groove.height), Accent, 3);
            // The knob grows from 16 to 20 px while it is dragged or hovered.
            float k = GUIUtility.hotControl == id || Hover(r) ? 20f : 16f;
            Pill(new Rect(r.x + groove.width * t01 - k / 2, r.center.y - k / 2, k, k), Color.white, (int)(k / 2));
            return t01;
        }

        /// <summary>A step control: two arrows bounding a centred readout. Returns -1/0/+1.</summary>
        internal static int Stepper(Rect r, string label)
        {
            // The arrows sit inside a slightly inset track, so a stepper reads as a control
            // rather than a row of stray glyphs.
            var tr = new Rect(r.x, r.y + 8, r.width, r.height - 16);
            // The track sits 8 px in from the top and bottom. A 40 px row gives a 24 px track with
            // 32×24 arrow boxes.
            Pill(tr, Well, (int)(tr.height / 2));
            int d = 0;
            var bl = new Rect(tr.x, tr.y, tr.height + 8, tr.height);
            var br = new Rect(tr.xMax - (tr.height + 8), tr.y, tr.height + 8, tr.height);
            Text(bl, "<", 18, Hover(bl) ? Color.white : Dim, TextAnchor.MiddleCenter, true);
            Text(br, ">", 18, Hover(br) ? Color.white : Dim, TextAnchor.MiddleCenter, true);
            Text(new Rect(bl.xMax, tr.y, br.x - bl.xMax, tr.height), label, 14, Ink, TextAnchor.MiddleCenter);
            // The first Click uses the event, so a single press never counts for both arrows.
            if (Click(bl)) d = -1;
            if (Click(br)) d = +1;
            return d;
        }
    }
}
