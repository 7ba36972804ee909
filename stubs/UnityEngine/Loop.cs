// Stand-in for the engine's player loop: frame stepping in game time, script lifecycle, coroutines,
// yield instructions and Time (UnityEngine.Time, Coroutine, WaitForSeconds, ..., AsyncOperation).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public static partial class Time
    {
        // Accumulated in double so long runs of small steps stay exact enough; exposed as float like the engine.
        internal static double s_Time, s_UnscaledTime, s_FixedTime, s_FixedUnscaledTime, s_Realtime;

        /// <summary>
        /// Inside FixedUpdate this stub still returns the frame's game time, unlike Unity, which
        /// returns Time.fixedTime there, although deltaTime on the next line does switch to the
        /// fixed step.
        /// </summary>
        public static float time => (float)s_Time;
        public static float deltaTime => EngineHost.s_InFixedStep ? fixedDeltaTime : s_DeltaTime;
        /// <summary>
        /// During fixed steps this stub also keeps the frame's unscaled time, where Unity returns
        /// Time.fixedUnscaledTime.
        /// </summary>
        public static float unscaledTime => (float)s_UnscaledTime;
        public static float unscaledDeltaTime => EngineHost.s_InFixedStep ? fixedUnscaledDeltaTime : s_UnscaledDeltaTime;
        public static float fixedTime => (float)s_FixedTime;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        /// <summary>
        /// This stub always returns fixedDeltaTime and ignores timeScale, while Unity gives the
        /// unscaled length of a fixed step. For example, with fixedDeltaTime 0.02 and timeScale
        /// 0.5, Unity gives 0.04 and this stub gives 0.02.
        /// </summary>
        public static float fixedUnscaledDeltaTime => fixedDeltaTime;
        public static float timeScale { get; set; } = 1f;
        public static int frameCount { get; internal set; }
        public static double unscaledTimeAsDouble => s_UnscaledTime;

        internal static float s_DeltaTime;
        internal static float s_UnscaledDeltaTime;
        internal static double s_LevelLoadTime;

        internal static void ResetAll()
        {
            s_Time = 0;
            s_UnscaledTime = 0;
            s_FixedTime = 0;
            s_FixedUnscaledTime = 0;
            s_Realtime = 0;
            fixedDeltaTime = 0.02f;
            timeScale = 1f;
            frameCount = 0;
            s_DeltaTime = 0f;
            s_UnscaledDeltaTime = 0f;
            s_LevelLoadTime = 0;
        }
    }

    public partial class YieldInstruction
    {
    }

    public sealed partial class WaitForSeconds : YieldInstruction
    {
        internal readonly float m_Seconds;
        public WaitForSeconds(float seconds) { m_Seconds = seconds; }
    }

    public sealed partial class WaitForEndOfFrame : YieldInstruction
    {
    }

    public sealed partial class WaitForFixedUpdate : YieldInstruction
    {
    }

    public abstract partial class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public virtual void Reset() { }
    }

    /// <summary>Base of asynchronous operations a coroutine can wait for (yield return op waits until isDone).</summary>
    public partial class AsyncOperation : YieldInstruction
    {
        public virtual bool isDone { get; protected set; }
    }

    /// <summary>A running coroutine; yield it to wait until it finishes.</summary>
    public sealed partial class Coroutine : YieldInstruction
    {
        internal MonoBehaviour m_Owner;
        internal IEnumerator m_Root;
        internal readonly Stack<IEnumerator> m_Stack = new Stack<IEnumerator>();
        internal object m_Wait;
        internal int m_WaitFrame;
        internal double m_WaitUntilTime;
        internal bool m_Done;

        internal Coroutine() { }

        internal void Stop()
        {
            if (m_Done) return;
            m_Done = true;
            m_Stack.Clear();
            m_Owner?.m_Coroutines.Remove(this);
            EngineHost.s_Coroutines.Remove(this);
        }
    }

    /// <summary>
    /// Host-facing driver of the frame loop. The host calls Step(dt) once per frame with the game-time step.
    /// </summary>
    public static partial class EngineHost
    {
        /// <summary>Raised after FixedUpdate of every fixed step with Time.fixedDeltaTime (physics integration subscribes).</summary>
        public static event Action<float> AfterFixedUpdate;

        /// <summary>Raised before each frame's script phases (after Time advanced).</summary>
        public static event Action<float> BeforeFrame;

        /// <summary>When false, Debug.Log* lines are not written to the console.</summary>
        public static bool EchoLogToConsole { get; set; } = true;

        internal static bool s_InFixedStep;
        private static int s_Seq;

        private static readonly List<GameObject> s_GameObjects = new List<GameObject>();
        private static readonly HashSet<GameObject> s_GameObjectSet = new HashSet<GameObject>(RefComparer<GameObject>.Instance);
        private static readonly List<WeakReference<Object>> s_PlainObjects = new List<WeakReference<Object>>();
        private static readonly List<MonoBehaviour> s_Behaviours = new List<MonoBehaviour>();
        private static List<MonoBehaviour> s_Sorted;
        internal static readonly List<Coroutine> s_Coroutines = new List<Coroutine>();
        private static readonly List<KeyValuePair<Object, double>> s_TimedDestroys = new List<KeyValuePair<Object, double>>();
        private static readonly List<Object> s_PendingDestroys = new List<Object>();
        private static readonly List<InvokeEntry> s_Invokes = new List<InvokeEntry>();

        private sealed class InvokeEntry
        {
            public MonoBehaviour Target;
            public string Method;
            public double Due;
            public float Repeat;
        }

        /// <summary>All live game objects (not destroyed), in creation order.</summary>
        public static IEnumerable<GameObject> AllObjects => LiveGameObjects().ToArray();

        internal static IEnumerable<GameObject> LiveGameObjects()
        {
            foreach (GameObject go in s_GameObjects.ToArray())
            {
                if (!go.m_Destroyed) yield return go;
            }
        }

        internal static IEnumerable<Object> LivePlainObjects()
        {
            var live = new List<Object>();
            lock (s_PlainObjects)
            {
                s_PlainObjects.RemoveAll(w => !w.TryGetTarget(out var o) || o.m_Destroyed);
                foreach (var w in s_PlainObjects)
                {
                    if (w.TryGetTarget(out var o)) live.Add(o);
                }
            }
            return live;
        }

        /// <summary>Tracks a non-scene object (asset-like: mesh, material, shader, ...) weakly so FindObjectsOfTypeAll sees it.</summary>
        internal static void RegisterPlainObject(Object o)
        {
            lock (s_PlainObjects)
            {
                s_PlainObjects.Add(new WeakReference<Object>(o));
            }
        }

        internal static bool RemoveRef<T>(List<T> list, T item) where T : class
        {
            for (int i = 0; i < list.Count; i++)
            {
                if (ReferenceEquals(list[i], item))
                {
                    list.RemoveAt(i);
                    return true;
                }
            }
            return false;
        }

        internal sealed class RefComparer<T> : IEqualityComparer<T> where T : class
        {
            public static readonly RefComparer<T> Instance = new RefComparer<T>();
            public bool Equals(T a, T b) => ReferenceEquals(a, b);
            public int GetHashCode(T o) => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(o);
        }

        internal static int RootIndex(Transform t)
        {
            int i = 0;
            foreach (GameObject go in s_GameObjects)
            {
                if (go.m_Destroyed || go.transform.parent != null) continue;
                if (ReferenceEquals(go.transform, t)) return i;
                i++;
            }
            return -1;
        }

        internal static void RegisterGameObject(GameObject go)
        {
            if (s_GameObjectSet.Add(go))
            {
                s_GameObjects.Add(go);
                go.m_ActivationDelivered = false;
            }
        }

        internal static void RegisterHierarchy(GameObject root)
        {
            foreach (GameObject go in root.Walk(true))
            {
                RegisterGameObject(go);
                foreach (Component c in go.m_Components)
                {
                    c.m_Seq = ++s_Seq;
                    if (c is MonoBehaviour mb) AddBehaviour(mb);
                }
            }
        }

        private static void AddBehaviour(MonoBehaviour mb)
        {
            s_Behaviours.Add(mb);
            s_Sorted = null;
        }

        internal static void OnComponentAdded(Component c)
        {
            c.m_Seq = ++s_Seq;
            if (c is MonoBehaviour mb) AddBehaviour(mb);
            RefreshComponent(c);
        }

        // ---- activation ----

        /// <summary>Delivers Awake/OnEnable/OnDisable for the subtree under go after activity or parent changes.</summary>
        internal static void RefreshActivation(GameObject go)
        {
            if (go == null || go.m_Destroyed) return;
            foreach (GameObject g in go.Walk(true).ToArray())
            {
                if (g.m_Destroyed) continue;
                foreach (Component c in g.m_Components.ToArray()) RefreshComponent(c);
            }
        }

        internal static void RefreshComponent(Component c)
        {
            if (c.m_Destroyed || c.m_GameObject == null) return;
            GameObject go = c.m_GameObject;
            if (!s_GameObjectSet.Contains(go)) return;
            bool goActive = go.activeInHierarchy;
            if (goActive && !c.m_Awoken)
            {
                c.m_Awoken = true;
                Safe(c.EngineAwake, c);
                if (c.m_Destroyed) return;
                goActive = go.activeInHierarchy;
            }
            bool want = goActive && c.EngineEnabled && c.m_Awoken;
            if (want && !c.m_EnableDelivered)
            {
                c.m_EnableDelivered = true;
                Safe(c.EngineOnEnable, c);
            }
            else if (!want && c.m_EnableDelivered)
            {
                c.m_EnableDelivered = false;
                Safe(c.EngineOnDisable, c);
            }
            if (!goActive && c is MonoBehaviour mb && mb.m_Coroutines.Count > 0) mb.StopAllCoroutines();
        }

        private static void Safe(Action a, Object context)
        {
            try
            {
                a();
            }
            catch (Exception e)
            {
                Debug.LogException(Unwrap(e), context);
            }
        }

        private static Exception Unwrap(Exception e)
        {
            while (e is TargetInvocationException tie && tie.InnerException != null) e = tie.InnerException;
            return e;
        }

        // ---- destruction ----

        internal static void ScheduleDestroy(Object obj, float t)
        {
            if (t > 0f) s_TimedDestroys.Add(new KeyValuePair<Object, double>(obj, Time.s_Time + t));
            else if (!s_PendingDestroys.Any(o => ReferenceEquals(o, obj))) s_PendingDestroys.Add(obj);
        }

        internal static void DestroyNow(Object obj)
        {
            if (Object.IsDead(obj)) return;
            if (obj is GameObject go)
            {
                DestroyGameObject(go);
            }
            else if (obj is Transform tr)
            {
                if (ReferenceEquals(tr.m_GameObject?.m_Transform, tr))
                {
                    Debug.LogError("Destroying the transform component is not permitted. Destroy the GameObject instead.");
                    return;
                }
                tr.m_Destroyed = true;
            }
            else if (obj is Component c)
            {
                Component dependant = RequiredBy(c);
                if (dependant != null)
                {
                    Debug.LogError("Can't remove " + c.GetType().Name + " because " + dependant.GetType().Name + " (Script) depends on it");
                    return;
                }
                if (c.m_EnableDelivered)
                {
                    c.m_EnableDelivered = false;
                    Safe(c.EngineOnDisable, c);
                }
                if (c.m_Awoken) Safe(c.EngineOnDestroy, c);
                KillComponent(c);
            }
            else
            {
                obj.m_Destroyed = true;
                Safe(obj.EngineDestroyed, obj);
            }
        }

        /// <summary>Another live component on the same object whose [RequireComponent] only c satisfies.</summary>
        private static Component RequiredBy(Component c)
        {
            GameObject go = c.m_GameObject;
            if (go == null) return null;
            foreach (Component other in go.m_Components)
            {
                if (ReferenceEquals(other, c) || other.m_Destroyed) continue;
                foreach (RequireComponent rc in other.GetType().GetCustomAttributes(typeof(RequireComponent), true))
                {
                    foreach (Type req in new[] { rc.m_Type0, rc.m_Type1, rc.m_Type2 })
                    {
                        if (req == null || !req.IsInstanceOfType(c)) continue;
                        bool otherSatisfies = go.m_Components.Any(x => !ReferenceEquals(x, c) && !x.m_Destroyed && req.IsInstanceOfType(x));
                        if (!otherSatisfies) return other;
                    }
                }
            }
            return null;
        }

        private static void KillComponent(Component c)
        {
            c.m_Destroyed = true;
            if (c.m_GameObject != null) RemoveRef(c.m_GameObject.m_Components, c);
            if (c is MonoBehaviour mb)
            {
                mb.StopAllCoroutines();
                RemoveRef(s_Behaviours, mb);
                s_Sorted = null;
                CancelInvoke(mb, null);
            }
            Safe(c.EngineDestroyed, c);
        }

        private static void DestroyGameObject(GameObject root)
        {
            GameObject[] all = root.Walk(true).ToArray();
            // OnDisable for everything first, then OnDestroy (children after parents, like the engine's order per object).
            foreach (GameObject g in all)
            {
                foreach (Component c in g.m_Components.ToArray())
                {
                    if (c.m_Destroyed || !c.m_EnableDelivered) continue;
                    c.m_EnableDelivered = false;
                    Safe(c.EngineOnDisable, c);
                }
            }
            foreach (GameObject g in all)
            {
                foreach (Component c in g.m_Components.ToArray())
                {
                    if (c.m_Destroyed) continue;
                    if (c.m_Awoken) Safe(c.EngineOnDestroy, c);
                }
            }
            Transform rt = root.m_Transform;
            if (rt.m_Parent != null)
            {
                RemoveRef(rt.m_Parent.m_Children, rt);
                rt.m_Parent = null;
            }
            foreach (GameObject g in all)
            {
                foreach (Component c in g.m_Components.ToArray())
                {
                    if (c is Transform t)
                    {
                        t.m_Destroyed = true;
                        continue;
                    }
                    if (!c.m_Destroyed) KillComponent(c);
                }
                g.m_Destroyed = true;
                s_GameObjectSet.Remove(g);
                RemoveRef(s_GameObjects, g);
                Safe(g.EngineDestroyed, g);
            }
        }

        private static void ProcessPendingDestroys()
        {
            int guard = 0;
            while (s_PendingDestroys.Count > 0 && guard++ < 100)
            {
                Object[] batch = s_PendingDestroys.ToArray();
                s_PendingDestroys.Clear();
                foreach (Object o in batch) DestroyNow(o);
            }
        }

        private static void ProcessTimedDestroys()
        {
            if (s_TimedDestroys.Count == 0) return;
            var due = s_TimedDestroys.Where(p => p.Value <= Time.s_Time + 1e-6).ToList();
            s_TimedDestroys.RemoveAll(p => p.Value <= Time.s_Time + 1e-6);
            foreach (var p in due)
            {
                if (!s_PendingDestroys.Any(o => ReferenceEquals(o, p.Key))) s_PendingDestroys.Add(p.Key);
            }
        }

        // ---- reflection of script methods ----

        // Keyed by the Type itself: each host loads the plug-in into its own load context, so two types may share a name.
        private static readonly Dictionary<(Type, string, int), MethodInfo> s_MethodCache = new Dictionary<(Type, string, int), MethodInfo>();
        private static readonly Dictionary<Type, int> s_OrderCache = new Dictionary<Type, int>();

        internal static MethodInfo FindMethod(Type type, string name, int paramCount)
        {
            var key = (type, name, paramCount);
            if (s_MethodCache.TryGetValue(key, out var mi)) return mi;
            mi = null;
            for (Type t = type; t != null && t != typeof(MonoBehaviour) && t != typeof(object); t = t.BaseType)
            {
                foreach (var m in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (m.Name != name || m.IsGenericMethodDefinition) continue;
                    if (m.GetParameters().Length != paramCount) continue;
                    mi = m;
                    break;
                }
                if (mi != null) break;
            }
            s_MethodCache[key] = mi;
            return mi;
        }

        internal static void CallLifecycle(MonoBehaviour mb, string name)
        {
            MethodInfo m = FindMethod(mb.GetType(), name, 0);
            if (m == null) return;
            object r = m.Invoke(mb, null);
            if (r is IEnumerator e && !mb.m_Destroyed && mb.gameObject.activeInHierarchy) StartCoroutine(mb, e);
        }

        private static void CallSafe(MonoBehaviour mb, MethodInfo m)
        {
            try
            {
                object r = m.Invoke(mb, null);
                if (r is IEnumerator e && !mb.m_Destroyed && mb.gameObject.activeInHierarchy) StartCoroutine(mb, e);
            }
            catch (Exception e)
            {
                Debug.LogException(Unwrap(e), mb);
            }
        }

        internal static bool InvokeMessage(MonoBehaviour mb, string name, object value)
        {
            MethodInfo m = value != null ? FindMethod(mb.GetType(), name, 1) : null;
            if (m != null && !m.GetParameters()[0].ParameterType.IsInstanceOfType(value)) m = null;
            object[] args = null;
            if (m != null) args = new[] { value };
            else m = FindMethod(mb.GetType(), name, 0);
            if (m == null) return false;
            try
            {
                object r = m.Invoke(mb, args);
                if (r is IEnumerator e && !mb.m_Destroyed && mb.gameObject.activeInHierarchy) StartCoroutine(mb, e);
            }
            catch (Exception e)
            {
                Debug.LogException(Unwrap(e), mb);
            }
            return true;
        }

        private static int OrderOf(Type t)
        {
            if (s_OrderCache.TryGetValue(t, out int o)) return o;
            var attr = (DefaultExecutionOrder)Attribute.GetCustomAttribute(t, typeof(DefaultExecutionOrder), true);
            o = attr?.order ?? 0;
            s_OrderCache[t] = o;
            return o;
        }

        private static List<MonoBehaviour> Sorted()
        {
            if (s_Sorted == null)
            {
                s_Sorted = s_Behaviours
                    .OrderBy(b => OrderOf(b.GetType()))
                    .ThenBy(b => b.m_Seq)
                    .ToList();
            }
            return s_Sorted;
        }

        private static bool Runs(MonoBehaviour mb) => !mb.m_Destroyed && mb.m_EnableDelivered && mb.m_GameObject != null && mb.m_GameObject.activeInHierarchy;

        private static void RunPhase(string name, bool requireStarted)
        {
            foreach (MonoBehaviour mb in Sorted().ToArray())
            {
                if (!Runs(mb)) continue;
                if (requireStarted && !mb.m_Started) continue;
                MethodInfo m = FindMethod(mb.GetType(), name, 0);
                if (m != null) CallSafe(mb, m);
            }
        }

        private static void RunStarts()
        {
            foreach (MonoBehaviour mb in Sorted().ToArray())
            {
                if (mb.m_Started || !Runs(mb)) continue;
                mb.m_Started = true;
                MethodInfo m = FindMethod(mb.GetType(), "Start", 0);
                if (m != null) CallSafe(mb, m);
            }
        }

        /// <summary>Calls OnGUI on every active, enabled behaviour in execution order (handed to GUIHost.RunFrame).</summary>
        public static void InvokeAllOnGUI() => RunPhase("OnGUI", true);

        // ---- coroutines ----

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            var co = new Coroutine { m_Owner = owner, m_Root = routine };
            co.m_Stack.Push(routine);
            owner.m_Coroutines.Add(co);
            s_Coroutines.Add(co);
            Advance(co);
            return co;
        }

        /// <summary>Runs the coroutine until it yields something to wait for (or ends).</summary>
        private static void Advance(Coroutine co)
        {
            int guard = 0;
            while (!co.m_Done && co.m_Stack.Count > 0)
            {
                if (++guard > 100000)
                {
                    Debug.LogError("Coroutine did not yield.");
                    return;
                }
                IEnumerator top = co.m_Stack.Peek();
                bool more;
                try
                {
                    more = top.MoveNext();
                }
                catch (Exception e)
                {
                    Debug.LogException(Unwrap(e), co.m_Owner);
                    co.Stop();
                    return;
                }
                if (co.m_Done) return;
                if (!more)
                {
                    co.m_Stack.Pop();
                    continue;
                }
                object y = top.Current;
                if (y is IEnumerator nested && !(y is CustomYieldInstruction))
                {
                    co.m_Stack.Push(nested);
                    continue;
                }
                co.m_Wait = y;
                co.m_WaitFrame = Time.frameCount;
                if (y is WaitForSeconds ws) co.m_WaitUntilTime = Time.s_Time + ws.m_Seconds;
                return;
            }
            if (!co.m_Done)
            {
                co.m_Done = true;
                co.m_Owner?.m_Coroutines.Remove(co);
                s_Coroutines.Remove(co);
                // Coroutines waiting on this one go on in the same frame, as in the engine.
                foreach (Coroutine waiter in s_Coroutines.ToArray())
                {
                    if (!waiter.m_Done && ReferenceEquals(waiter.m_Wait, co))
                    {
                        waiter.m_Wait = null;
                        Advance(waiter);
                    }
                }
            }
        }

        private enum Phase
        {
            Update,
            Fixed,
            EndOfFrame
        }

        private static readonly Dictionary<Type, PropertyInfo> s_KeepWaitingProps = new Dictionary<Type, PropertyInfo>();

        private static bool Ready(Coroutine co, Phase phase)
        {
            object w = co.m_Wait;
            switch (w)
            {
                case WaitForEndOfFrame _:
                    return phase == Phase.EndOfFrame;
                case WaitForFixedUpdate _:
                    return phase == Phase.Fixed;
                default:
                    if (phase != Phase.Update) return false;
                    break;
            }
            switch (w)
            {
                case null:
                    return Time.frameCount > co.m_WaitFrame;
                case WaitForSeconds _:
                    return Time.frameCount > co.m_WaitFrame && Time.s_Time >= co.m_WaitUntilTime - 1e-6;
                case Coroutine other:
                    return other.m_Done;
                case CustomYieldInstruction cy:
                    return !cy.keepWaiting;
                case AsyncOperation op:
                    return op.isDone;
            }
            Type t = w.GetType();
            PropertyInfo p;
            lock (s_KeepWaitingProps)
            {
                if (!s_KeepWaitingProps.TryGetValue(t, out p))
                {
                    p = t.GetProperty("keepWaiting", BindingFlags.Public | BindingFlags.Instance);
                    if (p == null || p.PropertyType != typeof(bool)) p = t.GetProperty("isDone", BindingFlags.Public | BindingFlags.Instance);
                    if (p != null && p.PropertyType != typeof(bool)) p = null;
                    s_KeepWaitingProps[t] = p;
                }
            }
            if (p == null) return Time.frameCount > co.m_WaitFrame;
            bool v = (bool)p.GetValue(w);
            return p.Name == "isDone" ? v : !v;
        }

        private static void RunCoroutines(Phase phase)
        {
            foreach (Coroutine co in s_Coroutines.ToArray())
            {
                if (co.m_Done) continue;
                MonoBehaviour owner = co.m_Owner;
                if (owner == null || owner.m_Destroyed)
                {
                    co.Stop();
                    continue;
                }
                bool ready;
                try
                {
                    ready = Ready(co, phase);
                }
                catch (Exception e)
                {
                    Debug.LogException(Unwrap(e), owner);
                    co.Stop();
                    continue;
                }
                if (ready) Advance(co);
            }
        }

        // ---- invoke ----

        internal static void CancelInvoke(MonoBehaviour mb, string method)
        {
            s_Invokes.RemoveAll(e => ReferenceEquals(e.Target, mb) && (method == null || e.Method == method));
        }

        private static void RunInvokes()
        {
            foreach (InvokeEntry e in s_Invokes.ToArray())
            {
                if (!s_Invokes.Contains(e)) continue;
                if (e.Target.m_Destroyed)
                {
                    s_Invokes.Remove(e);
                    continue;
                }
                if (e.Due > Time.s_Time + 1e-6) continue;
                if (e.Repeat > 0f) e.Due += e.Repeat;
                else s_Invokes.Remove(e);
                if (!e.Target.m_GameObject.activeInHierarchy && e.Repeat <= 0f) continue;
                MethodInfo m = FindMethod(e.Target.GetType(), e.Method, 0);
                if (m != null) CallSafe(e.Target, m);
            }
        }

        // ---- the frame ----

        /// <summary>Runs one frame of dt seconds of game time (unscaled; Time.timeScale scales Time.time/deltaTime).</summary>
        public static void Step(float dt)
        {
            if (dt < 0f) dt = 0f;
            Time.frameCount++;
            Time.s_UnscaledDeltaTime = dt;
            Time.s_DeltaTime = dt * Time.timeScale;
            Time.s_UnscaledTime += dt;
            Time.s_Realtime += dt;
            Time.s_Time += (double)dt * Time.timeScale;

            ProcessTimedDestroys();
            ProcessPendingDestroys();

            try { BeforeFrame?.Invoke(Time.s_DeltaTime); } catch (Exception e) { Debug.LogException(e); }

            GUIHost.BeginFrame();

            RunStarts();

            // Fixed steps up to the current game time.
            int fixedGuard = 0;
            while (Time.fixedDeltaTime > 0f && Time.s_FixedTime + Time.fixedDeltaTime <= Time.s_Time + 1e-6 && fixedGuard++ < 1000)
            {
                Time.s_FixedTime += Time.fixedDeltaTime;
                Time.s_FixedUnscaledTime += Time.fixedDeltaTime;
                s_InFixedStep = true;
                try
                {
                    RunPhase("FixedUpdate", true);
                    try { AfterFixedUpdate?.Invoke(Time.fixedDeltaTime); } catch (Exception e) { Debug.LogException(e); }
                    RunCoroutines(Phase.Fixed);
                }
                finally
                {
                    s_InFixedStep = false;
                }
            }
            if (fixedGuard >= 1000) Time.s_FixedTime = Time.s_Time;

            RunPhase("Update", true);
            RunInvokes();
            RunCoroutines(Phase.Update);

            RunPhase("LateUpdate", true);

            GUIHost.RunFrame(InvokeAllOnGUI);

            RunCoroutines(Phase.EndOfFrame);

            ProcessPendingDestroys();
        }

        /// <summary>Destroys every object and resets Time and the loop's state (between tests).</summary>
        public static void Reset()
        {
            foreach (GameObject go in LiveGameObjects().Where(g => g.transform.parent == null).ToArray())
            {
                try { DestroyNow(go); } catch (Exception e) { Debug.LogException(e); }
            }
            s_GameObjects.Clear();
            s_GameObjectSet.Clear();
            s_Behaviours.Clear();
            s_Sorted = null;
            s_Coroutines.Clear();
            s_TimedDestroys.Clear();
            s_PendingDestroys.Clear();
            s_Invokes.Clear();
            s_InFixedStep = false;
            Time.ResetAll();
            Random.InitState(12345); // each host (and test) starts from the same random sequence
            Camera.s_Main = null;
            SceneManagement.SceneManager.ResetAll();
            ResetHooks?.Invoke();
        }

        /// <summary>Raised at the end of Reset so other engine parts can clear their static state.</summary>
        public static event Action ResetHooks;
    }
}
