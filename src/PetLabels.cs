using System.Collections.Generic;
using UnityEngine;

namespace PetCompanion
{
    // Screen-space labels over each pet: speech bubble and info tag
    // (model name, distance, mood, owner), drawn with IMGUI without any GameObject or Canvas.
    internal static class PetLabels
    {
        private static GUIStyle _bubble;
        private static GUIStyle _tag;
        private static Texture2D _bubbleBg;
        private static Texture2D _tagBg;

        private static void Styles()
        {
            // The styles are built on first use; GUI.skin can only be read inside OnGUI.
            if (_bubble != null) return;
            // A 1x1 texture gives a solid translucent background.
            _bubbleBg = new Texture2D(1, 1);
            _bubbleBg.SetPixel(0, 0, new Color(0f, 0f, 0f, 0.72f));
            _bubbleBg.Apply();
            _bubble = new GUIStyle(GUI.skin.box)
            {
                font = Plugin.UiFont, fontSize = 20, wordWrap = true,
                alignment = TextAnchor.MiddleCenter, padding = new RectOffset(12, 12, 8, 8),
            };
            _bubble.normal.background = _bubbleBg;
            _bubble.normal.textColor = Color.white;
            _tagBg = new Texture2D(1, 1);
            _tagBg.SetPixel(0, 0, new Color(0f, 0f, 0f, 0.6f));
            _tagBg.Apply();
            _tag = new GUIStyle(GUI.skin.box)
            {
                font = Plugin.UiFont, fontSize = 15, alignment = TextAnchor.MiddleCenter,
                padding = new RectOffset(8, 8, 4, 4), richText = true,
            };
            _tag.normal.background = _tagBg;
            _tag.normal.textColor = Color.white;
        }

        // world point above the pet's body (tumble body when it has one)
        private static Vector3 Anchor(PetFollower f)
        {
            var c = f.TumbleBody != null ? f.TumbleBody.transform.position : f.transform.position;
            return c + Vector3.up * 1.45f;
        }

        private static readonly Dictionary<PetFollower, Track> Tracks = new Dictionary<PetFollower, Track>();
        private static readonly List<PetFollower> Dead = new List<PetFollower>();

