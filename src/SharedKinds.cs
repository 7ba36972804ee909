/*
 * Shared enums and plain data holders for the pet, with no behaviour of their own. PetState.Mood,
 * MotionIn.Mood and MotionIn.Gesture hold Mood and Gest values as plain ints. GestureKind repeats
 * the Gest numbers as int constants, so Gest and GestureKind must be changed together.
 */
namespace PetCompanion {
  enum CallStyle : int { Normal = 0, Fast = 1, Grumble = 2 }

  struct PetState {
    public float[] Floats;
    public int Flags;
    public int Mood;
    public int Speed;
  }
  enum Mood : int { Neutral = 0, Happy = 1, Excited = 2, Sad = 3, Angry = 4, Scared = 5, Surprised = 6, Worried = 7, Proud = 8 }
  enum Gest : int { None = 0, Wave = 1, Nod = 2, Shake = 3, Shrug = 4, Cheer = 5, Bow = 6, Think = 7, Cower = 8, Dance = 9, Clap = 10, Stretch = 11 }
  // MotionGen's names for the Gest values that MotionIn.Gesture carries.
  static class GestureKind {
    internal const int None = 0, Wave = 1, Nod = 2, Shake = 3, Shrug = 4, Cheer = 5, Bow = 6, Think = 7, Cower = 8, Dance = 9, Clap = 10, Stretch = 11;
  }

  struct MotionIn {
    internal float Planar, GestLen, Dt, Time, Speed, VelX, VelZ, YawRate, VerticalVel;
    internal bool Grounded, Tumbling, Crouching, Crawling, Carry, Held, Run, HasLook;
    internal float LookYaw, LookPitch;
    internal int Gesture, Mood;
    internal float GestT, GestW, Mouth;
    internal V3 Acc;
  }
}
