/*
 * Routes a pet's carry commands to whichever machine applies them. The host, or an offline game,
 * applies them directly through Apply; other clients raise a Photon event to the master client,
 * which Hook must have subscribed OnEvent to. The host keeps one Entry per sending actor, and
 * FixedTick steers each held rigidbody toward its target every physics step. Entries expire
 * shortly after updates stop, at which point collisions and breakability are restored. States are
 * 0 stop, 1 carry, 2 snap, and 3 release, which passes the release velocity in target.
 */
using System;
using System.Collections.Generic;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace PetCompanion
{
    // Only the host's machine moves a grabbed object, so when the pet lives on another
    // machine its carry decisions are sent to the host, who applies them to the real object.
    internal static class CarryNet
    {
        private const byte Code = 185;
        private static bool _hooked;
        private static float _sendAt;

        /// <summary>
        /// Outside a room this counts as host, so offline carries are applied locally.
        /// </summary>
        internal static bool IsHost { get { return !PhotonNetwork.InRoom || PhotonNetwork.IsMasterClient; } }
        /// <summary>
        /// Outside a room this is 0, and PetOf then matches the local owner.
        /// </summary>
        private static int Me { get { return PhotonNetwork.InRoom ? PhotonNetwork.LocalPlayer.ActorNumber : 0; } }

        // 0 stop 1 carry 2 snap to target 3 let go with the carried velocity
        internal static void Send(PetFollower pet, PhysGrabObject obj, Vector3 target, int state)
        {
            if (obj == null || pet == null || pet.Owner == null)
            {
                return;
            }
            int id = obj.photonView != null ? obj.photonView.ViewID : 0;
            if (IsHost)
            {
                Apply(Me, pet, obj, target, state);
                return;
            }
            // Carry updates are rate-limited; the other states always go out.
            if (state == 1 && Time.unscaledTime < _sendAt)
            {
                return;
            }
            _sendAt = Time.unscaledTime + 0.083333336f;
            object[] body = new object[4] { Me, id, target, state };
            // Carry updates go unreliable because the next one supersedes them. Stop, snap and
            // release go reliable so they are not lost.
            PhotonNetwork.RaiseEvent(Code, body, new RaiseEventOptions { Receivers = ReceiverGroup.MasterClient },
                state == 1 ? SendOptions.SendUnreliable : SendOptions.SendReliable);
        }

        // The pet a synced carry belongs to.
        internal static PetFollower PetOf(int actor)
        {
            foreach (PetFollower f in Plugin.AllPets)
            {
                if (f != null && f.Owner != null && f.Owner.photonView != null &&
                    (f.Owner.photonView.OwnerActorNr == actor || !PhotonNetwork.InRoom && f.Owner.isLocal))
                {
                    return f;
                }
            }
            return null;
        }

        /// <summary>
        /// Keyed by actor number, so each machine holds one carry at a time, and a new object
        /// replaces the old entry.
        /// </summary>
        private static readonly Dictionary<int, Entry> Hosting = new Dictionary<int, Entry>();
        /// <summary>
        /// Expired keys are collected here and removed after the loop, since the dictionary cannot
        /// change while it is being enumerated.
        /// </summary>
        private static readonly List<int> Gone = new List<int>();
        internal static void Hook()
        {
            if (_hooked || PhotonNetwork.NetworkingClient == null)
            {
                return;
            }
            PhotonNetwork.NetworkingClient.EventReceived += OnEvent;
            _hooked = true;
        }
        
        // A synced carry, host side.
        private static void OnEvent(EventData e)
        {
            if (e.Code != Code || !IsHost)
            {
                return;
            }
            try
            {
                object[] d = e.CustomData as object[];
                int actor = e.Sender;
                // The payload's actor must equal the event's sender, so the entry key always
                // matches the machine that sent it. Malformed payloads are dropped.
                if (d != null && d.Length >= 4 && d[0] is int && (int)d[0] == actor && d[1] is int && d[2] is Vector3 && d[3] is int)
                {
                    PhotonView v = PhotonView.Find((int)d[1]);
                    PhysGrabObject o = v != null ? v.GetComponent<PhysGrabObject>() : null;
                    Apply(actor, PetOf(actor), o, (Vector3)d[2], (int)d[3]);
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Pet carry sync: " + ex.Message);
            }
        }

        // How long a released entry is kept before it is restored.
        private const float lease = 1.2f;

        private static void Apply(int actor, PetFollower pet, PhysGrabObject o, Vector3 target, int state)
        {
            switch (state)
            {
                // Stop keeps the entry but marks it released with a 1.2 s lease. FixedTick leaves
                // it alone until the lease runs out and then restores it.
                case 0:
                    {
                        Entry s;
                        if (Hosting.TryGetValue(actor, out s))
                        {
                            s.Released = true;
                            s.Until = Time.time + lease;
                            Ghost(s, false);
                        }
                        return;
                    }
                case 3:
                    {
                        Entry r;
                        if (Hosting.TryGetValue(actor, out r))
                        {
                            r.Released = true;
                            r.Until = Time.time + lease;
                            Ghost(r, false);
                        }
                        if (o != null && o.rb != null)
                        {
                            o.rb.WakeUp();
                            // For a release, target carries the velocity to throw with, and a
                            // random spin of up to 6 rad/s is added.
                            o.rb.linearVelocity = target;
                            o.rb.angularVelocity = UnityEngine.Random.insideUnitSphere * 6f;
                        }
                        return;
                    }
                default:
                    break;
            }
            if (o == null || o.rb == null)
            {
                return;
            }
            Entry sc;
            // A new entry is made when there is none, the object changed, or the old entry was
            // released. The old entry is restored first so its ignored collisions are undone.
            if (!Hosting.TryGetValue(actor, out sc) || sc.Obj != o || sc.Released)
            {
                if (sc != null)
                {
                    Restore(sc);
                }
                // Collisions between the pet's capsule and every non-trigger collider on the
                // object, including inactive ones, are ignored.
                sc = new Entry { Obj = o, Cap = pet != null ? pet.CapsuleRef : null };
                foreach (Collider c in o.GetComponentsInChildren<Collider>(true))
                {
                    if (c != null && !c.isTrigger)
                    {
                        sc.Cols.Add(c);
                        if (sc.Cap != null)
                        {
                            Physics.IgnoreCollision(sc.Cap, c, true);
                        }
                    }
                }
                Hosting[actor] = sc;
            }
            sc.Target = target;
            // An entry lives 1.5 s past its last update. Carry updates every ~83 ms keep it alive.
            sc.Until = Time.time + 1.5f;
            Ghost(sc, true);
            if (state == 2)
            {
                // Snap teleports the rigidbody and zeroes both velocities.
                o.rb.position = target;
                o.rb.linearVelocity = Vector3.zero;
                o.rb.angularVelocity = Vector3.zero;
            }
        }

        private const float MaxSpeed = 7f;

        // While carried the object detects no collisions and cannot break.
        private static void Ghost(Entry en, bool on)
        {
            if (en.Obj == null)
            {
                return;
            }
            Rigidbody rb = en.Obj.rb;
            if (on)
            {
                if (rb != null)
                {
                    rb.detectCollisions = false;
                }
                en.Obj.OverrideIndestructible(0.3f);
                en.Ghosted = true;
            }
            else if (en.Ghosted)
            {
                en.Ghosted = false;
                if (rb != null)
                {
                    rb.detectCollisions = true;
                }
                en.Obj.ResetIndestructible();
            }
        }

        private static void Restore(Entry en)
        {
            Ghost(en, false);
            if (en.Cap == null)
            {
                return;
            }
            foreach (Collider c in en.Cols)
            {
                if (c != null)
                {
                    Physics.IgnoreCollision(en.Cap, c, false);
                }
            }
        }

        // The host's fixed-step tick for its synced carries: steer each held body toward its
        // target by velocity, and drop entries that are gone or have expired.
        internal static void FixedTick()
        {
            if (Hosting.Count == 0)
            {
                return;
            }
            Gone.Clear();
            foreach (KeyValuePair<int, Entry> kv in Hosting)
            {
                Entry en = kv.Value;
                // Entries are dropped once the object is gone or the time limit has passed.
                // Released entries wait out their lease here before being restored.
                if (en.Obj == null || en.Obj.rb == null || Time.time > en.Until)
                {
                    Gone.Add(kv.Key);
                    continue;
                }
                if (en.Released)
                {
                    continue; // can carry its own last velocity to the floor
                }
                Ghost(en, true);
                Rigidbody b = en.Obj.rb;
                b.WakeUp();
                // The wanted velocity is eight times the offset from the centre of mass, capped at
                // 7. For example, 0.5 m away gives 4 m/s, and 2 m away gives 16, clamped to 7. It
                // is blended in at 35% per step, and 15% of the spin is damped away each step.
                Vector3 want = Vector3.ClampMagnitude((en.Target - b.worldCenterOfMass) * 8f, MaxSpeed);
                b.linearVelocity = Vector3.Lerp(b.linearVelocity, want, 0.35f);
                b.angularVelocity *= 0.85f;
            }
            foreach (int k in Gone)
            {
                Restore(Hosting[k]);
                Hosting.Remove(k);
            }
        }

        internal sealed class Entry
        {
            internal PhysGrabObject Obj;
            internal Vector3 Target;
            internal float Until;
            internal bool Released;
            internal Collider Cap;
            internal bool Ghosted;
            /// <summary>
            /// The colliders whose collision with Cap was disabled, kept so Restore can re-enable
            /// exactly those.
            /// </summary>
            internal readonly List<Collider> Cols = new List<Collider>();
        }
    }
}
