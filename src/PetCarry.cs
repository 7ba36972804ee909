using UnityEngine;
using UnityEngine.AI;

namespace PetCompanion
{
    internal static class PetCarry
    {
        /// <summary>
        /// Rigidbodies heavier than this are judged Heavy.
        /// </summary>
        internal const float MaxMass = 14f;

        internal static bool AnyDest =>
            TuneConfig.CarryExtract.Value || TuneConfig.CarryCart.Value || TuneConfig.CarryPlayer.Value;

        internal static bool Allowed =>
            TuneConfig.Carry.Value && Plugin.HostHasMod && SemiFunc.RunIsLevel();

        internal static bool DestOn(Kind k)
        {
            // An idle point follows the extraction toggle. None, and any other kind, counts as
            // allowed.
            return k switch
            {
                Kind.Extract or Kind.Idle => TuneConfig.CarryExtract.Value,
                Kind.Cart => TuneConfig.CarryCart.Value,
                Kind.Player => TuneConfig.CarryPlayer.Value,
                _ => true,
            };
        }

        internal static string DestList()
        {
            string s = (TuneConfig.CarryExtract.Value ? "extract " : "") +
                       (TuneConfig.CarryCart.Value ? "cart " : "") +
                       (TuneConfig.CarryPlayer.Value ? "me" : "");
            // Trimmed so a lone "extract " loses its space. "none" when every destination is off.
            return s.Trim().Length > 0 ? s.Trim() : "none";
        }

        // Where a pet sets things down for its owner: the first spot in front of them, from two
        // steps in to about one, with an open line back to them. NavMesh point if there is one,
        // otherwise plain ground.
        internal static Vector3 PlayerStand(Transform owner)
        {
            Vector3 fwd = Flat(owner.forward);
            // Looking nearly straight up or down leaves almost no flat forward, so world forward
            // is used.
            fwd = fwd.sqrMagnitude > 0.01f ? fwd.normalized : Vector3.forward;
            Vector3 ahead = owner.position + fwd * 2f;
            // Tries 2 m, then about 1.45 m, then about 0.9 m in front.
            for (float d = 2f; d >= 0.9f; d -= 0.55f)
            {
                Vector3 want = owner.position + fwd * d;
                // A NavMesh point within 2 m of the spot, else the spot itself at the owner's
                // height.
                Vector3 at = NavMesh.SamplePosition(want, out NavMeshHit hh, 2f, NavMesh.AllAreas)
                    ? hh.position
                    : new Vector3(want.x, owner.position.y, want.z);
                if (PetNav.Open(owner.position, at, 0.8f))
                {
                    return at;
                }
            }
            // No open spot: the nearest mesh point within 3 m, which may lie behind the owner.
            if (NavMesh.SamplePosition(owner.position, out NavMeshHit nh, 3f, NavMesh.AllAreas))
            {
                return nh.position;
            }
            ahead.y = owner.position.y;
            return ahead;
        }

        /// <summary>
        /// Checked in the same order as Allowed. An empty string means every condition passed.
        /// </summary>
        internal static string WhyNot(Vector3 from)
        {
            if (!TuneConfig.Carry.Value)
            {
                return "off in settings";
            }
            if (!SemiFunc.RunIsLevel())
            {
                return "only inside a level";
            }
            if (!Plugin.HostHasMod)
            {
                return "the host does not run this mod";
            }
            return "";
        }

        internal static string NameOf(PhysGrabObject o)
        {
            string n = o != null ? o.gameObject.name : "";
            // Strips the clone suffix and "Valuable". "loot" is shown if nothing is left.
            n = n.Replace("(Clone)", "").Replace("Valuable", "").Trim();
            return n.Length > 0 ? n : "loot";
        }

