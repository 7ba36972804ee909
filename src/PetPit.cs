using System.Collections.Generic;
using UnityEngine;

namespace PetCompanion;

// Death pits are HurtCollider triggers with deathPit on. Pets need to know
// where they are to keep clear of them. Scanned rarely; the pets ask per frame.
internal static class PetPit
{
    private static readonly List<HurtCollider> Pits = new();
    /// <summary>
    /// Starts far enough back that the first query scans.
    /// </summary>
    private static float _scanAt = -10f;

    private static void Scan()
    {
        // Rescans at most every 3 s of unscaled time. A pit that appears in between is unseen
        // until the next scan.
        if (Time.unscaledTime - _scanAt < 3f) return;
        _scanAt = Time.unscaledTime;
        Pits.Clear();
        // Inactive objects are skipped when scanning. A pit enabled later is picked up by a later
        // scan.
        foreach (var h in Object.FindObjectsByType<HurtCollider>(FindObjectsInactive.Exclude, FindObjectsSortMode.None))
        {
            if (h != null && h.deathPit) Pits.Add(h);
        }
    }

    internal static bool Inside(Vector3 p)
    {
        Scan();
        foreach (var h in Pits)
        {
            if (h == null || !h.isActiveAndEnabled) continue;
            var c = h.GetComponent<Collider>();
            if (c == null || !c.enabled) continue;
            // A cheap bounds test first. Colliders other than boxes are accepted on their bounds
            // alone.
            if (!c.bounds.Contains(p)) continue;
            var b = c as BoxCollider;
            if (b != null)
            {
                // World bounds are axis aligned and overstate a rotated box,
                // so check the point against the box in its own space.
                Vector3 local = h.transform.InverseTransformPoint(p) - b.center;
                Vector3 half = b.size * 0.5f;
                if (Mathf.Abs(local.x) > half.x || Mathf.Abs(local.y) > half.y
                 || Mathf.Abs(local.z) > half.z)
                    continue;
            }
            return true;
        }
        return false;
    }

    // True when a pit lies under p: its closest point is within 0.6 m in x/z,
    // lower than p, and less than depth below it
    internal static bool Below(Vector3 p, float depth)
    {
        Scan();
        foreach (var h in Pits)
        {
            if (h == null || !h.isActiveAndEnabled) continue;
            var c = h.GetComponent<Collider>();
            if (c == null || !c.enabled) continue;
            Vector3 cp = c.ClosestPoint(p);
            // With p at (0, 5, 0), a closest point at (0.5, 3, 0.5) counts for depth 3 but not for
            // depth 2.
            if (Mathf.Abs(cp.x - p.x) >= 0.6f || Mathf.Abs(cp.z - p.z) >= 0.6f) continue;
            if (cp.y >= p.y || p.y - cp.y >= depth) continue;
            return true;
        }
        return false;
    }

    internal static bool NearAny(Vector3 p, float range)
    {
        Scan();
        foreach (var h in Pits)
        {
            if (h == null || !h.isActiveAndEnabled) continue;
            var c = h.GetComponent<Collider>();
            // A disabled collider has empty bounds at the origin.
            if (c == null || !c.enabled) continue;
            var b = c.bounds;
            Vector3 f = b.center;
            // Uses x/z Manhattan distance to the bounds centre. An offset of (2, 2) measures 4.
            if (Mathf.Abs(f.x - p.x) + Mathf.Abs(f.z - p.z) < range) return true;
        }
        return false;
    }

    internal static void Reset()
    {
        // The next query rescans at once.
        Pits.Clear();
        _scanAt = -10f;
    }
}
