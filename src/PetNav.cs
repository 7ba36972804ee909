using UnityEngine;
using UnityEngine.AI;

namespace PetCompanion;

// Navmesh helpers for choosing where a pet stands. A spot only counts when
// the line of sight to the target is open and a full walk on the mesh
// reaches it.
internal static class PetNav
{
    /// <summary>
    /// Reused so path queries do not allocate. The Route overload without a path writes into it.
    /// </summary>
    private static readonly NavMeshPath Tmp = new();
    /// <summary>
    /// Only the first twelve hits a ray reports are examined.
    /// </summary>
    private static readonly RaycastHit[] Hits = new RaycastHit[12];
    /// <summary>
    /// -2 means not computed yet, since -1 is a real mask covering every layer. The value is cached
    /// on first read, so it reflects RayMask as it stood then.
    /// </summary>
    private static int _mask = -2;

    // The ray mask without the navmesh-only helper layer.
    private static int Mask
    {
        get
        {
            if (_mask == -2)
            {
                int m = PetPhysics.RayMask;
                int navOnly = LayerMask.NameToLayer("NavmeshOnly");
                // NameToLayer gives -1 for a missing layer, and then the mask is left as is.
                if (navOnly >= 0) m &= ~(1 << navOnly);
                _mask = m;
            }
            return _mask;
        }
    }

    internal static bool Snap(Vector3 p, float range, out Vector3 snapped)
    {
        if (NavMesh.SamplePosition(p, out NavMeshHit hit, range, NavMesh.AllAreas))
        { snapped = hit.position; return true; }
        snapped = p;
        return false;
    }

    // A collider that should block sight. Grabbable things, players and
    // triggers are ignored so the pet never refuses a spot because someone
    // is holding something or stands near it
    private static bool IsWall(Collider c)
    {
        if (c == null || c.isTrigger) return false;
        if (c.GetComponentInParent<PhysGrabObject>() != null) return false;
        if (c.GetComponentInParent<PhysGrabHinge>() != null) return false;
        if (c.GetComponentInParent<PhysGrabCart>() != null) return false;
        if (c.GetComponentInParent<PlayerAvatar>() != null) return false;
        if (c.GetComponentInParent<PlayerController>() != null) return false;
        return true;
    }

    // A ray between the given heights above a and b passes no scenery.
    // endSlack = how much of the far end may be occupied, so something held
    // right at the target does not decide the check alone
    internal static bool Open(Vector3 a, Vector3 b,
        float heightA = 0.5f, float heightB = 0.25f, float endSlack = 0f)
    {
        var o = a + Vector3.up * heightA;
        var span = b + Vector3.up * heightB - o;
        float dist = span.magnitude;
        // Points closer than 0.05 m count as open. This also avoids dividing by a near-zero
        // length.
        if (dist < 0.05f) return true;
        int n = Physics.RaycastNonAlloc(o, span / dist, Hits, dist, Mask, QueryTriggerInteraction.Ignore);
        for (int i = 0; i < n; i++)
            if (Hits[i].distance <= dist - endSlack && IsWall(Hits[i].collider)) return false;
        return true;
    }

    // From -> to, along the mesh: total path length and whether it is a
    // full route. A partial route adds the straight distance from its last
    // corner to the target.
    internal static bool Route(Vector3 from, Vector3 to, NavMeshPath path,
        out float len, out bool complete)
    {
        len = 0f; complete = false;
        // Both ends must lie within 4 m of the mesh, or there is no route.
        if (!Snap(from, 4f, out Vector3 f) || !Snap(to, 4f, out Vector3 t)) return false;
        if (!NavMesh.CalculatePath(f, t, NavMesh.AllAreas, path)
            || path.status == NavMeshPathStatus.PathInvalid) return false;
        var c = path.corners;
        if (c.Length == 0) return false;
        for (int i = 1; i < c.Length; i++) len += Vector3.Distance(c[i - 1], c[i]);
        complete = path.status == NavMeshPathStatus.PathComplete;
        // A partial route ending 1 m short after 5 m of corners reports 6 m.
        if (!complete) len += Vector3.Distance(c[c.Length - 1], to);
        return true;
    }

    internal static bool Route(Vector3 from, Vector3 to, out float len, out bool complete) =>
        Route(from, to, Tmp, out len, out complete);

    // The feet circle is wider than the walking radius and must not hang over
    // a drop, so the pet comes to rest where that circle is clear of the mesh
    // edge when the next walking spot allows it
    internal static Vector3 Pad(Vector3 p, float radius)
    {
        // No edge found, or the edge is already a radius away: nothing to do.
        if (!NavMesh.FindClosestEdge(p, out NavMeshHit e, NavMesh.AllAreas) || e.distance >= radius)
            return p;
        var n = e.normal;
        n.y = 0f;
        if (n.sqrMagnitude < 1e-4f) return p; // no horizontal direction to move in
        n.Normalize();
        // With radius 0.3 and the edge 0.1 m away, the spot moves 0.2 m.
        float step = radius - e.distance;
        for (int i = 0; i < 2; i++) // along the edge normal, then the other way
            if (NavMesh.SamplePosition(p + n * step * (i == 0 ? 1f : -1f), out NavMeshHit h, 0.12f, NavMesh.AllAreas)
                && Mathf.Abs(h.position.y - p.y) < 0.5f)
                return h.position;
        return p;
    }

    // A standing spot near the target that is open to it and reachable from
    // wherever the pet is by a full walk on the mesh, with the walk length.
    // hint is tried first, and ring spots must stay near its height
    internal static bool FindStand(Vector3 from, Vector3 target, Vector3 hint,
        out Vector3 stand, out float len, float slack = 0.6f)
    {
        stand = hint; len = 0f;
        bool found = false;
        float best = float.MaxValue;
        Vector3 bestAt = hint;

        // Keeps the spot with the shortest complete walk. Partial routes are never accepted.
        void Try(Vector3 s)
        {
            if (!Open(s, target, heightB: 0.2f, endSlack: slack)) return;
            if (Route(from, s, out float l, out bool whole) && whole && l < best)
            { best = l; bestAt = s; found = true; }
        }

        // A passing hint is returned at once, even if a ring spot would be a shorter walk.
        if (Snap(hint, 1.5f, out Vector3 near)) Try(near);
        if (found) { stand = bestAt; len = best; return true; }

        // Up to five rings around the target, from 0.8 m out in 0.7 m steps,
        // eight spots each; stop at the first ring that yields a spot.
        for (int ring = 0; ring < 5 && !found; ring++)
        {
            // Radii are 0.8, 1.5, 2.2, 2.9 and 3.6 m. Within a ring, the shortest walk wins.
            float r = 0.8f + ring * 0.7f;
            for (int i = 0; i < 8; i++)
            {
                float a = i * Mathf.PI / 4f; // 45 deg apart
                var q = target + new Vector3(Mathf.Cos(a) * r, 0f, Mathf.Sin(a) * r);
                if (Snap(q, 1f, out Vector3 s) && Mathf.Abs(s.y - hint.y) < 1.6f) Try(s);
            }
        }
        if (found) { stand = bestAt; len = best; }
        return found;
    }
}