        // Every extraction point of the round.
        private static System.Collections.Generic.List<ExtractionPoint> Points()
        {
            System.Collections.Generic.List<ExtractionPoint> list = new System.Collections.Generic.List<ExtractionPoint>();
            RoundDirector rd = RoundDirector.instance;
            if (rd == null)
            {
                return list;
            }
            foreach (GameObject go in rd.extractionPointList)
            {
                ExtractionPoint ep = go != null ? go.GetComponent<ExtractionPoint>() : null;
                if (ep != null)
                {
                    list.Add(ep);
                }
            }
            return list;
        }

        /// <summary>
        /// A point counting up or in its finishing countdown counts as taking deliveries.
        /// </summary>
        private static bool Active(ExtractionPoint p)
        {
            return p.currentState == ExtractionPoint.State.PercentageDone
                || p.currentState == ExtractionPoint.State.FinishedCountdownStarting
                || p.currentState == ExtractionPoint.State.FinishedCountdown;
        }

        // One candidate item and what was found out about it.
        internal sealed class Cand
        {
            internal PhysGrabObject Obj;
            internal Verdict V;
            internal float Dist;
            internal Vector3 Stand;            // where the pet will stand (this is what was checked)
            internal float Route;
        }

        internal enum Verdict { Ok, High, Heavy, Unreachable, Held }

        internal static Cand Assess(PetFollower pet, PhysGrabObject o)
        {
            // Dist is a straight line. Stand starts at the item itself and is replaced once a mesh
            // point is found.
            Cand c = new Cand { Obj = o, V = Verdict.Ok, Dist = Vector3.Distance(pet.transform.position, o.transform.position) };
            Vector3 p = c.Stand = o.transform.position;
            // Held by anyone is checked first, before mass or reach.
            if (o.grabbed || o.playerGrabbing.Count > 0)
            {
                c.V = Verdict.Held;
                return c;
            }
            if (o.rb.mass > MaxMass)
            {
                c.V = Verdict.Heavy;
                return c;
            }
            // 2.2 m first. The wider 6 m search runs only when that finds nothing.
            if (!NavMesh.SamplePosition(p, out NavMeshHit near, 2.2f, NavMesh.AllAreas))
            {
                // Nothing close under the item (it sits on something); look wider for the ground
                // it stands over. The height check still judges the real position.
                if (!NavMesh.SamplePosition(p, out near, 6f, NavMesh.AllAreas))
                {
                    c.V = Verdict.Unreachable;
                    return c;
                }
                Vector3 road = near.position;
                if (LowestY(o, p.y) - road.y > pet.ReachHeight)
                {
                    c.V = Verdict.High;
                    return c;
                }
            }
            else if (LowestY(o, p.y) - near.position.y > pet.ReachHeight)
            {
                c.V = Verdict.High;
                return c;
            }
            // Set before FindStand, so an unreachable verdict still carries the mesh point that
            // was tried.
            c.Stand = near.position;
            // Where beside the item the pet can stand, and how long the route there is.
            if (!PetNav.FindStand(pet.transform.position, p, near.position,
                out Vector3 side, out float route, 0.6f))
            {
                c.V = Verdict.Unreachable;
                return c;
            }
            c.Stand = side;
            c.Route = route;
            return c;
        }

        // The lowest point of the item's colliders is what the pet has to reach, not its centre.
        private static float LowestY(PhysGrabObject o, float fallback)
        {
            float low = float.MaxValue;
            foreach (Collider cc in o.GetComponentsInChildren<Collider>())
            {
                if (cc != null && !cc.isTrigger)
                {
                    low = Mathf.Min(low, cc.bounds.min.y);
                }
            }
            // With no solid collider, the item's own height stands in.
            return low < float.MaxValue ? low : fallback;
        }

