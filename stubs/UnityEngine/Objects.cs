// Stand-in for the engine's object model (UnityEngine.Object, GameObject, Component, Behaviour, MonoBehaviour).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags
    {
        None = 0,
        HideInHierarchy = 1,
        HideInInspector = 2,
        DontSaveInEditor = 4,
        NotEditable = 8,
        DontSaveInBuild = 16,
        DontUnloadUnusedAsset = 32,
        DontSave = 52,
        HideAndDontSave = 61
    }

    public enum FindObjectsSortMode
    {
        None = 0,
        InstanceID = 1
    }

    public enum FindObjectsInactive
    {
        Exclude = 0,
        Include = 1
    }

    public partial class Object
    {
        private static int s_NextInstanceId = 1;

        internal int m_InstanceID;
        internal bool m_Destroyed;
        private string m_Name = "";

        public Object()
        {
            m_InstanceID = s_NextInstanceId++;
            if (!(this is GameObject) && !(this is Component)) EngineHost.RegisterPlainObject(this);
        }

        public virtual string name
        {
            get => m_Name;
            set => m_Name = value ?? "";
        }

        public HideFlags hideFlags { get; set; }

        public int GetInstanceID() => m_InstanceID;

        /// <summary>True when the reference is null or the object was destroyed (the engine's null rule).</summary>
        internal static bool IsDead(Object o) => ReferenceEquals(o, null) || o.m_Destroyed;

        public static bool operator ==(Object x, Object y)
        {
            bool xd = IsDead(x), yd = IsDead(y);
            if (xd && yd) return true;
            if (xd || yd) return false;
            return ReferenceEquals(x, y);
        }

        public static bool operator !=(Object x, Object y) => !(x == y);

        public override bool Equals(object other)
        {
            if (other is Object o) return this == o;
            if (other == null) return m_Destroyed;
            return false;
        }

        public override int GetHashCode() => m_InstanceID;

        public override string ToString() => name + " (" + GetType().FullName + ")";

        // ---- destruction ----

        public static void Destroy(Object obj) => Destroy(obj, 0f);

        public static void Destroy(Object obj, float t)
        {
            if (IsDead(obj)) return;
            EngineHost.ScheduleDestroy(obj, t);
        }

        public static void DestroyImmediate(Object obj) => DestroyImmediate(obj, false);

        /// <summary>
        /// allowDestroyingAssets is ignored here; Unity refuses to destroy an asset unless it is
        /// true.
        /// </summary>
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets)
        {
            if (IsDead(obj)) return;
            EngineHost.DestroyNow(obj);
        }

        /// <summary>
        /// Unity applies this only to root objects and warns otherwise; this stub always marks the
        /// root of the given object's hierarchy instead.
        /// </summary>
        public static void DontDestroyOnLoad(Object target)
        {
            if (IsDead(target)) return;
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (go != null) go.transform.root.gameObject.m_DontDestroyOnLoad = true;
        }

        /// <summary>Called once when the object is destroyed (after components got OnDisable/OnDestroy). Data holders may override.</summary>
        internal virtual void EngineDestroyed() { }

        /// <summary>Makes a copy of a plain (non-scene) object for Instantiate; data holders may override for deeper copies.</summary>
        internal virtual Object EngineClone()
        {
            var copy = (Object)MemberwiseClone();
            copy.m_InstanceID = s_NextInstanceId++;
            copy.m_Destroyed = false;
            EngineHost.RegisterPlainObject(copy);
            return copy;
        }

        // ---- instantiate ----

        public static T Instantiate<T>(T original) where T : Object
            => (T)InstantiateCore(original, null, false, Vector3.zero, Quaternion.identity, false);

        public static T Instantiate<T>(T original, Transform parent) where T : Object
            => (T)InstantiateCore(original, parent, false, Vector3.zero, Quaternion.identity, false);

        /// <summary>
        /// Through CopyFields and RemapValue, every instance field of a copied component is taken
        /// over, private or public and with or without SerializeField; Unity copies only serialized
        /// fields and gives serializable class fields their own copies, whereas here such class
        /// instances stay shared with the original, and only one-dimensional arrays and
        /// List&lt;T&gt; get new containers.
        /// </summary>
        private static Object InstantiateCore(Object original, Transform parent, bool setPose, Vector3 position, Quaternion rotation, bool worldStays)
        {
            if (IsDead(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject srcGo = original as GameObject ?? (original as Component)?.gameObject;
            if (srcGo == null)
            {
                Object plain = original.EngineClone();
                plain.name = original.name + "(Clone)";
                return plain;
            }

            var map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
            GameObject copyRoot = CloneHierarchy(srcGo, null, map);
            copyRoot.name = srcGo.name + "(Clone)";
            foreach (var pair in map.ToList())
            {
                if (pair.Key is Component c && !(c is Transform)) CopyFields(c, (Component)pair.Value, map);
            }

            Transform t = copyRoot.transform;
            if (parent != null)
            {
                // Keep the original's local pose under the new parent unless world space was asked for.
                Vector3 lp = srcGo.transform.localPosition;
                Quaternion lr = srcGo.transform.localRotation;
                if (worldStays && !setPose)
                {
                    Vector3 wp = srcGo.transform.position;
                    Quaternion wr = srcGo.transform.rotation;
                    t.SetParentNoActivation(parent);
                    t.position = wp;
                    t.rotation = wr;
                }
                else
                {
                    t.SetParentNoActivation(parent);
                    t.localPosition = lp;
                    t.localRotation = lr;
                }
            }
            if (setPose)
            {
                t.position = position;
                t.rotation = rotation;
            }

            EngineHost.RegisterHierarchy(copyRoot);
            EngineHost.RefreshActivation(copyRoot);

            if (original is GameObject) return copyRoot;
            return map[original];
        }

        private static GameObject CloneHierarchy(GameObject src, Transform parent, Dictionary<Object, Object> map)
        {
            var go = new GameObject(src.name, true);
            map[src] = go;
            go.m_ActiveSelf = src.m_ActiveSelf;
            go.m_Layer = src.m_Layer;
            go.m_Tag = src.m_Tag;
            go.hideFlags = src.hideFlags;

            Transform st = src.transform;
            Transform dt;
            if (st.GetType() != typeof(Transform))
            {
                dt = (Transform)CreateComponentInstance(st.GetType());
                go.InstallTransform(dt);
                CopyFields(st, dt, map);
            }
            else
            {
                dt = go.transform;
            }
            map[st] = dt;
            dt.m_LocalPosition = st.m_LocalPosition;
            dt.m_LocalRotation = st.m_LocalRotation;
            dt.m_LocalScale = st.m_LocalScale;
            if (parent != null) dt.SetParentNoActivation(parent, false);

            foreach (Component c in src.m_Components)
            {
                if (c is Transform || c.m_Destroyed) continue;
                Component nc = CreateComponentInstance(c.GetType());
                nc.m_GameObject = go;
                go.m_Components.Add(nc);
                map[c] = nc;
            }
            foreach (Transform child in st.m_Children.ToArray())
            {
                if (child.m_Destroyed) continue;
                CloneHierarchy(child.gameObject, dt, map);
            }
            return go;
        }

        internal static Component CreateComponentInstance(Type type)
        {
            return (Component)Activator.CreateInstance(type, true);
        }

        private static readonly Dictionary<Type, FieldInfo[]> s_CopyFields = new Dictionary<Type, FieldInfo[]>();

        private static FieldInfo[] GetCopyFields(Type type)
        {
            lock (s_CopyFields)
            {
                if (s_CopyFields.TryGetValue(type, out var fields)) return fields;
                var list = new List<FieldInfo>();
                for (Type t = type; t != null && t != typeof(Object); t = t.BaseType)
                {
                    if (t == typeof(Component) || t == typeof(MonoBehaviour) || t == typeof(Transform)) continue;
                    list.AddRange(t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly));
                }
                fields = list.ToArray();
                s_CopyFields[type] = fields;
                return fields;
            }
        }

        private static void CopyFields(Component src, Component dst, Dictionary<Object, Object> map)
        {
            foreach (var f in GetCopyFields(src.GetType()))
            {
                object v = f.GetValue(src);
                f.SetValue(dst, RemapValue(v, map));
            }
        }

        private static object RemapValue(object v, Dictionary<Object, Object> map)
        {
            if (v == null) return null;
            if (v is Object o)
            {
                return map.TryGetValue(o, out var m) ? m : o;
            }
            if (v is Array arr && arr.Rank == 1)
            {
                Type et = arr.GetType().GetElementType();
                var copy = Array.CreateInstance(et, arr.Length);
                bool remap = typeof(Object).IsAssignableFrom(et) || et == typeof(object);
                for (int i = 0; i < arr.Length; i++)
                {
                    object e = arr.GetValue(i);
                    copy.SetValue(remap ? RemapValue(e, map) : e, i);
                }
                return copy;
            }
            Type vt = v.GetType();
            if (vt.IsGenericType && vt.GetGenericTypeDefinition() == typeof(List<>))
            {
                Type et = vt.GetGenericArguments()[0];
                var src = (IList)v;
                var copy = (IList)Activator.CreateInstance(vt);
                bool remap = typeof(Object).IsAssignableFrom(et);
                foreach (object e in src) copy.Add(remap ? RemapValue(e, map) : e);
                return copy;
            }
            return v;
        }

        private sealed class ReferenceEqualityComparer : IEqualityComparer<Object>
        {
            public static readonly ReferenceEqualityComparer Instance = new ReferenceEqualityComparer();
            public bool Equals(Object a, Object b) => ReferenceEquals(a, b);
            public int GetHashCode(Object o) => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(o);
        }

        // ---- find ----

        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object
            => FindAll<T>(false, sortMode);

        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode) where T : Object
            => FindAll<T>(findObjectsInactive == FindObjectsInactive.Include, sortMode);

        public static T FindFirstObjectByType<T>() where T : Object => FindAll<T>(false, FindObjectsSortMode.InstanceID).FirstOrDefault();

        internal static T[] FindAll<T>(bool includeInactive, FindObjectsSortMode sortMode) where T : Object
            => FindAll(typeof(T), includeInactive, sortMode).Cast<T>().ToArray();

        internal static Object[] FindAll(Type type, bool includeInactive, FindObjectsSortMode sortMode)
        {
            var result = new List<Object>();
            foreach (GameObject go in EngineHost.LiveGameObjects())
            {
                if (!includeInactive && !go.activeInHierarchy) continue;
                if (type.IsInstanceOfType(go)) result.Add(go);
                foreach (Component c in go.m_Components)
                {
                    if (c.m_Destroyed) continue;
                    if (type.IsInstanceOfType(c)) result.Add(c);
                }
            }
            foreach (Object o in EngineHost.LivePlainObjects())
            {
                if (type.IsInstanceOfType(o)) result.Add(o);
            }
            if (sortMode == FindObjectsSortMode.InstanceID) result.Sort((a, b) => a.m_InstanceID.CompareTo(b.m_InstanceID));
            return result.ToArray();
        }
    }

    public partial class GameObject : Object
    {
        internal readonly List<Component> m_Components = new List<Component>();
        internal Transform m_Transform;
        internal bool m_ActiveSelf = true;
        internal int m_Layer;
        internal string m_Tag = "Untagged";
        internal bool m_DontDestroyOnLoad;
        internal bool m_ActivationDelivered;

        public GameObject(string name)
        {
            this.name = name;
            var t = new Transform();
            InstallTransform(t);
            EngineHost.RegisterGameObject(this);
        }

        /// <summary>Builds an unregistered object for Instantiate (registered after the copy is complete).</summary>
        internal GameObject(string name, bool forClone)
        {
            this.name = name;
            InstallTransform(new Transform());
        }

        internal void InstallTransform(Transform t)
        {
            Transform old = m_Transform;
            t.m_GameObject = this;
            if (old != null)
            {
                int idx = m_Components.FindIndex(x => ReferenceEquals(x, old));
                t.m_LocalPosition = old.m_LocalPosition;
                t.m_LocalRotation = old.m_LocalRotation;
                t.m_LocalScale = old.m_LocalScale;
                Transform p = old.m_Parent;
                if (p != null)
                {
                    int si = p.m_Children.FindIndex(x => ReferenceEquals(x, old));
                    p.m_Children[si] = t;
                    t.m_Parent = p;
                }
                foreach (Transform c in old.m_Children)
                {
                    c.m_Parent = t;
                    t.m_Children.Add(c);
                }
                old.m_Children.Clear();
                old.m_Parent = null;
                old.m_Destroyed = true;
                m_Components[idx] = t;
            }
            else
            {
                m_Components.Insert(0, t);
            }
            m_Transform = t;
        }

        public Transform transform => m_Transform;

        public GameObject gameObject => this;

        /// <summary>
        /// Any int is accepted; Unity logs an error for a layer outside 0 to 31.
        /// </summary>
        public int layer
        {
            get => m_Layer;
            set => m_Layer = value;
        }

        /// <summary>
        /// Any string is accepted and null becomes Untagged; Unity throws when the tag is not
        /// defined in the project.
        /// </summary>
        public string tag
        {
            get => m_Tag;
            set => m_Tag = value ?? "Untagged";
        }

        /// <summary>
        /// A tag that is not defined just gives false here; Unity logs an error for it.
        /// </summary>
        public bool CompareTag(string tag) => m_Tag == tag;

        public bool activeSelf => m_ActiveSelf;

        public bool activeInHierarchy
        {
            get
            {
                if (m_Destroyed) return false;
                for (Transform t = m_Transform; t != null; t = t.m_Parent)
                {
                    if (!t.m_GameObject.m_ActiveSelf) return false;
                }
                return true;
            }
        }

        public bool isStatic { get; set; }

        public void SetActive(bool value)
        {
            if (m_Destroyed || m_ActiveSelf == value) return;
            m_ActiveSelf = value;
            EngineHost.RefreshActivation(this);
        }

        // ---- components ----

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type componentType)
        {
            if (m_Destroyed) return null;
            foreach (RequireComponent rc in componentType.GetCustomAttributes(typeof(RequireComponent), true))
            {
                foreach (Type req in new[] { rc.m_Type0, rc.m_Type1, rc.m_Type2 })
                {
                    if (req != null && GetComponent(req) == null) AddComponent(req);
                }
            }
            Component c = CreateComponentInstance(componentType);
            if (c is Transform t)
            {
                InstallTransform(t);
                return t;
            }
            c.m_GameObject = this;
            m_Components.Add(c);
            EngineHost.OnComponentAdded(c);
            return c;
        }

        public T GetComponent<T>()
        {
            Component c = GetComponent(typeof(T));
            return c == null ? default : (T)(object)c;
        }

        public Component GetComponent(Type type)
        {
            if (m_Destroyed) return null;
            foreach (Component c in m_Components)
            {
                if (!c.m_Destroyed && type.IsInstanceOfType(c)) return c;
            }
            return null;
        }

        public T[] GetComponents<T>() => GetComponents(typeof(T)).Cast<T>().ToArray();

        public Component[] GetComponents(Type type)
        {
            var list = new List<Component>();
            if (m_Destroyed) return list.ToArray();
            foreach (Component c in m_Components)
            {
                if (!c.m_Destroyed && type.IsInstanceOfType(c)) list.Add(c);
            }
            return list.ToArray();
        }

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);

        public T GetComponentInChildren<T>(bool includeInactive)
        {
            Component c = GetComponentInChildren(typeof(T), includeInactive);
            return c == null ? default : (T)(object)c;
        }

        public Component GetComponentInChildren(Type type, bool includeInactive)
        {
            foreach (GameObject go in Walk(includeInactive))
            {
                Component c = go.GetComponent(type);
                if (c != null) return c;
            }
            return null;
        }

        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);

        public T[] GetComponentsInChildren<T>(bool includeInactive)
            => GetComponentsInChildren(typeof(T), includeInactive).Cast<T>().ToArray();

        public Component[] GetComponentsInChildren(Type type, bool includeInactive)
        {
            var list = new List<Component>();
            foreach (GameObject go in Walk(includeInactive)) list.AddRange(go.GetComponents(type));
            return list.ToArray();
        }

        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);

        public T GetComponentInParent<T>(bool includeInactive)
        {
            Component c = GetComponentInParent(typeof(T), includeInactive);
            return c == null ? default : (T)(object)c;
        }

        public Component GetComponentInParent(Type type, bool includeInactive)
        {
            for (Transform t = m_Transform; t != null; t = t.m_Parent)
            {
                GameObject go = t.m_GameObject;
                if (!includeInactive && !go.activeInHierarchy) continue;
                Component c = go.GetComponent(type);
                if (c != null) return c;
            }
            return null;
        }

        /// <summary>This object and its descendants, depth first; inactive branches skipped unless includeInactive.</summary>
        internal IEnumerable<GameObject> Walk(bool includeInactive)
        {
            if (m_Destroyed) yield break;
            if (!includeInactive && !activeInHierarchy) yield break;
            var stack = new Stack<Transform>();
            stack.Push(m_Transform);
            while (stack.Count > 0)
            {
                Transform t = stack.Pop();
                if (t.m_Destroyed) continue;
                if (!includeInactive && !t.m_GameObject.m_ActiveSelf) continue;
                yield return t.m_GameObject;
                for (int i = t.m_Children.Count - 1; i >= 0; i--) stack.Push(t.m_Children[i]);
            }
        }

        // ---- find ----

        public static GameObject Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            if (name.Contains("/"))
            {
                string trimmed = name.TrimStart('/');
                int slash = trimmed.IndexOf('/');
                string rootName = slash < 0 ? trimmed : trimmed.Substring(0, slash);
                foreach (GameObject go in EngineHost.LiveGameObjects())
                {
                    if (go.transform.m_Parent != null || go.name != rootName || !go.activeInHierarchy) continue;
                    if (slash < 0) return go;
                    Transform t = go.transform.Find(trimmed.Substring(slash + 1));
                    if (t != null && t.gameObject.activeInHierarchy) return t.gameObject;
                }
                return null;
            }
            foreach (GameObject go in EngineHost.LiveGameObjects())
            {
                if (go.name == name && go.activeInHierarchy) return go;
            }
            return null;
        }
    }

    public partial class Component : Object
    {
        internal GameObject m_GameObject;

        // Lifecycle bookkeeping driven by EngineHost.
        internal bool m_Awoken;
        internal bool m_EnableDelivered;
        internal bool m_Started;
        internal int m_Seq;

        public GameObject gameObject => m_GameObject;

        public Transform transform => m_GameObject?.m_Transform;

        public override string name
        {
            get => m_GameObject != null ? m_GameObject.name : base.name;
            set
            {
                if (m_GameObject != null) m_GameObject.name = value;
                else base.name = value;
            }
        }

        public bool CompareTag(string tag) => m_GameObject.CompareTag(tag);

        /// <summary>Whether the component counts as enabled (Behaviour overrides).</summary>
        internal virtual bool EngineEnabled => true;

        /// <summary>Lifecycle hooks for engine components that are not scripts (data holders may override).</summary>
        internal virtual void EngineAwake() { }
        internal virtual void EngineOnEnable() { }
        internal virtual void EngineOnDisable() { }
        internal virtual void EngineOnDestroy() { }

        public T GetComponent<T>() => m_GameObject.GetComponent<T>();
        public Component GetComponent(Type type) => m_GameObject.GetComponent(type);
        public T[] GetComponents<T>() => m_GameObject.GetComponents<T>();
        public T GetComponentInChildren<T>() => m_GameObject.GetComponentInChildren<T>();
        public T GetComponentInChildren<T>(bool includeInactive) => m_GameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => m_GameObject.GetComponentsInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => m_GameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => m_GameObject.GetComponentInParent<T>();
    }

    public partial class Behaviour : Component
    {
        internal bool m_Enabled = true;

        public bool enabled
        {
            get => m_Enabled;
            set
            {
                if (m_Enabled == value) return;
                m_Enabled = value;
                if (!m_Destroyed && m_GameObject != null) EngineHost.RefreshComponent(this);
            }
        }

        internal override bool EngineEnabled => m_Enabled;

        public bool isActiveAndEnabled => !m_Destroyed && m_Enabled && m_GameObject != null && m_GameObject.activeInHierarchy && m_Awoken;
    }

    public partial class MonoBehaviour : Behaviour
    {
        internal readonly List<Coroutine> m_Coroutines = new List<Coroutine>();

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            if (m_Destroyed || m_GameObject == null || !m_GameObject.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the the game object '" + name + "' is inactive!");
                return null;
            }
            return EngineHost.StartCoroutine(this, routine);
        }

        public void StopAllCoroutines()
        {
            foreach (Coroutine c in m_Coroutines.ToArray()) c.Stop();
            m_Coroutines.Clear();
        }

        internal override void EngineAwake() => EngineHost.CallLifecycle(this, "Awake");
        internal override void EngineOnEnable() => EngineHost.CallLifecycle(this, "OnEnable");
        internal override void EngineOnDisable() => EngineHost.CallLifecycle(this, "OnDisable");
        internal override void EngineOnDestroy() => EngineHost.CallLifecycle(this, "OnDestroy");
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = true)]
    public sealed partial class RequireComponent : Attribute
    {
        internal Type m_Type0, m_Type1, m_Type2;
        public RequireComponent(Type requiredComponent) { m_Type0 = requiredComponent; }
        public RequireComponent(Type requiredComponent, Type requiredComponent2) { m_Type0 = requiredComponent; m_Type1 = requiredComponent2; }
        public RequireComponent(Type requiredComponent, Type requiredComponent2, Type requiredComponent3)
        {
            m_Type0 = requiredComponent; m_Type1 = requiredComponent2; m_Type2 = requiredComponent3;
        }
    }

    [AttributeUsage(AttributeTargets.Class, Inherited = false)]
    public sealed class DefaultExecutionOrder : Attribute
    {
        public DefaultExecutionOrder(int order) { this.order = order; }
        public int order { get; }
    }

    [AttributeUsage(AttributeTargets.Field, Inherited = true)]
    public sealed class SerializeField : Attribute
    {
    }
}
