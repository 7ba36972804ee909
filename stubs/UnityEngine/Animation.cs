// Stand-in for the engine's animation objects (UnityEngine.Animator, RuntimeAnimatorController,
// AnimatorControllerParameter, AnimatorStateInfo, AnimationCurve, Keyframe).
// The animator keeps its parameters for real and runs a small state list: the current state is the first state
// whose condition parameter holds (or the default state), and its normalized time advances with game time * speed.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum AnimatorControllerParameterType
    {
        Float = 1,
        Int = 3,
        Bool = 4,
        Trigger = 9
    }

    public enum WrapMode
    {
        Once = 1,
        Loop = 2,
        PingPong = 4,
        Default = 0,
        ClampForever = 8,
        Clamp = 1
    }

    public partial class AnimatorControllerParameter
    {
        public string name { get; set; } = "";
        public AnimatorControllerParameterType type { get; set; } = AnimatorControllerParameterType.Float;
        public float defaultFloat { get; set; }
        public int defaultInt { get; set; }
        public bool defaultBool { get; set; }
    }

    /// <summary>
    /// A controller: its parameters and a list of states. Host-facing: AddParameter and AddState build it.
    /// </summary>
    public partial class RuntimeAnimatorController : Object
    {
        internal readonly List<AnimatorControllerParameter> Parameters = new List<AnimatorControllerParameter>();
        internal readonly List<StateDef> States = new List<StateDef>();

        internal sealed class StateDef
        {
            internal string Name;
            internal float Length;
            internal int Layer;
            internal string When;
        }

        public RuntimeAnimatorController()
        {
        }

        public RuntimeAnimatorController(string name)
        {
            this.name = name;
        }

        /// <summary>Host-facing: declares a parameter.</summary>
        public AnimatorControllerParameter AddParameter(string name, AnimatorControllerParameterType type)
        {
            var p = new AnimatorControllerParameter { name = name, type = type };
            Parameters.Add(p);
            return p;
        }

        /// <summary>
        /// Host-facing: declares a state of a layer with a clip length in seconds. The state is current while the
        /// bool/trigger parameter `when` holds (a float/int parameter: while it is above 0.1); a state without a
        /// condition is the layer's default. Earlier states win.
        /// </summary>
        public void AddState(string name, float length, string when = null, int layer = 0)
        {
            States.Add(new StateDef { Name = name, Length = length, When = when, Layer = layer });
        }
    }

    public struct AnimatorStateInfo
    {
        internal string Name;
        internal float Norm;

        public bool IsName(string name)
        {
            // Unity compares the name with the state's short name or its exact "Layer.State" path.
            // This stub accepts any prefix before the dot, so "Other.Idle" matches a state named
            // Idle on any layer.
            return name != null && Name != null && (name == Name || name.EndsWith("." + Name, StringComparison.Ordinal));
        }

        public float normalizedTime => Norm;
    }

    /// <summary>The animator: parameter values, layer weights, speed and the current state per layer.</summary>
    public partial class Animator : Behaviour
    {
        private RuntimeAnimatorController _controller;
        private Dictionary<string, float> _floats = new Dictionary<string, float>();
        private Dictionary<string, int> _ints = new Dictionary<string, int>();
        private Dictionary<string, bool> _bools = new Dictionary<string, bool>();
        private Dictionary<int, float> _layerWeights = new Dictionary<int, float>();
        private Dictionary<int, Layer> _layers = new Dictionary<int, Layer>();
        private float _speed = 1f;
        private int _owner;

        // Instantiate copies fields shallowly; a copy takes its own tables on first use.
        private bool Owned
        {
            get
            {
                Own();
                return true;
            }
        }

        private void Own()
        {
            if (_owner == GetInstanceID()) return;
            _owner = GetInstanceID();
            _floats = new Dictionary<string, float>(_floats);
            _ints = new Dictionary<string, int>(_ints);
            _bools = new Dictionary<string, bool>(_bools);
            _layerWeights = new Dictionary<int, float>(_layerWeights);
            var layers = new Dictionary<int, Layer>();
            foreach (var kv in _layers)
            {
                Layer l = kv.Value;
                layers[kv.Key] = new Layer { State = l.State, Length = l.Length, Norm = l.Norm, Last = l.Last, Forced = l.Forced };
            }
            _layers = layers;
        }

        private sealed class Layer
        {
            internal string State;
            internal float Length = 1f;
            internal float Norm;
            internal double Last = double.NaN;
            internal bool Forced;
        }

        public RuntimeAnimatorController runtimeAnimatorController
        {
            get => _controller;
            set
            {
                Own();
                _controller = value;
                _layers.Clear();
                if (value != null)
                {
                    foreach (var p in value.Parameters)
                    {
                        switch (p.type)
                        {
                            case AnimatorControllerParameterType.Float: _floats[p.name] = p.defaultFloat; break;
                            case AnimatorControllerParameterType.Int: _ints[p.name] = p.defaultInt; break;
                            default: _bools[p.name] = p.defaultBool; break;
                        }
                    }
                }
            }
        }

        public AnimatorControllerParameter[] parameters =>
            _controller != null ? _controller.Parameters.ToArray() : new AnimatorControllerParameter[0];

        public int layerCount
        {
            get
            {
                if (_controller == null) return 0;
                int n = 1;
                foreach (var s in _controller.States) n = Math.Max(n, s.Layer + 1);
                return n;
            }
        }

        public float speed
        {
            get => _speed;
            set
            {
                Own();
                foreach (var kv in _layers) Advance(kv.Key, kv.Value);
                _speed = value;
            }
        }

        private AnimatorControllerParameter Param(string name)
        {
            Own();
            if (_controller == null || name == null) return null;
            foreach (var p in _controller.Parameters)
            {
                if (p.name == name) return p;
            }
            return null;
        }

        // ---- parameters ----

        public void SetFloat(string name, float value)
        {
            var p = Param(name);
            if (p == null) return;
            if (p.type == AnimatorControllerParameterType.Int) _ints[name] = (int)value;
            else if (p.type == AnimatorControllerParameterType.Float) _floats[name] = value;
        }

        public float GetFloat(string name) => Owned && name != null && _floats.TryGetValue(name, out var v) ? v : 0f;

        public int GetInteger(string name) => Owned && name != null && _ints.TryGetValue(name, out var v) ? v : 0;

        public void SetBool(string name, bool value)
        {
            var p = Param(name);
            if (p == null || p.type != AnimatorControllerParameterType.Bool) return;
            _bools[name] = value;
        }

        public bool GetBool(string name) => Owned && name != null && _bools.TryGetValue(name, out var v) && v;

        public void SetTrigger(string name)
        {
            var p = Param(name);
            if (p == null || p.type != AnimatorControllerParameterType.Trigger) return;
            _bools[name] = true;
        }

        // ---- layers ----

        public void SetLayerWeight(int layerIndex, float weight)
        {
            Own();
            // The weight is only stored, and nothing in this stub reads it, while Unity blends the
            // layer by it.
            _layerWeights[layerIndex] = weight;
        }

        // ---- states ----

        private bool Holds(string when)
        {
            var p = Param(when);
            if (p == null) return false;
            switch (p.type)
            {
                case AnimatorControllerParameterType.Float: return GetFloat(when) > 0.1f;
                case AnimatorControllerParameterType.Int: return GetInteger(when) > 0;
                default: return GetBool(when);
            }
        }

        private Layer LayerOf(int index)
        {
            Own();
            if (!_layers.TryGetValue(index, out var l))
            {
                l = new Layer();
                _layers[index] = l;
            }
            return l;
        }

        private void Advance(int index, Layer l)
        {
            double now = Time.time;
            if (!double.IsNaN(l.Last) && isActiveAndEnabled && l.Length > 0f)
            {
                l.Norm += (float)((now - l.Last) * _speed / l.Length);
            }
            l.Last = now;
        }

        private void Choose(int index, Layer l)
        {
            if (_controller == null || l.Forced) return;
            RuntimeAnimatorController.StateDef pick = null, fallback = null;
            foreach (var s in _controller.States)
            {
                if (s.Layer != index) continue;
                if (s.When == null)
                {
                    if (fallback == null) fallback = s;
                    continue;
                }
                if (Holds(s.When))
                {
                    pick = s;
                    break;
                }
            }
            pick = pick ?? fallback;
            if (pick == null) return;
            if (pick.When != null)
            {
                var p = Param(pick.When);
                // Entering a state consumes its trigger.
                if (p != null && p.type == AnimatorControllerParameterType.Trigger) _bools[pick.When] = false;
            }
            if (pick.Name != l.State)
            {
                l.State = pick.Name;
                l.Length = pick.Length;
                l.Norm = 0f;
            }
        }

        /// <summary>
        /// Unity advances states and fires transitions in its own update. Here the state is chosen
        /// only when this is called, and a trigger set in between stays true until that call
        /// consumes it.
        /// </summary>
        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex)
        {
            var l = LayerOf(layerIndex);
            Advance(layerIndex, l);
            Choose(layerIndex, l);
            return new AnimatorStateInfo { Name = l.State, Norm = l.Norm };
        }
    }

    public struct Keyframe
    {
        public float time;
        public float value;
        public float inTangent;
        public float outTangent;

        public Keyframe(float time, float value, float inTangent, float outTangent)
        {
            this.time = time;
            this.value = value;
            this.inTangent = inTangent;
            this.outTangent = outTangent;
        }
    }

    /// <summary>A curve of keys evaluated by cubic Hermite segments (clamped outside its range).</summary>
    [Serializable]
    public partial class AnimationCurve
    {
        private List<Keyframe> _keys = new List<Keyframe>();

        public AnimationCurve()
        {
        }

        public AnimationCurve(params Keyframe[] keys)
        {
            if (keys != null) _keys.AddRange(keys);
            Sort();
        }

        public WrapMode preWrapMode { get; set; } = WrapMode.Clamp;
        public WrapMode postWrapMode { get; set; } = WrapMode.Clamp;

        public int length => _keys.Count;

        private void Sort()
        {
            _keys.Sort((a, b) => a.time.CompareTo(b.time));
        }

        public float Evaluate(float time)
        {
            int n = _keys.Count;
            if (n == 0) return 0f;
            if (n == 1) return _keys[0].value;
            Keyframe first = _keys[0], last = _keys[n - 1];
            float span = last.time - first.time;
            if (time < first.time)
            {
                if (preWrapMode == WrapMode.Loop && span > 0f) time = first.time + Repeat(time - first.time, span);
                else if (preWrapMode == WrapMode.PingPong && span > 0f) time = first.time + PingPong(time - first.time, span);
                else return first.value;
            }
            else if (time > last.time)
            {
                if (postWrapMode == WrapMode.Loop && span > 0f) time = first.time + Repeat(time - first.time, span);
                else if (postWrapMode == WrapMode.PingPong && span > 0f) time = first.time + PingPong(time - first.time, span);
                else return last.value;
            }
            for (int i = 0; i < n - 1; i++)
            {
                Keyframe a = _keys[i], b = _keys[i + 1];
                if (time > b.time) continue;
                float dt = b.time - a.time;
                if (dt <= 0f) return b.value;
                if (float.IsInfinity(a.outTangent) || float.IsInfinity(b.inTangent)) return a.value; // stepped
                float s = (time - a.time) / dt;
                float s2 = s * s, s3 = s2 * s;
                float h00 = 2 * s3 - 3 * s2 + 1;
                float h10 = s3 - 2 * s2 + s;
                float h01 = -2 * s3 + 3 * s2;
                float h11 = s3 - s2;
                return h00 * a.value + h10 * dt * a.outTangent + h01 * b.value + h11 * dt * b.inTangent;
            }
            return last.value;
        }

        private static float Repeat(float t, float len)
        {
            return t - (float)Math.Floor(t / len) * len;
        }

        private static float PingPong(float t, float len)
        {
            t = Repeat(t, len * 2f);
            return len - Math.Abs(t - len);
        }

        public static AnimationCurve Linear(float timeStart, float valueStart, float timeEnd, float valueEnd)
        {
            // Unity returns a single key at timeStart when the two times are equal. This stub
            // makes two keys with slope 0, so at that time Evaluate gives valueEnd where Unity
            // gives valueStart.
            float slope = timeEnd != timeStart ? (valueEnd - valueStart) / (timeEnd - timeStart) : 0f;
            return new AnimationCurve(new Keyframe(timeStart, valueStart, 0f, slope), new Keyframe(timeEnd, valueEnd, slope, 0f));
        }

        public static AnimationCurve Constant(float timeStart, float timeEnd, float value)
        {
            return new AnimationCurve(new Keyframe(timeStart, value, 0f, 0f), new Keyframe(timeEnd, value, 0f, 0f));
        }
    }
}
