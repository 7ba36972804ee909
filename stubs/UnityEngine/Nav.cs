// Stand-in for the engine's navigation mesh queries (UnityEngine.AI: NavMesh, NavMeshHit, NavMeshPath).
//
// The walkable surface is the flat ground at y = 0, infinite and without edges. SamplePosition snaps a
// point straight down/up onto it when it is within maxDistance; CalculatePath gives a complete straight
// path (start and end snapped onto the ground) when both ends are within reach of the ground.

using System;

namespace UnityEngine.AI
{
    public enum NavMeshPathStatus
    {
        PathComplete = 0,
        PathPartial = 1,
        PathInvalid = 2,
    }

    public struct NavMeshHit
    {
        public Vector3 position { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public int mask { get; set; }
        public bool hit { get; set; }
    }

    public sealed class NavMeshPath
    {
        internal Vector3[] m_Corners = new Vector3[0];

        public NavMeshPath()
        {
            status = NavMeshPathStatus.PathInvalid;
        }

        public NavMeshPathStatus status { get; internal set; }

        public Vector3[] corners
        {
            get { return (Vector3[])m_Corners.Clone(); }
        }

        public void ClearCorners()
        {
            m_Corners = new Vector3[0];
            status = NavMeshPathStatus.PathInvalid;
        }
    }

    public static partial class NavMesh
    {
        public const int AllAreas = -1;

        /// <summary>The area bit of the ground (area 0, "Walkable").</summary>
        private const int WalkableMask = 1;

        /// <summary>How far above or below the ground a path end may be and still count as on the navmesh.</summary>
        public static float pathEndReach = 2f;

        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
        {
            float d = Mathf.Abs(sourcePosition.y);
            if ((areaMask & WalkableMask) == 0 || float.IsNaN(d) || d > maxDistance)
            {
                hit = new NavMeshHit
                {
                    position = Vector3.positiveInfinity,
                    normal = Vector3.zero,
                    distance = float.PositiveInfinity,
                    mask = 0,
                    hit = false,
                };
                return false;
            }
            hit = new NavMeshHit
            {
                position = new Vector3(sourcePosition.x, 0f, sourcePosition.z),
                normal = Vector3.up,
                distance = d,
                mask = WalkableMask,
                hit = true,
            };
            return true;
        }

        public static bool CalculatePath(Vector3 sourcePosition, Vector3 targetPosition, int areaMask, NavMeshPath path)
        {
            if (path == null) throw new ArgumentNullException(nameof(path));
            path.ClearCorners();
            if (!SamplePosition(sourcePosition, out NavMeshHit a, pathEndReach, areaMask)
                || !SamplePosition(targetPosition, out NavMeshHit b, pathEndReach, areaMask))
            {
                return false;
            }
            path.m_Corners = new[] { a.position, b.position };
            path.status = NavMeshPathStatus.PathComplete;
            return true;
        }

        /// <summary>The ground has no edge: always false, with the point snapped onto the ground and an infinite distance.</summary>
        public static bool FindClosestEdge(Vector3 sourcePosition, out NavMeshHit hit, int areaMask)
        {
            hit = new NavMeshHit
            {
                position = new Vector3(sourcePosition.x, 0f, sourcePosition.z),
                normal = Vector3.zero,
                distance = float.PositiveInfinity,
                mask = (areaMask & WalkableMask) != 0 ? WalkableMask : 0,
                hit = false,
            };
            return false;
        }
    }
}
