using System.Collections.Generic;
using UnityEngine;

namespace PetCompanion
{
    // Things worth going to: every pet, the players, things lying around
    // (valuables and cosmetics), spawned enemies, and closed doors with a
    // valuable close to them. For a door, its centre of mass is used as where
    // it is, so the pet aims for the door itself.
    internal static class Interests
    {
        /// <summary>
        /// One place a pet may head for. Offset is applied to T's current position, so a moving
        /// target is followed.
        /// </summary>
        internal class Spot
        {
            internal Transform T;
            internal Vector3 Offset;          // where on it to go
            internal int Kind;                // 0 pet 1 player 2 loot 3 in a door 4 enemy
            internal float Weight;
            /// <summary>
            /// Zero once T is destroyed; Pick filters with Alive first.
            /// </summary>
            internal Vector3 Pos { get { return T != null ? T.position + Offset : Vector3.zero; } }
            internal bool Alive { get { return T != null && T.gameObject.activeInHierarchy; } }
        }
        internal const int Pet = 0, Player = 1, Loot = 2, Box = 3, Enemy = 4;

        private static readonly List<Spot> _all = new List<Spot>();
        private static float _scanAt;

        private static void Add(Component c, Vector3 offset, int kind, float weight)
        {
            if (c != null) _all.Add(new Spot { T = c.transform, Offset = offset, Kind = kind, Weight = weight });
        }

        private static void Scan()
        {
            // Rebuilt from scratch on every scan, so spots for objects that are gone drop out.
            _all.Clear();

            foreach (var p in Plugin.AllPets) Add(p, Vector3.up * 0.7f, Pet, 1.2f);
            foreach (var pl in SemiFunc.PlayerGetList())
                if (pl != null && !pl.isDisabled) Add(pl, Vector3.up * 1.1f, Player, 1f);

            // Outside a level only pets and players are offered.
            if (!SemiFunc.RunIsLevel()) return;

            // every closed hinge that is neither broken nor dead
            var doors = new List<PhysGrabHinge>();
            foreach (var h in Object.FindObjectsByType<PhysGrabHinge>(FindObjectsSortMode.None))
                if (h != null && h.closed && !h.broken && !h.dead
                    && h.physGrabObject != null && h.physGrabObject.rb != null)
                    doors.Add(h);

            // Doors already given a spot, so each door gets one Box spot. Its weight comes from
            // the first valuable found near it, and later ones near the same door add nothing.
            var hung = new HashSet<int>();
            foreach (var v in Object.FindObjectsByType<ValuableObject>(FindObjectsSortMode.None))
            {
                if (v == null || !v.dollarValueSet || Grabbed(v)) continue;
                PhysGrabHinge at = null;
                foreach (var h in doors)
                    if (Vector3.Distance(h.physGrabObject.rb.worldCenterOfMass,
                        v.transform.position) < 1.3f) { at = h; break; }
                if (at != null)
                {
                    if (hung.Add(at.GetInstanceID()))
                        Add(at, at.physGrabObject.rb.worldCenterOfMass - at.transform.position,
                            Box, 2f + v.dollarValueCurrent / 2500f);
                }
                else Add(v, Vector3.up * 0.2f, Loot, v.dollarValueCurrent >= 3000f ? 4f : 2.2f);
            }
            foreach (var c in Object.FindObjectsByType<CosmeticWorldObject>(FindObjectsSortMode.None))
                if (c != null && !c.inExtraction) Add(c, Vector3.up * 0.3f, Loot, 3f + (int)c.rarity * 1.5f);

            if (EnemyDirector.instance != null && EnemyDirector.instance.enemiesSpawned != null)
                foreach (var e in EnemyDirector.instance.enemiesSpawned)
                    if (e != null && e.Spawned && e.Enemy != null)
                        Add(e.Enemy.CenterTransform != null ? e.Enemy.CenterTransform : e.Enemy.transform,
                            Vector3.zero, Enemy, 2.5f);
        }

        // Pick somewhere to go: weighted at random, rather than to the nearest.
        // not1, not2 and avoid are never picked.
        internal static Spot Pick(Vector3 around, float range, bool allowEnemy,
                                  Transform not1, Transform not2, Spot avoid)
        {
            // Rescans at most every 2.5 s. Between scans Alive drops spots whose objects went
            // away.
            if (Time.time >= _scanAt) { _scanAt = Time.time + 2.5f; Scan(); }
            float total = 0f;
            var near = new List<Spot>();
            foreach (var s in _all)
            {
                if (!s.Alive || s == avoid || s.T == not1 || s.T == not2
                    || s.Kind == Enemy && !allowEnemy) continue;
                if (Vector3.Distance(s.Pos, around) > range) continue;
                near.Add(s); total += s.Weight;
            }
            if (near.Count == 0) return null;
            // Weights 1, 2, 1 give a total of 4. For r = 2.5, subtracting 1 leaves 1.5 and
            // subtracting 2 leaves -0.5, so the second spot is picked.
            float r = Random.value * total;
            foreach (var s in near)
                if ((r -= s.Weight) <= 0f) return s;
            // Float rounding can leave r a little above 0 after the loop, so the last spot is the
            // fallback.
            return near[near.Count - 1];
        }

        private static bool Grabbed(ValuableObject v)
        {
            var o = v.GetComponent<PhysGrabObject>();
            return o != null && o.playerGrabbing != null && o.playerGrabbing.Count > 0;
        }
    }
}
