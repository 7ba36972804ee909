using System.Collections.Generic;
using UnityEngine;

namespace PetCompanion
{
    // Damage from HurtColliders (enemy attacks and hazards) that overlap the pet.
    // Item throws are handled in PetImpact. The colliders are checked directly on a
    // short tick: active, player logic, not detection only, with a cooldown per source
    // after a hit.
    internal sealed class PetHurt : MonoBehaviour
    {
        internal PetFollower F;

        private float _refreshAt;
        private float _scanAt;
        private HurtCollider[] _all = new HurtCollider[0];
        private readonly Dictionary<int, float> _cool = new Dictionary<int, float>();

        private void Update()
        {
            // Hurt checks run only for the local owner, and never while the pet is down or held.
            if (F == null || F.Owner == null || !F.Owner.isLocal || F.Vit.Down || F.Held) return;
            if (Time.unscaledTime >= _refreshAt)
            {
                _refreshAt = Time.unscaledTime + 3f; // refresh the list of hurt colliders
                // The scene search is costly, so it runs only every 3s and includes inactive
                // colliders. Activity is checked on each scan, and colliders that appear in
                // between are missed until the next refresh.
                _all = UnityEngine.Object.FindObjectsByType<HurtCollider>(FindObjectsInactive.Include, FindObjectsSortMode.None);
            }
            if (Time.unscaledTime < _scanAt) return;
            _scanAt = Time.unscaledTime + 0.1f;

            // box around the pet's body
            var c = F.transform.position;
            var radius = 0.5f;
            // With radius 0.5 the box is centred 0.45m above the root and measures 0.35 x 0.9 x
            // 0.35m.
            var box = new Bounds(c + Vector3.up * 0.9f * radius, new Vector3(0.7f * radius, 1.8f * radius, 0.7f * radius));

            foreach (var hc in _all)
            {
                if (hc == null || !hc.isActiveAndEnabled || !hc.playerLogic || hc.detectionOnly) continue;
                if (!hc.playerKill && hc.playerDamage <= 0) continue; // no damage to players
                var col = hc.GetComponent<Collider>();
                if (col == null || !col.enabled || !col.bounds.Intersects(box)) continue;
                // cooldown is at least 0.5s per source
                var id = hc.GetInstanceID();
                float next;
                if (_cool.TryGetValue(id, out next) && Time.unscaledTime < next) continue;
                // Cooldowns are keyed by instance ID, so each hurt collider is timed separately.
                _cool[id] = Time.unscaledTime + Mathf.Max(0.5f, hc.playerDamageCooldown);
                var dir = box.center - col.bounds.center;
                dir.y = 0f;
                // A kill source deals a fixed 45; any other source deals its player damage clamped
                // to 5..60.
                F.Vit.Hurt(F, hc.playerKill ? 45f : Mathf.Clamp(hc.playerDamage, 5, 60), dir, hc.enemyHost != null ? "monster" : "weapon");
                break; // one hit per scan
            }
        }
    }
}
