/*
 * Holds one pose sample as plain data: hips placement and rotation, spine-to-head values, and
 * two-slot arrays, one slot per side, for legs, feet, arms and hands.
 */
using UnityEngine;

namespace PetCompanion
{
    // One pose sample: body placement and per-side limb, hand and foot values.
    internal sealed class Pose
    {
        internal V3 HipsPos;
        internal V3 HipsRot;
        internal V3 Spine, Chest, Neck, Head;

        internal V3[] FootPos = new V3[2];
        internal V3[] KneeDir = new V3[2];
        internal float[] FootPitch = new float[2], FootYaw = new float[2];
        internal float[] ToesPitch = new float[2];
        internal V3[] UpperDir = new V3[2], LowerDir = new V3[2];
        internal V3[] PalmDir = new V3[2];
        internal float[] PalmW = new float[2], HandPitch = new float[2], HandRoll = new float[2];
        internal float[] ShoulderLift = new float[2];
    }
}
