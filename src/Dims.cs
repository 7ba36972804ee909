/*
 * Holds the pet's default body measurements as mutable fields. Leg is derived, for example 0.43 +
 * 0.43 = 0.86 with the defaults.
 */
using HarmonyLib;
using UnityEngine;

namespace PetCompanion
{
    /// <summary>
    /// The pet's body dimensions, in meters.
    /// </summary>
    internal sealed class Dims
    {
        internal float Leg { get { return L1 + L2; } }

        internal float HipsY = 0.97f, AnkleY = 0.06f, ThighY = 0.92f, L1 = 0.43f, L2 = 0.43f,
                       HipHalf = 0.09f, FootHalf = 0.1f, UpperArmLen = 0.30f, ForearmLen = 0.30f, ShHalf = 0.17f,
                       ShoulderY = 1.45f, TorsoLen = 0.60f;
    }
}
