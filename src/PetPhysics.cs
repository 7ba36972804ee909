using System.Collections.Generic;
using UnityEngine;

namespace PetCompanion;

// A solid collider for the pet, on a layer that collides with grabbable
// objects but not with players, so the pet pushes loose objects without
// blocking anyone. The layer is picked once from the collision matrix.
internal static class PetPhysics
{
    /// <summary>
    /// Stays -1 until resolved, and also when no layer fits.
    /// </summary>
    internal static int Layer { get; private set; } = -1;
    internal static int RayMask { get; private set; } = -1;

    private static readonly HashSet<string> Avoid = new()
    {
        "Default", "Ignore Raycast", "UI", "TransparentFX", "Water", "Triggers", "Player",
        "PhysGrabObject",
    };

    private static bool _resolved;

    internal static void Resolve()
    {
        if (_resolved) return;
        // Set before the checks, so a failed lookup is logged once and not retried on every
        // Attach.
        _resolved = true;
        int pg = LayerMask.NameToLayer("PhysGrabObject");
        int player = LayerMask.NameToLayer("Player");
        if (pg < 0)
        {
            Plugin.Log.LogWarning("Pet collider: layer PhysGrabObject not found, pets stay non-solid");
            return;
        }
        var names = new List<string>();
        int target = -1;
        for (int i = 0; i < 32; i++)
        {
            string name = LayerMask.LayerToName(i);
            if (string.IsNullOrEmpty(name) || Avoid.Contains(name)) continue;
            // A candidate must collide with grabbable objects.
            if (Physics.GetIgnoreLayerCollision(pg, i)) continue;
            bool hitsPlayer = player >= 0 && !Physics.GetIgnoreLayerCollision(player, i);
            names.Add(name + (hitsPlayer ? "(hits players)" : ""));
            // The lowest-numbered layer that hits grabbables but not players is chosen.
            if (!hitsPlayer && target < 0) target = i;
        }
        Plugin.Log.LogInfo("Pet collider: layers that collide with grabbable objects: " + string.Join(", ", names));
        if (target < 0)
        {
            Plugin.Log.LogWarning("Pet collider: no layer collides with grabbable objects without also blocking players, pets stay non-solid");
            return;
        }
        Layer = target;
        // If resolving fails, RayMask stays -1, meaning rays test every layer.
        RayMask = ~(1 << target); // rays skip the pet's own collider layer
        // Carts are left out of rays as well.
        int cart = LayerMask.NameToLayer("PhysGrabObjectCart");
        if (cart >= 0) RayMask &= ~(1 << cart);
        Plugin.Log.LogInfo("Pet collider: using layer " + LayerMask.LayerToName(target));
    }

    // Returns null if no eligible layer exists, in which case the pet stays
    // non-solid
    internal static Transform Attach(Transform pet)
    {
        Resolve();
        if (Layer < 0) return null;
        var go = new GameObject("PetCollider");
        go.layer = Layer;
        go.transform.SetParent(pet, worldPositionStays: false);
        go.AddComponent<CapsuleCollider>();
        var rb = go.AddComponent<Rigidbody>();
        // Kinematic, so it follows the pet's transform and pushes dynamic bodies without being
        // pushed by them.
        rb.isKinematic = true;
        rb.useGravity = false;
        rb.interpolation = RigidbodyInterpolation.None;
        rb.collisionDetectionMode = CollisionDetectionMode.ContinuousSpeculative;
        Resize(go.transform);
        return go.transform;
    }

    // Upright capsule 0.9 m tall with a 0.15 m radius, standing on the
    // pet's origin.
    internal static void Resize(Transform c)
    {
        if (c == null) return;
        var cap = c.GetComponent<CapsuleCollider>();
        // k always comes out as 0.5. That gives height 0.9, radius 0.15 and centre height 0.45.
        float k = Mathf.Max(0.1f, 1f) * 0.5f;
        cap.direction = 1; // Y
        cap.height = 1.8f * k;
        cap.radius = 0.3f * k;
        cap.center = new Vector3(0, 0.9f * k, 0);
    }
}
