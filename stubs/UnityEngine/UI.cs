// Stand-in for the engine's event callbacks and uGUI widgets (UnityEngine.Events.UnityEvent/UnityAction,
// UnityEngine.UI.Button and its bases). Only what the plug-in and the game stand-in call.
using System;
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public delegate void UnityAction();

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

        /// <summary>Removes the runtime listeners (persistent ones stay).</summary>
        public void RemoveAllListeners() => m_Runtime.Clear();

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

        public void Invoke()
        {
            foreach (var p in m_Persistent.ToArray())
                if (p.State != UnityEventCallState.Off) (p.Call as UnityAction)?.Invoke();
            foreach (var d in m_Runtime.ToArray()) ((UnityAction)d)();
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
    }

    public partial class MaskableGraphic : Graphic
    {
    }

    public partial class Selectable : UIBehaviour
    {
    }

    /// <summary>A clickable button; onClick runs its listeners when pressed.</summary>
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
        }
    }
}

namespace UnityEngine
{
    /// <summary>The transform of a UI element: a size on top of the local position.</summary>
    public partial class RectTransform : Transform
    {
        [SerializeField]
        private Vector2 m_SizeDelta = new Vector2(100f, 100f);

        public Vector2 sizeDelta
        {
            get => m_SizeDelta;
            set => m_SizeDelta = value;
        }
    }
}
