/*
 * A plain three-float vector with arithmetic, dot and cross products, length, normalisation and
 * interpolation.
 */
using System;

namespace PetCompanion
{
    internal struct V3
    {
        internal float X, Y, Z;
        internal V3(float x, float y, float z) { X = x; Y = y; Z = z; }
        internal float Len => MathF.Sqrt(X * X + Y * Y + Z * Z);
        public static V3 operator +(V3 a, V3 b) => new V3(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static V3 operator -(V3 a, V3 b) => new V3(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static V3 operator *(V3 a, float s) => new V3(a.X * s, a.Y * s, a.Z * s);
        internal static float Dot(V3 a, V3 b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z;
        internal static V3 Cross(V3 a, V3 b) => new V3(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);
        /// <summary>
        /// Below length 1e-6 it returns straight down (0,-1,0) rather than divide by almost
        /// nothing; (3,0,4) has length 5 and becomes (0.6,0,0.8).
        /// </summary>
        internal V3 Norm() { float l = Len; return l < 1e-6f ? new V3(0f, -1f, 0f) : this * (1f / l); }
        /// <summary>
        /// t is not clamped, so values outside 0..1 extrapolate.
        /// </summary>
        internal static V3 Lerp(V3 a, V3 b, float t) => a + (b - a) * t;
    }
}