        // What the player is holding or looking at, if it is an item, so the pet takes the right thing.
        private static PhysGrabObject Aimed(PlayerAvatar owner)
        {
            // Any exception here leaves the pet choosing by distance alone.
            try
            {
                PhysGrabObject held = owner.physGrabber != null ? owner.physGrabber.grabbedPhysGrabObject : null;
                if (held != null && held.GetComponent<ValuableObject>() != null)
                {
                    return held;
                }
                Camera cam = Camera.main;
                // A 0.35 m sphere, 12 m out along the main camera's view, against all layers,
                // ignoring triggers.
                if (cam != null && Physics.SphereCast(cam.transform.position, 0.35f, cam.transform.forward, out var hit, 12f, -1, QueryTriggerInteraction.Ignore))
                {
                    PhysGrabObject pg = hit.collider.GetComponentInParent<PhysGrabObject>();
                    if (pg != null && pg.GetComponent<ValuableObject>() != null)
                    {
                        return pg;
                    }
                }
            }
            catch
            {
            }
            return null;
        }

        // The nearest loot that is worth carrying: on the ground, within reach, somewhere the pet
        // can stand, and not already inside a cart or a point. Ranked by route rather than straight
        // line, because a level's walls mean the two are not the same thing.
        internal static Cand Choose(PetFollower pet, float range, out Verdict why)
        {
            why = Verdict.Ok;
            System.Collections.Generic.List<ExtractionPoint> pts = Points();
            System.Collections.Generic.List<PhysGrabObject> cand = new System.Collections.Generic.List<PhysGrabObject>();
            // The item the player is holding or aiming at is always a candidate, whatever the range.
            PhysGrabObject aimed = Aimed(pet.Owner);
            if (aimed != null)
            {
                cand.Add(aimed);
            }
            System.Collections.Generic.List<PhysGrabObject> free = new System.Collections.Generic.List<PhysGrabObject>();
            foreach (ValuableObject v in Object.FindObjectsByType<ValuableObject>(FindObjectsSortMode.None))
            {
                PhysGrabObject o = v != null ? v.GetComponent<PhysGrabObject>() : null;
                // The aimed item is skipped here because it is already first in the list.
                if (o == null || o.rb == null || o == aimed)
                {
                    continue;
                }
                if (Vector3.Distance(pet.transform.position, o.transform.position) > range)
                {
                    continue;
                }
                if (InCart(o) || InArea(o, pts))
                {
                    continue;
                }
                free.Add(o);
            }
            // Nearest first over the flat distance, then the route is proven for the handful that
            // could matter; sorting every route would mean sampling the mesh for everything.
            free.Sort((x, y) => Vector3.Distance(pet.transform.position, x.transform.position)
                .CompareTo(Vector3.Distance(pet.transform.position, y.transform.position)));
            cand.AddRange(free);
            bool first = true;
            int asked = 0;
            Cand best = null;
            foreach (PhysGrabObject o in cand)
            {
                // At most nine entries are assessed, the aimed one included. Later ones are
                // skipped even if they are closer by route.
                if (o == null || o.rb == null || asked++ > 8)
                {
                    continue;
                }
                Cand c = Assess(pet, o);
                if (c.V == Verdict.Ok)
                {
                    if (o == aimed)
                    {
                        // What the player is pointing at is what they mean.
                        return c;
                    }
                    // Ranked by route length, so a nearby item behind a wall loses to a farther
                    // one with a shorter path.
                    if (best == null || c.Route < best.Route)
                    {
                        best = c;
                    }
                }
                else if (first)
                {
                    why = c.V;
                    first = false;
                }
            }
            if (best != null)
            {
                return best;
            }
            // An empty list reports Unreachable. If entries were found but all failed, the first
            // failure stays.
            if (cand.Count == 0)
            {
                why = Verdict.Unreachable;
            }
            return null;
        }

        private static bool InCart(PhysGrabObject o)
        {
            foreach (PhysGrabCart c in Carts.All)
            {
                // Carts.Inside is asked with a 0.1 margin around the cart's inside.
                if (c != null && c.inCart != null && Carts.Inside(c, o.transform.position, 0.1f))
                {
                    return true;
                }
            }
            return false;
        }

