// Stand-in for the engine's event callbacks and uGUI widgets (UnityEngine.Events.UnityEvent/UnityAction,
// UnityEngine.UI.Button and its bases). Only what the plug-in and the game stand-in call.
using System;
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);
    public delegate void UnityAction<T0, T1, T2>(T0 arg0, T1 arg1, T2 arg2);
    public delegate void UnityAction<T0, T1, T2, T3>(T0 arg0, T1 arg1, T2 arg2, T3 arg3);

    public enum UnityEventCallState
    {
        Off = 0,
        EditorAndRuntime = 1,
        RuntimeOnly = 2,
    }

    /// <summary>
    /// Listeners of an event: persistent ones (set up with the scene, each with a call state) and runtime ones
    /// (AddListener). Invoke calls the persistent listeners that are not Off, then the runtime ones.
    /// </summary>
    public abstract partial class UnityEventBase
    {
        internal sealed class Persistent
        {
            public Delegate Call;
            public UnityEventCallState State = UnityEventCallState.RuntimeOnly;
            public string MethodName = "";
            public Object Target;
        }

        internal readonly List<Persistent> m_Persistent = new List<Persistent>();
        internal readonly List<Delegate> m_Runtime = new List<Delegate>();
        internal object m_Owner;

        public int GetPersistentEventCount() => m_Persistent.Count;

        public void SetPersistentListenerState(int index, UnityEventCallState state)
        {
            if (index >= 0 && index < m_Persistent.Count) m_Persistent[index].State = state;
        }

        public UnityEventCallState GetPersistentListenerState(int index) =>
            index >= 0 && index < m_Persistent.Count ? m_Persistent[index].State : UnityEventCallState.Off;

        public string GetPersistentMethodName(int index) => index >= 0 && index < m_Persistent.Count ? m_Persistent[index].MethodName : "";

        public Object GetPersistentTarget(int index) => index >= 0 && index < m_Persistent.Count ? m_Persistent[index].Target : null;

        /// <summary>Removes the runtime listeners (persistent ones stay).</summary>
        public void RemoveAllListeners() => m_Runtime.Clear();

        /// <summary>Stand-in helper: adds a persistent listener, as if set up in the scene (for the game stand-in).</summary>
        public void AddPersistentDelegate(Delegate call, Object target = null, string methodName = null)
        {
            m_Persistent.Add(new Persistent { Call = call, Target = target, MethodName = methodName ?? call?.Method.Name ?? "" });
        }

        /// <summary>Number of runtime listeners (stand-in helper for tests).</summary>
        public int RuntimeListenerCount => m_Runtime.Count;

        protected void InvokeAll(params object[] args)
        {
            foreach (var p in m_Persistent.ToArray())
                if (p.State != UnityEventCallState.Off && p.Call != null) p.Call.DynamicInvoke(args);
            foreach (var d in m_Runtime.ToArray()) d.DynamicInvoke(args);
        }

        /// <summary>A copy with the same persistent listeners (and states) and no runtime listeners, as a cloned object gets.</summary>
        internal T CopyPersistent<T>() where T : UnityEventBase, new()
        {
            var copy = new T();
            foreach (var p in m_Persistent)
                copy.m_Persistent.Add(new Persistent { Call = p.Call, State = p.State, MethodName = p.MethodName, Target = p.Target });
            return copy;
        }

        public override string ToString() => GetType().Name + " (" + m_Persistent.Count + " persistent, " + m_Runtime.Count + " runtime)";
    }

    public partial class UnityEvent : UnityEventBase
    {
        public void AddListener(UnityAction call)
        {
            if (call != null) m_Runtime.Add(call);
        }

        public void RemoveListener(UnityAction call) => m_Runtime.Remove(call);

        public void AddPersistentListener(UnityAction call) => AddPersistentDelegate(call, call?.Target as Object);

        public void Invoke()
        {
            foreach (var p in m_Persistent.ToArray())
                if (p.State != UnityEventCallState.Off) (p.Call as UnityAction)?.Invoke();
            foreach (var d in m_Runtime.ToArray()) ((UnityAction)d)();
        }
    }

    public partial class UnityEvent<T0> : UnityEventBase
    {
        public void AddListener(UnityAction<T0> call)
        {
            if (call != null) m_Runtime.Add(call);
        }

        public void RemoveListener(UnityAction<T0> call) => m_Runtime.Remove(call);

        public void AddPersistentListener(UnityAction<T0> call) => AddPersistentDelegate(call, call?.Target as Object);

        public void Invoke(T0 arg0)
        {
            foreach (var p in m_Persistent.ToArray())
                if (p.State != UnityEventCallState.Off) (p.Call as UnityAction<T0>)?.Invoke(arg0);
            foreach (var d in m_Runtime.ToArray()) ((UnityAction<T0>)d)(arg0);
        }
    }

    public partial class UnityEvent<T0, T1> : UnityEventBase
    {
        public void AddListener(UnityAction<T0, T1> call)
        {
            if (call != null) m_Runtime.Add(call);
        }

        public void RemoveListener(UnityAction<T0, T1> call) => m_Runtime.Remove(call);

        public void Invoke(T0 arg0, T1 arg1)
        {
            foreach (var p in m_Persistent.ToArray())
                if (p.State != UnityEventCallState.Off) (p.Call as UnityAction<T0, T1>)?.Invoke(arg0, arg1);
            foreach (var d in m_Runtime.ToArray()) ((UnityAction<T0, T1>)d)(arg0, arg1);
        }
    }
}

