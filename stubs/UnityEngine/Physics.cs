// Stand-in for the engine's 3D physics (UnityEngine.Physics, colliders, Rigidbody, collision messages)
// and GameObject.CreatePrimitive.
//
// The world is a flat, infinite ground plane at y = 0 plus every enabled collider on an active object.
// The ground has a collider of its own: a hidden static GameObject named "Ground" (layer 0) with a
// BoxCollider, created lazily, so RaycastHit.collider / Collision.collider are never null for ground hits.
// Shapes: BoxCollider (oriented box), SphereCollider, CapsuleCollider, MeshCollider (its mesh bounds as a
// box), all placed by their Transform (position, rotation, lossyScale).
// Queries (rays, line, sphere and capsule casts, overlaps, penetration) honour layer masks and trigger rules.
// Simulation: after each fixed step (EngineHost.AfterFixedUpdate) every awake, non-kinematic Rigidbody
// integrates gravity, forces and damping, moves its Transform, is pushed out of the ground and of other
// colliders (smallest penetration), loses the velocity into the contact, and OnCollisionEnter/Stay/Exit
// and OnTriggerEnter/Stay/Exit messages go to the behaviours of both objects.
// Collision.relativeVelocity is the receiver's velocity minus the other body's velocity.

using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Collider and Rigidbody constructors enrol each new component with PhysicsWorld, and the
    /// first enrolment hooks Step into the engine's fixed update. Every query turns the live
    /// colliders into Shape values (an oriented box, a segment with a radius, or the ground), drops
    /// those whose world bounds miss the query's bounds, tests the rest exactly, and sorts the hits
    /// by distance. Step moves bodies one after another, building new contact and trigger pair sets
    /// as it goes. It keeps the previous step's sets in static dictionaries and swaps in the new
    /// ones only after every body has moved. Enter, Stay and Exit messages then follow from
    /// comparing the old and new sets.
    /// </summary>
    public enum QueryTriggerInteraction
    {
        UseGlobal = 0,
        Ignore = 1,
        Collide = 2,
    }

    public enum ForceMode
    {
        Force = 0,
        Acceleration = 5,
        Impulse = 1,
        VelocityChange = 2,
    }

    public enum RigidbodyInterpolation
    {
        None = 0,
        Interpolate = 1,
        Extrapolate = 2,
    }

    public enum CollisionDetectionMode
    {
        Discrete = 0,
        Continuous = 1,
        ContinuousDynamic = 2,
        ContinuousSpeculative = 3,
    }

    [Flags]
    public enum RigidbodyConstraints
    {
        None = 0,
        FreezePositionX = 2,
        FreezePositionY = 4,
        FreezePositionZ = 8,
        FreezeRotationX = 16,
        FreezeRotationY = 32,
        FreezeRotationZ = 64,
        FreezePosition = 14,
        FreezeRotation = 112,
        FreezeAll = 126,
    }

    public enum PrimitiveType
    {
        Sphere = 0,
        Capsule = 1,
        Cylinder = 2,
        Cube = 3,
        Plane = 4,
        Quad = 5,
    }

    public struct RaycastHit
    {
        internal Collider m_Collider;

        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider { get { return m_Collider; } }
    }

    /// <summary>
    /// Unity's ContactPoint exposes point, normal, separation, impulse, thisCollider and
    /// otherCollider. In this stub the values SendCollision fills in sit only in internal fields,
    /// so scripts cannot read any of them.
    /// </summary>
    public struct ContactPoint
    {
        internal Vector3 m_Point;
        internal Vector3 m_Normal;
        internal Vector3 m_Impulse;
        internal float m_Separation;
        internal Collider m_This;
        internal Collider m_Other;
    }

    /// <summary>What one side of a contact is told: the other side's collider and body.</summary>
    public class Collision
    {
        internal Collider m_Collider;
        internal Rigidbody m_Rigidbody;
        internal Vector3 m_RelativeVelocity;
        /// <summary>
        /// The impulse and the single contact point are filled for every collision message, but
        /// neither has a public getter here. Unity's Collision offers them through impulse,
        /// contactCount and GetContact, while scripts in this stub can read only collider,
        /// rigidbody and relativeVelocity.
        /// </summary>
        internal Vector3 m_Impulse;
        internal ContactPoint[] m_Contacts = new ContactPoint[0];

        public Collider collider { get { return m_Collider; } }
        public Rigidbody rigidbody { get { return m_Rigidbody; } }
        public Vector3 relativeVelocity { get { return m_RelativeVelocity; } }
    }

    public partial class Collider : Component
    {
        private bool m_Enabled = true;

        public Collider()
        {
            PhysicsWorld.Register(this);
        }

        public bool enabled
        {
            get { return m_Enabled; }
            set { m_Enabled = value; }
        }

        internal override bool EngineEnabled => m_Enabled;

        public bool isTrigger { get; set; }

        /// <summary>The nearest Rigidbody on this object or up its parents.</summary>
        public Rigidbody attachedRigidbody
        {
            get
            {
                if (m_IsGround) return null;
                Transform t = transform;
                while (t != null)
                {
                    Rigidbody rb = t.GetComponent<Rigidbody>();
                    if (rb != null) return rb;
                    t = t.parent;
                }
                return null;
            }
        }

        /// <summary>World-space axis-aligned box around the collider (empty at its position when disabled or inactive).</summary>
        public Bounds bounds
        {
            get
            {
                if (!PhysicsWorld.Usable(this)) return new Bounds(transform.position, Vector3.zero);
                PhysicsWorld.Shape s = PhysicsWorld.ShapeOf(this);
                PhysicsWorld.ShapeBounds(s, out Vector3 min, out Vector3 max);
                return new Bounds((min + max) * 0.5f, max - min);
            }
        }

        /// <summary>The point on (or in) the collider nearest to position; position itself when inside.</summary>
        public Vector3 ClosestPoint(Vector3 position)
        {
            return PhysicsWorld.Closest(PhysicsWorld.ShapeOf(this), position);
        }

        internal bool m_IsGround;
    }

    public partial class BoxCollider : Collider
    {
        public Vector3 center { get; set; } = Vector3.zero;
        public Vector3 size { get; set; } = new Vector3(1f, 1f, 1f);
    }

    public partial class SphereCollider : Collider
    {
        public Vector3 center { get; set; } = Vector3.zero;
        public float radius { get; set; } = 0.5f;
    }

    public partial class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; } = Vector3.zero;
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        /// <summary>0 = X, 1 = Y, 2 = Z.</summary>
        public int direction { get; set; } = 1;
    }

    /// <summary>Treated as the box of its local bounds (set from the mesh when there is one).</summary>
    public partial class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }

        /// <summary>Local box the collider stands for: the mesh's bounds, or a unit box without a mesh.</summary>
        internal Bounds LocalBox
        {
            get { return !Object.IsDead(sharedMesh) ? sharedMesh.bounds : new Bounds(Vector3.zero, new Vector3(1f, 1f, 1f)); }
        }
    }

    /// <summary>Joints are only kept as components here (they do not constrain bodies).</summary>
    public partial class Joint : Component
    {
    }

    public partial class Rigidbody : Component
    {
        private Vector3 m_Velocity;
        private Vector3 m_AngularVelocity;
        private bool m_IsKinematic;
        private RigidbodyConstraints m_Constraints;
        private Vector3? m_CenterOfMass;

        // Forces wait for the next simulation step: per-second parts and at-once parts.
        internal Vector3 m_PendingAccel;
        internal Vector3 m_PendingDv;
        internal Vector3 m_PendingAngAccel;
        internal Vector3 m_PendingDw;
        internal Vector3 m_KinematicVelocity;
        internal Vector3 m_LastPosition;
        internal bool m_HasLastPosition;
        internal bool m_Sleeping;
        internal float m_StillTime;

        public Rigidbody()
        {
            PhysicsWorld.Register(this);
        }

        public float mass { get; set; } = 1f;
        public bool useGravity { get; set; } = true;
        public float linearDamping { get; set; }
        public float angularDamping { get; set; } = 0.05f;
        public float maxAngularVelocity { get; set; } = 50f;
        public float maxLinearVelocity { get; set; } = 1e16f;
        public float sleepThreshold { get; set; } = 0.005f;
        public bool detectCollisions { get; set; } = true;
        public RigidbodyInterpolation interpolation { get; set; }
        /// <summary>
        /// interpolation and collisionDetectionMode are only stored. Step never reads them and
        /// always moves a body by a plain v·dt jump, checking for overlap only where the body
        /// lands. A fast body can therefore pass through a thin collider in one step, which Unity's
        /// continuous modes are there to catch.
        /// </summary>
        public CollisionDetectionMode collisionDetectionMode { get; set; }

        public bool isKinematic
        {
            get { return m_IsKinematic; }
            set
            {
                if (m_IsKinematic == value) return;
                m_IsKinematic = value;
                m_PendingAccel = m_PendingDv = m_PendingAngAccel = m_PendingDw = Vector3.zero;
                WakeUp();
            }
        }

        public Vector3 linearVelocity
        {
            get { return m_Velocity; }
            set
            {
                m_Velocity = value;
                if (value.sqrMagnitude > 0f) WakeUp();
            }
        }

        public Vector3 angularVelocity
        {
            get { return m_AngularVelocity; }
            set
            {
                m_AngularVelocity = value;
                if (value.sqrMagnitude > 0f) WakeUp();
            }
        }

        public RigidbodyConstraints constraints
        {
            get { return m_Constraints; }
            set { m_Constraints = value; }
        }

        /// <summary>Relative to the body's position and rotation; by default the middle of its colliders.</summary>
        public Vector3 centerOfMass
        {
            get { return m_CenterOfMass ?? PhysicsWorld.AutoCenterOfMass(this); }
            set { m_CenterOfMass = value; }
        }

        public Vector3 worldCenterOfMass
        {
            get { return position + rotation * centerOfMass; }
        }

        public Vector3 position
        {
            get { return transform.position; }
            set
            {
                transform.position = value;
                WakeUp();
            }
        }

        public Quaternion rotation
        {
            get { return transform.rotation; }
            set
            {
                transform.rotation = value;
                WakeUp();
            }
        }

        public void Sleep()
        {
            m_Sleeping = true;
            m_Velocity = Vector3.zero;
            m_AngularVelocity = Vector3.zero;
            m_PendingAccel = m_PendingDv = m_PendingAngAccel = m_PendingDw = Vector3.zero;
        }

        public void WakeUp()
        {
            m_Sleeping = false;
            m_StillTime = 0f;
        }

        public bool IsSleeping()
        {
            return m_Sleeping;
        }

        public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force)
        {
            if (m_IsKinematic) return;
            PhysicsWorld.Split(force, mode, mass, out Vector3 perSecond, out Vector3 now);
            m_PendingAccel += perSecond;
            m_PendingDv += now;
            WakeUp();
        }

        public void AddTorque(Vector3 torque, ForceMode mode = ForceMode.Force)
        {
            if (m_IsKinematic) return;
            // Torque is divided by one scalar from ScalarInertia: the mass times the squared
            // half-diagonal of the body's collider bounds times 2/9. Unity divides by the body's
            // inertia tensor and its rotation, whereas here the same torque spins a body equally
            // fast about every axis. For example, mass 1 with a unit cube collider gives 1 · 0.75
            // · 2/9 ≈ 0.167.
            PhysicsWorld.Split(torque, mode, PhysicsWorld.ScalarInertia(this), out Vector3 perSecond, out Vector3 now);
            m_PendingAngAccel += perSecond;
            m_PendingDw += now;
            WakeUp();
        }

        public void AddForceAtPosition(Vector3 force, Vector3 position, ForceMode mode = ForceMode.Force)
        {
            AddForce(force, mode);
            AddTorque(Vector3.Cross(position - worldCenterOfMass, force), mode);
        }

        internal void SetVelocityRaw(Vector3 v, Vector3 w)
        {
            m_Velocity = v;
            m_AngularVelocity = w;
        }
    }

    public static partial class Physics
    {
        public const int DefaultRaycastLayers = -5;
        public const int AllLayers = -1;

        private static Vector3 s_Gravity = new Vector3(0f, -9.81f, 0f);

        public static Vector3 gravity
        {
            get { return s_Gravity; }
            set { s_Gravity = value; }
        }

        public static bool queriesHitTriggers { get; set; } = true;

        // ---- rays ----

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = Mathf.Infinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return Raycast(origin, direction, out RaycastHit _, maxDistance, layerMask, queryTriggerInteraction);
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            List<RaycastHit> hits = PhysicsWorld.RayAll(origin, direction, maxDistance, layerMask, queryTriggerInteraction);
            return PhysicsWorld.Nearest(hits, out hitInfo);
        }

        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance = Mathf.Infinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            // Hits come back sorted nearest first because RayAll sorts them, while Unity leaves
            // the order of RaycastNonAlloc results undefined. When results is shorter than the hit
            // list, Fill keeps only the nearest ones.
            return PhysicsWorld.Fill(PhysicsWorld.RayAll(origin, direction, maxDistance, layerMask, queryTriggerInteraction), results);
        }

        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            Vector3 d = end - start;
            float len = d.magnitude;
            if (len < 1e-6f)
            {
                hitInfo = default;
                return false;
            }
            return Raycast(start, d / len, out hitInfo, len, layerMask, queryTriggerInteraction);
        }

        // ---- sphere casts ----

        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo,
            float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return CapsuleCast(origin, origin, radius, direction, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);
        }

        public static RaycastHit[] SphereCastAll(Vector3 origin, float radius, Vector3 direction, float maxDistance = Mathf.Infinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return PhysicsWorld.SweepAll(origin, origin, radius, direction, maxDistance, layerMask, queryTriggerInteraction, true).ToArray();
        }

        // ---- capsule casts ----

        public static bool CapsuleCast(Vector3 point1, Vector3 point2, float radius, Vector3 direction, out RaycastHit hitInfo,
            float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            // Single casts do not report colliders the shape already overlaps at the start.
            List<RaycastHit> hits = PhysicsWorld.SweepAll(point1, point2, radius, direction, maxDistance, layerMask, queryTriggerInteraction, false);
            return PhysicsWorld.Nearest(hits, out hitInfo);
        }

        public static int CapsuleCastNonAlloc(Vector3 point1, Vector3 point2, float radius, Vector3 direction, RaycastHit[] results,
            float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return PhysicsWorld.Fill(PhysicsWorld.SweepAll(point1, point2, radius, direction, maxDistance, layerMask, queryTriggerInteraction, true), results);
        }

        // ---- overlaps ----

        public static int OverlapCapsuleNonAlloc(Vector3 point0, Vector3 point1, float radius, Collider[] results,
            int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return PhysicsWorld.Fill(PhysicsWorld.OverlapRound(point0, point1, radius, layerMask, queryTriggerInteraction), results);
        }

        /// <summary>
        /// The smallest move (direction * distance) that takes colliderA, placed at positionA/rotationA, out of
        /// colliderB placed at positionB/rotationB. False when they do not overlap.
        /// </summary>
        public static bool ComputePenetration(Collider colliderA, Vector3 positionA, Quaternion rotationA,
            Collider colliderB, Vector3 positionB, Quaternion rotationB, out Vector3 direction, out float distance)
        {
            direction = Vector3.zero;
            distance = 0f;
            if (colliderA == null || colliderB == null) return false;
            PhysicsWorld.Shape a = PhysicsWorld.ShapeOf(colliderA, positionA, rotationA);
            PhysicsWorld.Shape b = PhysicsWorld.ShapeOf(colliderB, positionB, rotationB);
            return PhysicsWorld.Penetration(a, b, out direction, out distance);
        }

        // ---- collision filtering (simulation only; queries ignore these) ----

        public static void IgnoreCollision(Collider collider1, Collider collider2, bool ignore = true)
        {
            PhysicsWorld.SetIgnorePair(collider1, collider2, ignore);
        }

        public static void IgnoreLayerCollision(int layer1, int layer2, bool ignore = true)
        {
            PhysicsWorld.SetIgnoreLayers(layer1, layer2, ignore);
        }

        public static bool GetIgnoreLayerCollision(int layer1, int layer2)
        {
            return PhysicsWorld.IgnoresLayers(layer1, layer2);
        }
    }

    public partial class GameObject
    {
        /// <summary>
        /// A new object with the primitive's collider (Sphere: SphereCollider r 0.5; Capsule/Cylinder:
        /// CapsuleCollider r 0.5 h 2; Cube: BoxCollider 1; Plane: 10 x 10 flat box; Quad: 1 x 1 flat box) and
        /// the mesh filter and renderer of the engine's primitive.
        /// </summary>
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            PhysicsWorld.AddPrimitiveVisuals(go, type);
            switch (type)
            {
                case PrimitiveType.Sphere:
                    go.AddComponent<SphereCollider>();
                    break;
                case PrimitiveType.Capsule:
                    go.AddComponent<CapsuleCollider>();
                    break;
                case PrimitiveType.Cylinder:
                    go.AddComponent<CapsuleCollider>();
                    break;
                case PrimitiveType.Cube:
                    go.AddComponent<BoxCollider>();
                    break;
                case PrimitiveType.Plane:
                    // Plane and Quad get a zero-thickness BoxCollider in this stub, where Unity's
                    // CreatePrimitive gives both a MeshCollider.
                    go.AddComponent<BoxCollider>().size = new Vector3(10f, 0f, 10f);
                    break;
                case PrimitiveType.Quad:
                    go.AddComponent<BoxCollider>().size = new Vector3(1f, 1f, 0f);
                    break;
            }
            return go;
        }
    }

    /// <summary>The physics world behind Physics: collider registry, shape geometry, queries and the simulation step.</summary>
    internal static class PhysicsWorld
    {
        internal enum Kind
        {
            Box,
            Round,
            Ground,
        }

        /// <summary>A collider placed in the world: an oriented box, a capsule/sphere (segment a-b with radius) or the ground half-space.</summary>
        internal struct Shape
        {
            public Kind kind;
            public Vector3 c;
            public Quaternion r;
            public Quaternion inv;
            public Vector3 h;
            public Vector3 a;
            public Vector3 b;
            public float radius;
        }

        private static readonly List<Collider> s_Colliders = new List<Collider>();
        private static readonly List<Rigidbody> s_Bodies = new List<Rigidbody>();
        private static readonly HashSet<Pair> s_IgnoredPairs = new HashSet<Pair>();
        private static readonly bool[] s_IgnoreLayers = new bool[32 * 32];
        private static bool s_Hooked;
        private static Collider s_Ground;

        private static Dictionary<Pair, bool> s_Contacts = new Dictionary<Pair, bool>();
        private static Dictionary<Pair, bool> s_Triggers = new Dictionary<Pair, bool>();

        // ---- registry ----

        internal static void Register(Collider c)
        {
            s_Colliders.Add(c);
            Hook();
        }

        internal static void Register(Rigidbody rb)
        {
            s_Bodies.Add(rb);
            Hook();
        }

        private static void Hook()
        {
            if (s_Hooked) return;
            s_Hooked = true;
            EngineHost.AfterFixedUpdate += Step;
        }

        internal static bool Alive(Component c)
        {
            return !Object.IsDead(c) && c.gameObject != null && !Object.IsDead(c.gameObject);
        }

        internal static bool Usable(Collider c)
        {
            return Alive(c) && c.enabled && c.gameObject.activeInHierarchy;
        }

        /// <summary>The live, enabled colliders on active objects (without the ground).</summary>
        private static List<Collider> Live()
        {
            var list = new List<Collider>(s_Colliders.Count);
            for (int i = s_Colliders.Count - 1; i >= 0; i--)
            {
                Collider c = s_Colliders[i];
                if (Object.IsDead(c))
                {
                    s_Colliders.RemoveAt(i);
                    continue;
                }
                if (c.m_IsGround || c.gameObject == null || !Usable(c)) continue;
                list.Add(c);
            }
            list.Reverse();
            return list;
        }

        /// <summary>The hidden static ground collider at y = 0 (layer 0), made on first use and again after it was destroyed.</summary>
        internal static Collider Ground()
        {
            if (!Object.IsDead(s_Ground)) return s_Ground;
            var go = new GameObject("Ground");
            go.hideFlags = HideFlags.HideAndDontSave;
            go.layer = 0;
            go.isStatic = true;
            var box = go.AddComponent<BoxCollider>();
            box.m_IsGround = true;
            box.center = new Vector3(0f, -0.5f, 0f);
            box.size = new Vector3(20000f, 1f, 20000f);
            Object.DontDestroyOnLoad(go);
            s_Ground = box;
            return box;
        }

        // ---- filters ----

        private static bool Passes(Collider c, int mask, QueryTriggerInteraction q)
        {
            int layer = c.gameObject.layer;
            if (layer < 0 || layer > 31 || (mask & (1 << layer)) == 0) return false;
            if (c.isTrigger)
            {
                bool hitTriggers = q == QueryTriggerInteraction.Collide || (q == QueryTriggerInteraction.UseGlobal && Physics.queriesHitTriggers);
                if (!hitTriggers) return false;
            }
            return true;
        }

        private static bool GroundInMask(int mask)
        {
            return (mask & 1) != 0;
        }

        internal static void SetIgnoreLayers(int l1, int l2, bool ignore)
        {
            if (l1 < 0 || l1 > 31 || l2 < 0 || l2 > 31) throw new ArgumentException("Layer numbers must be between 0 and 31.");
            s_IgnoreLayers[l1 * 32 + l2] = ignore;
            s_IgnoreLayers[l2 * 32 + l1] = ignore;
        }

        internal static bool IgnoresLayers(int l1, int l2)
        {
            if (l1 < 0 || l1 > 31 || l2 < 0 || l2 > 31) return false;
            return s_IgnoreLayers[l1 * 32 + l2];
        }

        internal static void SetIgnorePair(Collider a, Collider b, bool ignore)
        {
            if (Object.IsDead(a) || Object.IsDead(b)) return;
            var p = new Pair(a, b);
            if (ignore) s_IgnoredPairs.Add(p);
            else s_IgnoredPairs.Remove(p);
        }

        /// <summary>An unordered pair of colliders compared by reference.</summary>
        internal readonly struct Pair : IEquatable<Pair>
        {
            public readonly Collider A;
            public readonly Collider B;

            public Pair(Collider a, Collider b)
            {
                A = a;
                B = b;
            }

            public bool Equals(Pair o)
            {
                return (ReferenceEquals(A, o.A) && ReferenceEquals(B, o.B)) || (ReferenceEquals(A, o.B) && ReferenceEquals(B, o.A));
            }

            public override bool Equals(object obj)
            {
                return obj is Pair p && Equals(p);
            }

            public override int GetHashCode()
            {
                return System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(A) ^ System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(B);
            }
        }

        // ---- shapes ----

        internal static Shape ShapeOf(Collider col)
        {
            Transform t = col.transform;
            return ShapeOf(col, t.position, t.rotation);
        }

        internal static Shape ShapeOf(Collider col, Vector3 pos, Quaternion rot)
        {
            var s = new Shape();
            if (col.m_IsGround)
            {
                s.kind = Kind.Ground;
                s.r = Quaternion.identity;
                s.inv = Quaternion.identity;
                return s;
            }
            rot = Norm(rot);
            Vector3 scale = col.transform.lossyScale;
            Vector3 absScale = Abs(scale);
            s.r = rot;
            s.inv = Quaternion.Inverse(rot);
            switch (col)
            {
                case BoxCollider box:
                    s.kind = Kind.Box;
                    s.c = pos + rot * Vector3.Scale(scale, box.center);
                    s.h = Abs(Vector3.Scale(scale, box.size)) * 0.5f;
                    break;
                case MeshCollider mesh:
                    s.kind = Kind.Box;
                {
                    Bounds lb = mesh.LocalBox;
                    s.c = pos + rot * Vector3.Scale(scale, lb.center);
                    s.h = Abs(Vector3.Scale(scale, lb.size)) * 0.5f;
                }
                    break;
                case SphereCollider sphere:
                    s.kind = Kind.Round;
                    s.c = pos + rot * Vector3.Scale(scale, sphere.center);
                    s.radius = Mathf.Abs(sphere.radius) * Mathf.Max(absScale.x, Mathf.Max(absScale.y, absScale.z));
                    s.a = s.c;
                    s.b = s.c;
                    break;
                case CapsuleCollider cap:
                {
                    s.kind = Kind.Round;
                    s.c = pos + rot * Vector3.Scale(scale, cap.center);
                    int d = cap.direction == 0 ? 0 : (cap.direction == 2 ? 2 : 1);
                    Vector3 axis = d == 0 ? Vector3.right : (d == 2 ? Vector3.forward : Vector3.up);
                    float axisScale = d == 0 ? absScale.x : (d == 2 ? absScale.z : absScale.y);
                    float radScale = d == 0 ? Mathf.Max(absScale.y, absScale.z) : (d == 2 ? Mathf.Max(absScale.x, absScale.y) : Mathf.Max(absScale.x, absScale.z));
                    s.radius = Mathf.Abs(cap.radius) * radScale;
                    float half = Mathf.Max(0f, Mathf.Abs(cap.height) * axisScale * 0.5f - s.radius);
                    Vector3 w = rot * axis;
                    s.a = s.c - w * half;
                    s.b = s.c + w * half;
                    break;
                }
                default:
                    s.kind = Kind.Round;
                    s.c = pos;
                    s.a = pos;
                    s.b = pos;
                    s.radius = 0f;
                    break;
            }
            return s;
        }

        private static Quaternion Norm(Quaternion q)
        {
            float m = Mathf.Sqrt(q.x * q.x + q.y * q.y + q.z * q.z + q.w * q.w);
            if (m < 1e-6f) return Quaternion.identity;
            return new Quaternion(q.x / m, q.y / m, q.z / m, q.w / m);
        }

        private static Vector3 Abs(Vector3 v)
        {
            return new Vector3(Mathf.Abs(v.x), Mathf.Abs(v.y), Mathf.Abs(v.z));
        }

        private static float Comp(Vector3 v, int i)
        {
            return i == 0 ? v.x : (i == 1 ? v.y : v.z);
        }

        private static Vector3 Axis(int i)
        {
            return i == 0 ? Vector3.right : (i == 1 ? Vector3.up : Vector3.forward);
        }

        internal static void ShapeBounds(Shape s, out Vector3 min, out Vector3 max)
        {
            switch (s.kind)
            {
                case Kind.Box:
                {
                    Vector3 ax = Abs(s.r * Vector3.right) * s.h.x;
                    Vector3 ay = Abs(s.r * Vector3.up) * s.h.y;
                    Vector3 az = Abs(s.r * Vector3.forward) * s.h.z;
                    Vector3 e = ax + ay + az;
                    min = s.c - e;
                    max = s.c + e;
                    break;
                }
                case Kind.Round:
                {
                    var rr = new Vector3(s.radius, s.radius, s.radius);
                    min = Vector3.Min(s.a, s.b) - rr;
                    max = Vector3.Max(s.a, s.b) + rr;
                    break;
                }
                default:
                    min = new Vector3(-10000f, -1f, -10000f);
                    max = new Vector3(10000f, 0f, 10000f);
                    break;
            }
        }

        private static bool BoundsOverlap(Vector3 amin, Vector3 amax, Vector3 bmin, Vector3 bmax)
        {
            return amin.x <= bmax.x && amax.x >= bmin.x && amin.y <= bmax.y && amax.y >= bmin.y && amin.z <= bmax.z && amax.z >= bmin.z;
        }

        internal static Vector3 ClosestOnSegment(Vector3 a, Vector3 b, Vector3 p, out float t)
        {
            Vector3 ab = b - a;
            float len2 = ab.sqrMagnitude;
            if (len2 < 1e-12f)
            {
                t = 0f;
                return a;
            }
            t = Mathf.Clamp01(Vector3.Dot(p - a, ab) / len2);
            return a + ab * t;
        }

        /// <summary>The point of the shape nearest to p (p itself when inside).</summary>
        internal static Vector3 Closest(Shape s, Vector3 p)
        {
            switch (s.kind)
            {
                case Kind.Box:
                {
                    Vector3 l = s.inv * (p - s.c);
                    l = new Vector3(Mathf.Clamp(l.x, -s.h.x, s.h.x), Mathf.Clamp(l.y, -s.h.y, s.h.y), Mathf.Clamp(l.z, -s.h.z, s.h.z));
                    return s.c + s.r * l;
                }
                case Kind.Round:
                {
                    Vector3 q = ClosestOnSegment(s.a, s.b, p, out _);
                    Vector3 d = p - q;
                    float m = d.magnitude;
                    if (m <= s.radius) return p;
                    return q + d * (s.radius / m);
                }
                default:
                    return p.y > 0f ? new Vector3(p.x, 0f, p.z) : p;
            }
        }

        private static float Dist(Shape s, Vector3 p)
        {
            return (p - Closest(s, p)).magnitude;
        }

        /// <summary>Closest points of two segments (p1-q1 and p2-q2): parameters s and t.</summary>
        private static float SegSeg(Vector3 p1, Vector3 q1, Vector3 p2, Vector3 q2, out float s, out float t)
        {
            Vector3 d1 = q1 - p1, d2 = q2 - p2, r = p1 - p2;
            float a = Vector3.Dot(d1, d1), e = Vector3.Dot(d2, d2), f = Vector3.Dot(d2, r);
            const float eps = 1e-12f;
            if (a <= eps && e <= eps)
            {
                s = t = 0f;
                return (p1 - p2).magnitude;
            }
            if (a <= eps)
            {
                s = 0f;
                t = Mathf.Clamp01(f / e);
            }
            else
            {
                float c = Vector3.Dot(d1, r);
                if (e <= eps)
                {
                    t = 0f;
                    s = Mathf.Clamp01(-c / a);
                }
                else
                {
                    float b = Vector3.Dot(d1, d2);
                    float denom = a * e - b * b;
                    s = denom > eps ? Mathf.Clamp01((b * f - c * e) / denom) : 0f;
                    t = (b * s + f) / e;
                    if (t < 0f)
                    {
                        t = 0f;
                        s = Mathf.Clamp01(-c / a);
                    }
                    else if (t > 1f)
                    {
                        t = 1f;
                        s = Mathf.Clamp01((b - c) / a);
                    }
                }
            }
            return ((p1 + d1 * s) - (p2 + d2 * t)).magnitude;
        }

        /// <summary>Smallest distance from segment a-b to the shape's surface (0 when touching or inside), and where on a-b (0..1).</summary>
        internal static float SegDist(Shape s, Vector3 a, Vector3 b, out float at)
        {
            if (s.kind == Kind.Round)
            {
                float d = SegSeg(a, b, s.a, s.b, out at, out _);
                return Mathf.Max(0f, d - s.radius);
            }
            if (s.kind == Kind.Ground)
            {
                at = a.y <= b.y ? 0f : 1f;
                if (Mathf.Abs(a.y - b.y) < 1e-6f) at = 0.5f;
                return Mathf.Max(0f, Mathf.Min(a.y, b.y));
            }
            if ((b - a).sqrMagnitude < 1e-12f)
            {
                at = 0f;
                return Dist(s, a);
            }
            // Distance to a convex shape is convex along the segment: golden-section search.
            float lo = 0f, hi = 1f;
            const float g = 0.618034f;
            float x1 = hi - g * (hi - lo), x2 = lo + g * (hi - lo);
            float f1 = Dist(s, Vector3.LerpUnclamped(a, b, x1)), f2 = Dist(s, Vector3.LerpUnclamped(a, b, x2));
            for (int i = 0; i < 40 && hi - lo > 1e-6f; i++)
            {
                if (f1 <= f2)
                {
                    hi = x2;
                    x2 = x1;
                    f2 = f1;
                    x1 = hi - g * (hi - lo);
                    f1 = Dist(s, Vector3.LerpUnclamped(a, b, x1));
                }
                else
                {
                    lo = x1;
                    x1 = x2;
                    f1 = f2;
                    x2 = lo + g * (hi - lo);
                    f2 = Dist(s, Vector3.LerpUnclamped(a, b, x2));
                }
            }
            at = (lo + hi) * 0.5f;
            float best = Dist(s, Vector3.LerpUnclamped(a, b, at));
            float da = Dist(s, a), db = Dist(s, b);
            if (da < best)
            {
                best = da;
                at = 0f;
            }
            if (db < best)
            {
                best = db;
                at = 1f;
            }
            return best;
        }

        // ---- rays ----

        internal static List<RaycastHit> RayAll(Vector3 origin, Vector3 direction, float maxDistance, int mask, QueryTriggerInteraction q)
        {
            var list = new List<RaycastHit>();
            float len = direction.magnitude;
            if (len < 1e-9f || float.IsNaN(maxDistance) || maxDistance < 0f) return list;
            Vector3 d = direction / len;
            if (GroundInMask(mask) && origin.y > 0f && d.y < -1e-9f)
            {
                float t = origin.y / -d.y;
                if (t <= maxDistance)
                {
                    Vector3 p = origin + d * t;
                    list.Add(new RaycastHit { m_Collider = Ground(), point = new Vector3(p.x, 0f, p.z), normal = Vector3.up, distance = t });
                }
            }
            float reach = Mathf.Min(maxDistance, 1e5f);
            Vector3 end = origin + d * reach;
            Vector3 rmin = Vector3.Min(origin, end), rmax = Vector3.Max(origin, end);
            foreach (Collider c in Live())
            {
                if (!Passes(c, mask, q)) continue;
                Shape s = ShapeOf(c);
                ShapeBounds(s, out Vector3 bmin, out Vector3 bmax);
                if (!BoundsOverlap(rmin, rmax, bmin, bmax)) continue;
                if (RayShape(c, s, origin, d, maxDistance, out RaycastHit hit)) list.Add(hit);
            }
            list.Sort((x, y) => x.distance.CompareTo(y.distance));
            return list;
        }

        /// <summary>A ray (unit direction) against one shape; rays starting inside the shape do not hit it.</summary>
        internal static bool RayShape(Collider col, Shape s, Vector3 o, Vector3 d, float maxDistance, out RaycastHit hit)
        {
            hit = default;
            if (s.kind == Kind.Ground)
            {
                if (o.y <= 0f || d.y >= -1e-9f) return false;
                float t = o.y / -d.y;
                if (t > maxDistance) return false;
                Vector3 p = o + d * t;
                hit = new RaycastHit { m_Collider = col, point = new Vector3(p.x, 0f, p.z), normal = Vector3.up, distance = t };
                return true;
            }
            if (s.kind == Kind.Box)
            {
                Vector3 lo = s.inv * (o - s.c);
                Vector3 ld = s.inv * d;
                float tmin = float.NegativeInfinity, tmax = float.PositiveInfinity;
                int axis = -1;
                float sign = 1f;
                for (int i = 0; i < 3; i++)
                {
                    float oi = Comp(lo, i), di = Comp(ld, i), hi = Comp(s.h, i);
                    if (Mathf.Abs(di) < 1e-9f)
                    {
                        if (oi < -hi || oi > hi) return false;
                        continue;
                    }
                    float t1 = (-hi - oi) / di, t2 = (hi - oi) / di;
                    float sg = -1f;
                    if (t1 > t2)
                    {
                        float tmp = t1;
                        t1 = t2;
                        t2 = tmp;
                        sg = 1f;
                    }
                    if (t1 > tmin)
                    {
                        tmin = t1;
                        axis = i;
                        sign = sg;
                    }
                    if (t2 < tmax) tmax = t2;
                    if (tmin > tmax) return false;
                }
                if (axis < 0 || tmin < 0f || tmin > maxDistance) return false;
                Vector3 n = s.r * (Axis(axis) * sign);
                hit = new RaycastHit { m_Collider = col, point = o + d * tmin, normal = n, distance = tmin };
                return true;
            }
            // Round: sphere analytically, capsule by sphere tracing.
            if ((s.a - s.b).sqrMagnitude < 1e-12f)
            {
                Vector3 m = o - s.a;
                float b = Vector3.Dot(m, d);
                float c = m.sqrMagnitude - s.radius * s.radius;
                if (c <= 0f) return false;
                if (b > 0f) return false;
                float disc = b * b - c;
                if (disc < 0f) return false;
                float t = -b - Mathf.Sqrt(disc);
                if (t < 0f || t > maxDistance) return false;
                Vector3 p = o + d * t;
                Vector3 n = p - s.a;
                hit = new RaycastHit { m_Collider = col, point = p, normal = n.sqrMagnitude > 1e-12f ? n.normalized : -d, distance = t };
                return true;
            }
            else
            {
                if (Dist(s, o) <= 0f) return false;
                float t = 0f;
                for (int i = 0; i < 256; i++)
                {
                    Vector3 p = o + d * t;
                    Vector3 q = ClosestOnSegment(s.a, s.b, p, out _);
                    float gap = (p - q).magnitude - s.radius;
                    if (gap < 1e-5f)
                    {
                        Vector3 n = p - q;
                        hit = new RaycastHit { m_Collider = col, point = p, normal = n.sqrMagnitude > 1e-12f ? n.normalized : -d, distance = t };
                        return true;
                    }
                    t += gap;
                    if (t > maxDistance) return false;
                }
                return false;
            }
        }

        internal static bool Nearest(List<RaycastHit> hits, out RaycastHit hit)
        {
            if (hits.Count == 0)
            {
                hit = default;
                return false;
            }
            hit = hits[0];
            return true;
        }

        internal static int Fill<T>(List<T> found, T[] results)
        {
            if (results == null) return 0;
            int n = Math.Min(found.Count, results.Length);
            for (int i = 0; i < n; i++) results[i] = found[i];
            return n;
        }

        // ---- shape casts ----

        /// <summary>
        /// Sweeps the capsule p1-p2 (radius r; a sphere when p1 == p2) along direction. Colliders it already
        /// overlaps are reported with distance 0, point zero and normal -direction when includeInitial is set.
        /// </summary>
        internal static List<RaycastHit> SweepAll(Vector3 p1, Vector3 p2, float radius, Vector3 direction, float maxDistance,
            int mask, QueryTriggerInteraction q, bool includeInitial)
        {
            var list = new List<RaycastHit>();
            float len = direction.magnitude;
            if (len < 1e-9f || float.IsNaN(maxDistance) || maxDistance < 0f) return list;
            Vector3 d = direction / len;
            radius = Mathf.Max(0f, radius);
            if (GroundInMask(mask))
            {
                float low = Mathf.Min(p1.y, p2.y) - radius;
                if (low <= 0f)
                {
                    if (includeInitial) list.Add(new RaycastHit { m_Collider = Ground(), point = Vector3.zero, normal = -d, distance = 0f });
                }
                else if (d.y < -1e-9f)
                {
                    float t = low / -d.y;
                    if (t <= maxDistance)
                    {
                        Vector3 lowest = Mathf.Abs(p1.y - p2.y) < 1e-5f ? (p1 + p2) * 0.5f : (p1.y < p2.y ? p1 : p2);
                        Vector3 p = lowest + d * t;
                        list.Add(new RaycastHit { m_Collider = Ground(), point = new Vector3(p.x, 0f, p.z), normal = Vector3.up, distance = t });
                    }
                }
            }
            float reach = Mathf.Min(maxDistance, 1e5f);
            var rr = new Vector3(radius, radius, radius);
            Vector3 smin = Vector3.Min(Vector3.Min(p1, p2), Vector3.Min(p1 + d * reach, p2 + d * reach)) - rr;
            Vector3 smax = Vector3.Max(Vector3.Max(p1, p2), Vector3.Max(p1 + d * reach, p2 + d * reach)) + rr;
            foreach (Collider c in Live())
            {
                if (!Passes(c, mask, q)) continue;
                Shape s = ShapeOf(c);
                ShapeBounds(s, out Vector3 bmin, out Vector3 bmax);
                if (!BoundsOverlap(smin, smax, bmin, bmax)) continue;
                if (!Sweep(s, p1, p2, radius, d, maxDistance, out float dist, out Vector3 point, out Vector3 normal, out bool initial)) continue;
                if (initial && !includeInitial) continue;
                list.Add(new RaycastHit { m_Collider = c, point = point, normal = normal, distance = dist });
            }
            list.Sort((x, y) => x.distance.CompareTo(y.distance));
            return list;
        }

        /// <summary>Conservative advancement of the swept capsule towards the shape.</summary>
        private static bool Sweep(Shape s, Vector3 p1, Vector3 p2, float radius, Vector3 d, float maxDistance,
            out float dist, out Vector3 point, out Vector3 normal, out bool initial)
        {
            dist = 0f;
            point = Vector3.zero;
            normal = -d;
            initial = false;
            float t = 0f;
            for (int i = 0; i < 160; i++)
            {
                Vector3 a = p1 + d * t, b = p2 + d * t;
                float sd = SegDist(s, a, b, out float at);
                float gap = sd - radius;
                if (gap <= 1e-4f)
                {
                    if (i == 0)
                    {
                        initial = true;
                        return true;
                    }
                    Vector3 p = Vector3.LerpUnclamped(a, b, at);
                    Vector3 qp = Closest(s, p);
                    Vector3 n = p - qp;
                    dist = t;
                    point = qp;
                    normal = n.sqrMagnitude > 1e-12f ? n.normalized : -d;
                    return true;
                }
                t += gap;
                if (t > maxDistance) return false;
            }
            return false;
        }

        // ---- overlaps ----

        internal static List<Collider> OverlapRound(Vector3 p1, Vector3 p2, float radius, int mask, QueryTriggerInteraction q)
        {
            var list = new List<Collider>();
            radius = Mathf.Max(0f, radius);
            if (GroundInMask(mask) && Mathf.Min(p1.y, p2.y) - radius <= 0f) list.Add(Ground());
            var rr = new Vector3(radius, radius, radius);
            Vector3 qmin = Vector3.Min(p1, p2) - rr, qmax = Vector3.Max(p1, p2) + rr;
            foreach (Collider c in Live())
            {
                if (!Passes(c, mask, q)) continue;
                Shape s = ShapeOf(c);
                ShapeBounds(s, out Vector3 bmin, out Vector3 bmax);
                if (!BoundsOverlap(qmin, qmax, bmin, bmax)) continue;
                if (SegDist(s, p1, p2, out _) <= radius) list.Add(c);
            }
            return list;
        }

        // ---- penetration ----

        /// <summary>The smallest move (dir * dist) that takes a out of b; false when they do not overlap.</summary>
        internal static bool Penetration(Shape a, Shape b, out Vector3 dir, out float dist)
        {
            dir = Vector3.zero;
            dist = 0f;
            if (a.kind == Kind.Ground && b.kind == Kind.Ground) return false;
            if (b.kind == Kind.Ground)
            {
                ShapeBounds(a, out Vector3 min, out _);
                if (min.y >= 0f) return false;
                dir = Vector3.up;
                dist = -min.y;
                return true;
            }
            if (a.kind == Kind.Ground)
            {
                if (!Penetration(b, a, out dir, out dist)) return false;
                dir = -dir;
                return true;
            }
            if (a.kind == Kind.Box && b.kind == Kind.Box) return BoxBox(a, b, out dir, out dist, false);
            if (a.kind == Kind.Box)
            {
                if (!Penetration(b, a, out dir, out dist)) return false;
                dir = -dir;
                return true;
            }

            // a is round (segment with radius).
            float sd = SegDist(b, a.a, a.b, out float at);
            if (sd >= a.radius) return false;
            Vector3 p = Vector3.LerpUnclamped(a.a, a.b, at);
            if (sd > 1e-6f)
            {
                Vector3 q = Closest(b, p);
                dir = (p - q) / sd;
                dist = a.radius - sd;
                return true;
            }
            if (b.kind == Kind.Box)
            {
                // The segment reaches into the box: push out along the box axis that needs the least.
                Vector3 ac = (a.a + a.b) * 0.5f;
                float best = float.PositiveInfinity;
                for (int i = 0; i < 3; i++)
                {
                    Vector3 ax = b.r * Axis(i);
                    float pa = Vector3.Dot(a.a, ax), pb = Vector3.Dot(a.b, ax), pc = Vector3.Dot(b.c, ax), hi = Comp(b.h, i);
                    float capMin = Mathf.Min(pa, pb) - a.radius, capMax = Mathf.Max(pa, pb) + a.radius;
                    float up = pc + hi - capMin;
                    float down = capMax - (pc - hi);
                    if (up < best)
                    {
                        best = up;
                        dir = ax;
                    }
                    if (down < best)
                    {
                        best = down;
                        dir = -ax;
                    }
                }
                if (best <= 0f) return false;
                dist = best;
                return true;
            }
            // Two round shapes whose core segments meet.
            float core = SegSeg(a.a, a.b, b.a, b.b, out float s1, out float t1);
            Vector3 pa2 = Vector3.LerpUnclamped(a.a, a.b, s1), pb2 = Vector3.LerpUnclamped(b.a, b.b, t1);
            Vector3 v = pa2 - pb2;
            dir = core > 1e-6f ? v / core : Vector3.up;
            dist = a.radius + b.radius - core;
            return dist > 0f;
        }

        /// <summary>Separating-axis test of two oriented boxes; dir pushes a out of b.</summary>
        private static bool BoxBox(Shape a, Shape b, out Vector3 dir, out float dist, bool testOnly)
        {
            dir = Vector3.zero;
            dist = 0f;
            var axes = new Vector3[15];
            Vector3[] aa = { a.r * Vector3.right, a.r * Vector3.up, a.r * Vector3.forward };
            Vector3[] ba = { b.r * Vector3.right, b.r * Vector3.up, b.r * Vector3.forward };
            int n = 0;
            for (int i = 0; i < 3; i++) axes[n++] = aa[i];
            for (int i = 0; i < 3; i++) axes[n++] = ba[i];
            for (int i = 0; i < 3; i++)
                for (int j = 0; j < 3; j++) axes[n++] = Vector3.Cross(aa[i], ba[j]);
            Vector3 tvec = b.c - a.c;
            float best = float.PositiveInfinity;
            for (int k = 0; k < n; k++)
            {
                Vector3 l = axes[k];
                float m = l.magnitude;
                if (m < 1e-5f) continue;
                l /= m;
                float ra = a.h.x * Mathf.Abs(Vector3.Dot(aa[0], l)) + a.h.y * Mathf.Abs(Vector3.Dot(aa[1], l)) + a.h.z * Mathf.Abs(Vector3.Dot(aa[2], l));
                float rb = b.h.x * Mathf.Abs(Vector3.Dot(ba[0], l)) + b.h.y * Mathf.Abs(Vector3.Dot(ba[1], l)) + b.h.z * Mathf.Abs(Vector3.Dot(ba[2], l));
                float tl = Vector3.Dot(tvec, l);
                float overlap = ra + rb - Mathf.Abs(tl);
                if (overlap <= 0f) return false;
                if (!testOnly && overlap < best)
                {
                    best = overlap;
                    dir = tl > 0f ? -l : l;
                }
            }
            dist = testOnly ? 0f : best;
            return true;
        }

        // ---- bodies ----

        internal static Vector3 AutoCenterOfMass(Rigidbody rb)
        {
            if (!Alive(rb)) return Vector3.zero;
            Transform t = rb.transform;
            Quaternion inv = Quaternion.Inverse(Norm(t.rotation));
            Vector3 sum = Vector3.zero;
            int n = 0;
            foreach (Collider c in rb.GetComponentsInChildren<Collider>())
            {
                if (!Usable(c) || c.isTrigger || c.attachedRigidbody != rb) continue;
                Shape s = ShapeOf(c);
                Vector3 center = s.kind == Kind.Box ? s.c : (s.a + s.b) * 0.5f;
                sum += inv * (center - t.position);
                n++;
            }
            return n > 0 ? sum / n : Vector3.zero;
        }

        internal static float ScalarInertia(Rigidbody rb)
        {
            float m = Mathf.Max(1e-4f, rb.mass);
            if (!Alive(rb)) return m * 0.1f;
            bool any = false;
            Vector3 min = Vector3.zero, max = Vector3.zero;
            foreach (Collider c in rb.GetComponentsInChildren<Collider>())
            {
                if (!Usable(c) || c.isTrigger || c.attachedRigidbody != rb) continue;
                ShapeBounds(ShapeOf(c), out Vector3 cmin, out Vector3 cmax);
                min = any ? Vector3.Min(min, cmin) : cmin;
                max = any ? Vector3.Max(max, cmax) : cmax;
                any = true;
            }
            if (!any) return m * 0.1f;
            Vector3 e = (max - min) * 0.5f;
            return Mathf.Max(1e-4f, m * (e.x * e.x + e.y * e.y + e.z * e.z) * (2f / 9f));
        }

        /// <summary>How a force of the given mode changes velocity: Force/Acceleration per second (applied over the step), Impulse/VelocityChange at once.</summary>
        internal static void Split(Vector3 f, ForceMode mode, float massOrInertia, out Vector3 perSecond, out Vector3 now)
        {
            float m = Mathf.Max(1e-6f, massOrInertia);
            perSecond = Vector3.zero;
            now = Vector3.zero;
            switch (mode)
            {
                case ForceMode.Force:
                    perSecond = f / m;
                    break;
                case ForceMode.Acceleration:
                    perSecond = f;
                    break;
                case ForceMode.Impulse:
                    now = f / m;
                    break;
                default:
                    now = f;
                    break;
            }
        }

        private sealed class Contact
        {
            public Collider Self;
            public Rigidbody SelfBody;
            public Collider Other;
            public Rigidbody OtherBody;
            public Vector3 Normal;
            public Vector3 Point;
            public float Depth;
            public Vector3 RelativeVelocity;
            public Vector3 Impulse;
        }

        /// <summary>One simulation step: integrate the awake dynamic bodies, resolve contacts, send the messages.</summary>
        internal static void Step(float dt)
        {
            if (dt <= 0f) return;
            List<Collider> live = Live();
            var attached = new Dictionary<Collider, Rigidbody>(ReferenceComparer<Collider>.Instance);
            var byBody = new Dictionary<Rigidbody, List<Collider>>(ReferenceComparer<Rigidbody>.Instance);
            foreach (Collider c in live)
            {
                Rigidbody rb = c.attachedRigidbody;
                attached[c] = rb;
                if (rb == null) continue;
                if (!byBody.TryGetValue(rb, out List<Collider> own)) byBody[rb] = own = new List<Collider>();
                own.Add(c);
            }

            var contacts = new List<Contact>();
            var newContacts = new Dictionary<Pair, bool>();
            var newTriggers = new Dictionary<Pair, bool>();
            var triggerPairs = new List<Pair>();
            Collider ground = null;

            s_IgnoredPairs.RemoveWhere(p => Object.IsDead(p.A) || Object.IsDead(p.B));
            for (int bi = s_Bodies.Count - 1; bi >= 0; bi--)
            {
                if (Object.IsDead(s_Bodies[bi])) s_Bodies.RemoveAt(bi);
            }
            foreach (Rigidbody rb in s_Bodies.ToArray())
            {
                if (!Alive(rb) || !rb.gameObject.activeInHierarchy) continue;
                byBody.TryGetValue(rb, out List<Collider> own);
                own = own ?? new List<Collider>();

                // Triggers touched by this body's colliders (kinematic or dynamic, awake or asleep).
                foreach (Collider c in own)
                {
                    foreach (Collider o in live)
                    {
                        if (!(c.isTrigger || o.isTrigger)) continue;
                        if (ReferenceEquals(attached[o], rb) || IgnoresLayers(c.gameObject.layer, o.gameObject.layer)) continue;
                        var key = new Pair(c, o);
                        if (newTriggers.ContainsKey(key)) continue;
                        if (Overlaps(ShapeOf(c), ShapeOf(o)))
                        {
                            newTriggers[key] = true;
                            triggerPairs.Add(key);
                        }
                    }
                }

                if (rb.isKinematic)
                {
                    // A kinematic body's speed, as seen by what it hits, comes from how its transform moved.
                    Vector3 now = rb.transform.position;
                    rb.m_KinematicVelocity = rb.m_HasLastPosition ? (now - rb.m_LastPosition) / dt : Vector3.zero;
                    rb.m_LastPosition = now;
                    rb.m_HasLastPosition = true;
                    rb.m_PendingAccel = rb.m_PendingDv = rb.m_PendingAngAccel = rb.m_PendingDw = Vector3.zero;
                    continue;
                }
                bool pushed = rb.m_PendingAccel != Vector3.zero || rb.m_PendingDv != Vector3.zero
                    || rb.m_PendingAngAccel != Vector3.zero || rb.m_PendingDw != Vector3.zero;
                if (rb.m_Sleeping && !pushed)
                {
                    // Asleep: its resting contacts stay as they are, unless what it rests on went away.
                    bool lostSupport = false;
                    var keep = new List<Pair>();
                    foreach (var kv in s_Contacts)
                    {
                        bool mineA = own.Contains(kv.Key.A), mineB = own.Contains(kv.Key.B);
                        if (!mineA && !mineB) continue;
                        Collider other = mineA ? kv.Key.B : kv.Key.A;
                        if (!other.m_IsGround && !Usable(other)) lostSupport = true;
                        else keep.Add(kv.Key);
                    }
                    // A moving body (kinematic or awake) reaching into a sleeping one wakes it.
                    if (!lostSupport && rb.detectCollisions) lostSupport = TouchedByBody(rb, own, live, attached);
                    if (!lostSupport)
                    {
                        foreach (Pair k2 in keep) newContacts[k2] = true;
                        continue;
                    }
                }
                rb.m_Sleeping = false;

                Vector3 v = rb.linearVelocity;
                Vector3 w = rb.angularVelocity;
                if (rb.useGravity) v += Physics.gravity * dt;
                v += rb.m_PendingAccel * dt + rb.m_PendingDv;
                w += rb.m_PendingAngAccel * dt + rb.m_PendingDw;
                rb.m_PendingAccel = rb.m_PendingDv = rb.m_PendingAngAccel = rb.m_PendingDw = Vector3.zero;
                v *= 1f / (1f + dt * Mathf.Max(0f, rb.linearDamping));
                w *= 1f / (1f + dt * Mathf.Max(0f, rb.angularDamping));
                if (w.magnitude > rb.maxAngularVelocity) w = w.normalized * rb.maxAngularVelocity;
                if (v.magnitude > rb.maxLinearVelocity) v = v.normalized * rb.maxLinearVelocity;
                RigidbodyConstraints k = rb.constraints;
                if ((k & RigidbodyConstraints.FreezePositionX) != 0) v.x = 0f;
                if ((k & RigidbodyConstraints.FreezePositionY) != 0) v.y = 0f;
                if ((k & RigidbodyConstraints.FreezePositionZ) != 0) v.z = 0f;
                if ((k & RigidbodyConstraints.FreezeRotationX) != 0) w.x = 0f;
                if ((k & RigidbodyConstraints.FreezeRotationY) != 0) w.y = 0f;
                if ((k & RigidbodyConstraints.FreezeRotationZ) != 0) w.z = 0f;

                Transform t = rb.transform;
                Vector3 pos = t.position + v * dt;
                Quaternion rot = t.rotation;
                float wm = w.magnitude;
                if (wm > 1e-6f)
                {
                    Vector3 com = pos + rot * rb.centerOfMass;
                    Quaternion dq = Quaternion.AngleAxis(wm * dt * Mathf.Rad2Deg, w / wm);
                    pos = com + dq * (pos - com);
                    rot = Norm(dq * rot);
                }
                t.SetPositionAndRotation(pos, rot);

                bool grounded = false;
                if (rb.detectCollisions && own.Count > 0)
                {
                    Vector3 before = v;
                    var mine = new List<Contact>();
                    // The ground.
                    Collider lowest = null;
                    float minY = float.PositiveInfinity;
                    foreach (Collider c in own)
                    {
                        if (c.isTrigger || IgnoresLayers(c.gameObject.layer, 0)) continue;
                        ShapeBounds(ShapeOf(c), out Vector3 cmin, out _);
                        if (cmin.y < minY)
                        {
                            minY = cmin.y;
                            lowest = c;
                        }
                    }
                    if (lowest != null && minY < 0f)
                    {
                        t.position = t.position + new Vector3(0f, -minY, 0f);
                        if (ground == null) ground = Ground();
                        Vector3 at = lowest.bounds.center;
                        mine.Add(new Contact { Self = lowest, SelfBody = rb, Other = ground, Normal = Vector3.up, Point = new Vector3(at.x, 0f, at.z), Depth = -minY });
                    }
                    // The other colliders.
                    foreach (Collider c in own)
                    {
                        if (c.isTrigger) continue;
                        foreach (Collider o in live)
                        {
                            Rigidbody orb = attached[o];
                            if (o.isTrigger || ReferenceEquals(orb, rb)) continue;
                            if (orb != null && !orb.detectCollisions) continue;
                            if (IgnoresLayers(c.gameObject.layer, o.gameObject.layer) || s_IgnoredPairs.Contains(new Pair(c, o))) continue;
                            Shape sc = ShapeOf(c);
                            Shape so = ShapeOf(o);
                            ShapeBounds(sc, out Vector3 amin, out Vector3 amax);
                            ShapeBounds(so, out Vector3 bmin, out Vector3 bmax);
                            if (!BoundsOverlap(amin, amax, bmin, bmax)) continue;
                            if (!Penetration(sc, so, out Vector3 n, out float depth) || depth <= 1e-6f) continue;
                            // Only this body is pushed out of o, and only this body's velocity
                            // changes afterwards. If o belongs to another dynamic body, that body
                            // gets no push and no impulse, unlike Unity, where two colliding
                            // dynamic bodies exchange momentum.
                            t.position = t.position + n * depth;
                            Vector3 cc = sc.kind == Kind.Box ? sc.c : (sc.a + sc.b) * 0.5f;
                            mine.Add(new Contact { Self = c, SelfBody = rb, Other = o, OtherBody = orb, Normal = n, Point = Closest(so, cc), Depth = depth });
                        }
                    }
                    // Velocity response: no motion into a contact; friction while resting on something.
                    foreach (Contact ct in mine)
                    {
                        float vn = Vector3.Dot(v, ct.Normal);
                        // Only the part of the velocity that points into the contact is removed,
                        // so a body never rebounds from anything, whatever the colliders are.
                        if (vn < 0f) v -= ct.Normal * vn;
                        if (ct.Normal.y > 0.5f) grounded = true;
                    }
                    if (grounded)
                    {
                        var vh = new Vector3(v.x, 0f, v.z);
                        float sp = vh.magnitude;
                        // Friction is this fixed figure for every collider, where Unity takes
                        // friction from the colliders' physic materials. With gravity 9.81 and dt
                        // 0.02, horizontal speed drops by 0.6 · 9.81 · 0.02 ≈ 0.118 per step while
                        // grounded. Spin loses 4·dt of itself, 8 % at that step size.
                        float dec = 0.6f * Physics.gravity.magnitude * dt;
                        if (sp > 1e-6f)
                        {
                            float ns = Mathf.Max(0f, sp - dec);
                            v = new Vector3(vh.x * ns / sp, v.y, vh.z * ns / sp);
                        }
                        w *= Mathf.Max(0f, 1f - 4f * dt);
                    }
                    foreach (Contact ct in mine)
                    {
                        Vector3 otherV = ct.OtherBody == null ? Vector3.zero
                            : (ct.OtherBody.isKinematic ? ct.OtherBody.m_KinematicVelocity : ct.OtherBody.linearVelocity);
                        ct.RelativeVelocity = before - otherV;
                        ct.Impulse = (v - before) * rb.mass;
                        var key = new Pair(ct.Self, ct.Other);
                        if (newContacts.ContainsKey(key)) continue;
                        newContacts[key] = true;
                        contacts.Add(ct);
                    }
                }

                rb.SetVelocityRaw(v, w);
                float energy = 0.5f * (v.sqrMagnitude + w.sqrMagnitude);
                if (energy < rb.sleepThreshold)
                {
                    rb.m_StillTime += dt;
                    if (rb.m_StillTime >= 0.4f) rb.Sleep();
                }
                else
                {
                    rb.m_StillTime = 0f;
                }
            }

            // Messages, after every body has moved.
            Dictionary<Pair, bool> oldContacts = s_Contacts;
            Dictionary<Pair, bool> oldTriggers = s_Triggers;
            s_Contacts = newContacts;
            s_Triggers = newTriggers;
            foreach (Contact ct in contacts)
            {
                string msg = oldContacts.ContainsKey(new Pair(ct.Self, ct.Other)) ? "OnCollisionStay" : "OnCollisionEnter";
                SendCollision(ct, msg);
            }
            foreach (var kv in oldContacts)
            {
                if (newContacts.ContainsKey(kv.Key)) continue;
                Collider a = kv.Key.A, b = kv.Key.B;
                if (Object.IsDead(a) || Object.IsDead(b)) continue;
                var ct = new Contact { Self = a, SelfBody = a.attachedRigidbody, Other = b, OtherBody = b.attachedRigidbody };
                SendCollision(ct, "OnCollisionExit");
            }
            foreach (Pair p in triggerPairs)
            {
                string msg = oldTriggers.ContainsKey(p) ? "OnTriggerStay" : "OnTriggerEnter";
                SendTrigger(p.A, p.B, msg);
            }
            foreach (var kv in oldTriggers)
            {
                if (newTriggers.ContainsKey(kv.Key)) continue;
                if (Object.IsDead(kv.Key.A) || Object.IsDead(kv.Key.B)) continue;
                SendTrigger(kv.Key.A, kv.Key.B, "OnTriggerExit");
            }
        }

        private static bool TouchedByBody(Rigidbody rb, List<Collider> own, List<Collider> live, Dictionary<Collider, Rigidbody> attached)
        {
            foreach (Collider c in own)
            {
                if (c.isTrigger) continue;
                Shape sc = ShapeOf(c);
                ShapeBounds(sc, out Vector3 amin, out Vector3 amax);
                foreach (Collider o in live)
                {
                    Rigidbody orb = attached[o];
                    if (orb == null || ReferenceEquals(orb, rb) || o.isTrigger || !orb.detectCollisions) continue;
                    if (IgnoresLayers(c.gameObject.layer, o.gameObject.layer) || s_IgnoredPairs.Contains(new Pair(c, o))) continue;
                    Shape so = ShapeOf(o);
                    ShapeBounds(so, out Vector3 bmin, out Vector3 bmax);
                    if (!BoundsOverlap(amin, amax, bmin, bmax)) continue;
                    if (Penetration(sc, so, out _, out float depth) && depth > 1e-4f) return true;
                }
            }
            return false;
        }

        private static bool Overlaps(Shape a, Shape b)
        {
            if (a.kind == Kind.Box && b.kind == Kind.Box) return BoxBox(a, b, out _, out _, true);
            if (a.kind == Kind.Round) return SegDist(b, a.a, a.b, out _) <= a.radius;
            if (b.kind == Kind.Round) return SegDist(a, b.a, b.b, out _) <= b.radius;
            return Penetration(a, b, out _, out _);
        }

        private static void SendCollision(Contact ct, string method)
        {
            var mineSide = new Collision
            {
                m_Collider = ct.Other,
                m_Rigidbody = ct.OtherBody,
                m_RelativeVelocity = ct.RelativeVelocity,
                m_Impulse = ct.Impulse,
                m_Contacts = new[] { new ContactPoint { m_Point = ct.Point, m_Normal = ct.Normal, m_Separation = -ct.Depth, m_This = ct.Self, m_Other = ct.Other, m_Impulse = ct.Impulse } },
            };
            var otherSide = new Collision
            {
                m_Collider = ct.Self,
                m_Rigidbody = ct.SelfBody,
                m_RelativeVelocity = -ct.RelativeVelocity,
                m_Impulse = -ct.Impulse,
                m_Contacts = new[] { new ContactPoint { m_Point = ct.Point, m_Normal = -ct.Normal, m_Separation = -ct.Depth, m_This = ct.Other, m_Other = ct.Self, m_Impulse = -ct.Impulse } },
            };
            Deliver(ct.Self, ct.SelfBody, method, mineSide);
            if (!ct.Other.m_IsGround) Deliver(ct.Other, ct.OtherBody, method, otherSide);
        }

        private static void SendTrigger(Collider a, Collider b, string method)
        {
            Deliver(a, a.attachedRigidbody, method, b);
            Deliver(b, b.attachedRigidbody, method, a);
        }

        /// <summary>Calls the message on every script of the collider's object and of its body's object.</summary>
        private static void Deliver(Collider c, Rigidbody rb, string method, object arg)
        {
            if (!Alive(c)) return;
            GameObject first = c.gameObject;
            DeliverTo(first, method, arg);
            if (Alive(rb) && !ReferenceEquals(rb.gameObject, first)) DeliverTo(rb.gameObject, method, arg);
        }

        private static void DeliverTo(GameObject go, string method, object arg)
        {
            if (Object.IsDead(go) || !go.activeInHierarchy) return;
            foreach (MonoBehaviour mb in go.GetComponents<MonoBehaviour>())
            {
                if (Object.IsDead(mb)) continue;
                EngineHost.InvokeMessage(mb, method, arg);
            }
        }

        private sealed class ReferenceComparer<T> : IEqualityComparer<T> where T : class
        {
            public static readonly ReferenceComparer<T> Instance = new ReferenceComparer<T>();

            public bool Equals(T a, T b)
            {
                return ReferenceEquals(a, b);
            }

            public int GetHashCode(T o)
            {
                return System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(o);
            }
        }

        private static readonly Dictionary<PrimitiveType, Mesh> s_PrimitiveMeshes = new Dictionary<PrimitiveType, Mesh>();
        private static Material s_DefaultMaterial;

        /// <summary>Adds the primitive's MeshFilter (a shared mesh per kind) and MeshRenderer (the shared default material).</summary>
        internal static void AddPrimitiveVisuals(GameObject go, PrimitiveType type)
        {
            if (!s_PrimitiveMeshes.TryGetValue(type, out Mesh mesh) || Object.IsDead(mesh))
            {
                mesh = PrimitiveMesh(type);
                s_PrimitiveMeshes[type] = mesh;
            }
            if (Object.IsDead(s_DefaultMaterial))
            {
                s_DefaultMaterial = new Material(Shader.Find("Standard"));
                s_DefaultMaterial.name = "Default-Material";
            }
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            go.AddComponent<MeshRenderer>().sharedMaterial = s_DefaultMaterial;
        }

        private static Mesh PrimitiveMesh(PrimitiveType type)
        {
            var verts = new List<Vector3>();
            var tris = new List<int>();
            if (type == PrimitiveType.Sphere)
            {
                // Latitude/longitude sphere of radius 0.5.
                const int rings = 8, segs = 12;
                for (int i = 0; i <= rings; i++)
                {
                    float th = Mathf.PI * i / rings;
                    for (int j = 0; j <= segs; j++)
                    {
                        float ph = 2f * Mathf.PI * j / segs;
                        verts.Add(new Vector3(Mathf.Sin(th) * Mathf.Cos(ph), Mathf.Cos(th), Mathf.Sin(th) * Mathf.Sin(ph)) * 0.5f);
                    }
                }
                for (int i = 0; i < rings; i++)
                {
                    for (int j = 0; j < segs; j++)
                    {
                        int a = i * (segs + 1) + j, b = a + segs + 1;
                        tris.Add(a);
                        tris.Add(a + 1);
                        tris.Add(b);
                        tris.Add(b);
                        tris.Add(a + 1);
                        tris.Add(b + 1);
                    }
                }
            }
            else if (type == PrimitiveType.Plane || type == PrimitiveType.Quad)
            {
                float e = type == PrimitiveType.Plane ? 5f : 0.5f;
                if (type == PrimitiveType.Plane)
                {
                    verts.Add(new Vector3(-e, 0f, -e));
                    verts.Add(new Vector3(-e, 0f, e));
                    verts.Add(new Vector3(e, 0f, e));
                    verts.Add(new Vector3(e, 0f, -e));
                }
                else
                {
                    verts.Add(new Vector3(-e, -e, 0f));
                    verts.Add(new Vector3(-e, e, 0f));
                    verts.Add(new Vector3(e, e, 0f));
                    verts.Add(new Vector3(e, -e, 0f));
                }
                tris.AddRange(new[] { 0, 1, 2, 0, 2, 3 });
            }
            else
            {
                // Cube, and the box around a capsule or cylinder (1 x 2 x 1).
                float hy = type == PrimitiveType.Cube ? 0.5f : 1f;
                for (int i = 0; i < 8; i++)
                {
                    verts.Add(new Vector3((i & 1) != 0 ? 0.5f : -0.5f, (i & 2) != 0 ? hy : -hy, (i & 4) != 0 ? 0.5f : -0.5f));
                }
                tris.AddRange(new[]
                {
                    0, 2, 3, 0, 3, 1, 4, 5, 7, 4, 7, 6, 0, 4, 6, 0, 6, 2,
                    1, 3, 7, 1, 7, 5, 0, 1, 5, 0, 5, 4, 2, 6, 7, 2, 7, 3,
                });
            }
            var mesh = new Mesh();
            mesh.name = type.ToString();
            mesh.vertices = verts.ToArray();
            mesh.triangles = tris.ToArray();
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }
    }
}