        // An item lying within a point's area counts as delivered already.
        private static bool InArea(PhysGrabObject o, System.Collections.Generic.List<ExtractionPoint> pts)
        {
            foreach (ExtractionPoint p in pts)
            {
                // Flat distance, so an item on a shelf above a point's area still counts as
                // delivered.
                if (p.extractionArea != null && Vector3.Distance(Flat(p.extractionArea.transform.position), Flat(o.transform.position)) < 3.2f)
                {
                    return true;
                }
            }
            return false;
        }

        private static Vector3 Flat(Vector3 v)
        {
            return new Vector3(v.x, 0f, v.z);
        }

        internal enum Kind { None, Extract, Cart, Idle, Player }

        // What kind of destination to offer, where the pet has to stand and where it drops the
        // item. An active point in reach comes first, then a cart, then the nearest idle point;
        // prefer == Cart lets a cart in reach win over the active point.
        internal static Kind Pick(Vector3 from, out Vector3 stand, out Vector3 drop, Kind prefer = Kind.None)
        {
            stand = from;
            drop = from;
            ExtractionPoint active = null;
            ExtractionPoint idle = null;
            // An active point counts only within 45 m. An idle one counts at any distance, and
            // completed points never count.
            float activeDist = 45f;
            float idleDist = float.MaxValue;
            foreach (ExtractionPoint p in Points())
            {
                if (p.extractionArea == null)
                {
                    continue;
                }
                float d = Vector3.Distance(from, p.extractionArea.transform.position);
                if (Active(p) && d < activeDist)
                {
                    activeDist = d;
                    active = p;
                }
                else if (!Active(p) && p.currentState != ExtractionPoint.State.Complete && d < idleDist)
                {
                    idleDist = d;
                    idle = p;
                }
            }
            // Points are cleared after the scan, so the cart and player choices still work with
            // extraction switched off.
            if (!TuneConfig.CarryExtract.Value)
            {
                active = null;
                idle = null;
            }
            // Only a cart within 30 m is offered.
            PhysGrabCart cart = TuneConfig.CarryCart.Value ? Carts.Nearest(from, 30f) : null;
            // Only the active-point slot yields; an idle point already ranks below the cart.
            if (prefer == Kind.Cart && cart != null)
            {
                active = null;
            }
            if (active != null)
            {
                Vector3 at = active.extractionArea.transform.position;
                // Drops 1.4 m above the area and stands 0.8 m out on the side facing from. If from
                // is straight over the centre, the normalized zero vector puts the pet on the
                // centre.
                drop = at + Vector3.up * 1.4f;
                Vector3 away = Flat(from) - Flat(at);
                stand = at + away.normalized * 0.8f;
                stand.y = at.y;
                return Kind.Extract;
            }
            if (cart != null)
            {
                Vector3 mouth = Carts.Seat(cart);
                // Puts the drop at the rim's height plus 0.8, whatever the seat's height.
                drop = mouth + Vector3.up * (Carts.Rim(cart) - mouth.y + 0.8f);
                Vector3 away = Flat(from) - Flat(mouth);
                Vector3 dir = away.sqrMagnitude > 0.01f ? away.normalized : cart.transform.right;
                // Half the larger flat scale of the cart's inside plus 0.9. With a scale of 1.2
                // that is 1.5 m from the seat.
                stand = mouth + dir * (Mathf.Max(cart.inCart.localScale.x, cart.inCart.localScale.z) * 0.5f + 0.9f);
                stand.y = mouth.y;
                return Kind.Cart;
            }
            if (idle != null)
            {
                Vector3 at = idle.extractionArea.transform.position;
                Vector3 away = Flat(from) - Flat(at);
                away = away.sqrMagnitude > 0.01f ? away.normalized : Vector3.forward;
                // The item is dropped 5.2 m out toward from, so the pet never walks into an idle
                // point.
                drop = at + away * 5.2f;
                stand = drop;
                return Kind.Idle;
            }
            return Kind.None;
        }
    }
}
