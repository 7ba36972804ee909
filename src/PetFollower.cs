/*
 * Runs a pet companion that follows its owning player. On the owner's machine, LateUpdate runs the
 * whole simulation each frame. It updates mood and checks for pits and the void, or plays the
 * tumble ragdoll. It then picks a destination from the first source that applies: a pat, a stay
 * order, an act, following, an interest spot, roaming or idle wandering. From there it walks the
 * navmesh path, steers around obstacles, brakes at doors, sweeps a capsule, applies gravity and
 * ground snapping, recovers from getting stuck, and drives facing and animation. NetCapture packs
 * the result into a PetState; on other machines NetApply stores it and PuppetStep replays it with
 * smoothing instead of simulating. Fields such as _vel, _vy, Grounded, _corners and _place carry
 * state between these stages and from one frame to the next.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AI;

namespace PetCompanion;

internal class PetFollower : MonoBehaviour
{
    /// <summary>
    /// Downward acceleration in m/s², used both for falling and for the jump launch speed
    /// sqrt(2·g·h) in Jump.
    /// </summary>
    private const float Gravity = 18f;
    /// <summary>
    /// Seconds the owner must stand nearly still (under 0.4 m/s) before idle wandering may start.
    /// </summary>
    private const float IdleBeforeWander = 5f;
    /// <summary>
    /// Used in PuppetStep against a squared distance, so a remote copy snaps when more than 5 m
    /// off; TrackReal compares it to a speed in m/s, treating faster jumps as teleports.
    /// </summary>
    private const float TeleportDistance = 25f;
    /// <summary>
    /// Speed floor for walking; the follow, stay and interest speeds all scale from it.
    /// </summary>
    private const float WalkSpeed = 1.5f;
    /// <summary>
    /// Ceiling for follow and stay speeds; Running needs more than 4.5 m/s, so only alert following
    /// (forced to at least 4.5) or high speed multipliers reach it.
    /// </summary>
    private const float MaxRunSpeed = 4.8f;

    internal PlayerAvatar Owner;
    internal string ModelName;
    internal PetStats Stats = new();
    internal PetVitals Vit = new();
    internal PetBrain Brain;
    internal bool Grounded = true;
    internal bool Running;
    internal bool Moving;

    private GameObject _visual;
    /// <summary>
    /// Each animator paired with its parameter name to type map, so Jump, UpdateAnimators and
    /// SetBool only touch parameters that exist with the expected type.
    /// </summary>
    private readonly List<KeyValuePair<Animator, Dictionary<string, AnimatorControllerParameterType>>> _anims = new();
    private Vector3 _vel;
    private float _vy;
    private float _bobT;
    private float _wanderWait = 1f;
    private int _slot;
    /// <summary>
    /// Reused by every CalculatePath call here; its corners and status are valid only until the
    /// next call overwrites them.
    /// </summary>
    private readonly NavMeshPath _navPath = new();
    /// <summary>
    /// Path corners after the start point, inner ones padded away from walls; _cornerIndex marks
    /// the next one to reach.
    /// </summary>
    private readonly List<Vector3> _corners = new();
    private bool _routeOk = true;
    private Vector3 _ownerLast;
    private float _ownerIdle;
    private bool _following;
    private bool _hasWander;
    private Vector3 _wanderTarget;
    private float _wanderFor;
    private float _interestT;
    private float _interestLook;
    private float _interestSpeed = 1.1f;
    private Vector3 _interestPos;
    private float _alertT;
    private int _cornerIndex;
    private Vector3 _pathDest;
    private bool _hasPath;
    private float _repathAt;
    private Vector3 _lastPos;
    private float _stuckT;
    private bool _pathPartial;
    private float _noRouteT;
    private float _routeT;
    private float _detour;
    private float _jumpCool;
    private float _detourSide = 1f;
    private float _sneakT;
    private float _rollT;
    private float _ceilT;
    private bool _crouch;
    private bool _crawl;
    private Vector3 _knockPush;
    private float _calmT;
    private Vector3 _animVel;
    private Vector3 _animLast;
    private float _blockT;
    private bool _blocked;
    private bool _crouchNow;
    private bool _crawlNow;
    private float _doorT;
    /// <summary>
    /// Instance IDs of hinges already given IgnoreCollision, so each door's colliders are processed
    /// once even though IgnoreDoors runs every 3 s.
    /// </summary>
    private readonly HashSet<int> _doorsDone = new();
    /// <summary>
    /// Instance IDs of carts already given IgnoreCollision, for the same reason as _doorsDone.
    /// </summary>
    private readonly HashSet<int> _cartsDone = new();
    /// <summary>
    /// Hinged doors with a rigidbody, rebuilt every 3 s; FixedUpdate pushes these.
    /// </summary>
    private readonly List<PhysGrabHinge> _hinges = new();
    private float _detourT;
    private Vector3 _detourDir;
    private float _detourTotal;
    private bool _pushing;
    private float _pushT;
    private readonly PetMood _feel = new();
    private readonly PetMouth _mouth = new();
    /// <summary>
    /// Shared by all pets: colliders under this transform are skipped by the ground, obstacle and
    /// solid-collider tests.
    /// </summary>
    internal static Transform CarryIgnore;
    private Mood _mood;
    private float _moodUntil;
    private Mood _faceMood;
    private PetAct _act;
    private Vector3? _place;
    private bool _sit;
    private Vector3? _stayAt;
    private float _stayFor;
    private bool _kneel;
    private float _patUntil;
    private float _glanceUntil;
    private Interests.Spot _gazeSpot;
    private Vector3 _gazePos;
    private float _gazeT;
    private bool _gazeOwner;
    private bool _wasFalling;
    private bool _knock;
    private bool _hold;
    private PetTumble _tumble;
    private float _standT;
    private Vector3 _standFromPos;
    private Quaternion _standFromRot;
    private Vector3 _standToPos;
    private Quaternion _standToRot;
    private const float StandTime = 0.6f;
    private Vector3 _celebrateShift;
    private float _duckHold;
    private float _forceDuckT;
    private BodyClone.Body _body;
    private bool _wantBody;
    private float _bodyRetry;
    private float _outfitT;
    private Transform _collider;
    internal PetAi Ai;
    internal string RawText;
    internal float RawUntil;
    private PetVoice _voice;
    internal Mood? VoiceMood;
    internal PetTalk Talk;
    internal bool Carrying;
    private System.Action _onArrive;
    /// <summary>
    /// Set by GroundY: true when any ground ray hit something, even a collider that was filtered
    /// out.
    /// </summary>
    private static bool _anyHit;
    /// <summary>
    /// Shared hit buffer; each ground ray keeps at most 12 hits.
    /// </summary>
    private static readonly RaycastHit[] _groundHits = new RaycastHit[12];
    /// <summary>
    /// Name and layer of the last chosen ground collider, used only in the fall log.
    /// </summary>
    private static string _groundWhat = "none";

    /// <summary>
    /// The gesture id goes into network flag bits 13–16 and the repeat toggle into bit 17, just
    /// above FCarry at bit 12.
    /// </summary>
    private const int GestShift = 13;
    internal Gest GestNow;
    internal float GestT;
    private float _gestLen;
    private int _gestId;
    private int _gestToggle;
    private float _gestCool;
    private Gest _pendingGest;
    private float _pendingUntil;
    private float _nextHop;
    private float _fidgetT = 15f;
    private int _seenGest = -1;

    /// <summary>
    /// One bit each in the network flags built by NetCapture and read by PuppetStep and the
    /// flashlight properties.
    /// </summary>
    private const int FGround = 1;
    private const int FCrouch = 2;
    private const int FCrawl = 4;
    private const int FTumble = 8;
    private const int FTumbleMove = 16;
    private const int FLook = 32;
    private const int FRoll = 64;
    private const int FMoving = 128;
    private const int FRunning = 256;
    private const int FThink = 512;
    private const int FRec = 1024;
    private const int FHeld = 2048;
    private const int FCarry = 4096;

    private float _lowT;
    private float _noGroundT;
    private bool _hadFloor;
    /// <summary>
    /// Fall depth in metres below the oldest _safe entry, or below the owner, that counts as
    /// falling out of the map.
    /// </summary>
    private const float VoidDepth = 30f;

    internal float RoamPause;
    private float _roamSpeed = 1f;
    private bool _hasRoam;
    private Vector3 _roamTarget;
    private float _roamFor;
    private float _roamWait;
    private Vector3? _roamFace;
    private Interests.Spot _roamSpot;
    private bool _roamReact;
    /// <summary>
    /// Last time each level path point was walked near; cleared when the level's point list object
    /// changes.
    /// </summary>
    private readonly Dictionary<LevelPoint, float> _seen = new();
    private List<LevelPoint> _seenFor;
    private float _markAt;
    /// <summary>
    /// Seconds allowed to reach the current roam target; Arrive sets it from the distance.
    /// </summary>
    private float _roamTimeout = 28f;
    /// <summary>
    /// Times in a row a roam target was abandoned for being stuck; after 3 the pet teleports
    /// instead.
    /// </summary>
    private int _roamStuck;

    private CapsuleCollider _cap;
    /// <summary>
    /// -2 means not computed yet; the first DoorBrake call replaces it with the hinge layer mask,
    /// or 0 if that layer does not exist.
    /// </summary>
    private static int _hingeMask = -2;
    /// <summary>
    /// Same -2 marker; SweepMask computes the real mask on first use.
    /// </summary>
    private static int _sweepMask = -2;
    private static readonly RaycastHit[] _sweepHits = new RaycastHit[16];
    private static readonly Collider[] _overlaps = new Collider[16];

    /// <summary>
    /// Remote copies show the received mood until _moodUntil and then Neutral; the local pet shows
    /// _faceMood as chosen by MoodStep.
    /// </summary>
    internal Mood CurrentMood => IsPuppet ? (Time.time < _moodUntil ? _mood : Mood.Neutral) : _faceMood;
    internal bool Acting => _act != null;
    internal PetAct CurrentAct => _act;
    /// <summary>
    /// True while ragdolling, while blending back to standing, or when a knock is waiting for
    /// TumbleStep.
    /// </summary>
    internal bool Recovering => _tumble != null || _standT > 0f || _knock;
    internal bool Alerting => _alertT > 0f;
    internal bool Held => _hold;
    internal PetTumble TumbleBody => _tumble;
    /// <summary>
    /// Evaluates to 0.5 in every case, so the body height of 1.8·BodyScale used throughout is 0.9
    /// m.
    /// </summary>
    private float BodyScale => Mathf.Max(0.1f, 1f) * 0.5f;
    internal PetVoice Voice => _voice ?? (_voice = new PetVoice(this));
    internal BodyClone.Body BodyRef => _body;
    internal bool IsCrouched => _crouchNow || _crawlNow || _sit;
    /// <summary>
    /// 1.6·0.5 + 0.2 = 1.0 m.
    /// </summary>
    internal float ReachHeight => 1.6f * BodyScale + 0.2f;
    /// <summary>
    /// 2.2·0.5 + 0.2 = 1.3 m.
    /// </summary>
    internal float CarryHeight => 2.2f * BodyScale + 0.2f;
    internal CapsuleCollider CapsuleRef => _collider != null ? _collider.GetComponent<CapsuleCollider>() : null;
    internal bool Busy => _interestT > 0f;
    internal float OwnerIdle => _ownerIdle;
    internal Vector3 Velocity => new(_vel.x, _vy, _vel.z);
    internal bool CrouchNow => _crouchNow;
    internal bool CrawlNow => _crawlNow;
    /// <summary>
    /// 0.4·0.5 + 0.05 = 0.25 m, the radius used by the obstacle rays, push-out and capsule sweeps.
    /// </summary>
    private float ClearRadius => 0.4f * BodyScale + 0.05f;
    /// <summary>
    /// Gestures are started only for a pet whose owner is the local player.
    /// </summary>
    private bool GestLocal => Owner != null && Owner.isLocal;
    /// <summary>
    /// Wants the flashlight when the pet is upright and free: not down, crouched, crawling,
    /// recovering, rolling, held or carrying.
    /// </summary>
    internal bool FlashlightWanted
    {
        get
        {
            if (Vit.Down || Torch == null)
            {
                return false;
            }
            // Remote copies decide from the received flag bits, since their local fields are not
            // simulated.
            if (Owner != null && !Owner.isLocal)
            {
                return IsPuppet && (_net.Flags & (FCrouch | FCrawl | FTumble | FTumbleMove | FRoll | FHeld | FCarry)) == 0;
            }
            return !_crouchNow && !_crawlNow && !Recovering && !_lastRoll && !_hold && !Carrying;
        }
    }
    /// <summary>
    /// True while tumbling or rolling, taken from the received flags on remote copies.
    /// </summary>
    internal bool FlashlightQuick
    {
        get
        {
            if (Owner != null && !Owner.isLocal)
            {
                return IsPuppet && (_net.Flags & (FTumble | FTumbleMove | FRoll)) != 0;
            }
            return Recovering || _lastRoll;
        }
    }
    /// <summary>
    /// A remote copy counts as a puppet only while a network state arrived within the last 3 s of
    /// unscaled time; after that it falls back to local simulation.
    /// </summary>
    internal bool IsPuppet => Owner != null && !Owner.isLocal && Time.unscaledTime - _netAt < 3f;
    internal bool NetThinking => IsPuppet && _pThink;
    internal bool NetRecording => IsPuppet && _pRec;
    internal bool Stranded { get; private set; }
    internal float StrandedFor => Stranded ? Time.time - _strandedAt : 0f;
    /// <summary>
    /// The shared ray mask minus the NavmeshOnly layer when that layer exists, computed once and
    /// cached for capsule sweeps and overlaps.
    /// </summary>
    private static int SweepMask
    {
        get
        {
            if (_sweepMask == -2)
            {
                int m = PetPhysics.RayMask;
                int nav = LayerMask.NameToLayer("NavmeshOnly");
                if (nav >= 0)
                {
                    m &= ~(1 << nav);
                }
                _sweepMask = m;
            }
            return _sweepMask;
        }
    }

    /// <summary>
    /// Creates the pet object and runs the setup steps in order: model, then physics collider, then
    /// placement near the owner, then the local-only behaviours, pose and flashlight.
    /// </summary>
    internal static PetFollower Spawn(PlayerAvatar owner, string model, int slot)
    {
        GameObject go = new GameObject("Pet_" + (owner.playerName ?? "player"));
        var f = go.AddComponent<PetFollower>();
        f._slot = slot;
        f.Owner = owner;
        f.SetModel(model);
        // The collider must exist before AttachLocal, which adds PetImpact to it.
        f._collider = PetPhysics.Attach(go.transform);
        Transform ot = f.OwnerTransform();
        if (ot != null)
        {
            // Starting _ownerLast and _lastPos here keeps the first LateUpdate from reading a huge
            // owner jump or pet movement.
            go.transform.position = f.SpotNear(ot);
            f._ownerLast = ot.position;
            f._lastPos = go.transform.position;
        }
        f.AttachLocal();
        go.AddComponent<PetPose>().F = f;
        f.Torch = go.AddComponent<PetFlashlight>();
        f.Torch.F = f;
        Plugin.Log.LogInfo($"Pet spawned (local={owner.isLocal}, brain={f.Brain != null}) for {owner.playerName} model={model} at {go.transform.position} owner at {(ot != null ? ot.position.ToString() : "?")}");
        return f;
    }

    /// <summary>
    /// Only the owner's machine gets the behaviour components; the guard keeps repeated calls from
    /// adding a second set.
    /// </summary>
    internal void AttachLocal()
    {
        if (Brain != null || Owner == null || !Owner.isLocal)
        {
            return;
        }
        // Once the local behaviours take over, speech goes through Brain rather than RawText.
        RawText = null;
        Brain = gameObject.AddComponent<PetBrain>();
        Brain.F = this;
        gameObject.AddComponent<PetCare>().F = this;
        gameObject.AddComponent<PetSocial>().F = this;
        gameObject.AddComponent<PetReact>().F = this;
        gameObject.AddComponent<PetHold>().F = this;
        gameObject.AddComponent<PetHurt>().F = this;
        gameObject.AddComponent<PetCall>().F = this;
        gameObject.AddComponent<PetMeet>().F = this;
        gameObject.AddComponent<PetWorld>().F = this;
        Talk = gameObject.AddComponent<PetTalk>();
        Talk.F = this;
        if (_collider != null)
        {
            _collider.gameObject.AddComponent<PetImpact>().F = this;
        }
        Ai = gameObject.AddComponent<PetAi>();
        Ai.F = this;
        Plugin.Log.LogInfo($"Pet brain attached for {Owner.playerName}");
    }

    /// <summary>
    /// Tries, in order: a clone of the player's body, a VRM humanoid, then a body clone when the
    /// VRM fails, and finally a plain model. Body and VRM requests fall back to the "Default" model
    /// while no rig exists.
    /// </summary>
    internal void SetModel(string model)
    {
        ModelName = model;
        if (_visual != null)
        {
            Destroy(_visual);
        }
        // References to the old rig are dropped before a new one is built, so RigTick and the
        // gestures never drive a destroyed body.
        _body = null;
        Hum = null;
        _visual = null;
        // For a player-body model, a failed build leaves _wantBody set, so LateUpdate keeps
        // retrying through TryBuildBody.
        _wantBody = Models.IsPlayerBody(model);
        if (_wantBody)
        {
            TryBuildBody();
        }
        else if (Models.IsVrm(model) && !BuildCharacter())
        {
            _wantBody = true;
            TryBuildBody();
        }
        if (_visual == null)
        {
            _visual = Models.Create((_wantBody || Models.IsVrm(model)) ? "Default" : model);
            AttachVisual();
        }
    }

    /// <summary>
    /// The retry time is set before the attempt, so LateUpdate calls this at most every 1.5 s while
    /// a body is wanted but missing. An exception clears _wantBody, which stops the retries.
    /// </summary>
    private void TryBuildBody()
    {
        _bodyRetry = Time.unscaledTime + 1.5f;
        try
        {
            BodyClone.Body body = BodyClone.Create(Owner);
            if (body != null)
            {
                if (_visual != null)
                {
                    Destroy(_visual);
                }
                _body = body;
                _visual = body.Root;
                AttachVisual();
                // Zero makes LateUpdate apply the owner's outfit on the next frame.
                _outfitT = 0f;
            }
        }
        catch (System.Exception e)
        {
            Plugin.Log.LogWarning("Player body failed: " + e);
            _wantBody = false;
        }
    }

    /// <summary>
    /// Parents the visual at the pet's origin and rebuilds the animator list. A body clone
    /// contributes its own animator and parameter map; any other model contributes every child
    /// animator, with parameters read only when a controller is assigned.
    /// </summary>
    private void AttachVisual()
    {
        _visual.transform.SetParent(transform, false);
        _visual.transform.localPosition = Vector3.zero;
        _visual.transform.localRotation = Quaternion.identity;
        _anims.Clear();
        if (_body != null)
        {
            _anims.Add(new KeyValuePair<Animator, Dictionary<string, AnimatorControllerParameterType>>(_body.Anim, _body.Params));
        }
        else
        {
            foreach (Animator a in _visual.GetComponentsInChildren<Animator>(true))
            {
                var paramTypes = new Dictionary<string, AnimatorControllerParameterType>();
                if (a.runtimeAnimatorController != null)
                {
                    foreach (AnimatorControllerParameter param in a.parameters)
                    {
                        paramTypes[param.name] = param.type;
                    }
                }
                _anims.Add(new KeyValuePair<Animator, Dictionary<string, AnimatorControllerParameterType>>(a, paramTypes));
            }
        }
        ApplyScale();
    }

    /// <summary>
    /// Reapplies the owner's current outfit to the body clone when it differs; LateUpdate calls
    /// this at most once per second.
    /// </summary>
    private void SyncOutfit()
    {
        if (_body == null || Owner == null)
        {
            return;
        }
        Outfit now = Plugin.OutfitFor(Owner);
        if (now != null && !BodyClone.SameOutfit(_body, now))
        {
            BodyClone.Apply(_body, now);
        }
    }

    /// <summary>
    /// Only sets the knock flag; TumbleStep starts the ragdoll next frame if a rig exists.
    /// </summary>
    internal void KnockOver(float unused)
    {
        _knock = true;
    }

    internal void KnockOver(Vector3 dir, float power)
    {
        _knock = true;
        dir.y = 0f;
        // The horizontal shove is added to the tumble kick. Example: power 2 gives 2.5 + 2·1.5 =
        // 5.5 m/s along dir; a direction under 0.1 m long gives no shove.
        _knockPush = dir.sqrMagnitude > 0.01f ? dir.normalized * (2.5f + power * WalkSpeed) : Vector3.zero;
    }

    /// <summary>
    /// Turns off collisions between the pet capsule and every collider of each cart, once per cart,
    /// so carts never block the walker.
    /// </summary>
    private void IgnoreCarts()
    {
        CapsuleCollider cap = _collider != null ? _collider.GetComponent<CapsuleCollider>() : null;
        if (cap == null)
        {
            return;
        }
        foreach (PhysGrabCart cart in Carts.All)
        {
            if (cart == null || !_cartsDone.Add(cart.GetInstanceID()))
            {
                continue;
            }
            foreach (Collider col in cart.GetComponentsInChildren<Collider>(true))
            {
                if (col != null)
                {
                    Physics.IgnoreCollision(cap, col, true);
                }
            }
        }
    }

    /// <summary>
    /// Every 3 s from LateUpdate: refreshes the cart ignores, refills _hinges with doors that have
    /// rigidbodies, and ignores each new door's colliders. The pet then passes through doors
    /// physically, while FixedUpdate and DoorBrake simulate pushing them.
    /// </summary>
    private void IgnoreDoors()
    {
        IgnoreCarts();
        CapsuleCollider cap = _collider != null ? _collider.GetComponent<CapsuleCollider>() : null;
        if (cap == null)
        {
            return;
        }
        _hinges.Clear();
        foreach (PhysGrabHinge h in Object.FindObjectsByType<PhysGrabHinge>(FindObjectsSortMode.None))
        {
            if (h != null && h.physGrabObject != null && h.physGrabObject.rb != null)
            {
                _hinges.Add(h);
            }
            if (h == null || !_doorsDone.Add(h.GetInstanceID()))
            {
                continue;
            }
            Transform host = h.physGrabObject != null ? h.physGrabObject.transform : h.transform;
            foreach (Collider col in host.GetComponentsInChildren<Collider>(true))
            {
                if (col != null)
                {
                    Physics.IgnoreCollision(cap, col, true);
                }
            }
        }
    }

    /// <summary>
    /// Pushes at most one hinged door per physics step when the local pet moves faster than 0.3 m/s
    /// (summed |x|+|z|). The force is 3 × door mass, capped at 25. Example: a 5 kg door gets 15, a
    /// 12 kg door 25.
    /// </summary>
    private void FixedUpdate()
    {
        // Cleared each physics step; set again here or by DoorBrake, and LateUpdate slows the pet
        // to 45% while it is set.
        _pushing = false;
        if (IsPuppet || Mathf.Abs(_vel.x) + Mathf.Abs(_vel.z) < 0.3f || _tumble != null)
        {
            return;
        }
        Vector3 pos = transform.position;
        var vel = new Vector3(_vel.x, 0f, _vel.z);
        Vector3 toward = vel.normalized;
        Vector3 flat = default;
        foreach (PhysGrabHinge h in _hinges)
        {
            if (h == null || h.physGrabObject == null || h.physGrabObject.rb == null)
            {
                continue;
            }
            Rigidbody rb = h.physGrabObject.rb;
            // Measured from a point 0.6 m above the feet to the door's centre of mass.
            Vector3 toMass = rb.worldCenterOfMass - (pos + Vector3.up * 0.6f);
            flat = new Vector3(toMass.x, 0f, toMass.z);
            // The door must be within 1.1 m horizontally and roughly within 70° of the heading
            // (dot product 0.35).
            if (flat.magnitude > 1.1f || Vector3.Dot(flat.normalized, toward) < 0.35f)
            {
                continue;
            }
            // Doors already swinging faster than 1.6 rad/s are left alone.
            if (rb.angularVelocity.magnitude > 1.6f)
            {
                continue;
            }
            _pushing = true;
            rb.AddForceAtPosition(toward * Mathf.Min(rb.mass * 3f, 25f), pos + Vector3.up * 0.8f, ForceMode.Force);
            return;
        }
    }

    /// <summary>
    /// Remote copies show the mood at once for the given time; the local pet feeds it into _feel,
    /// and MoodStep decides the shown mood from there.
    /// </summary>
    internal void Feel(Mood m, float seconds)
    {
        if (IsPuppet)
        {
            _mood = m;
            _moodUntil = Time.time + seconds;
            _body?.Face?.Show(m, seconds);
            return;
        }
        _feel.Push(m, seconds);
    }

    /// <summary>
    /// Feeds the mood model each frame with the pet's health fraction (capped at 1), whether it is
    /// alerted, whether the owner is below 35% health, and whether the owner is within 5 m. A
    /// changed mood is shown for 30 s and may trigger a gesture; a repeated non-neutral mood renews
    /// the face display.
    /// </summary>
    private void MoodStep(float dt, Transform owner)
    {
        PlayerHealth hp = Owner != null ? Owner.playerHealth : null;
        float ownerHp = hp != null && hp.maxHealth > 0 ? (float)hp.health / hp.maxHealth : 1f;
        float petHp = Vit.MaxHealth > 0f ? Vit.Health / Vit.MaxHealth : 1f;
        bool near = owner != null && Planar(owner.position, transform.position) < 5f;
        Mood m = _feel.Tick(dt, Mathf.Min(petHp, 1f), _alertT > 0f, ownerHp < 0.35f, near);
        if (m != _faceMood)
        {
            _faceMood = m;
            _body?.Face?.Show(m, 30f);
            GestureForMood(m);
        }
        else if (m != Mood.Neutral)
        {
            _body?.Face?.Show(m, 30f);
        }
    }

    internal void ClearInterest() => _interestT = 0f;

    /// <summary>
    /// Cancels the current act and interest, then teleports 1.5 m in front of the owner if that
    /// point is on the navmesh within 2 m and in sight of the owner; otherwise it uses SpotNear.
    /// Afterwards the pet turns to face the owner.
    /// </summary>
    internal void WarpToOwner()
    {
        Transform owner = OwnerTransform();
        if (owner == null)
        {
            return;
        }
        EndAct();
        _interestT = 0f;
        var fwd = Vector3.ProjectOnPlane(owner.forward, Vector3.up);
        fwd = fwd.sqrMagnitude > 0.01f ? fwd.normalized : Vector3.forward;
        if (!Snap(owner.position + fwd * 1.5f, 2f, out Vector3 spot) || !Visible(owner, spot))
        {
            spot = SpotNear(owner);
        }
        Teleport(spot);
        Vector3 toOwner = Vector3.ProjectOnPlane(owner.position - spot, Vector3.up);
        if (toOwner.sqrMagnitude > 0.01f)
        {
            transform.rotation = Quaternion.LookRotation(toOwner.normalized, Vector3.up);
        }
    }

    /// <summary>
    /// After a ride, a pet more than 3 m from any navmesh teleports beside its owner.
    /// </summary>
    internal void AfterRide()
    {
        if (!NavMesh.SamplePosition(transform.position, out _, 3f, NavMesh.AllAreas))
        {
            Transform owner = OwnerTransform();
            if (owner != null)
            {
                Teleport(SpotNear(owner));
            }
        }
    }

    /// <summary>
    /// Ignored while another act runs or while tumbling or standing up; a refused act is dropped
    /// without Begin being called.
    /// </summary>
    internal void StartAct(PetAct a)
    {
        if (_act != null || _tumble != null || _standT > 0f)
        {
            return;
        }
        _act = a;
        a.Begin(this);
    }

    internal void EndAct()
    {
        if (_act != null)
        {
            _act.End();
            _act = null;
            // Three seconds of calm block idle wandering right after an act.
            _calmT = 3f;
        }
    }

    /// <summary>
    /// LateUpdate reads and clears _stayAt the first frame it reaches that branch, so a stay lasts
    /// one frame and holding it needs a call every frame. Beyond `within` metres the pet walks
    /// back; inside it only faces the point.
    /// </summary>
    internal void Stay(Vector3 at, float within)
    {
        _stayAt = at;
        _stayFor = within;
    }

    /// <summary>
    /// Drops the current path so the next frame recomputes it, and hops when grounded and off
    /// cooldown.
    /// </summary>
    internal void Unstick()
    {
        _repathAt = 0f;
        _hasPath = false;
        _corners.Clear();
        _stuckT = 0f;
        if (Grounded && _jumpCool <= 0f)
        {
            Jump(1.3f);
        }
    }

    internal void Kneel(bool on) => _kneel = on;

    internal void Glance(float seconds) => _glanceUntil = Time.time + seconds;

    /// <summary>
    /// Pats 1–7 make it happy, and pats 3 and 6 add a small hop; the 8th and later make it angry.
    /// It faces the owner for 2.4 s.
    /// </summary>
    internal void Pat(int count)
    {
        EndAct();
        _interestT = 0f;
        _patUntil = Time.time + 2.4f;
        Feel(count <= 7 ? Mood.Happy : Mood.Angry, 3f);
        if (count % 3 == 0 && count <= 7)
        {
            Jump(0.5f);
        }
    }

    /// <summary>
    /// Picks a new look target when the timer runs out. LateUpdate calls this with dt 0 to read the
    /// target for turning and with the real dt in the rig branch, so only the rig branch advances
    /// the timer.
    /// </summary>
    private Vector3 Gaze(Vector3 ownerPos, float dt)
    {
        _gazeT -= dt;
        if (_gazeT <= 0f)
        {
            _gazeSpot = null;
            // 10% of picks watch the owner for 0.8–1.6 s; otherwise the target holds 2.2–5.5 s,
            // with an 80% chance of an interest spot within 16 m.
            _gazeOwner = Random.value < 0.1f;
            _gazeT = _gazeOwner ? Random.Range(0.8f, 1.6f) : Random.Range(2.2f, 5.5f);
            if (!_gazeOwner && Random.value < 0.8f)
            {
                _gazeSpot = Interests.Pick(transform.position, 16f, true, transform, Owner != null ? Owner.transform : null, null);
            }
            if (_gazeSpot == null)
            {
                // With no spot, it looks at a random point within ±85° of the current heading, 3–7
                // m away and 0.2–1.5 m up.
                float yaw = transform.eulerAngles.y + Random.Range(-85f, 85f);
                _gazePos = transform.position + Quaternion.Euler(0f, yaw, 0f) * Vector3.forward * Random.Range(3f, 7f)
                    + Vector3.up * Random.Range(0.2f, 1.5f);
            }
        }
        if (_gazeSpot != null && _gazeSpot.Alive)
        {
            // A spot that has gone away falls back to the stored random point or the owner.
            return _gazeSpot.Pos;
        }
        return _gazeOwner ? ownerPos + Vector3.up * 0.5f : _gazePos;
    }

    /// <summary>
    /// While held, TumbleStep keeps the pet in a ragdoll (with a smaller upward kick) until
    /// EndHold.
    /// </summary>
    internal void BeginHold()
    {
        EndAct();
        _interestT = 0f;
        _hold = true;
    }

    internal void EndHold() => _hold = false;

    /// <summary>
    /// Replaces the walker with a ragdoll. The kick is the current horizontal velocity, or a random
    /// 1.8 m/s push when slower than WalkSpeed. The pending knock shove is added, plus 2.2 m/s
    /// upward (0.4 when held). The walker collider is switched off so it cannot hit the ragdoll.
    /// </summary>
    private void BeginTumble()
    {
        EndAct();
        _knock = false;
        var kick = new Vector3(_vel.x, 0f, _vel.z);
        if (kick.magnitude < WalkSpeed)
        {
            Vector3 a = Random.insideUnitSphere;
            kick = new Vector3(a.x, 0f, a.z).normalized * 1.8f;
        }
        kick += _knockPush;
        _knockPush = Vector3.zero;
        kick += _hold ? Vector3.up * 0.4f : Vector3.up * 2.2f;
        _tumble = PetTumble.Create(transform.position, transform.rotation, kick, BodyScale);
        _tumble.gameObject.AddComponent<PetImpact>().F = this;
        if (_collider != null)
        {
            _collider.gameObject.SetActive(false);
        }
    }

    /// <summary>
    /// Returns true while the pet is ragdolling or blending back to standing, which makes
    /// LateUpdate skip normal movement. A tumble starts when knocked, down or held, a rig exists
    /// and PetTumble.Available; otherwise any knock request is dropped.
    /// </summary>
    private bool TumbleStep(float dt)
    {
        if (_tumble == null && _standT <= 0f)
        {
            if ((!_knock && !Vit.Down && !_hold) || (_body == null && Hum == null) || !PetTumble.Available)
            {
                _knock = false;
                return false;
            }
            BeginTumble();
        }
        if (_tumble != null)
        {
            // The pet object follows the ragdoll each frame, so everything reading
            // transform.position sees the body.
            transform.SetPositionAndRotation(_tumble.transform.position, _tumble.transform.rotation);
            Transform owner = OwnerTransform();
            // Lost means more than 60 m below the owner; EndTumble then stands the pet next to the
            // owner.
            bool lost = owner != null && !Stranded && transform.position.y < owner.position.y - 60f;
            LiftOutOfCart();
            // Stand-up rules: still for over 1.4 s and older than 1.2 s; or past 9 s when not
            // down, held or stranded; or forced at 25 s with health lifted to at least 30% and the
            // down state cleared.
            bool tooLong = _tumble.Age > 25f && !Stranded;
            bool up = _tumble.Still > 1.4f && _tumble.Age > 1.2f && !Vit.Down && !_hold && !Stranded;
            if (tooLong)
            {
                Vit.Down = false;
                Vit.DownT = 0f;
                Vit.Health = Mathf.Max(Vit.Health, Vit.MaxHealth * 0.3f);
            }
            if (lost || up || tooLong || (_tumble.Age > 9f && !Vit.Down && !_hold && !Stranded))
            {
                EndTumble(lost);
            }
        }
        else
        {
            _standT -= dt;
            // Eases the pose over StandTime. Example: _standT 0.3 of 0.6 gives f = SmoothStep(0.5)
            // = 0.5, halfway.
            float f = Mathf.SmoothStep(0f, 1f, 1f - Mathf.Clamp01(_standT / StandTime));
            transform.SetPositionAndRotation(
                Vector3.Lerp(_standFromPos, _standToPos, f),
                Quaternion.Slerp(_standFromRot, _standToRot, f));
        }
        // The rig gets the ragdoll's velocity and is marked tumbling until the last 0.3 s of the
        // stand-up blend.
        if ((_body != null && _body.Driver != null) || Hum != null)
        {
            var inp = new BodyDriver.Input
            {
                WorldVelocity = _tumble != null ? _tumble.Rb.linearVelocity : Vector3.zero,
                Heading = transform.rotation,
                Tumbling = _tumble != null || _standT > 0.3f,
                TumbleMove = _tumble != null && (_tumble.Rb.linearVelocity.magnitude > 1f || _tumble.Rb.angularVelocity.magnitude > 1f),
                Grounded = true,
                SpeedUpgrade = Stats.Speed,
                Scale = BodyScale,
            };
            // Stored so NetCapture sends this tumble pose to remote copies.
            Remember(inp, false);
            RigTick(inp, dt);
        }
        return true;
    }

    /// <summary>
    /// Removes the ragdoll and sets up the stand-up blend. Facing comes from the ragdoll's up axis
    /// laid flat, which is where the head points on a body lying down, then its forward axis, then
    /// world forward. The stand point is the ground under the ragdoll's centre, or 0.45 m below the
    /// centre when no ground is found.
    /// </summary>
    private void EndTumble(bool lost)
    {
        Vector3 pos = _tumble.transform.position;
        Quaternion rot = _tumble.transform.rotation;
        var fwd = Vector3.ProjectOnPlane(rot * Vector3.up, Vector3.up);
        if (fwd.sqrMagnitude < 0.05f)
        {
            fwd = Vector3.ProjectOnPlane(rot * Vector3.forward, Vector3.up);
        }
        if (fwd.sqrMagnitude < 1e-4f)
        {
            fwd = Vector3.forward;
        }
        // The capsule is disabled before Destroy, which only takes effect at frame end, so it
        // stops colliding at once.
        _tumble.Cap.enabled = false;
        Vector3 center = _tumble.Center;
        Destroy(_tumble.gameObject);
        _tumble = null;
        Transform owner = OwnerTransform();
        var stand = new Vector3(center.x, GroundY(center, center.y - 0.9f * BodyScale), center.z);
        if (lost && owner != null)
        {
            stand = SpotNear(owner);
        }
        _standFromPos = pos;
        _standFromRot = rot;
        _standToPos = stand;
        _standToRot = Quaternion.LookRotation(fwd.normalized, Vector3.up);
        _standT = StandTime;
        // Motion and path state are reset so the walker resumes from rest at the stand point.
        _vel = Vector3.zero;
        _vy = 0f;
        Grounded = true;
        _corners.Clear();
        _hasPath = false;
        _stuckT = 0f;
        _lastPos = stand;
        if (_collider != null)
        {
            _collider.gameObject.SetActive(true);
        }
    }

    /// <summary>
    /// Keeps the longer of the current and new crouch times.
    /// </summary>
    internal void Sneak(float seconds) => _sneakT = Mathf.Max(_sneakT, seconds);

    /// <summary>
    /// Starts a 1.1 s forward roll, only for a body clone and only when no roll is running.
    /// </summary>
    internal void Celebrate()
    {
        if (_rollT <= 0f && _body != null)
        {
            _rollT = 1.1f;
        }
    }

    /// <summary>
    /// Returns the free height in metres, up to 5. It combines a ray straight up with up-rays 0.6
    /// and 1.2 m ahead along dir; the ahead rays count only obstacles.
    /// </summary>
    private float Headroom(Vector3 pos, Vector3 dir)
    {
        float room = 5f;
        Vector3 origin = pos + Vector3.up * 0.1f;
        if (Physics.Raycast(origin, Vector3.up, out RaycastHit up, 5f, PetPhysics.RayMask, QueryTriggerInteraction.Ignore))
        {
            room = Mathf.Min(room, up.distance);
        }
        if (dir != Vector3.zero)
        {
            foreach (float f in new[] { 0.6f, 1.2f })
            {
                if (Physics.Raycast(origin + dir * f, Vector3.up, out RaycastHit fwd, 5f, PetPhysics.RayMask, QueryTriggerInteraction.Ignore) && IsObstacle(fwd))
                {
                    room = Mathf.Min(room, fwd.distance);
                }
            }
        }
        return room;
    }

    /// <summary>
    /// Headroom plus a 10 cm margin.
    /// </summary>
    private float JumpRoom(Vector3 pos, Vector3 dir) => Headroom(pos, dir) + 0.1f;

    /// <summary>
    /// Rigs (body clone or humanoid) show at half size, any other model at full size.
    /// </summary>
    internal void ApplyScale()
    {
        PetPhysics.Resize(_collider);
        if (_visual != null)
        {
            _visual.transform.localScale = Vector3.one * Mathf.Max(0.05f, 1f) * (_body != null || Hum != null ? 0.5f : 1f);
        }
    }

    /// <summary>
    /// Prefers the player's movement transform when present.
    /// </summary>
    internal Transform OwnerTransform()
    {
        if (Owner == null)
        {
            return null;
        }
        return Owner.playerTransform != null ? Owner.playerTransform : Owner.transform;
    }

    /// <summary>
    /// Sends the pet to look at a point. Any act except fleeing is ended. The interest lasts 12 s
    /// plus the look time, and onArrive runs once when the pet gets within 1.3 m.
    /// </summary>
    internal void GoLook(Vector3 pos, float lookSeconds, float speedMult = 1.1f, System.Action onArrive = null)
    {
        if (_act != null && !(_act is ActFlee))
        {
            EndAct();
        }
        _interestSpeed = speedMult;
        _onArrive = onArrive;
        _interestPos = pos;
        _interestLook = lookSeconds;
        _interestT = 12f + lookSeconds;
        _hasWander = false;
    }

    /// <summary>
    /// Advances speech and drives the mouth from the voice audio sources.
    /// </summary>
    internal void VoiceTick()
    {
        _voice?.Tick();
        _mouth.Tick(Time.deltaTime, _body, _voice != null ? _voice.Sources : null);
    }

    /// <summary>
    /// With a local Brain, the text goes through it; otherwise it is stored for the bubble and
    /// spoken with VoiceMood.
    /// </summary>
    internal void SayRaw(string text, float seconds)
    {
        if (Brain != null)
        {
            Brain.ShowRaw(text, seconds, true);
            return;
        }
        RawText = text;
        RawUntil = Time.unscaledTime + seconds;
        Voice.Speak(text, null, VoiceMood);
    }

    /// <summary>
    /// Parses "name" or "name:target", lowercased and trimmed. Example: "Carry: Red Box" gives act
    /// "carry" and target "red box". follow, stop and come end the current act unless it is a
    /// carry, cart, wait or recall and this is not an order.
    /// </summary>
    internal void DoAct(string act, bool order = false, bool come = false)
    {
        string a = (act ?? "").Trim().ToLowerInvariant();
        string target = null;
        int colon = a.IndexOf(':');
        if (colon > 0)
        {
            target = a.Substring(colon + 1).Trim();
            a = a.Substring(0, colon).Trim();
        }
        bool busy = _act is ActCarry || _act is ActCart || _act is ActWait || _act is ActRecall;
        if (a == "follow" || a == "stop" || a == "come")
        {
            // An ordered come (not stop) pauses roaming for at least 45 s.
            if (a != "stop" && order && come)
            {
                RoamPause = Mathf.Max(RoamPause, 45f);
                _hasRoam = false;
                Plugin.Log.LogInfo("Pet roam: paused 45s (ordered to come)");
            }
            if (order || !busy)
            {
                EndAct();
            }
            return;
        }
        // Empty, "none", held or down means nothing more is done.
        if (a.Length == 0 || a == "none" || _hold || Vit.Down)
        {
            return;
        }
        Gest g = GestFromName(a);
        if (g != Gest.None)
        {
            Gesture(g, true);
            return;
        }
        // While another act runs, only the ordered carry, cart and stay may replace it; anything
        // else is ignored.
        bool ordered = order && (a == "carry" || a == "cart" || a == "stay");
        if (Acting && !ordered)
        {
            return;
        }
        if (ordered && Acting)
        {
            EndAct();
        }
        switch (a)
        {
            case "roam": StartAct(new ActRoam()); break;
            case "spin": StartAct(new ActSpin()); break;
            case "spaz": StartAct(new ActSpaz()); break;
            case "hops": StartAct(new ActHops()); break;
            case "zoomies": StartAct(new ActZoomies()); break;
            case "rollrun": StartAct(new ActRollRun()); break;
            case "climb": StartAct(new ActClimb()); break;
            case "panic": StartAct(new ActPanic()); break;
            // Cart and carry go through Brain and start no act here; an unknown name does nothing.
            case "cart": Brain?.TryCartNow(); break;
            case "stay":
                StartAct(new ActWait());
                break;
            case "carry":
                Brain?.CarryOrder(target, true);
                break;
            case "flee":
                StartAct(new ActFlee(transform.position + transform.forward * 4f, Random.Range(9f, 16f)));
                break;
        }
    }

    /// <summary>
    /// Keeps the longer alert time and drops any interest, so following takes over with the tighter
    /// orbit.
    /// </summary>
    internal void Alert(float seconds)
    {
        _alertT = Mathf.Max(_alertT, seconds);
        _interestT = 0f;
    }

    /// <summary>
    /// Casts 8 m down from 0.45 m above the point and returns the highest hit, skipping carts and
    /// the carried object. Returns float.MinValue when none qualifies; hitAny still reports whether
    /// any collider was hit.
    /// </summary>
    private static float CastGround(float x, float y, float z, out bool hitAny)
    {
        int n = Physics.RaycastNonAlloc(new Vector3(x, y + 0.45f, z), Vector3.down, _groundHits, 8f, PetPhysics.RayMask, QueryTriggerInteraction.Ignore);
        hitAny = n > 0;
        float best = float.MinValue;
        for (int i = 0; i < n; i++)
        {
            RaycastHit h = _groundHits[i];
            if (h.collider == null || h.collider.GetComponentInParent<PhysGrabCart>() != null)
            {
                continue;
            }
            if (CarryIgnore != null && h.collider.transform.IsChildOf(CarryIgnore))
            {
                continue;
            }
            if (h.point.y > best)
            {
                best = h.point.y;
                _groundWhat = h.collider.name + "/" + LayerMask.LayerToName(h.collider.gameObject.layer);
            }
        }
        return best;
    }

    /// <summary>
    /// Tries straight below, then up to four points on a 0.2 m ring, and stops at the first that
    /// finds ground. The fallback is returned when all five fail.
    /// </summary>
    private static float GroundY(Vector3 p, float fallback)
    {
        _groundWhat = "none";
        float best = CastGround(p.x, p.y, p.z, out bool anyHit);
        if (best == float.MinValue)
        {
            for (int e = 0; e < 4 && best == float.MinValue; e++)
            {
                float ang = e * Mathf.PI * 0.5f;
                best = CastGround(p.x + Mathf.Cos(ang) * 0.2f, p.y, p.z + Mathf.Sin(ang) * 0.2f, out bool ringHit);
                anyHit |= ringHit;
            }
        }
        _anyHit = anyHit;
        return best > float.MinValue ? best : fallback;
    }

    /// <summary>
    /// On a miss, snapped holds the input point and the result is false.
    /// </summary>
    private static bool Snap(Vector3 p, float range, out Vector3 snapped)
    {
        if (NavMesh.SamplePosition(p, out NavMeshHit h, range, NavMesh.AllAreas))
        {
            snapped = h.position;
            return true;
        }
        snapped = p;
        return false;
    }

    /// <summary>
    /// Succeeds with a complete navmesh path to the target, or to a point on rings 0.7 to 4.2 m
    /// around it in 0.7 m steps at 30° intervals (72 tries). On failure, point stays the target.
    /// </summary>
    internal bool Reachable(Vector3 target, out Vector3 point)
    {
        point = target;
        if (!Snap(transform.position, 3f, out Vector3 from))
        {
            return false;
        }
        if (Snap(target, 3f, out Vector3 snapped)
            && NavMesh.CalculatePath(from, snapped, NavMesh.AllAreas, _navPath)
            && _navPath.status == NavMeshPathStatus.PathComplete)
        {
            point = snapped;
            return true;
        }
        for (float r = 0.7f; r <= 4.2f; r += 0.7f)
        {
            for (int i = 0; i < 12; i++)
            {
                float ang = i * Mathf.PI / 6f;
                if (Snap(target + new Vector3(Mathf.Cos(ang) * r, 0f, Mathf.Sin(ang) * r), 1.2f, out Vector3 ring)
                    && NavMesh.CalculatePath(from, ring, NavMesh.AllAreas, _navPath)
                    && _navPath.status == NavMeshPathStatus.PathComplete)
                {
                    point = ring;
                    return true;
                }
            }
        }
        return false;
    }

    /// <summary>
    /// Even slots stand to the owner's right, odd ones to the left, 1.3 m sideways and 0.8 m
    /// forward. The spot is snapped to the navmesh within 3 m and must be in the owner's sight.
    /// </summary>
    internal Vector3 SpotNear(Transform owner)
    {
        float side = _slot % 2 == 0 ? 1f : -1f;
        Vector3 want = owner.position + owner.right * (1.3f * side) + owner.forward * 0.8f;
        if (Snap(want, 3f, out Vector3 spot) && Visible(owner, spot))
        {
            return spot;
        }
        // Second choice: the navmesh point nearest the owner within 4 m.
        if (Snap(owner.position, 4f, out spot))
        {
            return spot;
        }
        // Last resort: real ground at the wanted spot, but a drop of more than 1.5 m below the
        // owner is replaced by the owner's height.
        float ground = GroundY(new Vector3(want.x, owner.position.y, want.z), owner.position.y);
        if (ground < owner.position.y - 1.5f)
        {
            ground = owner.position.y;
        }
        want.y = ground;
        return want;
    }

    /// <summary>
    /// Fills _corners from a navmesh path between points snapped within 4 m. The first corner is
    /// skipped because it is the start, inner corners are padded 0.35 m by PetNav.Pad, and the
    /// final corner is kept exact.
    /// </summary>
    private void Repath(Vector3 from, Vector3 dest)
    {
        _corners.Clear();
        _cornerIndex = 0;
        _hasPath = false;
        _pathPartial = false;
        _pathDest = dest;
        if (Snap(from, 4f, out Vector3 a) && Snap(dest, 4f, out Vector3 b)
            && NavMesh.CalculatePath(a, b, NavMesh.AllAreas, _navPath) && _navPath.status != NavMeshPathStatus.PathInvalid)
        {
            Vector3[] pts = _navPath.corners;
            if (pts.Length > 1)
            {
                for (int i = 1; i < pts.Length; i++)
                {
                    _corners.Add(i < pts.Length - 1 ? PetNav.Pad(pts[i], 0.35f) : pts[i]);
                }
                _hasPath = true;
                // A partial path makes the walker stop at its last corner instead of heading on to
                // the unreachable goal.
                _pathPartial = _navPath.status == NavMeshPathStatus.PathPartial;
                return;
            }
        }
        // Without a path there is a single corner at the goal and _hasPath stays false, which
        // turns on the straight-line wall check in LateUpdate.
        _corners.Add(dest);
    }

    /// <summary>
    /// Picks a wander point around the owner that has a complete navmesh path, with up to 8 tries.
    /// The radius is at least 2 and at most StartDistance − 1.2, so wandering never triggers
    /// following. Example: WanderRadius 8 and StartDistance 5 give 3.8 m.
    /// </summary>
    private bool PickWander(Transform owner)
    {
        float radius = Mathf.Max(2f, Plugin.WanderRadius.Value);
        radius = Mathf.Min(radius, Mathf.Max(2f, Plugin.StartDistance.Value - 1.2f));
        for (int i = 0; i < 8; i++)
        {
            float ang = Random.value * Mathf.PI * 2f;
            float dist = Random.Range(1.5f, radius);
            if (!Snap(owner.position + new Vector3(Mathf.Cos(ang), 0f, Mathf.Sin(ang)) * dist, 2f, out Vector3 spot))
            {
                continue;
            }
            if (NavMesh.CalculatePath(transform.position, spot, NavMesh.AllAreas, _navPath) && _navPath.status == NavMeshPathStatus.PathComplete)
            {
                _wanderTarget = spot;
                _hasWander = true;
                _wanderFor = 0f;
                return true;
            }
        }
        return false;
    }

    private static float Planar(Vector3 a, Vector3 b)
    {
        a.y = 0f;
        b.y = 0f;
        return Vector3.Distance(a, b);
    }

    /// <summary>
    /// Moves the pet and any ragdoll, and resets motion, path, follow, wander, interest and roam
    /// state. WarpSeq is sent to remote copies so they snap instead of smoothing. The _safe list is
    /// cleared, and roaming pauses for at least roamPause seconds.
    /// </summary>
    private void Teleport(Vector3 to, float roamPause = 30f)
    {
        WarpSeq++;
        _safe.Clear();
        transform.position = to;
        MoveBodyTo(to);
        Stranded = false;
        _vel = Vector3.zero;
        _vy = 0f;
        Grounded = true;
        _corners.Clear();
        _hasPath = false;
        _stuckT = 0f;
        _lastPos = to;
        _following = false;
        _hasWander = false;
        _interestT = 0f;
        _hasRoam = false;
        RoamPause = Mathf.Max(RoamPause, roamPause);
    }

    /// <summary>
    /// Per-frame driver. Upkeep runs first (body retry, outfit, timers, door ignores, vitals, mood,
    /// face), then PuppetStep, PitStep and TumbleStep, each able to end the frame. Next come
    /// destination choice, speed, ducking, path following, steering, door braking, sweeping, ground
    /// and gravity, stuck handling, facing, and finally the rig or animators.
    /// </summary>
    private void LateUpdate()
    {
        Transform owner = OwnerTransform();
        if (owner == null)
        {
            return;
        }
        // Clamped to 0.1 s so a hitch cannot launch the pet through geometry.
        float dt = Mathf.Clamp(Time.deltaTime, 0.0001f, 0.1f);
        // Removes last frame's roll offset so all position math uses the real feet position.
        transform.position -= _celebrateShift;
        _celebrateShift = Vector3.zero;
        if (_wantBody && _body == null && Time.unscaledTime >= _bodyRetry)
        {
            TryBuildBody();
        }
        _outfitT -= dt;
        if (_body != null && _outfitT <= 0f)
        {
            _outfitT = 1f;
            SyncOutfit();
        }
        Vector3 pos = transform.position;
        Vector3 ownerMove = owner.position - _ownerLast;
        float ownerSpd = ownerMove.magnitude / dt;
        _ownerLast = owner.position;
        // More than 6 m in one frame is taken as the owner teleporting.
        bool ownerWarped = ownerMove.magnitude > 6f;
        // Counts seconds the owner has moved under 0.4 m/s.
        _ownerIdle = ownerSpd < 0.4f ? _ownerIdle + dt : 0f;
        _alertT -= dt;
        _calmT -= dt;
        _jumpCool -= dt;
        _doorT -= dt;
        if (_doorT <= 0f)
        {
            _doorT = 3f;
            IgnoreDoors();
        }
        Vit.Tick(this, dt, Running && Moving);
        if (!IsPuppet)
        {
            MoodStep(dt, owner);
        }
        _body?.Face?.Tick(dt);
        // Remote copies stop here. PuppetStep runs the hurt flash for every pet.
        if (PuppetStep(dt))
        {
            return;
        }
        PitStep(dt, owner);
        if (TumbleStep(dt) || Stranded)
        {
            return;
        }
        _repathAt -= dt;
        RoamPause -= dt;
        bool roaming = Plugin.Roam && !IsPuppet && RoamPause <= 0f;
        float dist = Planar(owner.position, pos);
        _routeT -= dt;
        // Every 0.4 s: an owner within 1.8 m of height with open ground between adds no detour.
        // Otherwise the navmesh route length beyond the straight distance is added, or 6 m when
        // there is no route. Example: straight 4 m and route 10 m give an effective distance of 10
        // m.
        if (_routeT <= 0f)
        {
            _routeT = 0.4f;
            if (Mathf.Abs(owner.position.y - pos.y) < 1.8f && PetNav.Open(pos, owner.position, 0.6f, 0.6f))
            {
                _detour = 0f;
                _routeOk = true;
            }
            else if (PetNav.Route(pos, owner.position, _navPath, out float path, out bool ok))
            {
                _detour = Mathf.Max(0f, path - dist);
                _routeOk = ok;
            }
            else
            {
                _detour = 6f;
                _routeOk = false;
            }
        }
        dist += _detour;
        // Following with no walkable route to the owner for 15 s in a row teleports the pet beside
        // the owner.
        if (!roaming && !_routeOk && _following && !_hold && _act == null)
        {
            _noRouteT += dt;
            if (_noRouteT > 15f)
            {
                _noRouteT = 0f;
                Plugin.Log.LogInfo("Pet follow: no walkable route to the owner for 15 s, teleporting");
                Teleport(SpotNear(owner));
                return;
            }
        }
        else
        {
            _noRouteT = 0f;
        }
        // When the owner teleports and the pet is more than 3 m away, the pet teleports too,
        // unless roaming, held, tumbling or a puppet.
        if (!roaming && ownerWarped && dist > 3f && !_hold && !IsPuppet && _tumble == null)
        {
            EndAct();
            Teleport(SpotNear(owner));
            return;
        }
        // Falling more than 2.5 m below the owner teleports back, except while placed, tumbling or
        // held.
        if (_place == null && _tumble == null && !_hold && pos.y < owner.position.y - 2.5f)
        {
            Plugin.Log.LogInfo("Pet fell below its owner at " + pos.ToString("0.0") + ", teleporting back");
            Teleport(SpotNear(owner));
            return;
        }
        float stop = Plugin.StopDistance.Value;
        // Start is always at least 1 m beyond stop. Example: stop 2 and start 2.5 give start 3,
        // stopping again inside the orbit.
        float start = Mathf.Max(stop + 1f, Plugin.StartDistance.Value);
        bool alert = _alertT > 0f;
        if (_interestT > 0f)
        {
            // During an interest the pet lets the owner get 13 m away before following.
            start = Mathf.Max(start, 13f);
        }
        // An alert shrinks the orbit to at most 1.4 m, and following starts once the pet is 0.8 m
        // beyond it.
        float orbit = alert ? Mathf.Min(stop, 1.4f) : stop;
        if (!_following && (dist > start || (alert && dist > orbit + 0.8f)))
        {
            _following = true;
            _hasWander = false;
            if (dist > start)
            {
                // Only a real distance trigger cancels the interest; an alert-only trigger keeps
                // it.
                _interestT = 0f;
            }
        }
        // The walker stops up to 0.15 m short of its spot at orbit, so following ends there.
        else if (_following && dist <= orbit + 0.15f)
        {
            _following = false;
            _calmT = 4f;
        }
        if (roaming)
        {
            _following = false;
        }
        // Sources in priority order: pat, stay, act, then (untied) following, interest, roaming,
        // idle wander. dest null means stand still; face is where to turn when not moving.
        Vector3? dest = null;
        Vector3? face = null;
        float speed = 0f;
        bool tied = false;
        _place = null;
        _sit = false;
        if (Time.time < _patUntil && _act == null)
        {
            // A pat holds the pet in place facing the owner's upper body.
            tied = true;
            face = owner.position + Vector3.up * 1.2f;
        }
        else if (_stayAt != null)
        {
            Vector3 s = _stayAt.Value;
            _stayAt = null;
            tied = true;
            float away = Planar(s, pos);
            if (away > _stayFor)
            {
                dest = s;
                speed = Mathf.Clamp(WalkSpeed + away * 0.8f, WalkSpeed, MaxRunSpeed);
            }
            else
            {
                face = s;
            }
        }
        else if (_act != null)
        {
            // Step returning false means the act finished, and EndAct runs at once.
            if (_act.Step(dt))
            {
                tied = true;
                dest = _act.Dest;
                face = _act.FaceAt;
                speed = _act.Speed;
                // A non-null Place pins the pet to that exact point later this frame, bypassing
                // physics.
                _place = _act.Place;
                _sit = _act.Sit;
                _hasWander = false;
            }
            else
            {
                EndAct();
            }
        }
        if (!tied)
        {
            if (_following)
            {
                // Follows to the side it is already on, at orbit distance; standing on the owner's
                // spot uses the owner's right.
                Vector3 side = Vector3.ProjectOnPlane(pos - owner.position, Vector3.up);
                if (side.sqrMagnitude < 0.01f)
                {
                    side = owner.right;
                }
                // With a detour over 0.5 m the owner's own position is the goal, so the path leads
                // through the route.
                dest = _detour > 0.5f ? owner.position : owner.position + side.normalized * orbit;
                // Speed grows 0.8 m/s per metre beyond orbit. Example: dist 5 and orbit 2 give 1.5
                // + 2.4 = 3.9 m/s, capped at 4.8.
                speed = Mathf.Clamp(WalkSpeed + (dist - orbit) * 0.8f, WalkSpeed, MaxRunSpeed);
                if (alert)
                {
                    speed = Mathf.Max(speed, 4.5f);
                }
            }
            else if (_interestT > 0f)
            {
                _interestT -= dt;
                if (Planar(_interestPos, pos) > 1.3f)
                {
                    dest = _interestPos;
                    speed = WalkSpeed * _interestSpeed;
                }
                else
                {
                    if (_onArrive != null)
                    {
                        // Cleared before the call so the callback runs once, even if it starts a
                        // new GoLook.
                        System.Action arrived = _onArrive;
                        _onArrive = null;
                        arrived();
                    }
                    face = _interestPos;
                    _interestLook -= dt;
                    if (_interestLook <= 0f)
                    {
                        _interestT = 0f;
                    }
                }
            }
            else if (roaming)
            {
                // Roaming replaces idle wandering; RoamStep sets the destination, facing and
                // speed.
                _hasWander = false;
                RoamStep(dt, pos, out dest, out face, out speed);
            }
            else if (Plugin.Wander.Value && _ownerIdle > IdleBeforeWander && _calmT <= 0f)
            {
                _wanderFor += dt;
                // A wander ends on arrival within 0.4 m or after 12 s, followed by a 6–14 s pause;
                // failed picks retry every 4 s.
                if (_hasWander && (Planar(_wanderTarget, pos) < 0.4f || _wanderFor > 12f))
                {
                    _hasWander = false;
                    _wanderWait = Random.Range(6f, 14f);
                }
                if (!_hasWander)
                {
                    _wanderWait -= dt;
                    if (_wanderWait <= 0f && !PickWander(owner))
                    {
                        _wanderWait = 4f;
                    }
                }
                if (_hasWander)
                {
                    dest = _wanderTarget;
                    speed = 1.05f;
                }
            }
            else
            {
                _hasWander = false;
                // Re-arms a 3–7 s delay so wandering never starts the moment the owner stops.
                _wanderWait = Random.Range(3f, 7f);
            }
        }
        speed *= Stats.SpeedMult * Vit.SpeedFactor;
        if (!Vit.CanSprint)
        {
            // When the pet cannot sprint, speed is capped at 1.8 m/s.
            speed = Mathf.Min(speed, WalkSpeed * 1.2f);
        }
        if (Vit.Down)
        {
            speed = 0f;
        }
        _sneakT -= dt;
        _rollT -= dt;
        _ceilT -= dt;
        // Every 0.2 s measures headroom toward the motion or the destination. Body height is 0.9
        // m: under 0.585 m (but over 0.2) crawls, under about 0.918 crouches. Each blocked check
        // sets _duckHold to 0.7 and each clear check takes 0.2 off, so a crouch outlasts the low
        // ceiling by a few checks.
        if (_ceilT <= 0f)
        {
            _ceilT = 0.2f;
            float bodyH = 1.8f * BodyScale;
            Vector3 hdir = _vel.sqrMagnitude > 0.01f ? _vel.normalized
                     : dest.HasValue ? (Vector3.ProjectOnPlane(dest.Value - pos, Vector3.up)).normalized
                     : Vector3.zero;
            float room = Headroom(pos, hdir);
            bool blocked = room < bodyH * 1.02f;
            if (_forceDuckT > 0f)
            {
                // A forced duck from the jump logic acts as a 60% headroom ceiling.
                room = Mathf.Min(room, bodyH * 0.6f);
                blocked = true;
            }
            _duckHold = blocked ? 0.7f : _duckHold - 0.2f;
            if (room > 0.2f && room < bodyH * 0.65f)
            {
                _crawl = true;
                _crouch = false;
            }
            else if (blocked || _duckHold > 0f)
            {
                // Keeps crawling only while the duck hold lasts and room stays under 0.72 m;
                // otherwise it crouches.
                _crawl = _crawl && _duckHold > 0f && room < bodyH * 0.8f;
                _crouch = !_crawl;
            }
            else
            {
                _crawl = false;
                _crouch = false;
            }
        }
        _forceDuckT -= dt;
        bool ducked = _crouch || _crawl || _sneakT > 0f || _kneel || _sit;
        bool crawling = _crawl;
        _crouchNow = ducked;
        _crawlNow = crawling;
        // Crawling runs at 35% speed, crouching at 55%, a roll takes a further 60%, and pushing a
        // door 45%.
        if (crawling)
        {
            speed *= 0.35f;
        }
        else if (ducked)
        {
            speed *= 0.55f;
        }
        if (_rollT > 0f)
        {
            speed *= 0.6f;
        }
        if (_pushing)
        {
            speed *= 0.45f;
        }
        Vector3 move = Vector3.zero;
        if (dest != null)
        {
            // Recomputes the path when there is none, when the goal moved more than about 0.77 m
            // while following (1 m otherwise), or every 0.6 s.
            Vector3 goalShift = _pathDest - dest.Value;
            if ((!_hasPath && _corners.Count == 0) || goalShift.sqrMagnitude > (_following ? 0.6f : 1f) || _repathAt <= 0f)
            {
                Repath(pos, dest.Value);
                _repathAt = 0.6f;
            }
            // Skips corners within 0.35 m; the last corner is passed only on a partial path or
            // once the goal itself is within 0.35 m.
            while (_cornerIndex < _corners.Count && Planar(_corners[_cornerIndex], pos) < 0.35f
                   && (_cornerIndex < _corners.Count - 1 || _pathPartial || Planar(dest.Value, pos) < 0.35f))
            {
                _cornerIndex++;
            }
            // Past the end of a partial path the target is the pet's own position, so it stands at
            // the path's end.
            Vector3 target = _cornerIndex < _corners.Count ? _corners[_cornerIndex] : (_pathPartial ? pos : dest.Value);
            var toward = Vector3.ProjectOnPlane(target - pos, Vector3.up);
            if (toward.sqrMagnitude > 0.0025f)
            {
                move = toward.normalized;
            }
            float left = Planar(dest.Value, pos);
            // Slows on approach at 4 m/s per metre left, never below 0.6. Example: 0.5 m left caps
            // speed at 2 m/s.
            speed = Mathf.Min(speed, Mathf.Max(0.6f, left / 0.25f));
            if (left < 0.15f)
            {
                // Within 15 cm of the goal there is no more push, and the velocity eases out.
                move = Vector3.zero;
            }
            TryJump(pos, move, target);
        }
        else
        {
            _corners.Clear();
            _hasPath = false;
        }
        Vector3 desired = move * speed;
        // Velocity turns toward the wanted value at 14 m/s² on the ground and 6 in the air.
        float accel = Grounded ? 14f : 6f;
        _vel = Vector3.MoveTowards(_vel, desired, accel * dt);
        Vector3 next = pos + new Vector3(_vel.x, 0, _vel.z) * dt;
        // Straight-line mode only: a wall between here and a little past the next step stops the
        // pet and drops any wander target.
        if (!_hasPath && move != Vector3.zero && Physics.Linecast(pos + Vector3.up * 0.3f, next + move * 0.25f + Vector3.up * 0.3f, out RaycastHit walled, PetPhysics.RayMask, QueryTriggerInteraction.Ignore))
        {
            next = pos;
            _vel = Vector3.zero;
            _hasWander = false;
        }
        // Probes the step ahead plus 25 cm. A blocked way tries a side direction from Steer, or
        // stops when none is clear. More than 2.5 s of steering forces a new path and flips the
        // preferred side.
        if (Grounded && move != Vector3.zero && _place == null)
        {
            var hop = new Vector3(_vel.x, 0f, _vel.z);
            float lookA = Mathf.Max(0.15f, hop.magnitude * dt);
            if (!Clear(pos, move, lookA + 0.25f))
            {
                Vector3 side = Steer(pos, move, lookA, dt);
                if (side != Vector3.zero)
                {
                    move = side;
                    _vel = Vector3.MoveTowards(_vel, move * speed, accel * dt * 2f);
                    next = pos + new Vector3(_vel.x, 0, _vel.z) * dt;
                }
                else
                {
                    next = pos;
                    _vel = Vector3.zero;
                }
            }
            else
            {
                _detourTotal = Mathf.Max(0f, _detourTotal - dt);
            }
            if (_detourTotal > 2.5f)
            {
                _detourTotal = 0f;
                _repathAt = 0f;
                _hasPath = false;
                _corners.Clear();
                _detourSide = -_detourSide;
            }
        }
        {
            // The step is shortened to the room left before a door, and speed held to 1.2 m/s, so
            // the door is nudged rather than passed through.
            var hop = new Vector3(next.x - pos.x, 0f, next.z - pos.z);
            if (Grounded && hop.sqrMagnitude > 1e-6f && _place == null && DoorBrake(pos, hop.normalized, hop.magnitude, out float room) && room < hop.magnitude)
            {
                next = new Vector3(pos.x, next.y, pos.z) + hop.normalized * room;
                _vel = hop.normalized * Mathf.Min(_vel.magnitude, 1.2f);
            }
        }
        if (_place == null)
        {
            var hop = new Vector3(next.x - pos.x, 0f, next.z - pos.z);
            if (hop.sqrMagnitude > 1e-6f)
            {
                // The capsule sweep slides the step along walls; only x and z are taken, height is
                // settled next.
                Vector3 swept = SweepMove(pos, hop);
                next = new Vector3(pos.x + swept.x, next.y, pos.z + swept.z);
            }
        }
        // Missing ground falls back to 0.9 m below the owner.
        float ground = owner.position.y - 0.9f;
        ground = GroundY(next, ground);
        if (_anyHit)
        {
            _hadFloor = true;
        }
        // Once any floor was ever seen, a missing floor keeps the current height for 0.4 s and
        // then becomes bottomless, so the pet falls.
        if (!_anyHit && _place == null && _hadFloor)
        {
            _noGroundT += dt;
            ground = _noGroundT > 0.4f ? float.NegativeInfinity : pos.y;
        }
        else
        {
            _noGroundT = 0f;
        }
        float py = pos.y;
        if (Grounded)
        {
            // A drop of more than 0.6 m starts a fall; smaller steps ease toward the ground at
            // rate 18.
            if (ground < py - 0.6f)
            {
                Grounded = false;
                _vy = 0f;
                if (py - ground > 1.2f)
                {
                    LogFall(pos, ground);
                }
            }
            else
            {
                py = Mathf.Lerp(py, ground, 1f - Mathf.Exp(-18f * dt));
            }
        }
        if (!Grounded)
        {
            _vy -= Gravity * dt;
            py += _vy * dt;
            // On the way up, a ceiling obstacle stops the rise so the 0.9 m body stays under it,
            // never lower than the starting height.
            if (_vy > 0f)
            {
                float bodyH = 1.8f * BodyScale;
                var over = new Vector3(next.x, pos.y + 0.1f, next.z);
                if (Physics.Raycast(over, Vector3.up, out RaycastHit hit, Mathf.Max(0.05f, py + bodyH - over.y), PetPhysics.RayMask, QueryTriggerInteraction.Ignore)
                    && IsObstacle(hit))
                {
                    py = Mathf.Max(pos.y, Mathf.Min(py, hit.point.y - bodyH));
                    _vy = 0f;
                }
            }
            // Landing needs downward or zero vertical speed, so a jump from a slope does not snap
            // back on its first frame.
            if (py <= ground && _vy <= 0f)
            {
                py = ground;
                _vy = 0f;
                Grounded = true;
            }
        }
        next.y = py;
        var moveXZ = new Vector3(_vel.x, 0f, _vel.z);
        float planar = moveXZ.magnitude;
        // Moving starts above 0.22 m/s and keeps going down to 0.1 m/s, so the animation does not
        // flicker; a blocked pet never counts as moving.
        Moving = planar > (Moving ? 0.1f : 0.22f) && !_blocked;
        Running = planar > 4.5f;
        _bobT += dt * (Moving ? 5f + planar * 1.2f : 2.2f);
        // A 5 cm step bob only while walking on the ground.
        float bob = Moving && Grounded && !Running ? Mathf.Abs(Mathf.Sin(_bobT)) * 0.05f : 0f;
        transform.position = next + Vector3.up * bob;
        if (_place != null)
        {
            // A placed pet is pinned exactly and its motion is zeroed.
            transform.position = _place.Value;
            _vel = Vector3.zero;
            _vy = 0f;
            Grounded = true;
            _lastPos = _place.Value;
            _stuckT = 0f;
        }
        else
        {
            PushOut(dt);
        }
        // Stuck time grows while it moves less than a quarter of the expected distance and falls
        // twice as fast otherwise. Example: at 2 m/s and dt 0.02 that means under 1 cm per frame.
        if (speed > 0.5f && move != Vector3.zero)
        {
            Vector3 moved = transform.position - _lastPos;
            if (moved.magnitude < speed * dt * 0.25f)
            {
                _stuckT += dt;
            }
            else
            {
                _stuckT = Mathf.Max(0f, _stuckT - dt * 2f);
            }
        }
        else
        {
            _stuckT = Mathf.Max(0f, _stuckT - dt * 2f);
        }
        _lastPos = transform.position;
        TrackReal(dt);
        // After 1.2 s stuck it jumps when at least 1.8 m of jump room exists; otherwise it forces
        // a 2.5 s duck and a new path.
        if (_stuckT > 1.2f && Grounded && _jumpCool <= 0f)
        {
            if (JumpRoom(transform.position, _vel.sqrMagnitude > 0.01f ? _vel.normalized : transform.forward) < 1.8f * BodyScale + 0.9f)
            {
                _forceDuckT = 2.5f;
                _jumpCool = 0.8f;
                _repathAt = 0f;
            }
            else
            {
                Jump(1.2f);
            }
        }
        // After 2 s stuck it slides back toward the nearest navmesh point within 1.5 m at 1.6 m/s.
        if (_stuckT > 2f && Grounded && _place == null && NavMesh.SamplePosition(transform.position, out NavMeshHit np, 1.5f, NavMesh.AllAreas))
        {
            Vector3 back = np.position - transform.position;
            back.y = 0f;
            if (back.magnitude > 0.12f)
            {
                transform.position += back.normalized * Mathf.Min(back.magnitude, 1.6f * dt);
            }
        }
        // After 3 s stuck the path is rebuilt every frame.
        if (_stuckT > 3f)
        {
            _repathAt = 0f;
            _hasPath = false;
            _corners.Clear();
        }
        // At 15 s a roaming pet gives up its target up to 3 times, dropping the stuck time to 3.5
        // so the next attempt has room. After that, or when not roaming, it teleports to the owner
        // with an 8 s roam pause (30 s without roaming).
        if (_stuckT > 15f)
        {
            if (Plugin.Roam && RoamPause <= 0f && _roamStuck < 3)
            {
                _roamStuck++;
                _stuckT = 3.5f;
                _hasRoam = false;
                _roamWait = 0f;
                Plugin.Log.LogInfo("Pet roam: stuck at " + pos.ToString("0.0") + ", choosing another place");
            }
            else
            {
                Plugin.Log.LogInfo("Pet stuck: teleporting to the owner from " + pos.ToString("0.0"));
                Teleport(SpotNear(owner), Plugin.Roam ? 8f : 30f);
                return;
            }
        }
        // Facing priority: the owner when blocked or being patted, then the travel direction, then
        // the face point, then the gaze target.
        Vector3 look = default;
        if (_blocked && face == null)
        {
            look = Vector3.ProjectOnPlane(owner.position - next, Vector3.up);
        }
        else if (Time.time < _patUntil)
        {
            look = Vector3.ProjectOnPlane(owner.position - next, Vector3.up);
        }
        else if (Moving)
        {
            look = new Vector3(_vel.x, 0f, _vel.z);
        }
        else if (face != null)
        {
            look = Vector3.ProjectOnPlane(face.Value - next, Vector3.up);
        }
        else
        {
            Vector3 g = Gaze(owner.position, 0f);
            look = Vector3.ProjectOnPlane(g - next, Vector3.up);
            // A gaze within 55° of the current heading causes no turn, so small glances are left
            // to the head.
            if (Vector3.Angle(transform.forward, look) < 55f)
            {
                look = Vector3.zero;
            }
            // Standing with a wall within 1.4 m ahead turns it toward the owner.
            if (face == null && FacesWall(next))
            {
                look = Vector3.ProjectOnPlane(owner.position - next, Vector3.up);
            }
        }
        if (look.sqrMagnitude > 0.0001f)
        {
            // Turns toward the look direction at exponential rate 9.
            transform.rotation = Quaternion.Slerp(transform.rotation, Quaternion.LookRotation(look.normalized, Vector3.up), 1f - Mathf.Exp(-9f * dt));
        }
        if ((_body != null && _body.Driver != null) || Hum != null)
        {
            Quaternion heading = Quaternion.Euler(0f, transform.rotation.eulerAngles.y, 0f);
            bool roll = _rollT > 0f;
            if (roll)
            {
                // A full forward flip around the heading's right axis over the 1.1 s roll.
                heading = Quaternion.AngleAxis(360f * (1f - Mathf.Clamp01(_rollT / 1.1f)), heading * Vector3.right) * heading;
            }
            Vector3? lookAt = null;
            if (Time.time < _patUntil || Time.time < _glanceUntil)
            {
                lookAt = owner.position + Vector3.up * 0.9f;
            }
            else if (face != null)
            {
                lookAt = face.Value + Vector3.up * 0.6f;
            }
            else if (_blocked)
            {
                lookAt = owner.position + Vector3.up * 0.9f;
            }
            else if (Moving)
            {
                lookAt = next + new Vector3(_vel.x, 0f, _vel.z).normalized * 3f + Vector3.up * 1.2f;
            }
            else
            {
                lookAt = Gaze(owner.position, dt);
            }
            var inp = new BodyDriver.Input
            {
                WorldVelocity = Grounded ? new Vector3(_animVel.x, _vy, _animVel.z) : new Vector3(_vel.x, _vy, _vel.z),
                Grounded = Grounded,
                VerticalVelocity = _vy,
                Heading = heading,
                Crouching = ducked && !roll,
                Crawling = crawling && !roll,
                Tumbling = roll,
                TumbleMove = roll,
                LookAt = lookAt,
                SpeedUpgrade = Stats.Speed,
                Scale = BodyScale,
            };
            // Stored so NetCapture sends this exact pose input.
            Remember(inp, roll);
            RigTick(inp, dt);
            if (roll)
            {
                // Shifts the body so the flip turns around a point 0.45 m up instead of the feet;
                // the next frame takes the shift off first.
                Vector3 feet = Vector3.up * (0.9f * BodyScale);
                _celebrateShift = feet - heading * feet;
                transform.position += _celebrateShift;
            }
        }
        else
        {
            UpdateAnimators(planar);
        }
    }

    /// <summary>
    /// Measures actual horizontal speed from position change and smooths it at rate 12, dropping
    /// jumps above 25 m/s to zero. Blocked means planned speed over 0.8 m/s while real speed stays
    /// under 30% of it for 0.35 s on the ground.
    /// </summary>
    private void TrackReal(float dt)
    {
        Vector3 d = transform.position - _animLast;
        d.y = 0f;
        _animLast = transform.position;
        Vector3 v = d / Mathf.Max(dt, 0.001f);
        _animVel = v.magnitude > TeleportDistance ? Vector3.zero : Vector3.Lerp(_animVel, v, 1f - Mathf.Exp(-12f * dt));
        var planned = new Vector2(_vel.x, _vel.z).magnitude;
        _blockT = planned > 0.8f && _animVel.magnitude < planned * 0.3f ? _blockT + dt : Mathf.Max(0f, _blockT - dt * 3f);
        _blocked = _blockT > 0.35f && Grounded;
    }

    private bool FacesWall(Vector3 pos) =>
        Physics.Raycast(pos + Vector3.up * 0.5f, transform.forward, out RaycastHit hit, 1.4f, PetPhysics.RayMask, QueryTriggerInteraction.Ignore) && IsObstacle(hit);

    /// <summary>
    /// Jumps toward a corner more than 0.55 m higher and within 1.8 m, by the rise plus 0.35, held
    /// between 0.8 and 2.2. Example: a corner 1 m up gives a 1.35 m jump.
    /// </summary>
    private void TryJump(Vector3 pos, Vector3 dir, Vector3 corner)
    {
        if (!Grounded || _jumpCool > 0f || dir == Vector3.zero)
        {
            return;
        }
        if (corner.y - pos.y > 0.55f && Planar(corner, pos) < 1.8f)
        {
            Jump(Mathf.Clamp(corner.y - pos.y + 0.35f, 0.8f, 2.2f));
            return;
        }
        // With an obstacle within 0.8 m at knee height: under 1.6 m of jump room it ducks instead,
        // otherwise it jumps 1 m when the way is open at min(1.2, room − 0.05).
        var probe = pos + Vector3.up * 0.3f;
        if (!Physics.Raycast(probe, dir, out RaycastHit hit, 0.8f, PetPhysics.RayMask, QueryTriggerInteraction.Ignore) || !IsObstacle(hit))
        {
            return;
        }
        float room = JumpRoom(pos, dir);
        float clear = 1.8f * BodyScale + 0.7f;
        if (room < clear)
        {
            _forceDuckT = Mathf.Max(_forceDuckT, 1.2f);
            return;
        }
        float bottom = Mathf.Min(1.2f, room - 0.05f);
        if (!Physics.Raycast(pos + Vector3.up * bottom, dir, 1f, PetPhysics.RayMask, QueryTriggerInteraction.Ignore))
        {
            Jump(1f);
        }
    }

    /// <summary>
    /// Doors are left out so the door brake handles them instead of the obstacle steering.
    /// </summary>
    private static bool Solid(RaycastHit hit) =>
        IsObstacle(hit) && hit.collider.GetComponentInParent<PhysGrabHinge>() == null;

    /// <summary>
    /// Checks points every 0.35 m ahead, from 0.3 m to len, against each cart's inside. Carts the
    /// pet already stands in are skipped, as is everything during cart and carry acts.
    /// </summary>
    private bool CartAhead(Vector3 pos, Vector3 dir, float len)
    {
        if (_act is ActCart || _act is ActCarry)
        {
            return false;
        }
        float r = ClearRadius * 0.8f;
        foreach (PhysGrabCart cart in Carts.All)
        {
            if (cart == null || cart.inCart == null || Carts.Inside(cart, pos, r))
            {
                continue;
            }
            for (float t = 0.3f; t <= len + 0.01f; t += 0.35f)
            {
                if (Carts.Inside(cart, pos + dir * t, r))
                {
                    return true;
                }
            }
        }
        return false;
    }

    /// <summary>
    /// The way counts as open when neither height ray hits a solid and no cart lies ahead.
    /// </summary>
    private bool Clear(Vector3 pos, Vector3 dir, float step) => !Blocked(pos, dir, step) && !CartAhead(pos, dir, ClearRadius + step + 0.35f);

    /// <summary>
    /// Keeps a chosen side direction for 0.55 s while it stays open, and returns to the wanted
    /// direction in the last 0.25 s if that is open again. Otherwise it tries 35°, 70°, 105° and
    /// 145° off, preferred side first, and returns zero when all eight are blocked.
    /// </summary>
    private Vector3 Steer(Vector3 pos, Vector3 want, float step, float dt)
    {
        if (_detourT > 0f)
        {
            _detourT -= dt;
            if (Clear(pos, _detourDir, step))
            {
                if (_detourT < 0.25f && Clear(pos, want, step + 0.3f))
                {
                    _detourT = 0f;
                    _detourTotal = Mathf.Max(0f, _detourTotal - 0.5f);
                    return want;
                }
                return _detourDir;
            }
            _detourT = 0f;
        }
        _detourTotal += dt;
        float[] offs = { 35f, 70f, 105f, 145f };
        for (int i = 0; i < offs.Length; i++)
        {
            for (int j = 0; j < 2; j++)
            {
                float sign = j == 0 ? _detourSide : -_detourSide;
                Vector3 alt = Quaternion.Euler(0f, offs[i] * sign, 0f) * want;
                if (!Clear(pos, alt, step))
                {
                    continue;
                }
                _detourSide = sign;
                _detourDir = alt;
                _detourT = 0.55f;
                return alt;
            }
        }
        return Vector3.zero;
    }

    /// <summary>
    /// Rays at 30% and 70% of body height, reaching the radius plus the step.
    /// </summary>
    private bool Blocked(Vector3 pos, Vector3 dir, float step)
    {
        float bodyH = 1.8f * BodyScale;
        float r = ClearRadius + step;
        if (Physics.Raycast(pos + Vector3.up * (bodyH * 0.3f), dir, out RaycastHit low, r, PetPhysics.RayMask, QueryTriggerInteraction.Ignore) && Solid(low))
        {
            return true;
        }
        return Physics.Raycast(pos + Vector3.up * (bodyH * 0.7f), dir, out RaycastHit high, r, PetPhysics.RayMask, QueryTriggerInteraction.Ignore) && Solid(high);
    }

    /// <summary>
    /// Every 0.05 s casts 8 horizontal rays at two heights and pushes away from each solid by its
    /// penetration. Overlap push-out is added, and the total is limited to 20 cm per pass.
    /// </summary>
    private void PushOut(float dt)
    {
        _pushT -= dt;
        if (_pushT > 0f)
        {
            return;
        }
        _pushT = 0.05f;
        float bodyH = 1.8f * BodyScale;
        float r = ClearRadius;
        Vector3 pos = transform.position;
        Vector3 off = Vector3.zero;
        for (int i = 0; i < 2; i++)
        {
            Vector3 o = pos + Vector3.up * (bodyH * (i == 0 ? 0.3f : 0.7f));
            for (int k = 0; k < 8; k++)
            {
                Vector3 rdir = Quaternion.Euler(0f, k * 45f, 0f) * Vector3.forward;
                if (Physics.Raycast(o, rdir, out RaycastHit hit, r, PetPhysics.RayMask, QueryTriggerInteraction.Ignore) && Solid(hit))
                {
                    off -= rdir * (r - hit.distance);
                }
            }
        }
        off += OverlapPush();
        off.y = 0f;
        if (off.sqrMagnitude > 0.0001f)
        {
            transform.position = pos + Vector3.ClampMagnitude(off, 0.2f);
        }
    }

    /// <summary>
    /// Line of sight at 0.9 m height; a door or other non-solid in the way does not block it.
    /// </summary>
    private static bool Visible(Transform owner, Vector3 to)
    {
        Vector3 from = owner.position + Vector3.up * 0.9f;
        return !Physics.Linecast(from, to + Vector3.up * 0.9f, out RaycastHit hit, PetPhysics.RayMask, QueryTriggerInteraction.Ignore) || !Solid(hit);
    }

    /// <summary>
    /// Players, player controllers, carts and anything under CarryIgnore are not obstacles.
    /// </summary>
    private static bool IsObstacle(RaycastHit hit)
    {
        if (CarryIgnore != null && hit.collider != null && hit.collider.transform.IsChildOf(CarryIgnore))
        {
            return false;
        }
        return hit.collider != null
            && hit.collider.GetComponentInParent<PlayerAvatar>() == null
            && hit.collider.GetComponentInParent<PlayerController>() == null
            && hit.collider.GetComponentInParent<PhysGrabCart>() == null;
    }

    /// <summary>
    /// Launch speed sqrt(2·18·h), with h at least 0.3 after the stat multiplier. Example: a 1 m
    /// jump leaves at 6 m/s. It also resets stuck time, sets a 0.8 s cooldown and fires the rig and
    /// animator jump triggers.
    /// </summary>
    internal void Jump(float height)
    {
        if (!Grounded)
        {
            return;
        }
        Grounded = false;
        _vy = Mathf.Sqrt(2f * Gravity * Mathf.Max(0.3f, height * Stats.JumpMult));
        _jumpCool = 0.8f;
        _stuckT = 0f;
        if (_body != null && _body.Driver != null)
        {
            _body.Driver.JumpImpulse();
        }
        foreach (KeyValuePair<Animator, Dictionary<string, AnimatorControllerParameterType>> kv in _anims)
        {
            if (kv.Key == null)
            {
                continue;
            }
            if (kv.Value.TryGetValue("Jump", out AnimatorControllerParameterType jt) && jt == AnimatorControllerParameterType.Trigger)
            {
                kv.Key.SetTrigger("Jump");
            }
            if (kv.Value.TryGetValue("JumpingImpulse", out AnimatorControllerParameterType jit) && jit == AnimatorControllerParameterType.Trigger)
            {
                kv.Key.SetTrigger("JumpingImpulse");
            }
        }
    }

    /// <summary>
    /// Sets each animator's existing parameters from the walker state. The body clone's animator
    /// also plays faster with speed, from 0.7× to 2×, relative to 2.5 m/s walking or 5 m/s running.
    /// </summary>
    private void UpdateAnimators(float planar)
    {
        // Read once, so every animator gets the falling trigger.
        bool wasFalling = _wasFalling;
        foreach (KeyValuePair<Animator, Dictionary<string, AnimatorControllerParameterType>> kv in _anims)
        {
            Animator a = kv.Key;
            if (a == null)
            {
                continue;
            }
            Dictionary<string, AnimatorControllerParameterType> ps = kv.Value;
            if (ps.TryGetValue("Speed", out AnimatorControllerParameterType st) && st == AnimatorControllerParameterType.Float)
            {
                a.SetFloat("Speed", planar);
            }
            SetBool(a, ps, "Moving", Moving);
            SetBool(a, ps, "Run", Running);
            SetBool(a, ps, "Grounded", Grounded);
            bool ducked = _crouchNow;
            bool crawling = _crawlNow;
            SetBool(a, ps, "Sprinting", Running && !ducked);
            SetBool(a, ps, "Crouching", ducked || crawling);
            SetBool(a, ps, "Crawling", crawling);
            // Falling means airborne and dropping faster than 1 m/s; the trigger fires only on the
            // first frame of a fall.
            bool falling = !Grounded && _vy < -1f;
            if (falling && !wasFalling && ps.TryGetValue("FallingImpulse", out AnimatorControllerParameterType ft) && ft == AnimatorControllerParameterType.Trigger)
            {
                a.SetTrigger("FallingImpulse");
            }
            _wasFalling = falling;
            SetBool(a, ps, "Jumping", !Grounded);
            SetBool(a, ps, "Falling", falling);
            if (_body != null)
            {
                a.speed = Moving ? Mathf.Clamp(planar / (Running ? 5f : 2.5f), 0.7f, 2f) : 1f;
            }
        }
    }

    private static void SetBool(Animator a, Dictionary<string, AnimatorControllerParameterType> ps, string name, bool v)
    {
        if (ps.TryGetValue(name, out AnimatorControllerParameterType t) && t == AnimatorControllerParameterType.Bool)
        {
            a.SetBool(name, v);
        }
    }

    /// <summary>
    /// Only these gestures may continue while walking; others wait or stop when the pet moves.
    /// </summary>
    private static bool MoveOk(Gest g) => g == Gest.Wave || g == Gest.Nod || g == Gest.Shake;

    /// <summary>
    /// Gesture length in seconds; Stretch and unknown values use 2.4.
    /// </summary>
    private static float GestLength(Gest g)
    {
        switch (g)
        {
            case Gest.Wave: return 2.2f;
            case Gest.Nod: return 1.3f;
            case Gest.Shake: return 1.4f;
            case Gest.Shrug: return 1.6f;
            case Gest.Cheer: return 2f;
            case Gest.Bow: return 2f;
            case Gest.Think: return 2.6f;
            case Gest.Cower: return 2.2f;
            case Gest.Dance: return 4.2f;
            case Gest.Clap: return 2f;
            default: return 2.4f;
        }
    }

    internal static Gest GestFromName(string a) => a switch
    {
        "wave" => Gest.Wave,
        "nod" => Gest.Nod,
        "shake" => Gest.Shake,
        "shrug" => Gest.Shrug,
        "cheer" => Gest.Cheer,
        "bow" => Gest.Bow,
        "think" => Gest.Think,
        "cower" => Gest.Cower,
        "dance" => Gest.Dance,
        "clap" => Gest.Clap,
        "stretch" => Gest.Stretch,
        _ => Gest.None,
    };

    /// <summary>
    /// Gestures need a local owner, a rig, and a pet that is grounded and free: not held, carrying,
    /// down, stranded, tumbling, rolling, placed or sitting.
    /// </summary>
    private bool GestBaseOk()
    {
        if (!GestLocal)
        {
            return false;
        }
        return (_body != null || Hum != null) && !_hold && !Carrying && !Vit.Down && !Stranded
               && _tumble == null && _rollT <= 0f && _place == null && !_sit && Grounded;
    }

    private bool _gestShown;

    /// <summary>
    /// The toggle bit flips on every start, so a repeat of the same gesture still changes the
    /// network value remote copies watch. An 8 s cooldown starts, and Cheer and Dance schedule hops
    /// from 0.25 s and 0.3 s.
    /// </summary>
    private void GestStart(Gest g)
    {
        GestNow = g;
        GestT = 0f;
        _gestShown = false;
        Plugin.Log.LogInfo($"Pet gesture: start {g} (moving {Moving}, acting {Acting})");
        _gestLen = GestLength(g);
        _gestId = (int)g;
        _gestToggle ^= 1;
        _gestCool = 8f;
        _nextHop = g == Gest.Cheer ? 0.25f : g == Gest.Dance ? 0.3f : 999f;
    }

    /// <summary>
    /// Forced gestures skip the cooldown and act checks. A forced gesture that cannot play while
    /// moving is queued for up to 6 s and reported as accepted; unforced ones just fail.
    /// </summary>
    internal bool Gesture(Gest g, bool force)
    {
        if (g == Gest.None || !GestBaseOk() || (!force && (_gestCool > 0f || Acting)))
        {
            if (force)
            {
                Plugin.Log.LogInfo($"Pet gesture: {g} refused (local {GestLocal}, body {_body != null}, held {_hold}, carrying {Carrying}, down {Vit.Down}, stranded {Stranded}, tumble {_tumble != null}, place {_place != null}, sit {_sit}, grounded {Grounded})");
            }
            return false;
        }
        if (!MoveOk(g) && Moving)
        {
            if (force)
            {
                _pendingGest = g;
                _pendingUntil = Time.time + 6f;
                return true;
            }
            return false;
        }
        GestStart(g);
        return true;
    }

    /// <summary>
    /// Random chance by mood. Example for Happy: under 0.35 waves, 0.35–0.6 cheers, otherwise
    /// nothing. Blocked during the cooldown.
    /// </summary>
    internal void GestureForMood(Mood m)
    {
        if (!GestLocal || _gestCool > 0f)
        {
            return;
        }
        float r = Random.value;
        Gest g = Gest.None;
        switch (m)
        {
            case Mood.Happy: g = r < 0.35f ? Gest.Wave : r < 0.6f ? Gest.Cheer : Gest.None; break;
            case Mood.Excited: g = r < 0.4f ? Gest.Cheer : r < 0.7f ? Gest.Dance : Gest.None; break;
            case Mood.Proud: g = r < 0.4f ? Gest.Clap : r < 0.7f ? Gest.Bow : Gest.None; break;
            case Mood.Angry: g = r < 0.5f ? Gest.Shake : Gest.None; break;
            case Mood.Scared: g = r < 0.6f ? Gest.Cower : Gest.None; break;
            case Mood.Worried: g = r < 0.4f ? Gest.Think : r < 0.7f ? Gest.Shrug : Gest.None; break;
        }
        if (g != Gest.None)
        {
            Gesture(g, false);
        }
    }

    /// <summary>
    /// Owner-side upkeep: cooldown, starting a queued gesture once the pet stands still, a 14–35 s
    /// idle fidget, and the hops during Cheer and Dance.
    /// </summary>
    private void GestureOwnerTick(float dt)
    {
        _gestCool -= dt;
        if (_pendingGest != Gest.None)
        {
            if (Time.time > _pendingUntil)
            {
                _pendingGest = Gest.None;
            }
            else if (GestBaseOk() && !Moving)
            {
                GestStart(_pendingGest);
                _pendingGest = Gest.None;
            }
        }
        _fidgetT -= dt;
        if (_fidgetT <= 0f)
        {
            _fidgetT = Random.Range(14f, 35f);
            if (GestNow == Gest.None && _gestCool <= 0f && !Acting && !Moving && !Alerting && GestBaseOk())
            {
                float r = Random.value;
                // Fidget odds: 28% stretch, 22% think, 18% shrug, 16% shake, 16% wave.
                Gest g = r < 0.28f ? Gest.Stretch : r < 0.5f ? Gest.Think : r < 0.68f ? Gest.Shrug : r < 0.84f ? Gest.Shake : Gest.Wave;
                Gesture(g, false);
            }
        }
        if (GestNow != Gest.None && GestT >= _nextHop && Grounded)
        {
            // Cheer hops 0.45 m every 0.9 s, Dance hops 0.22 m every 0.6 s.
            _nextHop += GestNow == Gest.Cheer ? 0.9f : 0.6f;
            Jump(GestNow == Gest.Cheer ? 0.45f : 0.22f);
        }
    }

    /// <summary>
    /// Advances the current gesture and applies it to the body's bones. It ends the gesture when
    /// time runs out, when the pet is held or carrying, when it starts walking during a gesture
    /// that cannot walk, or, locally, when the pet is disabled.
    /// </summary>
    internal void GestureTick(BodyClone.Body b)
    {
        float dt = Time.deltaTime;
        bool local = GestLocal && !IsPuppet;
        if (local)
        {
            GestureOwnerTick(dt);
        }
        if (GestNow == Gest.None)
        {
            return;
        }
        GestT += dt;
        if (GestT >= _gestLen || _hold || Carrying
            || (!MoveOk(GestNow) && Moving)
            || (local && (Vit.Down || _tumble != null || _rollT > 0f || Stranded)))
        {
            GestNow = Gest.None;
            _gestShown = false;
            GestArmsRest(b);
            if (local)
            {
                _gestId = 0;
            }
            return;
        }
        if (b == null)
        {
            return;
        }
        PlayerAvatarVisuals v = b.Visuals;
        // Poses are added only in a frame where the driver has already posed the body, because Rot
        // multiplies onto the current local rotation and would build up otherwise.
        if (v == null || b.Driver == null || b.Driver.TickFrame != Time.frameCount)
        {
            return;
        }
        float f = GestT / _gestLen;
        // Weight rises over the first 15% and falls over the last 20%. Example: at 5% of the
        // length, SmoothStep(0.333) is about 0.26.
        float w = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(f / 0.15f))
              * Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((1f - f) / 0.2f));
        float t = GestT;
        Transform head = v.headUpTransform;
        Transform headS = v.headSideTransform;
        Transform spine = v.bodyTopUpTransform;
        Transform spineS = v.bodyTopSideTransform;
        Transform hips = v.leanTransform;
        if (!_gestShown)
        {
            _gestShown = true;
            Plugin.Log.LogInfo($"Pet gesture: playing {GestNow} (armR {b.ArmR != null}, armL {b.ArmL != null}, head {head != null})");
        }
        switch (GestNow)
        {
            case Gest.Wave:
                Swing(b.ArmR, b.ArmRRest, 1f, 150f + Mathf.Sin(t * 13f) * 18f, 10f, w);
                Rot(headS, 0f, -8f * w, 0f);
                break;
            case Gest.Nod:
                Rot(head, Mathf.Sin(t * 9f) * 16f * w, 0f, 0f);
                Rot(spine, Mathf.Sin(t * 9f) * 5f * w, 0f, 0f);
                break;
            case Gest.Shake:
                Rot(headS, 0f, Mathf.Sin(t * 10f) * 30f * w, 0f);
                break;
            case Gest.Shrug:
                Swing(b.ArmR, b.ArmRRest, 1f, 45f, 20f, w);
                Swing(b.ArmL, b.ArmLRest, -1f, 45f, 20f, w);
                Rot(hips, 0f, 0f, 6f * w);
                Rot(spine, -4f * w, 0f, 0f);
                break;
            case Gest.Cheer:
                Swing(b.ArmR, b.ArmRRest, 1f, 160f + Mathf.Sin(t * 16f) * 12f, 0f, w);
                Swing(b.ArmL, b.ArmLRest, -1f, 160f + Mathf.Sin(t * 16f + 1.5f) * 12f, 0f, w);
                Rot(head, -10f * w, 0f, 0f);
                break;
            case Gest.Bow:
                Rot(spine, 48f * w, 0f, 0f);
                Rot(head, 10f * w, 0f, 0f);
                break;
            case Gest.Think:
                Swing(b.ArmR, b.ArmRRest, 1f, -20f, 110f, w);
                Rot(headS, 0f, 18f * w, 0f);
                Rot(head, -8f * w, 0f, 0f);
                break;
            case Gest.Cower:
                Rot(spine, 28f * w, 0f, 0f);
                Rot(hips, 0f, 0f, Mathf.Sin(t * 38f) * 2.5f * w);
                Swing(b.ArmR, b.ArmRRest, 1f, -25f, 115f, w);
                Swing(b.ArmL, b.ArmLRest, -1f, -25f, 115f, w);
                break;
            case Gest.Dance:
                float dip = Mathf.Sin(t * 7f);
                Rot(hips, 0f, 0f, dip * 9f * w);
                Rot(spineS, 0f, dip * 22f * w, 0f);
                Rot(head, Mathf.Sin(t * 14f) * 6f * w, 0f, 0f);
                Swing(b.ArmR, b.ArmRRest, 1f, 110f + 55f * dip, 0f, w);
                Swing(b.ArmL, b.ArmLRest, -1f, 110f - 55f * dip, 0f, w);
                break;
            case Gest.Clap:
                float beat = 0.5f + 0.5f * Mathf.Sin(t * 14f);
                Swing(b.ArmR, b.ArmRRest, 1f, -5f + 25f * (1f - beat), 85f, w);
                Swing(b.ArmL, b.ArmLRest, -1f, -5f + 25f * (1f - beat), 85f, w);
                break;
            case Gest.Stretch:
                Swing(b.ArmR, b.ArmRRest, 1f, 165f, 0f, w);
                Swing(b.ArmL, b.ArmLRest, -1f, 165f, 0f, w);
                Rot(spine, -14f * w, 0f, 0f);
                Rot(head, -10f * w, 0f, 0f);
                break;
        }
    }

    /// <summary>
    /// Rotates an arm from its rest pose outward around the pet's forward axis and forward around
    /// its right axis, blended by w. A side of −1 mirrors the left arm.
    /// </summary>
    private void Swing(Transform arm, Quaternion rest, float side, float outDeg, float fwdDeg, float w)
    {
        if (arm == null || arm.parent == null)
        {
            return;
        }
        Quaternion baseRot = arm.parent.rotation * rest;
        Quaternion target = Quaternion.AngleAxis(side * outDeg, transform.forward) * Quaternion.AngleAxis(-fwdDeg, transform.right) * baseRot;
        arm.rotation = Quaternion.Slerp(baseRot, target, w);
        _armsTouched = true;
    }

    private bool _armsTouched;

    /// <summary>
    /// Puts both arms back at rest after a gesture, only if Swing moved them.
    /// </summary>
    private void GestArmsRest(BodyClone.Body b)
    {
        if (!_armsTouched || b == null)
        {
            return;
        }
        _armsTouched = false;
        if (b.ArmR != null)
        {
            b.ArmR.localRotation = b.ArmRRest;
        }
        if (b.ArmL != null)
        {
            b.ArmL.localRotation = b.ArmLRest;
        }
    }

    /// <summary>
    /// Adds the rotation on top of the bone's current local rotation.
    /// </summary>
    private static void Rot(Transform tr, float x, float y, float z)
    {
        if (tr != null)
        {
            tr.localRotation *= Quaternion.Euler(x, y, z);
        }
    }

    /// <summary>
    /// Reads the 5-bit id-plus-toggle value. The first sample is only stored, so a gesture already
    /// running when first seen is not replayed; later changes start the gesture in the low 4 bits
    /// if it is a valid one.
    /// </summary>
    private void GestureFromNet(int flags)
    {
        int seq = (flags >> GestShift) & 0x1F;
        if (_seenGest < 0)
        {
            _seenGest = seq;
            return;
        }
        if (seq != _seenGest)
        {
            _seenGest = seq;
            var g = (Gest)(seq & 0xF);
            if (g > Gest.None && g <= Gest.Stretch)
            {
                GestNow = g;
                GestT = 0f;
                _gestLen = GestLength(g);
            }
        }
    }

    /// <summary>
    /// Builds a humanoid and skins it with the model's VRM file. On failure it destroys the partial
    /// rig, clears it, tells a local owner, and returns false so SetModel falls back.
    /// </summary>
    private bool BuildCharacter()
    {
        string path = Models.VrmPath(ModelName);
        if (path == null)
        {
            Plugin.Log.LogInfo("Humanoid: character file " + ModelName + " is not in the models folder here");
            return false;
        }
        try
        {
            Hum = Humanoid.Build();
            Hum.AttachSkin(path, ModelName);
            _visual = Hum.Root;
            AttachVisual();
            return true;
        }
        catch (System.Exception e)
        {
            Plugin.Log.LogWarning("Humanoid: could not load " + ModelName + ": " + e.Message);
            if (Hum != null && Hum.Root != null)
            {
                Destroy(Hum.Root);
            }
            Hum = null;
            _visual = null;
            if (Owner != null && Owner.isLocal)
            {
                Plugin.Notify(Lang.U("vrm_fail", Models.Shown(ModelName)));
            }
            return false;
        }
    }

    /// <summary>
    /// When voice is off, visible bubble text moves the mouth. Text starting with a period or the
    /// other marker character is skipped. The value runs from 0.3 to about 0.65.
    /// </summary>
    private float SilentTalk()
    {
        if (Plugin.Voice.Value)
        {
            return 0f;
        }
        string text = Plugin.BubbleTextOf(this);
        if (string.IsNullOrEmpty(text) || text[0] == '.' || text[0] == '\u25CF')
        {
            return 0f;
        }
        return 0.3f + 0.35f * Mathf.Abs(Mathf.Sin(Time.time * 9f)) * (0.6f + 0.4f * Mathf.Sin(Time.time * 3.1f));
    }

    /// <summary>
    /// The body clone's driver takes the input directly. The humanoid is first given carry, held,
    /// gesture timing, mood and mouth opening, using the same gesture weight curve as GestureTick.
    /// </summary>
    private void RigTick(BodyDriver.Input inp, float dt)
    {
        if (_body != null && _body.Driver != null)
        {
            _body.Driver.Tick(inp, dt);
            return;
        }
        if (Hum != null)
        {
            float f = _gestLen > 0f ? GestT / _gestLen : 1f;
            Hum.Carry = Carrying;
            Hum.Held = _hold || _heldView;
            Hum.Gesture = GestNow;
            Hum.GestT = GestT;
            Hum.GestLen = _gestLen;
            Hum.GestW = GestNow == Gest.None ? 0f
                : Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(f / 0.15f)) * Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((1f - f) / 0.2f));
            Hum.Mood = (int)CurrentMood;
            Hum.MouthOpen = Mathf.Max(_mouth != null ? _mouth.Open : 0f, SilentTalk());
            Hum.Tick(inp, dt);
        }
    }

    internal Humanoid Hum;
    private bool _heldView;

    private BodyDriver.Input _lastIn;
    private bool _haveIn;
    private bool _lastRoll;

    /// <summary>
    /// Saves the last rig input and roll state for NetCapture and the flashlight checks.
    /// </summary>
    private void Remember(BodyDriver.Input inp, bool roll)
    {
        _lastIn = inp;
        _haveIn = true;
        _lastRoll = roll;
    }

    /// <summary>
    /// Packs the state for remote copies, reusing the last rig input or a minimal one built from
    /// the walker. The position has the roll offset removed; remote copies add it back themselves.
    /// </summary>
    internal PetState NetCapture()
    {
        BodyDriver.Input inp = _haveIn ? _lastIn : new BodyDriver.Input
        {
            WorldVelocity = new Vector3(_vel.x, _vy, _vel.z),
            Grounded = Grounded,
            Heading = Quaternion.Euler(0f, transform.eulerAngles.y, 0f),
            Scale = BodyScale,
        };
        Vector3 p = transform.position - _celebrateShift;
        Quaternion r = transform.rotation;
        // Bits 0–12 hold the F flags, bits 13–16 the gesture id and bit 17 the gesture toggle.
        int flags = (inp.Grounded ? FGround : 0) | (inp.Crouching ? FCrouch : 0) | (inp.Crawling ? FCrawl : 0)
                    | (inp.Tumbling ? FTumble : 0) | (inp.TumbleMove ? FTumbleMove : 0) | (inp.LookAt.HasValue ? FLook : 0)
                    | (_lastRoll ? FRoll : 0) | (Moving ? FMoving : 0)
                    | (_gestId << GestShift) | (_gestToggle << 17) | (Running ? FRunning : 0)
                    | (Ai != null && Ai.Thinking ? FThink : 0) | (Ai != null && Ai.Recording ? FRec : 0)
                    | (_hold ? FHeld : 0) | (Carrying ? FCarry : 0);
        Vector3 look = inp.LookAt ?? Vector3.zero;
        return new PetState
        {
            Floats = new[] { p.x, p.y, p.z, r.x, r.y, r.z, r.w, inp.Heading.x, inp.Heading.y, inp.Heading.z, inp.Heading.w,
                inp.WorldVelocity.x, inp.WorldVelocity.y, inp.WorldVelocity.z, inp.VerticalVelocity, inp.Scale, look.x, look.y, look.z, Vit.HurtSeq, WarpSeq },
            Flags = flags,
            Mood = (int)CurrentMood,
            Speed = inp.SpeedUpgrade,
        };
    }

    /// <summary>
    /// States with fewer than 19 floats are ignored; the arrival time keeps IsPuppet true for 3 s.
    /// </summary>
    internal void NetApply(PetState s)
    {
        if (s.Floats != null && s.Floats.Length >= 19)
        {
            _net = s;
            _netAt = Time.unscaledTime;
        }
    }

    private PetState _net;
    private Vector3 _ppos;
    private Quaternion _prot = Quaternion.identity;
    private Quaternion _pheading = Quaternion.identity;
    private bool _pInit;
    private float _netAt = -100f;
    private int _seenWarp = -1;
    private bool _pThink;
    private bool _pRec;

    internal PetFlashlight Torch;
    internal int WarpSeq;
    private Renderer[] _flashRenderers;
    private MaterialPropertyBlock _mpb;
    private static readonly int OverlayColor = Shader.PropertyToID("_ColorOverlay");
    private static readonly int OverlayAmount = Shader.PropertyToID("_ColorOverlayAmount");
    private float _flashT = 1f;
    private Color _flashColor = Color.red;
    private int _seenHurt = -1;

    /// <summary>
    /// Runs the hurt flash for every pet, then returns false for a locally simulated pet, turning
    /// its collider back on after it has been a puppet. For a puppet it disables the collider,
    /// moves toward the received pose, copies the flags into local fields and drives the rig or
    /// animators, then returns true.
    /// </summary>
    private bool PuppetStep(float dt)
    {
        FlashTick(dt);
        if (!IsPuppet)
        {
            if (_pInit)
            {
                _pInit = false;
                if (_collider != null)
                {
                    _collider.gameObject.SetActive(true);
                }
            }
            return false;
        }
        float[] f = _net.Floats;
        int flags = _net.Flags;
        if (_collider != null && _collider.gameObject.activeSelf)
        {
            _collider.gameObject.SetActive(false);
        }
        var target = new Vector3(f[0], f[1], f[2]);
        var velSnap = new Vector3(f[11], f[12], f[13]);
        // Extrapolates along the received velocity for at most 0.25 s of state age.
        float age = Mathf.Clamp(Time.unscaledTime - _netAt, 0f, 0.25f);
        Vector3 predicted = target + velSnap * age;
        var warped = false;
        if (f.Length > 20 && (int)f[20] != _seenWarp)
        {
            // A change in the warp count snaps the pose, except for the first value seen.
            warped = _seenWarp >= 0;
            _seenWarp = (int)f[20];
        }
        // Snaps on first use, after a warp, or when more than 5 m off (25 compared with a squared
        // distance).
        if (!_pInit || warped || (_ppos - predicted).sqrMagnitude > TeleportDistance)
        {
            _ppos = predicted;
            _prot = new Quaternion(f[3], f[4], f[5], f[6]);
            _pheading = new Quaternion(f[7], f[8], f[9], f[10]);
            _pInit = true;
        }
        // Otherwise position, rotation and heading follow at exponential rate 14.
        float k = 1f - Mathf.Exp(-14f * dt);
        _ppos = Vector3.Lerp(_ppos, predicted, k);
        _prot = Quaternion.Slerp(_prot, new Quaternion(f[3], f[4], f[5], f[6]), k);
        _pheading = Quaternion.Slerp(_pheading, new Quaternion(f[7], f[8], f[9], f[10]), k);
        transform.SetPositionAndRotation(_ppos, _prot);
        if (f.Length > 19)
        {
            int seq = (int)f[19];
            // A changed hurt count flashes red; the first value is only stored.
            if (_seenHurt >= 0 && seq != _seenHurt)
            {
                Flash(Color.red);
            }
            _seenHurt = seq;
        }
        _pThink = (flags & FThink) != 0;
        _pRec = (flags & FRec) != 0;
        Carrying = (flags & FCarry) != 0;
        _heldView = (flags & FHeld) != 0;
        Moving = (flags & FMoving) != 0;
        Running = (flags & FRunning) != 0;
        Grounded = (flags & FGround) != 0;
        GestureFromNet(flags);
        _vel = new Vector3(velSnap.x, 0f, velSnap.z);
        _vy = f[14];
        // A non-zero mood is shown for 0.6 s and renewed every frame while received.
        if (_net.Mood != 0)
        {
            Feel((Mood)_net.Mood, 0.6f);
        }
        bool roll = (flags & FRoll) != 0;
        if ((_body != null && _body.Driver != null) || Hum != null)
        {
            float scale = f[15] > 0.01f ? f[15] : BodyScale;
            RigTick(new BodyDriver.Input
            {
                WorldVelocity = velSnap,
                Grounded = Grounded,
                VerticalVelocity = f[14],
                Heading = _pheading,
                Crouching = (flags & FCrouch) != 0,
                Crawling = (flags & FCrawl) != 0,
                Tumbling = (flags & FTumble) != 0,
                TumbleMove = (flags & FTumbleMove) != 0,
                LookAt = (flags & FLook) != 0 ? new Vector3(f[16], f[17], f[18]) : (Vector3?)null,
                SpeedUpgrade = _net.Speed,
                Scale = scale,
            }, dt);
            if (roll)
            {
                Vector3 feet = Vector3.up * (0.9f * scale);
                // Rebuilds the roll offset from the smoothed heading, as the local pet does.
                transform.position = _ppos + (feet - _pheading * feet);
            }
        }
        else
        {
            var planar = new Vector3(velSnap.x, 0f, velSnap.z);
            UpdateAnimators(planar.magnitude);
        }
        return true;
    }

    /// <summary>
    /// Restarts the overlay flash and collects the body clone's renderers; without a body clone
    /// nothing flashes.
    /// </summary>
    internal void Flash(Color c)
    {
        _flashT = 0f;
        _flashColor = c;
        _flashRenderers = _body != null && _body.Root != null ? _body.Root.GetComponentsInChildren<Renderer>(true) : null;
    }

    /// <summary>
    /// Runs the flash from 0 to 1 at 2.5 per second (0.4 s), shaping strength with the game's
    /// impact curve or a sine. At the end each renderer's property block is cleared.
    /// </summary>
    private void FlashTick(float dt)
    {
        if (_flashT >= 1f || _flashRenderers == null)
        {
            return;
        }
        _flashT = Mathf.Min(1f, _flashT + 2.5f * dt);
        AnimationCurve curve = AssetManager.instance != null ? AssetManager.instance.animationCurveImpact : null;
        float amt = curve != null ? curve.Evaluate(_flashT) : Mathf.Sin(_flashT * Mathf.PI);
        _mpb ??= new MaterialPropertyBlock();
        foreach (Renderer r in _flashRenderers)
        {
            if (r == null)
            {
                continue;
            }
            if (_flashT >= 1f)
            {
                r.SetPropertyBlock(null);
            }
            else
            {
                r.GetPropertyBlock(_mpb);
                _mpb.SetColor(OverlayColor, _flashColor);
                _mpb.SetFloat(OverlayAmount, amt);
                r.SetPropertyBlock(_mpb);
            }
        }
    }

    /// <summary>
    /// Shows the bubble for 6 s and speaks, unless the owner's preferences turn off text or voice;
    /// nothing happens when talk is off or the text is blank.
    /// </summary>
    internal void SayRemote(string text, string lang, PetVoice.Dyn? dyn = null)
    {
        if (string.IsNullOrWhiteSpace(text) || !Plugin.Talk.Value)
        {
            return;
        }
        string key = PetPrefs.KeyOf(Owner);
        if (!PetPrefs.Has(key, PetPrefs.Text))
        {
            RawText = text;
            RawUntil = Time.unscaledTime + 6f;
        }
        if (!PetPrefs.Has(key, PetPrefs.Mute))
        {
            Voice.Speak(text, string.IsNullOrEmpty(lang) ? null : lang, null, dyn);
        }
    }

    private readonly List<Vector3> _safe = new();
    private float _safeT;
    private float _fallLogAt = -10f;

    /// <summary>
    /// Every 0.5 s, while grounded on known floor, free, not in a pit and within 0.6 m of navmesh,
    /// adds the navmesh point to _safe. Only the 8 newest are kept, oldest first.
    /// </summary>
    private void SafeSample(float dt)
    {
        _safeT -= dt;
        if (_safeT > 0f)
        {
            return;
        }
        _safeT = 0.5f;
        if (Grounded && _hadFloor && _place == null && !_hold && _tumble == null && !Vit.Down
            && !PetPit.Inside(PitProbe())
            && NavMesh.SamplePosition(transform.position, out NavMeshHit hit, 0.6f, NavMesh.AllAreas))
        {
            _safe.Add(hit.position);
            while (_safe.Count > 8)
            {
                _safe.RemoveAt(0);
            }
        }
    }

    /// <summary>
    /// Logs at most once every 3 s.
    /// </summary>
    private void LogFall(Vector3 pos, float groundY)
    {
        if (Time.time - _fallLogAt < 3f)
        {
            return;
        }
        _fallLogAt = Time.time;
        string act = _act != null ? _act.GetType().Name : "none";
        Plugin.Log.LogInfo("Pet fall: began at " + pos.ToString("0.0")
            + ", ground " + (float.IsNegativeInfinity(groundY) ? "none" : groundY.ToString("0.0"))
            + " on " + _groundWhat + ", hit=" + _anyHit + ", act=" + act
            + ", roam=" + Plugin.Roam + ", safe=" + _safe.Count);
    }

    /// <summary>
    /// The ragdoll centre while tumbling, otherwise a point 0.45 m above the feet.
    /// </summary>
    private Vector3 PitProbe() => _tumble != null ? _tumble.Center : transform.position + Vector3.up * (0.9f * BodyScale);

    /// <summary>
    /// Local only. A stranded pet is held still and talks. Otherwise it records positions and, in
    /// this order, rescues from the void, strands in a pit, or after 2.5 s low sends the pet back
    /// or strands it.
    /// </summary>
    private void PitStep(float dt, Transform owner)
    {
        if (IsPuppet)
        {
            return;
        }
        if (Stranded)
        {
            HoldStranded();
            StrandedTalk(dt);
            return;
        }
        SafeSample(dt);
        bool under = PetPit.Inside(PitProbe());
        float below = owner.position.y - transform.position.y;
        // Void means inside a pit volume and more than 30 m below the oldest _safe entry, or below
        // the owner when none exists. Example: entry at y 0 and probe at −31.
        if (under && (_safe.Count > 0 ? _safe[0].y : owner.position.y) - PitProbe().y > VoidDepth)
        {
            VoidRescue();
            return;
        }
        // Counts time more than 8 m below an owner within 40 m, once any floor was seen.
        _lowT = _hadFloor && below > 8f && Planar(owner.position, transform.position) < 40f ? _lowT + dt : 0f;
        if (under)
        {
            BeginStranded();
            return;
        }
        if (_lowT > 2.5f)
        {
            // A pit within 60 m strands the pet instead of bringing it back.
            if (PetPit.NearAny(transform.position, 60f))
            {
                BeginStranded();
                return;
            }
            Plugin.Log.LogInfo("Pet void: back to the owner from " + transform.position.ToString("0.0"));
            Rescue();
        }
    }

    /// <summary>
    /// Teleports to the oldest _safe entry, or beside the owner, with an 8 s roam pause, and shows
    /// surprise; with neither it does nothing.
    /// </summary>
    private void VoidRescue()
    {
        Vector3 from = transform.position;
        Transform owner = OwnerTransform();
        Vector3 to;
        string how;
        if (_safe.Count > 0)
        {
            to = _safe[0];
            how = "last safe spot";
        }
        else if (owner != null)
        {
            to = SpotNear(owner);
            how = "owner";
        }
        else
        {
            return;
        }
        Plugin.Log.LogInfo($"Pet void: fell through the map at {from:0.0}, back to {how} {to:0.0}");
        EndAct();
        _lowT = 0f;
        Teleport(to, 8f);
        Feel(Mood.Surprised, 4f);
    }

    private float _strandedAt;
    private float _strandedLine;
    private int _strandedStage;

    /// <summary>
    /// Marks the pet stranded, ends its act, and asks for a knock so TumbleStep ragdolls it when
    /// possible. It also says the fall line and shows fear for 6 s.
    /// </summary>
    private void BeginStranded()
    {
        Stranded = true;
        _strandedAt = Time.time;
        _strandedStage = 0;
        _strandedLine = Time.time + 1.4f;
        EndAct();
        // Only requested when no ragdoll exists yet and a rig can tumble.
        _knock = _tumble == null && (_body != null || Hum != null) && PetTumble.Available;
        Brain?.ClearGate();
        Brain?.Say("pit_fall", "pit_fall", 3);
        Feel(Mood.Scared, 6f);
        Plugin.Log.LogInfo($"Pet pit: fell in at {transform.position:0.0}");
    }

    /// <summary>
    /// Freezes the ragdoll once it has settled (older than 0.6 s and slower than 1 m/s), or at once
    /// when inside the pit or over 40 m below the owner.
    /// </summary>
    private void HoldStranded()
    {
        _vel = Vector3.zero;
        _vy = 0f;
        Transform owner = OwnerTransform();
        bool lost = owner != null && _tumble != null && _tumble.Center.y < owner.position.y - 40f;
        if (_tumble == null || _tumble.Rb == null || _tumble.Rb.isKinematic)
        {
            return;
        }
        if (!lost && !PetPit.Inside(_tumble.Center))
        {
            if (_tumble.Age <= 0.6f || _tumble.Rb.linearVelocity.magnitude >= 1f)
            {
                return;
            }
        }
        _tumble.Rb.linearVelocity = Vector3.zero;
        _tumble.Rb.angularVelocity = Vector3.zero;
        _tumble.Rb.isKinematic = true;
    }

    /// <summary>
    /// Speaks stranded lines. Help for the first 12 s; help and sad in turn up to 30 s; then sad
    /// and angry in turn. Each line sets the voice mood. A spoken line waits 5–8 s for the next and
    /// moves to the next stage; a refused one retries after 1.5 s.
    /// </summary>
    private void StrandedTalk(float dt)
    {
        if (Time.time < _strandedLine || Brain == null)
        {
            return;
        }
        float t = StrandedFor;
        string key = t < 12f ? "pit_help"
                   : t < 30f ? (_strandedStage % 2 == 0 ? "pit_sad" : "pit_help")
                   : (_strandedStage % 2 == 0 ? "pit_angry" : "pit_sad");
        var mood = key == "pit_help" ? Mood.Worried : key == "pit_sad" ? Mood.Sad : Mood.Angry;
        Brain.ClearGate();
        VoiceMood = mood;
        bool spoke = Brain.Say("pit_" + _strandedStage, key, 3);
        VoiceMood = null;
        Feel(mood, 6f);
        if (spoke)
        {
            _strandedStage++;
        }
        _strandedLine = Time.time + (spoke ? Random.Range(5f, 8f) : 1.5f);
    }

    /// <summary>
    /// Ends stranding, teleports next to the owner facing them, and returns how long the pet was
    /// stranded.
    /// </summary>
    internal float Rescue()
    {
        float t = StrandedFor;
        Stranded = false;
        _lowT = 0f;
        Transform owner = OwnerTransform();
        if (owner != null)
        {
            Teleport(SpotNear(owner));
            Vector3 back = Vector3.ProjectOnPlane(owner.position - transform.position, Vector3.up);
            if (back.sqrMagnitude > 0.01f)
            {
                transform.rotation = Quaternion.LookRotation(back.normalized, Vector3.up);
            }
        }
        return t;
    }

    /// <summary>
    /// A ragdoll lying inside a cart for more than 2.5 s is lifted 0.9 m above the rim and 0.6 m
    /// outward, given 1.5 m/s outward, and its age set to 1.5.
    /// </summary>
    private void LiftOutOfCart()
    {
        if (_tumble == null || _tumble.Rb == null || _tumble.Rb.isKinematic)
        {
            return;
        }
        foreach (PhysGrabCart cart in Carts.All)
        {
            if (cart == null || cart.inCart == null || !Carts.Inside(cart, _tumble.Center, 0f) || _tumble.Age <= 2.5f)
            {
                continue;
            }
            var pos = new Vector3(_tumble.Center.x, Carts.Rim(cart) + 0.9f, _tumble.Center.z);
            Vector3 settle = Vector3.ProjectOnPlane(_tumble.Center - cart.inCart.position, Vector3.up);
            settle = settle.sqrMagnitude > 0.01f ? settle.normalized : cart.transform.right;
            _tumble.Rb.position = pos + settle * 0.6f;
            _tumble.Rb.linearVelocity = settle * 1.5f;
            _tumble.Age = 1.5f;
            return;
        }
    }

    /// <summary>
    /// A ragdoll is moved too and made dynamic with its age and stillness reset; the stand-up blend
    /// is pointed at the new spot.
    /// </summary>
    private void MoveBodyTo(Vector3 to)
    {
        if (_tumble != null && _tumble.Rb != null)
        {
            _tumble.Rb.isKinematic = false;
            _tumble.Rb.linearVelocity = Vector3.zero;
            _tumble.Rb.angularVelocity = Vector3.zero;
            _tumble.transform.position = to;
            _tumble.Rb.position = to;
            _tumble.Age = 0f;
            _tumble.Still = 0f;
        }
        _standFromPos = to;
        _standToPos = to;
    }

    private float _brakeSince = -1f;
    private float _brakeOffUntil;

    /// <summary>
    /// Up to three rays at 20%, 50% and 80% of body height on the hinge layer only. A door hit
    /// gives room up to 5 cm short of the body radius and marks the pet as pushing. After 3 s of
    /// braking in a row, braking is off for 1.5 s so the pet can push through.
    /// </summary>
    private bool DoorBrake(Vector3 pos, Vector3 dir, float step, out float room)
    {
        room = step;
        if (dir == Vector3.zero || Time.time < _brakeOffUntil)
        {
            return false;
        }
        if (_hingeMask == -2)
        {
            int layer = LayerMask.NameToLayer("PhysGrabObjectHinge");
            _hingeMask = layer >= 0 ? 1 << layer : 0;
        }
        int mask = _hingeMask;
        if (mask == 0)
        {
            return false;
        }
        float bodyH = 1.8f * BodyScale;
        float reach = ClearRadius + step + 0.2f;
        for (int i = 0; i < 3; i++)
        {
            if (Physics.Raycast(pos + Vector3.up * (bodyH * (0.2f + 0.3f * i)), dir, out RaycastHit hit, reach, mask,
                QueryTriggerInteraction.Ignore) && hit.collider != null && hit.collider.GetComponentInParent<PhysGrabHinge>() != null)
            {
                room = Mathf.Max(0f, hit.distance - ClearRadius - 0.05f);
                _pushing = true;
                if (_brakeSince < 0f)
                {
                    _brakeSince = Time.time;
                }
                else if (Time.time - _brakeSince > 3f)
                {
                    _brakeSince = -1f;
                    _brakeOffUntil = Time.time + 1.5f;
                    return false;
                }
                return true;
            }
        }
        _brakeSince = -1f;
        return false;
    }

    /// <summary>The level generator's path points; a new list clears what was marked seen.</summary>
    private List<LevelPoint> PathPoints()
    {
        LevelGenerator lg = LevelGenerator.Instance;
        List<LevelPoint> points = lg != null ? lg.LevelPathPoints : null;
        // Compared by reference, so seen times last only while the same list object is in use.
        if (points != _seenFor)
        {
            _seenFor = points;
            _seen.Clear();
        }
        return points != null && points.Count > 0 ? points : null;
    }

    /// <summary>A spot counts as seen when it is close to a walked point - same level, same z.</summary>
    private void MarkSeen(Vector3 pos)
    {
        List<LevelPoint> points = PathPoints();
        if (points == null)
        {
            return;
        }
        foreach (LevelPoint p in points)
        {
            if (p == null)
            {
                continue;
            }
            var at = p.transform.position;
            // Near means within 8 m horizontally and 4 m vertically.
            if (Planar(at, pos) < 8f && Mathf.Abs(at.y - pos.y) < 4f)
            {
                _seen[p] = Time.time;
            }
        }
    }

    /// <summary>
    /// The roam: a dozen random path points, least-recently-seen and far away first,
    /// with some randomness between equals.
    /// </summary>
    private bool PickMapPoint(Vector3 pos)
    {
        List<LevelPoint> points = PathPoints();
        if (points == null)
        {
            return false;
        }
        Vector3 best = Vector3.zero;
        float bestScore = float.MinValue;
        var found = false;
        for (int i = 0; i < 12; i++)
        {
            LevelPoint p = points[Random.Range(0, points.Count)];
            // Points closer than 10 m are skipped.
            if (p == null || Planar(p.transform.position, pos) < 10f)
            {
                continue;
            }
            // Score in seconds since seen (900 for never-seen points), plus 1.2 per metre of
            // distance up to 70 m, plus up to 60 random. Example: unseen and 30 m away scores 900
            // + 36 + random.
            float since = _seen.TryGetValue(p, out float seen) ? Time.time - seen : 900f;
            float score = Mathf.Min(since, 900f)
                        + Mathf.Min(Planar(p.transform.position, pos), 70f) * 1.2f
                        + Random.value * 60f;
            // Only points on the navmesh within 3 m and reachable by a complete path can win.
            if (score <= bestScore || !Snap(p.transform.position, 3f, out Vector3 at))
            {
                continue;
            }
            if (!NavMesh.CalculatePath(pos, at, NavMesh.AllAreas, _navPath) || _navPath.status != NavMeshPathStatus.PathComplete)
            {
                continue;
            }
            bestScore = score;
            best = at;
            found = true;
        }
        if (!found)
        {
            return false;
        }
        _roamSpot = null;
        Arrive(best);
        return true;
    }

    /// <summary>
    /// 30% of the time tries an interest spot within 25 m, not the one just visited, standing 1.6 m
    /// back (kinds 2 and 3) or 2.2 m back. Then a map point, then up to 8 random points 12–50 m
    /// away with complete paths.
    /// </summary>
    private bool PickRoam(Vector3 pos)
    {
        Transform owner = Owner != null ? Owner.transform : null;
        // The spot just visited is kept out of this pick.
        Interests.Spot last = _roamSpot;
        _roamSpot = null;
        if (Random.value < 0.3f)
        {
            Interests.Spot spot = Interests.Pick(pos, 25f, false, transform, owner, last);
            if (spot != null)
            {
                float away = spot.Kind == 2 || spot.Kind == 3 ? 1.6f : 2.2f;
                Vector3 dir = Planar3(pos - spot.Pos);
                dir = dir.sqrMagnitude < 0.01f ? Vector3.forward : dir.normalized;
                if (Snap(spot.Pos + dir * away, 2f, out Vector3 at)
                    && NavMesh.CalculatePath(pos, at, NavMesh.AllAreas, _navPath) && _navPath.status == NavMeshPathStatus.PathComplete)
                {
                    _roamSpot = spot;
                    Arrive(at);
                    return true;
                }
            }
        }
        if (PickMapPoint(pos))
        {
            return true;
        }
        for (int i = 0; i < 8; i++)
        {
            float ang = Random.value * Mathf.PI * 2f;
            if (Snap(pos + new Vector3(Mathf.Cos(ang), 0f, Mathf.Sin(ang)) * Random.Range(12f, 50f), 3f, out Vector3 farSpot)
                && NavMesh.CalculatePath(pos, farSpot, NavMesh.AllAreas, _navPath) && _navPath.status == NavMeshPathStatus.PathComplete)
            {
                Arrive(farSpot);
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Starts a roam leg. The timeout is 25 s plus distance over 1.4 m/s; example: 28 m gives 45 s.
    /// One leg in five runs at 1.8× speed, the rest at 0.8–1.1×.
    /// </summary>
    private void Arrive(Vector3 target)
    {
        _roamTarget = target;
        Plugin.Log.LogInfo($"Pet roam: going to {target:0.0} ({Mathf.RoundToInt(Planar(target, transform.position))} m)");
        _hasRoam = true;
        _roamFor = 0f;
        _roamTimeout = 25f + Planar(target, transform.position) / 1.4f;
        _roamFace = null;
        _roamReact = false;
        _roamSpeed = Random.value < 0.2f ? 1.8f : Random.Range(0.8f, 1.1f);
    }

    private static Vector3 Planar3(Vector3 v) { v.y = 0f; return v; }

    /// <summary>
    /// While heading out it marks path points seen every 1.5 s and ends the leg on arrival within
    /// 0.9 m or on timeout. Then it waits 3.5–7 s at a spot (1.5–5 s elsewhere), facing the spot,
    /// and 60% of the time reacts once at 2.5 s left. A failed pick retries after 3 s.
    /// </summary>
    private void RoamStep(float dt, Vector3 pos, out Vector3? dest, out Vector3? face, out float speed)
    {
        dest = null;
        face = null;
        speed = 0f;
        if (_hasRoam)
        {
            _roamFor += dt;
            if (Time.time > _markAt)
            {
                _markAt = Time.time + 1.5f;
                MarkSeen(pos);
            }
            if (Planar(_roamTarget, pos) < 0.9f || _roamFor > _roamTimeout)
            {
                _hasRoam = false;
                _roamStuck = 0;
                _roamWait = _roamSpot != null ? Random.Range(3.5f, 7f) : Random.Range(1.5f, 5f);
                _roamFace = _roamSpot != null && _roamSpot.Alive ? _roamSpot.Pos : (Vector3?)null;
                if (Random.value < 0.25f)
                {
                    Jump(0.55f);
                }
            }
        }
        if (!_hasRoam)
        {
            _roamWait -= dt;
            face = _roamFace;
            if (!_roamReact && _roamSpot != null && _roamWait < 2.5f)
            {
                _roamReact = true;
                if (Random.value < 0.6f)
                {
                    Brain?.OnStared(_roamSpot.Kind);
                }
            }
            if (_roamWait <= 0f && !PickRoam(pos))
            {
                _roamWait = 3f;
            }
        }
        if (_hasRoam)
        {
            dest = _roamTarget;
            speed = WalkSpeed * _roamSpeed;
        }
    }

    /// <summary>
    /// The body capsule for sweeps: radius max(0.08, 0.2125) = 0.2125, bottom centre about 0.44 m
    /// up and top centre about 0.69 m up, so low steps under the capsule do not block.
    /// </summary>
    private void CapsuleAt(Vector3 pos, out Vector3 p1, out Vector3 p2, out float r)
    {
        float bodyH = 1.8f * BodyScale;
        r = Mathf.Max(0.08f, ClearRadius * 0.85f);
        p1 = pos + Vector3.up * (bodyH * 0.25f + r);
        p2 = pos + Vector3.up * Mathf.Max(bodyH * 0.25f + r, bodyH - r);
    }

    /// <summary>
    /// Solid unless it is a trigger, under CarryIgnore, or part of a player, controller, cart or
    /// door.
    /// </summary>
    private static bool SolidCollider(Collider c)
    {
        if (c == null || c.isTrigger)
        {
            return false;
        }
        if (CarryIgnore != null && c.transform.IsChildOf(CarryIgnore))
        {
            return false;
        }
        return c.GetComponentInParent<PlayerAvatar>() == null
            && c.GetComponentInParent<PlayerController>() == null
            && c.GetComponentInParent<PhysGrabCart>() == null
            && c.GetComponentInParent<PhysGrabHinge>() == null;
    }

    /// <summary>
    /// Nearest blocking hit along the sweep. Hits at zero distance are left to OverlapPush, and
    /// surfaces facing upward (normal y over 0.55) are left to the ground code so slopes do not
    /// block.
    /// </summary>
    private bool SweepHit(Vector3 pos, Vector3 dir, float len, out float dist, out Vector3 normal)
    {
        dist = len;
        normal = Vector3.zero;
        CapsuleAt(pos, out Vector3 p1, out Vector3 p2, out float r);
        int count = Physics.CapsuleCastNonAlloc(p1, p2, r, dir, _sweepHits, len + 0.03f, SweepMask, QueryTriggerInteraction.Ignore);
        var any = false;
        for (int i = 0; i < count; i++)
        {
            RaycastHit hit = _sweepHits[i];
            if (hit.distance <= 1e-4f || hit.normal.y > 0.55f || !SolidCollider(hit.collider))
            {
                continue;
            }
            if (hit.distance < dist || !any)
            {
                dist = hit.distance;
                normal = hit.normal;
                any = true;
            }
        }
        return any;
    }

    /// <summary>Move by a capsule sweep, sliding along what it hits, twice at most.</summary>
    private Vector3 SweepMove(Vector3 pos, Vector3 move)
    {
        Vector3 result = Vector3.zero;
        for (var i = 0; i < 2; i++)
        {
            float len = move.magnitude;
            if (len < 1e-4f)
            {
                break;
            }
            var dir = move / len;
            if (!SweepHit(pos + result, dir, len, out float dist, out Vector3 normal))
            {
                result += move;
                break;
            }
            // Stops 3 cm short of the hit.
            float step = Mathf.Clamp(dist - 0.03f, 0f, len);
            result += dir * step;
            normal.y = 0f;
            if (normal.sqrMagnitude < 1e-4f)
            {
                break;
            }
            // The rest of the step slides along the wall, reduced to 90%.
            move = Vector3.ProjectOnPlane(dir * (len - step), normal.normalized) * 0.9f;
        }
        return result;
    }

    /// <summary>
    /// Sums the horizontal push-out from every solid collider overlapping the body capsule, each
    /// limited to 30 cm, using the walker collider's real pose.
    /// </summary>
    private Vector3 OverlapPush()
    {
        if (_cap == null && _collider != null)
        {
            _cap = _collider.GetComponent<CapsuleCollider>();
        }
        if (_cap == null)
        {
            return Vector3.zero;
        }
        CapsuleAt(transform.position, out Vector3 p1, out Vector3 p2, out float r);
        int count = Physics.OverlapCapsuleNonAlloc(p1, p2, r, _overlaps, SweepMask, QueryTriggerInteraction.Ignore);
        var extra = Vector3.zero;
        for (int i = 0; i < count; i++)
        {
            Collider col = _overlaps[i];
            if (!SolidCollider(col))
            {
                continue;
            }
            if (Physics.ComputePenetration(_cap, _collider.position, _collider.rotation,
                col, col.transform.position, col.transform.rotation, out Vector3 dir, out float dist))
            {
                dir.y = 0f;
                if (dir.sqrMagnitude > 1e-4f)
                {
                    extra += dir.normalized * Mathf.Min(dist, 0.3f);
                }
            }
        }
        return extra;
    }
}
