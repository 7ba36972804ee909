using System;
using System.Globalization;
using System.Linq;
using UnityEngine;

namespace PetCompanion.Example
{
    // The game's part for the local player's health and tumble, grabbing and breaking loot, carts, extraction points,
    // hazards and death pits.
    public partial class Host
    {
        private void AddWorldCommands()
        {
            // hurt N / die / revive: the local player takes N damage, dies, or is brought back.
            _commands["hurt"] = a => { Player.playerHealth.Hurt(int.Parse(a[0], CultureInfo.InvariantCulture), false); return Health(); };
            _commands["die"] = a => { Player.PlayerDeath(-1); return Health(); };
            _commands["revive"] = a => { Player.Revive(false); return Health(); };
            // tumble on|off: the local player starts or stops tumbling.
            _commands["tumble"] = a => { Player.tumble.isTumbling = a[0] == "on"; return Player.tumble.isTumbling ? "tumbling" : "not tumbling"; };
            // grab: the player's grabber takes the valuable looked at, else the nearest in reach; drop lets go.
            _commands["grab"] = a =>
            {
                PhysGrabObject o = Looked() ?? UnityEngine.Object.FindObjectsByType<ValuableObject>(FindObjectsSortMode.None)
                    .Select(v => v.GetComponent<PhysGrabObject>())
                    .Where(g => g != null && Vector3.Distance(g.transform.position, Player.transform.position) <= Player.physGrabber.grabRange)
                    .OrderBy(g => Vector3.Distance(g.transform.position, Player.transform.position)).FirstOrDefault();
                if (o == null || !Player.physGrabber.GrabStart(o)) return "nothing to grab";
                Step(FrameTime);
                return "holding " + o.name;
            };
            _commands["drop"] = a =>
            {
                PhysGrabObject o = Player.physGrabber.grabbedPhysGrabObject;
                Player.physGrabber.ReleaseObject();
                Step(FrameTime);
                return o != null ? "dropped " + o.name + " at " + Fmt(o.transform.position) : "holding nothing";
            };
            // break [N]: a break of level N (1 light .. 3 heavy) through the impact detector's BreakRPC, on the
            // valuable a pet carries (held off the ground with its collisions off) or else the last one made.
            _commands["break"] = a =>
            {
                ValuableObject v = UnityEngine.Object.FindObjectsByType<ValuableObject>(FindObjectsSortMode.None)
                    .FirstOrDefault(x => x.physGrabObject != null && x.physGrabObject.rb != null && !x.physGrabObject.rb.detectCollisions)
                    ?? LastValuable;
                if (v == null) return "no valuable to break";
                string name = v.name;
                v.GetComponent<PhysGrabObjectImpactDetector>().Break(a.Length > 0 ? int.Parse(a[0], CultureInfo.InvariantCulture) : 1, v.transform.position);
                Step(FrameTime);
                return v == null ? name + " broke apart" : name + " now $" + v.dollarValueCurrent;
            };
            _commands["cart"] = a =>
            {
                PhysGrabCart c = GameHost.CreateCart(new Vector3(F(a[0]), 0f, F(a[1])));
                Step(FrameTime);
                return "cart at " + Fmt(c.transform.position);
            };
            // extraction X Z: an idle extraction point; extraction STATE: the point nearest the player goes to that state.
            _commands["extraction"] = a =>
            {
                if (a.Length >= 2)
                {
                    ExtractionPoint p = GameHost.CreateExtractionPoint(new Vector3(F(a[0]), 0f, F(a[1])), RoundDirector.instance.haulGoal);
                    Step(FrameTime);
                    return "extraction point at " + Fmt(p.transform.position);
                }
                var state = (ExtractionPoint.State)Enum.Parse(typeof(ExtractionPoint.State), a[0], true);
                ExtractionPoint near = UnityEngine.Object.FindObjectsByType<ExtractionPoint>(FindObjectsSortMode.None)
                    .OrderBy(x => Vector3.Distance(x.transform.position, Player.transform.position)).FirstOrDefault();
                if (near == null) return "no extraction point";
                near.StateSet(state);
                Step(FrameTime);
                RoundDirector rd = RoundDirector.instance;
                return "extraction " + state + " (" + rd.extractionPointsCompleted + "/" + rd.extractionPoints + " complete)";
            };
            // hazard X Z [DAMAGE]: a hurting volume; pit X Z: a death pit.
            _commands["hazard"] = a =>
            {
                HurtCollider h = GameHost.CreateHazard(new Vector3(F(a[0]), 0f, F(a[1])), a.Length > 2 ? int.Parse(a[2], CultureInfo.InvariantCulture) : 10);
                Step(FrameTime);
                return "hazard (" + h.playerDamage + " damage) at " + Fmt(h.transform.position);
            };
            _commands["pit"] = a =>
            {
                HurtCollider h = GameHost.CreateHazard(new Vector3(F(a[0]), 0f, F(a[1])), 0, true);
                Step(FrameTime);
                return "death pit at " + Fmt(h.transform.position);
            };
        }

        private string Health() =>
            "health " + Player.playerHealth.health + "/" + Player.playerHealth.maxHealth + (Player.deadSet ? " (dead)" : "");

        // The grabbable valuable under the crosshair within the grabber's reach.
        private PhysGrabObject Looked()
        {
            Transform c = Cam.transform;
            return Physics.SphereCastAll(c.position, 0.2f, c.forward, Player.physGrabber.grabRange, ~0, QueryTriggerInteraction.Ignore)
                .OrderBy(h => h.distance).Select(h => h.collider.GetComponentInParent<PhysGrabObject>())
                .FirstOrDefault(o => o != null && o.GetComponent<ValuableObject>() != null);
        }
    }
}
