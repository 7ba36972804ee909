/*
 * A model is prepared once through Create and then driven each frame through Apply. Create first
 * turns and scales the model's wrapper, curls the fingers and re-parents stray chains. Only then
 * does it record rest rotations, limb lengths and rest directions in the rig root's frame, so
 * every later measurement sees the final size and facing. Apply feeds the humanoid's motion input
 * to MotionGen and writes the resulting Pose onto the cached bones as absolute rotations. It then
 * runs the model's own passes, the eyes and the spring bones. Any exception during a frame sets
 * Dead, and every later Apply call does nothing.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace PetCompanion {
  // Runs a character off a .vrm: the humanoid skeleton extracted by VrmModel is turned and
  // scaled onto the rig's root, its fingers are curled, and each frame the motion generator's
  // pose is written onto its bones, followed by the eyes and spring bones.
  internal sealed class VrmRig {
    /// <summary>
    /// Joined with a side and a segment to form bone names such as "leftIndexProximal".
    /// </summary>
    static readonly string[] Fingers = new[] { "Thumb", "Index", "Middle", "Ring", "Little" };
    static readonly string[] Segments = new[] { "Metacarpal", "Proximal", "Intermediate", "Distal" };

    // An eye bone with its rest rotation and the rig's up and right axes in the bone's own frame.
    sealed class Eye { internal Transform B; internal Quaternion Rest; internal Vector3 Yaw, Pitch; }
    readonly List<Eye> _eyes = new List<Eye>();
    /// <summary>
    /// Seconds left until a new gaze target is picked, the target angles in degrees, and the
    /// current eased angles.
    /// </summary>
    float _gaze, _toYaw, _toPitch, _yaw, _pitch;
    /// <summary>
    /// Number of finger bones that Relax actually turned; it is only logged.
    /// </summary>
    int _bent;

    /// <summary>
    /// Humanoid bones whose rest rotations are recorded and which Adopt treats as the skeleton.
    /// </summary>
    static readonly string[] Names = new[] {
      "hips", "spine", "chest", "upperChest", "neck", "head",
      "rightShoulder", "rightUpperArm", "rightLowerArm", "rightHand",
      "rightUpperLeg", "rightLowerLeg", "rightFoot", "rightToes",
      "leftShoulder", "leftUpperArm", "leftLowerArm", "leftHand",
      "leftUpperLeg", "leftLowerLeg", "leftFoot", "leftToes",
    };

    /// <summary>
    /// Rest rotation of each bone named in Names, expressed in the rig root's frame.
    /// </summary>
    readonly Dictionary<string, Quaternion> _rest = new Dictionary<string, Quaternion>();
    MotionGen _mg;
    Dims _dims;
    /// <summary>
    /// _hipsRest is the hips position in rig-local space at rest; the ankle offsets are set in
    /// SetupPuppet.
    /// </summary>
    Vector3 _origin, _hipsRest, _ankleOff0, _ankleOff1;
    readonly Vector3[] _dUp = new Vector3[2], _dLo = new Vector3[2], _dThigh = new Vector3[2], _dShin = new Vector3[2];
    readonly Vector3[] _palmRest = new Vector3[2];
    // Bones cached once instead of looked up every frame.
    readonly Transform[] _bSh = new Transform[2], _bUa = new Transform[2], _bLa = new Transform[2];
    readonly Transform[] _bHand = new Transform[2], _bUl = new Transform[2], _bLl = new Transform[2];
    readonly Transform[] _bFt = new Transform[2], _bToe = new Transform[2];
    readonly Quaternion[] _qSh = new Quaternion[2], _qUa = new Quaternion[2], _qLa = new Quaternion[2];
    readonly Quaternion[] _qHand = new Quaternion[2], _qUl = new Quaternion[2], _qLl = new Quaternion[2];
    readonly Quaternion[] _qFt = new Quaternion[2], _qToe = new Quaternion[2];
    // Foot-to-toes expressed on the foot: where the toes sit on the foot at rest.
    readonly Quaternion[] _qToeRel = new Quaternion[2];
    Transform _bHips, _bSpine, _bChest, _bUpChest, _bNeck, _bHead;
    Quaternion _qHips, _qSpine, _qChest, _qUpChest, _qNeck, _qHead;

    readonly VrmModel _m;
    readonly Humanoid _h;
    Vector3 _rigHip, _modelHip;
    /// <summary>
    /// Set once Apply catches an exception; after that the rig is never driven again.
    /// </summary>
    internal bool Dead;
    List<SpringBone> _springs = new List<SpringBone>();

    VrmRig(VrmModel m, Humanoid h) {
      _m = m;
      _h = h;
    }

    Transform R { get { return _h.Root.transform; } }
    internal Vector3 HeadWorld { get { return _m.Bone("head").position; } }

    // The direction out of the palm. A hand without the knuckle bones, or whose knuckles give no
    // plane, falls back to down and outward.
    Vector3 Palm(string side) {
      Vector3 outward = side == "left" ? -R.right : R.right;
      Vector3 fallback = (-R.up + outward * 0.5f).normalized;
      Transform hand = _m.Bone(side + "Hand");
      Transform index = _m.Bone(side + "IndexProximal");
      Transform little = _m.Bone(side + "LittleProximal");
      Transform middle = _m.Bone(side + "MiddleProximal");
      if (hand == null || index == null || little == null || middle == null) return fallback;
      // Hand-to-middle crossed with index-to-little is perpendicular to the palm plane; its sign
      // is still open here.
      Vector3 n = Vector3.Cross(middle.position - hand.position, little.position - index.position);
      if (n.sqrMagnitude < 1e-10f) return fallback;
      n.Normalize();
      // Picks the sign that agrees with the down-and-outward fallback, so the result points out of
      // the palm rather than the back of the hand.
      return Vector3.Dot(n, fallback) < 0f ? -n : n;
    }
    // Bends a finger bone by deg about the axis across its direction and the palm.
    static bool Bend(Transform b, Transform prev, Transform next, Vector3 palm, float deg) {
      // The bone's direction points toward the next present segment; the last segment uses the
      // direction from its predecessor instead.
      Vector3 dir = next != null ? next.position - b.position : prev != null ? b.position - prev.position : Vector3.zero;
      Vector3 axis = Vector3.Cross(dir, palm);
      // A zero or negative angle, a degenerate direction, or a direction parallel to the palm
      // leaves the bone untouched and returns false.
      if (deg <= 0f || dir.sqrMagnitude < 1e-10f || axis.sqrMagnitude < 1e-8f) return false;
      axis.Normalize();
      // A cross has no sign of its own: take the one that turns down into the palm.
      if (Vector3.Dot(Quaternion.AngleAxis(10f, axis) * dir, palm) < Vector3.Dot(dir, palm)) axis = -axis;
      // Multiplying localRotation on the right rotates in the bone's own frame, so the world axis
      // is first brought into that frame.
      b.localRotation *= Quaternion.AngleAxis(deg, Quaternion.Inverse(b.rotation) * axis);
      return true;
    }
    // Records each eye's rest rotation and the rig's up and right axes in its own frame.
    void CaptureEyes() {
      foreach (string k in new[] { "leftEye", "rightEye" }) {
        Transform b = _m.Bone(k);
        if (b != null) _eyes.Add(new Eye {
          B = b, Rest = b.localRotation,
          Yaw = Quaternion.Inverse(b.rotation) * R.up, Pitch = Quaternion.Inverse(b.rotation) * R.right });
      }
    }
    void Look(float dt) {
      if (_eyes.Count == 0) return;
      // The timer counts down; when it expires, a new target lasting 1.2 to 3.5 s is drawn, with
      // yaw within ±7° and pitch within ±4°.
      _gaze -= dt;
      if (_gaze <= 0f) {
        _gaze = UnityEngine.Random.Range(1.2f, 3.5f);
        _toYaw = UnityEngine.Random.Range(-7f, 7f);
        _toPitch = UnityEngine.Random.Range(-4f, 4f);
      }
      // Easing that does not depend on frame rate: at dt = 1/60, a ≈ 0.15, so about 15% of the
      // remaining gap is closed per frame.
      float a = 1f - Mathf.Exp(-10f * dt);
      _yaw = Mathf.Lerp(_yaw, _toYaw, a);
      _pitch = Mathf.Lerp(_pitch, _toPitch, a);
      foreach (Eye e in _eyes)
        e.B.localRotation = e.Rest * Quaternion.AngleAxis(_yaw, e.Yaw) * Quaternion.AngleAxis(_pitch, e.Pitch);
    }
    // Curls each finger of both hands toward the palm, segment by segment.
    void Relax() {
      foreach (string side in new[] { "left", "right" }) {
        Vector3 palm = Palm(side);
        foreach (string f in Fingers) {
          // The chain starts at the hand, so a first segment with no later segment takes its
          // direction from the hand.
          Transform prev = _m.Bone(side + "Hand");
          for (int i = 0; i < Segments.Length; i++) {
            Transform b = _m.Bone(side + f + Segments[i]);
            // Missing segments are skipped, and prev keeps the last segment that exists.
            if (b == null) continue;
            if (Bend(b, prev, Next(side, f, i), palm, Angle(f, Segments[i]))) _bent++;
            prev = b;
          }
        }
      }
    }
    // The next segment along the finger that the model has, or null.
    Transform Next(string side, string f, int s) {
      for (int k = s + 1; k < Segments.Length; k++)
        { Transform b = _m.Bone(side + f + Segments[k]); if (b != null) return b; }
      return null;
    }
    // Degrees of bend at one segment of a finger; the thumb bends less.
    static float Angle(string finger, string seg) {
      bool thumb = finger == "Thumb";
      // Metacarpals get 0°, so Bend never turns them. A non-thumb finger curls 20 + 30 + 15 = 65°
      // in total, and a thumb 30°.
      if (seg == "Distal") return thumb ? 10f : 15f;
      if (seg == "Intermediate") return thumb ? 12f : 30f;
      if (seg == "Proximal") return thumb ? 8f : 20f;
      return 0f;
    }
    static string Side(int i, string part) { return (i == 0 ? "right" : "left") + part; }
    // Unit direction and distance between two bones in the rig's local space.
    Vector3 Dir(string from, string to) { return (Local(_m.Bone(to)) - Local(_m.Bone(from))).normalized; }
    float Dist(string from, string to) { return (Local(_m.Bone(to)) - Local(_m.Bone(from))).magnitude; }
    Vector3 Local(Transform t) { return R.InverseTransformPoint(t.position); }

    // A chain hanging under a humanoid bone that is far from it, and much nearer another
    // humanoid bone, is moved under that nearer one.
    void Adopt() {
      // Models loaded with Pmx data are left as they are.
      if (_m.Pmx != null) return;
      var humanBones = new List<Transform>();
      foreach (string k in Names) { Transform t = _m.Bone(k); if (t != null) humanBones.Add(t); }
      foreach (Transform tr in _m.Nodes) {
        Transform p = tr.parent;
        // Only non-humanoid children of humanoid bones are considered, and only those that have
        // children of their own and no Renderer anywhere below.
        if (p == null || !humanBones.Contains(p) || humanBones.Contains(tr) ||
            tr.childCount == 0 || tr.GetComponentInChildren<Renderer>() != null) continue;
        Transform best = p;
        float bestd = (Local(tr) - Local(p)).magnitude, hang = bestd;
        foreach (Transform r in humanBones) {
          float d = (Local(tr) - Local(r)).magnitude;
          if (d < bestd) { bestd = d; best = r; }
        }
        // A chain moves only if it lies more than 0.25 rig units from its parent and over twice as
        // far from it as from the nearest humanoid bone. With a 0.4 hang and a nearest bone at
        // 0.15, it moves.
        if (best != p && hang > 0.25f && hang > bestd * 2f) {
          // Passing true keeps the chain's world placement while its parent changes.
          tr.SetParent(best, true);
          Plugin.Log.LogInfo("VRM: the chain " + tr.name + " hung under " + p.name + ", far from it; moved under " + best.name);
        }
      }
    }

    // Each model bone paired with the rig joint that drives it, with both rests in the rig's frame.
    readonly List<Link> _links = new List<Link>();
    sealed class Link { internal Transform Bone, Joint; internal Quaternion RigRest, ModelRest, Fix = Quaternion.identity; }
    static Transform Hand(Transform el) { return el.Find("Hand"); }
    void Capture() {
      Humanoid h = _h;
      Add("hips", h.Hips, null, null);
      Add("spine", h.Spine, null, null);
      Add("chest", h.Chest, null, null);
      Add("neck", h.Neck, null, null);
      Add("head", h.Head, null, null);
      Add("rightUpperArm", h.ShR, "rightLowerArm", h.ElR);
      Add("rightLowerArm", h.ElR, "rightHand", Hand(h.ElR));
      Add("leftUpperArm", h.ShL, "leftLowerArm", h.ElL);
      Add("leftLowerArm", h.ElL, "leftHand", Hand(h.ElL));
      Add("rightUpperLeg", h.ThR, "rightLowerLeg", h.KnR);
      Add("rightLowerLeg", h.KnR, "rightFoot", h.FtR);
      Add("rightFoot", h.FtR, null, null);
      Add("leftUpperLeg", h.ThL, "leftLowerLeg", h.KnL);
      Add("leftLowerLeg", h.KnL, "leftFoot", h.FtL);
      Add("leftFoot", h.FtL, null, null);
      _rigHip = Local(h.Hips);
      _modelHip = Local(_m.Bone("hips"));
    }
    void Add(string bone, Transform joint, string child, Transform rigChild) {
      Transform b = _m.Bone(bone);
      if (b == null || joint == null) return;
      Quaternion invRoot = Quaternion.Inverse(R.rotation);
      var l = new Link { Bone = b, Joint = joint, RigRest = invRoot * joint.rotation, ModelRest = invRoot * b.rotation };
      Transform c = child == null ? null : _m.Bone(child);
      if (c != null && rigChild != null) {
        Vector3 dRig = Local(rigChild) - Local(joint), dModel = Local(c) - Local(b);
        // What turns the model's rest direction onto the rig's.
        l.Fix = dRig.sqrMagnitude > 1e-6f && dModel.sqrMagnitude > 1e-6f ? Quaternion.FromToRotation(dModel, dRig) : Quaternion.identity;
      }
      _links.Add(l);
    }

    // Records the rest pose, measures the model's limbs for the motion generator and caches the bones.
    void SetupPuppet() {
      foreach (string k in Names) {
        Transform t = _m.Bone(k);
        if (t != null) _rest[k] = Quaternion.Inverse(R.rotation) * t.rotation;
      }
      // The bones read here are required by Create, so none of these lookups returns null.
      _hipsRest = Local(_m.Bone("hips"));
      Vector3 rHip = Local(_m.Bone("rightUpperLeg")), lHip = Local(_m.Bone("leftUpperLeg"));
      Vector3 rAnk = Local(_m.Bone("rightFoot")), lAnk = Local(_m.Bone("leftFoot"));
      // Each length is the mean of the two sides. HipHalf is half the horizontal distance between
      // the hips, kept at 0.02 or more.
      _dims = new Dims {
        HipsY = _hipsRest.y, ThighY = (rHip.y + lHip.y) * .5f, AnkleY = (rAnk.y + lAnk.y) * .5f,
        L1 = (Dist("rightUpperLeg", "rightLowerLeg") + Dist("leftUpperLeg", "leftLowerLeg")) * .5f,
        L2 = (Dist("rightLowerLeg", "rightFoot") + Dist("leftLowerLeg", "leftFoot")) * .5f,
        HipHalf = Mathf.Max(.02f, Mathf.Abs(rHip.x - lHip.x) * .5f),
        UpperArmLen = (Dist("rightUpperArm", "rightLowerArm") + Dist("leftUpperArm", "leftLowerArm")) * .5f,
        ForearmLen = (Dist("rightLowerArm", "rightHand") + Dist("leftLowerArm", "leftHand")) * .5f,
      };
      // A random seed, so each character gets its own motion.
      _mg = new MotionGen(_dims, UnityEngine.Random.Range(1, 99999));
      // Where each ankle sits relative to the generated foot position, sideways beyond the hip.
      _ankleOff0 = new Vector3(rAnk.x - (_dims.HipHalf + FootOffsetX), 0, rAnk.z);
      _ankleOff1 = new Vector3(lAnk.x + (_dims.HipHalf + FootOffsetX), 0, lAnk.z);
      // Rest directions of each limb segment in rig space. Arm and Leg rotate these onto the
      // generated directions. Index 0 is always the right side.
      for (int i = 0; i < 2; i++) {
        _dUp[i] = Dir(Side(i, "UpperArm"), Side(i, "LowerArm"));
        _dLo[i] = Dir(Side(i, "LowerArm"), Side(i, "Hand"));
        _dThigh[i] = Dir(Side(i, "UpperLeg"), Side(i, "LowerLeg"));
        _dShin[i] = Dir(Side(i, "LowerLeg"), Side(i, "Foot"));
      }
      // The palm's rest direction in rig space, which later serves as the reference for the
      // forearm twist.
      for (int side = 0; side < 2; side++)
        _palmRest[side] = R.InverseTransformDirection(Palm(side == 0 ? "right" : "left"));
      CacheBones();
      Plugin.Log.LogInfo("Motion: legs " + _dims.L1.ToString("F2") + "+" + _dims.L2.ToString("F2")
        + ", arms " + _dims.UpperArmLen.ToString("F2") + "+" + _dims.ForearmLen.ToString("F2")
        + ", hip height " + _dims.HipsY.ToString("F2") + " (rig units)");
    }
    /// <summary>
    /// A bone with no recorded rest rotation gets identity.
    /// </summary>
    Quaternion RestRot(string n) { Quaternion q; return _rest.TryGetValue(n, out q) ? q : Quaternion.identity; }
    void CacheBones() {
      _bHips = _m.Bone("hips"); _qHips = RestRot("hips");
      _bSpine = _m.Bone("spine"); _qSpine = RestRot("spine");
      _bChest = _m.Bone("chest"); _qChest = RestRot("chest");
      _bUpChest = _m.Bone("upperChest"); _qUpChest = RestRot("upperChest");
      _bNeck = _m.Bone("neck"); _qNeck = RestRot("neck");
      _bHead = _m.Bone("head"); _qHead = RestRot("head");
      for (int i = 0; i < 2; i++) {
        _bSh[i] = _m.Bone(Side(i, "Shoulder")); _qSh[i] = RestRot(Side(i, "Shoulder"));
        _bUa[i] = _m.Bone(Side(i, "UpperArm")); _qUa[i] = RestRot(Side(i, "UpperArm"));
        _bLa[i] = _m.Bone(Side(i, "LowerArm")); _qLa[i] = RestRot(Side(i, "LowerArm"));
        _bHand[i] = _m.Bone(Side(i, "Hand")); _qHand[i] = RestRot(Side(i, "Hand"));
        _bUl[i] = _m.Bone(Side(i, "UpperLeg")); _qUl[i] = RestRot(Side(i, "UpperLeg"));
        _bLl[i] = _m.Bone(Side(i, "LowerLeg")); _qLl[i] = RestRot(Side(i, "LowerLeg"));
        _bFt[i] = _m.Bone(Side(i, "Foot")); _qFt[i] = RestRot(Side(i, "Foot"));
        _bToe[i] = _m.Bone(Side(i, "Toes")); _qToe[i] = RestRot(Side(i, "Toes"));
        // The toes' rest rotation relative to the foot, used to keep the toes following the foot.
        _qToeRel[i] = Quaternion.Inverse(_qFt[i]) * _qToe[i];
      }
    }
    static Vector3 V(V3 v) { return new Vector3(v.X, v.Y, v.Z); }
    static Quaternion Eu(V3 v) { return Quaternion.Euler(v.X, v.Y, v.Z); }
    /// <summary>
    /// Two-bone IK: from joint j toward target t with segment lengths l1 and l2 and a pole that
    /// chooses the bend side, it returns the unit directions of both segments.
    /// </summary>
    static void Ik(Vector3 j, Vector3 t, float l1, float l2, Vector3 pole, out Vector3 d1, out Vector3 d2) {
      Vector3 to = t - j; float d = to.magnitude;
      // A target on top of the joint gives no direction, so both segments point straight down.
      if (d < 1e-4f) { d1 = d2 = Vector3.down; return; }
      Vector3 dir = to / d;
      // The distance is clamped so a triangle with these sides always exists; a target out of
      // reach leaves the limb almost straight, pointing toward it.
      float dd = Mathf.Clamp(d, Mathf.Abs(l1 - l2) + 1e-3f, l1 + l2 - 1e-3f);
      // The law of cosines gives how far along the joint-target line the middle joint lies. For l1
      // = l2 = 0.4 and d = 0.6, along = 0.3 and up = √(0.16 − 0.09) ≈ 0.265.
      float along = (l1 * l1 - l2 * l2 + dd * dd) / (2 * dd);
      float up = Mathf.Sqrt(Mathf.Max(0, l1 * l1 - along * along));
      // Only the part of the pole perpendicular to the line is used; if nothing is left, the
      // forward axis with its component along dir removed is used instead.
      Vector3 p = pole - dir * Vector3.Dot(pole, dir);
      if (p.sqrMagnitude < 1e-6f) p = Vector3.forward - dir * dir.z;
      p = p.normalized;
      Vector3 m = j + dir * along + p * up;
      // The second segment ends at the clamped point on the line, not at the raw target.
      d1 = (m - j).normalized; d2 = (j + dir * dd - m).normalized;
    }
    void Drive(MotionIn m) {
      _mg.Update(m);
      Pose p = _mg.P;
      Quaternion rr = R.rotation;
      Quaternion hipsRot = Eu(p.HipsRot);
      // The pose gives the hips' height in absolute terms, so only its difference from the rest
      // height HipsY moves the hips away from their rest position.
      _bHips.position = R.TransformPoint(_hipsRest + new Vector3(p.HipsPos.X, p.HipsPos.Y - _dims.HipsY, p.HipsPos.Z));
      _bHips.rotation = rr * hipsRot * _qHips;
      // Pose rotations accumulate down the spine and are written as world rotations: root, then
      // accumulated pose, then the rest rotation in the rig frame.
      Quaternion cum = hipsRot * Eu(p.Spine);
      if (_bSpine != null) _bSpine.rotation = rr * cum * _qSpine;
      cum = cum * Eu(p.Chest);
      if (_bChest != null) _bChest.rotation = rr * cum * _qChest;
      // The upper chest takes the same accumulated rotation as the chest.
      if (_bUpChest != null) _bUpChest.rotation = rr * cum * _qUpChest;
      // The arms hang from this chest rotation, so neck and head turns do not move them.
      Quaternion cumChest = cum;
      cum = cum * Eu(p.Neck);
      if (_bNeck != null) _bNeck.rotation = rr * cum * _qNeck;
      cum = cum * Eu(p.Head);
      _bHead.rotation = rr * cum * _qHead;
      // The legs run after the hips are placed, since Leg reads the thigh's new position as the IK
      // origin.
      for (int i = 0; i < 2; i++) { Arm(i, p, cumChest, rr); Leg(i, p, hipsRot, rr); }
    }
    void Arm(int i, Pose p, Quaternion cumChest, Quaternion rr) {
      // The sign mirrors the shoulder lift for the left side about the forward axis.
      float s = i == 0 ? 1f : -1f;
      if (_bSh[i] != null) _bSh[i].rotation = rr * cumChest * Quaternion.AngleAxis(s * p.ShoulderLift[i], Vector3.forward) * _qSh[i];
      // The arm directions come in the chest's frame and are turned into rig space.
      Vector3 uDir = cumChest * V(p.UpperDir[i]);
      Vector3 lDir = cumChest * V(p.LowerDir[i]);
      // This turns the rest forearm direction onto the wanted one; the hand uses the same
      // rotation.
      Quaternion bend = Quaternion.FromToRotation(_dLo[i], lDir);
      Quaternion twist = Quaternion.identity;
      // The palm twist is computed only when its weight exceeds 0.01.
      if (p.PalmW[i] > 0.01f) {
        Vector3 restPalm = Vector3.ProjectOnPlane(bend * _palmRest[i], lDir);
        Vector3 wantPalm = Vector3.ProjectOnPlane(cumChest * V(p.PalmDir[i]), lDir);
        if (restPalm.sqrMagnitude > 1e-4f && wantPalm.sqrMagnitude > 1e-4f)
          twist = Quaternion.AngleAxis(Mathf.Clamp(Vector3.SignedAngle(restPalm, wantPalm, lDir) * p.PalmW[i], -110f, 110f), lDir);
      }
      _bUa[i].rotation = rr * (Quaternion.FromToRotation(_dUp[i], uDir) * _qUa[i]);
      // The forearm takes half the twist and the hand takes all of it, which spreads the roll
      // along the arm.
      _bLa[i].rotation = rr * (Quaternion.Slerp(Quaternion.identity, twist, .5f) * bend * _qLa[i]);
      _bHand[i].rotation = rr * (twist * Quaternion.AngleAxis(p.HandPitch[i], Vector3.right) * bend * _qHand[i]);
    }
    void Leg(int i, Pose p, Quaternion cumHips, Quaternion rr) {
      // The ankle target is in rig-local space, the same space as Local for the thigh.
      Vector3 ankle = V(p.FootPos[i]) + (i == 0 ? _ankleOff0 : _ankleOff1);
      Vector3 uDir, lDir;
      // The knee direction is turned by the hips rotation so that the knees follow the pelvis.
      Ik(Local(_bUl[i]), ankle, _dims.L1, _dims.L2, cumHips * V(p.KneeDir[i]), out uDir, out lDir);
      _bUl[i].rotation = rr * (Quaternion.FromToRotation(_dThigh[i], uDir) * _qUl[i]);
      _bLl[i].rotation = rr * (Quaternion.FromToRotation(_dShin[i], lDir) * _qLl[i]);
      // The foot's rotation is in the rig frame, yaw then pitch, and does not depend on the leg's
      // own rotation.
      Quaternion foot = Quaternion.AngleAxis(p.FootYaw[i], Vector3.up) * Quaternion.AngleAxis(p.FootPitch[i], Vector3.right);
      _bFt[i].rotation = rr * (foot * _qFt[i]);
      if (_bToe[i] != null) {
        // The toes follow the foot, keeping their rest offset from it, then pitch on their own.
        _bToe[i].rotation = rr * Quaternion.AngleAxis(p.ToesPitch[i], Vector3.right) * Quaternion.Inverse(rr) * (_bFt[i].rotation * _qToeRel[i]);
      }
    }
    // Extra sideways spacing of each ankle beyond half the hip width.
    const float FootOffsetX = 0.012f;

    internal static VrmRig Create(VrmModel m, Humanoid h) {
      // Called before any bone lookup in this method.
      m.HumanBones();
      // The bones every later step requires; the first one missing aborts creation with
      // InvalidOperationException.
      foreach (string k in new[] { "hips", "head", "leftUpperArm", "rightUpperArm", "leftLowerArm", "rightLowerArm",
                                   "leftHand", "rightHand", "leftUpperLeg", "rightUpperLeg", "leftLowerLeg",
                                   "rightLowerLeg", "leftFoot", "rightFoot" })
        if (m.Bone(k) == null) throw new InvalidOperationException("the model has no '" + k + "' bone");
      var r = new VrmRig(m, h);
      // Face and Scale change the wrapper before anything is measured, and Relax and Adopt reshape
      // the skeleton before SetupPuppet records its rest state.
      r.Face(); r.Scale(); r.Relax(); r.Adopt(); r.SetupPuppet();
      r.StartExtras();
      return r;
    }
    // Turns the model so its shoulders lie along the rig's right axis.
    void Face() {
      // The shoulder line is flattened onto the ground plane. For example, shoulders running along
      // +z give a signed angle of 90° about up.
      Vector3 arm = Local(_m.Bone("rightUpperArm")) - Local(_m.Bone("leftUpperArm"));
      arm.y = 0;
      if (arm.sqrMagnitude > 1e-4f)
        _m.Wrap.localRotation = Quaternion.AngleAxis(Vector3.SignedAngle(arm, Vector3.right, Vector3.up), Vector3.up);
    }
    // Scales the model so its hips stand at the rig's height.
    void Scale() {
      float y = Local(_m.Bone("hips")).y;
      // For Pmx models, the hip height is taken as the mean thigh height plus 0.05 times the
      // wrapper's current scale.
      if (_m.Pmx != null) y = (Local(_m.Bone("leftUpperLeg")).y + Local(_m.Bone("rightUpperLeg")).y) * .5f + .05f * Mathf.Max(.01f, _m.Wrap.lossyScale.x);
      // Scales the hips to 0.97 rig units; hips at 1.94 give a scale of 0.5. A height of 0.05 or
      // less is left unscaled.
      if (y > .05f) _m.Wrap.localScale = Vector3.one * (.97f / y);
    }

    void StartExtras() {
      CaptureEyes();
      // A failed spring setup is logged and the rig carries on with the empty list.
      try { _springs = SpringSetup.Build(_m); }
      catch (Exception ex) { Plugin.Log.LogWarning("VRM spring bones skipped: " + ex.Message); }
      Plugin.Log.LogInfo("VRM bones: " + _bent + " finger bones bent, " + _eyes.Count + " eyes, " + _springs.Count + " spring bones");
    }
    void Extras(float dt) {
      Look(dt);
      // The springs' step is clamped to between 1 ms and 33 ms so that very long or zero frames do
      // not upset them.
      float t = Mathf.Clamp(dt, .001f, .033f);
      try { foreach (SpringBone s in _springs) s.Update(t, _m.Wrap); }
      catch (Exception ex) { _springs.Clear(); Plugin.Log.LogWarning("VRM spring bones stopped: " + ex.Message); }
    }

    /// <summary>
    /// The order matters: the pose is written first, then the model's pass and expression, then the
    /// eyes and springs, which act on the posed bones.
    /// </summary>
    internal void Apply(float blink, float mouth, int mood, float dt) {
      if (Dead) return;
      try {
        Drive(_h.Mi);
        _m.AppendPass();
        _m.Express(blink, mouth, mood, dt);
        Extras(dt);
      }
      catch (Exception ex) { Dead = true; Plugin.Log.LogWarning("Humanoid skin stopped: " + ex.Message); }
    }
  }
}