namespace UnityEngine.EventSystems
{
    /// <summary>Base of the uGUI widgets.</summary>
    public abstract partial class UIBehaviour : MonoBehaviour
    {
    }
}

namespace UnityEngine.UI
{
    using UnityEngine.Events;
    using UnityEngine.EventSystems;

    public partial class Graphic : UIBehaviour
    {
        public virtual Color color { get; set; } = new Color(1f, 1f, 1f, 1f);
        public bool raycastTarget { get; set; } = true;
    }

    public partial class MaskableGraphic : Graphic
    {
        public bool maskable { get; set; } = true;
    }

    public partial class Selectable : UIBehaviour
    {
        public bool interactable { get; set; } = true;
        public Graphic targetGraphic { get; set; }
    }

    /// <summary>A clickable button; onClick runs its listeners when pressed (host: Press()).</summary>
    public partial class Button : Selectable
    {
        public partial class ButtonClickedEvent : UnityEvent
        {
        }

        // Kept in a field so the engine's Instantiate copies it. The event remembers the button it belongs to, so a
        // clone that still shares the original's event gets its own copy on first use (persistent listeners carried
        // over, runtime listeners not), as a cloned button has.
        [SerializeField]
        private ButtonClickedEvent m_OnClick = new ButtonClickedEvent();

        public ButtonClickedEvent onClick
        {
            get
            {
                if (m_OnClick == null) m_OnClick = new ButtonClickedEvent();
                if (m_OnClick.m_Owner == null) m_OnClick.m_Owner = this;
                else if (!ReferenceEquals(m_OnClick.m_Owner, this))
                {
                    m_OnClick = m_OnClick.CopyPersistent<ButtonClickedEvent>();
                    m_OnClick.m_Owner = this;
                }
                return m_OnClick;
            }
            set
            {
                m_OnClick = value ?? new ButtonClickedEvent();
                m_OnClick.m_Owner = this;
            }
        }

        /// <summary>Stand-in helper: a click on the button (invokes onClick when active and interactable).</summary>
        public void Press()
        {
            if (!interactable || !isActiveAndEnabled) return;
            onClick.Invoke();
        }
    }
}

namespace UnityEngine
{
    /// <summary>The transform of a UI element: a size and anchors on top of the local position.</summary>
    public partial class RectTransform : Transform
    {
        public enum Axis
        {
            Horizontal = 0,
            Vertical = 1,
        }

        [SerializeField]
        private Vector2 m_SizeDelta = new Vector2(100f, 100f);
        [SerializeField]
        private Vector2 m_AnchorMin = new Vector2(0.5f, 0.5f);
        [SerializeField]
        private Vector2 m_AnchorMax = new Vector2(0.5f, 0.5f);
        [SerializeField]
        private Vector2 m_Pivot = new Vector2(0.5f, 0.5f);

        public Vector2 sizeDelta
        {
            get => m_SizeDelta;
            set => m_SizeDelta = value;
        }

        public Vector2 anchorMin
        {
            get => m_AnchorMin;
            set => m_AnchorMin = value;
        }

        public Vector2 anchorMax
        {
            get => m_AnchorMax;
            set => m_AnchorMax = value;
        }

        public Vector2 pivot
        {
            get => m_Pivot;
            set => m_Pivot = value;
        }

        /// <summary>The position relative to the anchors; here the local x/y.</summary>
        public Vector2 anchoredPosition
        {
            get { var p = localPosition; return new Vector2(p.x, p.y); }
            set { var p = localPosition; localPosition = new Vector3(value.x, value.y, p.z); }
        }

        public Vector3 anchoredPosition3D
        {
            get => localPosition;
            set => localPosition = value;
        }

        /// <summary>The rect in local space, from the size and the pivot.</summary>
        public Rect rect => new Rect(-m_Pivot.x * m_SizeDelta.x, -m_Pivot.y * m_SizeDelta.y, m_SizeDelta.x, m_SizeDelta.y);

        public void SetSizeWithCurrentAnchors(Axis axis, float size)
        {
            m_SizeDelta = axis == Axis.Horizontal ? new Vector2(size, m_SizeDelta.y) : new Vector2(m_SizeDelta.x, size);
        }

        public void GetWorldCorners(Vector3[] fourCornersArray)
        {
            if (fourCornersArray == null || fourCornersArray.Length < 4) return;
            var r = rect;
            fourCornersArray[0] = TransformPoint(new Vector3(r.x, r.y, 0f));
            fourCornersArray[1] = TransformPoint(new Vector3(r.x, r.y + r.height, 0f));
            fourCornersArray[2] = TransformPoint(new Vector3(r.x + r.width, r.y + r.height, 0f));
            fourCornersArray[3] = TransformPoint(new Vector3(r.x + r.width, r.y, 0f));
        }
    }
}