        internal static void Draw()
        {
            var cam = Camera.main;
            if (cam == null) return;
            Styles();
            // Any track not marked seen in this pass is removed at the end of Draw.
            foreach (var tr in Tracks.Values) tr.Seen = false;
            // dt is limited to 1..100ms, so after a hitch the smoothing moves at most about 75% of
            // the way.
            var dt = Mathf.Clamp(Time.unscaledDeltaTime, 0.001f, 0.1f);
            // OnGUI runs several events per frame. Advancing only on Repaint moves the smoothing
            // once per frame.
            var step = Event.current.type == EventType.Repaint; // smoothing advances on repaint only
            var camPos = cam.transform.position;
            foreach (var f in Plugin.AllPets)
            {
                if (f == null || !f.isActiveAndEnabled) continue;
                var speech = Plugin.BubbleTextOf(f);
                // the info tag is drawn only when enabled; the bubble whenever there is speech
                var tagOn = Plugin.Esp.Value;
                if (!tagOn && speech == null) continue;
                Track tr;
                if (!Tracks.TryGetValue(f, out tr))
                {
                    tr = new Track { World = Anchor(f) };
                    Tracks[f] = tr;
                    // no screen position yet: the first placement snaps
                    tr.Screen = new Vector2(float.NaN, 0f);
                }
                tr.Seen = true;
                if (step)
                {
                    // smoothed anchor; snaps when it falls too far behind
                    tr.World = Vector3.Lerp(tr.World, Anchor(f), 1f - Mathf.Exp(-14f * dt));
                    // A gap of more than 3m (squared distance 9) snaps the anchor.
                    if ((tr.World - Anchor(f)).sqrMagnitude > 9f) tr.World = Anchor(f);
                }
                var sp3 = cam.WorldToScreenPoint(tr.World);
                // Labels behind the camera are skipped, but their track stays marked seen and is
                // kept.
                if (sp3.z <= 0f) continue;
                // GUI coordinates count y from the top, while screen points count it from the
                // bottom.
                var y = Screen.height - sp3.y;
                var dist = Vector3.Distance(camPos, f.transform.position);

                // tag: model name, distance, mood and owner
                var tagH = 0f;
                var tagR = new Rect();
                if (tagOn)
                {
                    var keeper = f.Owner != null && !string.IsNullOrEmpty(f.Owner.playerName) ? f.Owner.playerName : "?";
                    // The order of MoodKeys must match the Mood values. Out-of-range moods use the
                    // first or last key.
                    var moodKey = MoodKeys[Mathf.Clamp((int)f.CurrentMood, 0, MoodKeys.Length - 1)];
                    var model = Models.Shown(f.ModelName);
                    var content = "<b>" + model + "</b>  " + dist.ToString("0") + "m\n" + Lang.U(moodKey) + "  |  " + keeper;
                    var sz = _tag.CalcSize(new GUIContent(content));
                    tagH = sz.y;
                    tagR = new Rect(0f, y - sz.y, sz.x, sz.y);
                    tr.W = sz.x;
                    tr.H = tagH;
                    Place(tr, ref tagR, sp3.x, step, dt);
                    GUI.Box(tagR, content, _tag);
                }
                // speech bubble sits above the tag, or above the anchor when there is no tag
                if (speech != null)
                {
                    var bc = new GUIContent(speech);
                    // Speech shorter than 4 characters gets a narrow 80px box.
                    var w = speech.Length < 4 ? 80f : 340f;
                    var h = _bubble.CalcHeight(bc, w);
                    var bubbleTop = tagOn ? tagR.y : y;
                    // The bubble's bottom edge sits 6px above the tag or the anchor.
                    var b = new Rect(0f, bubbleTop - h - 6f, w, h);
                    // The bubble is kept at least 8px inside every edge of the screen.
                    b.x = Mathf.Clamp((tagOn ? tagR.center.x : sp3.x) - w / 2f, 8f, Screen.width - w - 8f);
                    b.y = Mathf.Clamp(b.y, 8f, Screen.height - h - 8f);
                    GUI.Box(b, bc, _bubble);
                }
            }
            // drop tracks of pets that are gone or not drawn this pass
            Dead.Clear();
            foreach (var p in Tracks)
                if (p.Key == null || !p.Value.Seen) Dead.Add(p.Key);
            foreach (var f in Dead) Tracks.Remove(f);
        }

        // localisation keys, indexed by mood
        private static readonly string[] MoodKeys =
        {
            "mood_neutral", "mood_happy", "mood_excited", "mood_sad", "mood_angry", "mood_scared",
            "mood_surprised", "mood_worried", "mood_proud",
        };

        // smoothed world anchor and screen position of one pet's label
        private sealed class Track
        {
            internal Vector3 World;
            internal Vector2 Screen;
            internal float W, H;
            internal bool Seen;
        }

        // Smooths the label towards its wanted screen position; jumps of more than 300 pixels snap.
        private static void Place(Track tr, ref Rect r, float centerX, bool repaint, float dt)
        {
            var wantX = centerX - r.width / 2f;
            var wantY = r.y;
            // A jump of more than 300px on either axis snaps instead of sliding.
            if (float.IsNaN(tr.Screen.x) || Mathf.Abs(tr.Screen.x - wantX) > 300f || Mathf.Abs(tr.Screen.y - wantY) > 300f)
                tr.Screen = new Vector2(wantX, wantY);
            else if (repaint)
            {
                // At 60fps k is about 0.26 per repaint.
                var k = 1f - Mathf.Exp(-18f * dt);
                tr.Screen = new Vector2(Mathf.Lerp(tr.Screen.x, wantX, k), Mathf.Lerp(tr.Screen.y, wantY, k));
            }
            r.x = Mathf.Clamp(tr.Screen.x, 4f, Screen.width - r.width - 4f);
            r.y = Mathf.Clamp(tr.Screen.y, 4f, Screen.height - r.height - 4f);
        }
    }
}
