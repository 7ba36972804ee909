/*
 * Reads cart state for the mod. The list of all carts is found on demand and reused for 1.5 s. The
 * geometry helpers treat the inCart transform as a box whose localScale is its size, and fall back
 * to the cart's own transform when inCart is missing.
 */
using System.Collections.Generic;
using UnityEngine;

namespace PetCompanion
{
    // How the mod sees a cart. The list of carts is found when asked and cached briefly.
    internal static class Carts
    {
        private static PhysGrabCart[] _list = new PhysGrabCart[0];
        /// <summary>
        /// Starts in the past so the first access always searches.
        /// </summary>
        private static float _at = -10f;

        internal static System.Collections.Generic.IReadOnlyList<PhysGrabCart> All
        {
            get
            {
                if (Time.unscaledTime - _at > 1.5f)
                {
                    _at = Time.unscaledTime;
                    // A cart spawned inside the 1.5 s window is not listed until the next refresh,
                    // and destroyed ones stay listed as null until then.
                    _list = Object.FindObjectsByType<PhysGrabCart>(FindObjectsSortMode.None);
                }
                return _list;
            }
        }

        internal static PhysGrabCart Of(Collider c)
        {
            return c != null ? c.GetComponentInParent<PhysGrabCart>() : null;
        }

        // The floor of the cart's load box.
        internal static Vector3 Seat(PhysGrabCart c)
        {
            // The floor is half the box height along the box's up axis, then 0.05 back up. A box 1
            // high puts the seat 0.45 below its centre.
            return c.inCart != null
                ? (c.inCart.position - c.inCart.up * (c.inCart.localScale.y * 0.5f - 0.05f))
                : c.transform.position;
        }

        internal static float Rim(PhysGrabCart c)
        {
            // The box's top in world y, or 0.9 above the cart's pivot when there is no inCart.
            return c.inCart != null ? (c.inCart.position.y + c.inCart.localScale.y * 0.5f) : c.transform.position.y + 0.9f;
        }

        // The cart's haul value, in the game's own count.
        internal static int Money(PhysGrabCart c)
        {
            return c != null ? c.haulCurrent : 0;
        }


        // How many things are in it, by the game's own count.
        internal static int Count(PhysGrabCart c)
        {
            return c != null ? c.itemsInCartCount : 0;
        }

        // Nearest full-size cart within range that is not being pulled.
        internal static PhysGrabCart Nearest(Vector3 from, float range)
        {
            PhysGrabCart best = null;
            float d = range;
            foreach (PhysGrabCart c in All)
            {
                // Skips small carts, carts without a load box, and carts being pulled.
                if (c == null || c.isSmallCart || c.inCart == null || c.cartBeingPulled)
                {
                    continue;
                }
                float dist = Vector3.Distance(from, c.transform.position);
                // Strictly closer than range, so a cart at exactly the range is not chosen.
                if (dist < d)
                {
                    d = dist;
                    best = c;
                }
            }
            return best;
        }

        // Whether a point is within the cart's load box, with a horizontal margin.
        internal static bool Inside(PhysGrabCart c, Vector3 p, float margin)
        {
            if (c == null || c.inCart == null)
            {
                return false;
            }
            // The point is rotated into the box's frame without scaling. The horizontal test uses
            // the box's half-size plus the margin, and the vertical test uses world y, from 0.6
            // below the bottom to 0.3 above the rim.
            Vector3 local = Quaternion.Inverse(c.inCart.rotation) * (p - c.inCart.position);
            Vector3 h = c.inCart.localScale * 0.5f + new Vector3(margin, 0f, margin);
            return Mathf.Abs(local.x) < h.x && Mathf.Abs(local.z) < h.z
                                            && p.y < Rim(c) + 0.3f && p.y > c.inCart.position.y - c.inCart.localScale.y * 0.5f - 0.6f;
        }

    }
}
