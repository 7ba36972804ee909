// Stand-in for the engine's animation objects (UnityEngine.Animator, RuntimeAnimatorController,
// AnimatorControllerParameter, AnimatorStateInfo, Avatar, AnimationCurve, Keyframe, HumanBodyBones).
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

    public enum AnimatorCullingMode
    {
        AlwaysAnimate = 0,
        CullUpdateTransforms = 1,
        CullCompletely = 2
    }

    public enum AnimatorUpdateMode
    {
        Normal = 0,
        AnimatePhysics = 1,
        UnscaledTime = 2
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
        public int nameHash => Animator.StringToHash(name);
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

        public AnimationClip[] animationClips
        {
            get
            {
                var list = new List<AnimationClip>();
                foreach (var s in States) list.Add(new AnimationClip { name = s.Name, length = s.Length });
                return list.ToArray();
            }
        }
    }

    public partial class AnimationClip : Object
    {
        public float length { get; set; } = 1f;
        public float frameRate { get; set; } = 60f;
        public WrapMode wrapMode { get; set; }
        public bool legacy { get; set; }
    }

    public partial class Avatar : Object
    {
        public bool isHuman { get; set; }
        public bool isValid { get; set; } = true;
    }

    public struct AnimatorStateInfo
    {
        internal string Name;
        internal float Norm;
        internal float Len;
        internal float Speed;

        public bool IsName(string name)
        {
            return name != null && Name != null && (name == Name || name.EndsWith("." + Name, StringComparison.Ordinal));
        }

        public bool IsTag(string tag) => false;
        public float normalizedTime => Norm;
        public float length => Len;
        public float speed => Speed;
        public float speedMultiplier => 1f;
        public bool loop => true;
        public int shortNameHash => Animator.StringToHash(Name ?? "");
        public int fullPathHash => Animator.StringToHash("Base Layer." + (Name ?? ""));
        public int nameHash => fullPathHash;
        public int tagHash => 0;
    }

    public enum HumanBodyBones
    {
        Hips = 0,
        LeftUpperLeg = 1,
        RightUpperLeg = 2,
        LeftLowerLeg = 3,
        RightLowerLeg = 4,
        LeftFoot = 5,
        RightFoot = 6,
        Spine = 7,
        Chest = 8,
        Neck = 9,
        Head = 10,
        LeftShoulder = 11,
        RightShoulder = 12,
        LeftUpperArm = 13,
        RightUpperArm = 14,
        LeftLowerArm = 15,
        RightLowerArm = 16,
        LeftHand = 17,
        RightHand = 18,
        LeftToes = 19,
        RightToes = 20,
        LeftEye = 21,
        RightEye = 22,
        Jaw = 23,
        UpperChest = 54,
        LastBone = 55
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
        private Dictionary<HumanBodyBones, Transform> _bones = new Dictionary<HumanBodyBones, Transform>();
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
            _bones = new Dictionary<HumanBodyBones, Transform>(_bones);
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

        public static int StringToHash(string name)
        {
            // FNV-1a: a stable hash per name.
            unchecked
            {
                uint h = 2166136261;
                foreach (char c in name ?? "")
                {
                    h ^= c;
                    h *= 16777619;
                }
                return (int)h;
            }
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

        public Avatar avatar { get; set; }
        public bool applyRootMotion { get; set; }
        public AnimatorCullingMode cullingMode { get; set; }
        public AnimatorUpdateMode updateMode { get; set; }
        public bool keepAnimatorStateOnDisable { get; set; }
        public bool isHuman => avatar != null && avatar.isHuman;
        public bool hasBoundPlayables => _controller != null;
        public bool isInitialized => _controller != null;

        public AnimatorControllerParameter[] parameters =>
            _controller != null ? _controller.Parameters.ToArray() : new AnimatorControllerParameter[0];

        public int parameterCount => _controller != null ? _controller.Parameters.Count : 0;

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

        private string NameOf(int id)
        {
            if (_controller == null) return null;
            foreach (var p in _controller.Parameters)
            {
                if (StringToHash(p.name) == id) return p.name;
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

        public void SetFloat(int id, float value) => SetFloat(NameOf(id), value);
        public void SetFloat(string name, float value, float dampTime, float deltaTime) => SetFloat(name, value);
        public float GetFloat(string name) => Owned && name != null && _floats.TryGetValue(name, out var v) ? v : 0f;
        public float GetFloat(int id) => GetFloat(NameOf(id));

        public void SetInteger(string name, int value)
        {
            var p = Param(name);
            if (p == null) return;
            if (p.type == AnimatorControllerParameterType.Float) _floats[name] = value;
            else if (p.type == AnimatorControllerParameterType.Int) _ints[name] = value;
        }

        public void SetInteger(int id, int value) => SetInteger(NameOf(id), value);
        public int GetInteger(string name) => Owned && name != null && _ints.TryGetValue(name, out var v) ? v : 0;
        public int GetInteger(int id) => GetInteger(NameOf(id));

        public void SetBool(string name, bool value)
        {
            var p = Param(name);
            if (p == null || p.type != AnimatorControllerParameterType.Bool) return;
            _bools[name] = value;
        }

        public void SetBool(int id, bool value) => SetBool(NameOf(id), value);
        public bool GetBool(string name) => Owned && name != null && _bools.TryGetValue(name, out var v) && v;
        public bool GetBool(int id) => GetBool(NameOf(id));

        public void SetTrigger(string name)
        {
            var p = Param(name);
            if (p == null || p.type != AnimatorControllerParameterType.Trigger) return;
            _bools[name] = true;
        }

        public void SetTrigger(int id) => SetTrigger(NameOf(id));

        public void ResetTrigger(string name)
        {
            var p = Param(name);
            if (p == null || p.type != AnimatorControllerParameterType.Trigger) return;
            _bools[name] = false;
        }

        public void ResetTrigger(int id) => ResetTrigger(NameOf(id));

        /// <summary>Host-facing: whether a trigger is still set (not yet consumed by a state).</summary>
        public bool IsTriggerSet(string name) => GetBool(name);

        public bool IsParameterControlledByCurve(string name) => false;

        // ---- layers ----

        public void SetLayerWeight(int layerIndex, float weight)
        {
            Own();
            _layerWeights[layerIndex] = weight;
        }

        public float GetLayerWeight(int layerIndex)
        {
            Own();
            return _layerWeights.TryGetValue(layerIndex, out var w) ? w : layerIndex == 0 ? 1f : 0f;
        }

        public string GetLayerName(int layerIndex) => layerIndex == 0 ? "Base Layer" : "Layer " + layerIndex;

        public int GetLayerIndex(string layerName)
        {
            if (layerName == "Base Layer") return 0;
            if (layerName != null && layerName.StartsWith("Layer ") && int.TryParse(layerName.Substring(6), out int i)) return i;
            return -1;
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

        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex)
        {
            var l = LayerOf(layerIndex);
            Advance(layerIndex, l);
            Choose(layerIndex, l);
            return new AnimatorStateInfo { Name = l.State, Norm = l.Norm, Len = l.Length, Speed = _speed };
        }

        public AnimatorStateInfo GetNextAnimatorStateInfo(int layerIndex) => new AnimatorStateInfo();
        public bool IsInTransition(int layerIndex) => false;

        public void Play(string stateName, int layer = -1, float normalizedTime = 0f)
        {
            int index = Math.Max(0, layer);
            var l = LayerOf(index);
            Advance(index, l);
            l.State = stateName;
            l.Norm = float.IsNegativeInfinity(normalizedTime) ? 0f : normalizedTime;
            l.Forced = true;
            l.Length = 1f;
            if (_controller != null)
            {
                foreach (var s in _controller.States)
                {
                    if (s.Name == stateName && s.Layer == index) l.Length = s.Length;
                }
            }
        }

        public void CrossFade(string stateName, float normalizedTransitionDuration, int layer = -1, float normalizedTimeOffset = 0f)
        {
            Play(stateName, layer, normalizedTimeOffset);
        }

        public void CrossFadeInFixedTime(string stateName, float fixedTransitionDuration, int layer = -1, float fixedTimeOffset = 0f)
        {
            Play(stateName, layer, 0f);
        }

        /// <summary>Host-facing: lets the state list choose the state again after Play.</summary>
        public void ReleaseState(int layer = 0)
        {
            LayerOf(layer).Forced = false;
        }

        public void Rebind()
        {
            Own();
            _layers.Clear();
        }

        public void Update(float deltaTime)
        {
            Own();
            foreach (var kv in _layers)
            {
                Advance(kv.Key, kv.Value);
                if (kv.Value.Length > 0f) kv.Value.Norm += deltaTime * _speed / kv.Value.Length;
            }
        }

        // ---- humanoid bones ----

        /// <summary>Host-facing: names the transform of a human bone.</summary>
        public void SetBoneTransform(HumanBodyBones bone, Transform t)
        {
            Own();
            _bones[bone] = t;
        }

        public Transform GetBoneTransform(HumanBodyBones humanBoneId)
        {
            Own();
            return _bones.TryGetValue(humanBoneId, out var t) ? t : null;
        }
    }

    public enum WeightedMode
    {
        None = 0,
        In = 1,
        Out = 2,
        Both = 3
    }

    public struct Keyframe
    {
        public float time;
        public float value;
        public float inTangent;
        public float outTangent;
        public float inWeight;
        public float outWeight;
        public WeightedMode weightedMode;

        public Keyframe(float time, float value)
        {
            this.time = time;
            this.value = value;
            inTangent = 0f;
            outTangent = 0f;
            inWeight = 1f / 3f;
            outWeight = 1f / 3f;
            weightedMode = WeightedMode.None;
        }

        public Keyframe(float time, float value, float inTangent, float outTangent)
        {
            this.time = time;
            this.value = value;
            this.inTangent = inTangent;
            this.outTangent = outTangent;
            inWeight = 1f / 3f;
            outWeight = 1f / 3f;
            weightedMode = WeightedMode.None;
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

        public Keyframe[] keys
        {
            get => _keys.ToArray();
            set
            {
                _keys = new List<Keyframe>(value ?? new Keyframe[0]);
                Sort();
            }
        }

        public int length => _keys.Count;

        public Keyframe this[int index] => _keys[index];

        private void Sort()
        {
            _keys.Sort((a, b) => a.time.CompareTo(b.time));
        }

        public int AddKey(float time, float value)
        {
            return AddKey(new Keyframe(time, value));
        }

        public int AddKey(Keyframe key)
        {
            foreach (var k in _keys)
            {
                if (k.time == key.time) return -1;
            }
            _keys.Add(key);
            Sort();
            return _keys.IndexOf(key);
        }

        public int MoveKey(int index, Keyframe key)
        {
            _keys.RemoveAt(index);
            _keys.Add(key);
            Sort();
            return _keys.IndexOf(key);
        }

        public void RemoveKey(int index)
        {
            _keys.RemoveAt(index);
        }

        public void ClearKeys()
        {
            _keys.Clear();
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
            float slope = timeEnd != timeStart ? (valueEnd - valueStart) / (timeEnd - timeStart) : 0f;
            return new AnimationCurve(new Keyframe(timeStart, valueStart, 0f, slope), new Keyframe(timeEnd, valueEnd, slope, 0f));
        }

        public static AnimationCurve EaseInOut(float timeStart, float valueStart, float timeEnd, float valueEnd)
        {
            return new AnimationCurve(new Keyframe(timeStart, valueStart, 0f, 0f), new Keyframe(timeEnd, valueEnd, 0f, 0f));
        }

        public static AnimationCurve Constant(float timeStart, float timeEnd, float value)
        {
            return new AnimationCurve(new Keyframe(timeStart, value, 0f, 0f), new Keyframe(timeEnd, value, 0f, 0f));
        }
    }
}
