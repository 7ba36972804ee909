// Stand-in for the game's level, run queries and level objects (SemiFunc, Level, LevelGenerator, LevelPoint, ExtractionPoint, HurtCollider, TruckSafetySpawnPoint).
using System.Collections.Generic;
using System.Globalization;
using Photon.Pun;
using UnityEngine;
using UnityEngine.Localization;

public class Level : ScriptableObject
{
    public string NarrativeName = "";
    public LocalizedAsset NarrativeNameLocalized;
}

public static class SemiFunc
{
    public enum itemType
    {
        drone,
        orb,
        cart,
        item_upgrade,
        player_upgrade,
        power_crystal,
        grenade,
        melee,
        healthPack,
        gun,
        tracker,
        mine,
        pocket_cart,
        tool
    }

    public enum CosmeticType
    {
        Hat,
        Face,
        Eyes,
        Neck,
        Body,
        ArmLeft,
        ArmRight,
        Legs,
        Back
    }

    // --- level kinds, from RunManager.levelCurrent ---

    private static Level Current => RunManager.instance != null ? RunManager.instance.levelCurrent : null;

    private static bool Is(Level l)
    {
        Level c = Current;
        return c != null && l != null && c == l;
    }

    public static bool MenuLevel()
    {
        RunManager rm = RunManager.instance;
        return rm != null && (Is(rm.levelMainMenu) || Is(rm.levelLobbyMenu));
    }

    public static bool RunIsLobby()
    {
        return RunManager.instance != null && Is(RunManager.instance.levelLobby);
    }

    public static bool RunIsShop()
    {
        return RunManager.instance != null && Is(RunManager.instance.levelShop);
    }

    public static bool RunIsTutorial()
    {
        return RunManager.instance != null && Is(RunManager.instance.levelTutorial);
    }

    public static bool RunIsArena()
    {
        return RunManager.instance != null && Is(RunManager.instance.levelArena);
    }

    /// <summary>A playable level: any current level that is not a menu, the lobby, the shop, the tutorial or the arena.</summary>
    public static bool RunIsLevel()
    {
        RunManager rm = RunManager.instance;
        if (rm == null || rm.levelCurrent == null)
        {
            return false;
        }
        return !MenuLevel() && !RunIsLobby() && !RunIsShop() && !RunIsTutorial() && !RunIsArena();
    }

    public static int RunGetLevelsCompleted()
    {
        return RunManager.instance != null ? RunManager.instance.levelsCompleted : 0;
    }

    // --- network ---

    public static bool IsMultiplayer()
    {
        return PhotonNetwork.InRoom && !PhotonNetwork.OfflineMode;
    }

    public static bool IsMasterClient()
    {
        return IsMultiplayer() && PhotonNetwork.IsMasterClient;
    }

    // --- players ---

    public static List<PlayerAvatar> PlayerGetList()
    {
        return GameDirector.instance != null ? GameDirector.instance.PlayerList : new List<PlayerAvatar>();
    }

    public static PlayerAvatar PlayerAvatarLocal()
    {
        foreach (PlayerAvatar p in PlayerGetList())
        {
            if (p != null && p.isLocal)
            {
                return p;
            }
        }
        return null;
    }

    // --- stats and text ---

    public static int StatGetRunCurrency()
    {
        int v;
        return StatsManager.instance != null && StatsManager.instance.runStats.TryGetValue("currency", out v) ? v : 0;
    }

    public static string DollarGetString(int value)
    {
        return value.ToString("#,0", CultureInfo.InvariantCulture);
    }

    public static string LocaleGetCode()
    {
        LocalizationManager m = LocalizationManager.instance;
        return m != null && !string.IsNullOrEmpty(m.currentLocaleCode) ? m.currentLocaleCode : "en";
    }

    // --- input ---

    public static bool InputDown(InputKey key)
    {
        return KeyAllowed(key) && Input.GetKeyDown(InputManager.KeyOf(key));
    }

    public static bool InputHold(InputKey key)
    {
        return KeyAllowed(key) && Input.GetKey(InputManager.KeyOf(key));
    }

    public static float InputMouseX()
    {
        InputManager im = InputManager.instance;
        return im != null && im.disableAimingTimer > 0f ? 0f : MouseDelta().x;
    }

    public static float InputMouseY()
    {
        InputManager im = InputManager.instance;
        return im != null && im.disableAimingTimer > 0f ? 0f : MouseDelta().y;
    }

    private static int _mouseFrame = -1;
    private static Vector3 _mouseLast, _mouseBefore;

    /// <summary>Mouse movement since the previous frame (the axis input when the engine gives one), scaled like the game's mouse axes.</summary>
    private static Vector2 MouseDelta()
    {
        float ax = Input.GetAxis("Mouse X"), ay = Input.GetAxis("Mouse Y");
        if (ax != 0f || ay != 0f)
        {
            return new Vector2(ax, ay);
        }
        if (_mouseFrame != Time.frameCount)
        {
            _mouseBefore = _mouseFrame == Time.frameCount - 1 ? _mouseLast : Input.mousePosition;
            _mouseLast = Input.mousePosition;
            _mouseFrame = Time.frameCount;
        }
        Vector3 d = _mouseLast - _mouseBefore;
        return new Vector2(d.x * 0.1f, d.y * 0.1f);
    }

    private static bool KeyAllowed(InputKey key)
    {
        InputManager im = InputManager.instance;
        return im == null || im.KeyEnabled(key);
    }

    // --- springs and directions ---

    /// <summary>A damped spring on a float: moves lastPosition toward the target.</summary>
    public static float SpringFloatGet(SpringFloat _attributes, float _targetFloat, float _deltaTime = -1f)
    {
        if (_attributes == null)
        {
            return _targetFloat;
        }
        float dt = _deltaTime < 0f ? Time.deltaTime : _deltaTime;
        float k = _attributes.speed * _attributes.speed;
        float c = 2f * _attributes.damping * _attributes.speed;
        int steps = Mathf.Max(1, Mathf.CeilToInt(dt / 0.01f));
        float h = dt / steps;
        for (int i = 0; i < steps; i++)
        {
            float accel = k * (_targetFloat - _attributes.lastPosition) - c * _attributes.springVelocity;
            _attributes.springVelocity += accel * h;
            _attributes.lastPosition += _attributes.springVelocity * h;
        }
        if (_attributes.clamp)
        {
            _attributes.lastPosition = Mathf.Clamp(_attributes.lastPosition, _attributes.min, _attributes.max);
        }
        return _attributes.lastPosition;
    }

    /// <summary>A damped spring on a rotation: turns lastRotation toward the target.</summary>
    public static Quaternion SpringQuaternionGet(SpringQuaternion _attributes, Quaternion _targetRotation, float _deltaTime = -1f)
    {
        if (_attributes == null)
        {
            return _targetRotation;
        }
        float dt = _deltaTime < 0f ? Time.deltaTime : _deltaTime;
        if (!_attributes.setup || IsZero(_attributes.lastRotation))
        {
            _attributes.setup = true;
            _attributes.lastRotation = _targetRotation;
            _attributes.springVelocity = Vector3.zero;
            return _targetRotation;
        }
        float k = _attributes.speed * _attributes.speed;
        float c = 2f * _attributes.damping * _attributes.speed;
        int steps = Mathf.Max(1, Mathf.CeilToInt(dt / 0.01f));
        float h = dt / steps;
        for (int i = 0; i < steps; i++)
        {
            Quaternion delta = _targetRotation * Quaternion.Inverse(_attributes.lastRotation);
            float angle;
            Vector3 axis;
            delta.ToAngleAxis(out angle, out axis);
            if (angle > 180f)
            {
                angle -= 360f;
            }
            Vector3 error = float.IsNaN(axis.x) ? Vector3.zero : axis * (angle * Mathf.Deg2Rad);
            Vector3 accel = error * k - _attributes.springVelocity * c;
            _attributes.springVelocity += accel * h;
            float turn = _attributes.springVelocity.magnitude * h;
            if (turn > 1e-7f)
            {
                Quaternion step = Quaternion.AngleAxis(turn * Mathf.Rad2Deg, _attributes.springVelocity.normalized);
                _attributes.lastRotation = Normalize(step * _attributes.lastRotation);
            }
        }
        return _attributes.lastRotation;
    }

    /// <summary>Limits a direction to at most maxAngle degrees from a reference direction, keeping its length.</summary>
    public static Vector3 ClampDirection(Vector3 _direction, Vector3 _referenceDirection, float _maxAngle)
    {
        float angle = Vector3.Angle(_referenceDirection, _direction);
        if (angle <= _maxAngle || angle < 1e-4f)
        {
            return _direction;
        }
        Quaternion full = Quaternion.FromToRotation(_referenceDirection, _direction);
        Quaternion part = Quaternion.Slerp(Quaternion.identity, full, _maxAngle / angle);
        return (part * _referenceDirection.normalized) * _direction.magnitude;
    }

    private static bool IsZero(Quaternion q)
    {
        return q.x == 0f && q.y == 0f && q.z == 0f && q.w == 0f;
    }

    private static Quaternion Normalize(Quaternion q)
    {
        float m = Mathf.Sqrt(q.x * q.x + q.y * q.y + q.z * q.z + q.w * q.w);
        return m > 0f ? new Quaternion(q.x / m, q.y / m, q.z / m, q.w / m) : Quaternion.identity;
    }
}

public class SpringFloat
{
    public float damping = 0.5f;
    public float speed = 10f;
    public bool clamp;
    public float min;
    public float max = 1f;
    public float lastPosition;
    public float springVelocity;
}

public class SpringQuaternion
{
    public float damping = 0.5f;
    public float speed = 10f;
    public bool setup;
    public Quaternion lastRotation;
    public Vector3 springVelocity;
}

public class LevelGenerator : MonoBehaviour
{
    public static LevelGenerator Instance;

    public List<LevelPoint> LevelPathPoints = new List<LevelPoint>();

    private void Awake()
    {
        Instance = this;
    }
}

public class LevelPoint : MonoBehaviour
{
}

public class TruckSafetySpawnPoint : MonoBehaviour
{
    public static TruckSafetySpawnPoint instance;

    private void Awake()
    {
        instance = this;
    }
}

/// <summary>An extraction point: counts the value of the loot inside its area while it is taking deliveries.</summary>
public class ExtractionPoint : MonoBehaviour
{
    public enum State
    {
        Idle,
        PercentageDone,
        FinishedCountdownStarting,
        FinishedCountdown,
        Complete
    }

    public State currentState = State.Idle;
    public GameObject extractionArea;
    public int haulGoal;
    public int haulCurrent;
    /// <summary>Half size of the area on the ground (x, z) around extractionArea.</summary>
    public Vector3 areaHalfSize = new Vector3(1.5f, 2f, 1.5f);

    public bool IsActive =>
        currentState == State.PercentageDone || currentState == State.FinishedCountdownStarting || currentState == State.FinishedCountdown;

    public void StateSet(State newState)
    {
        currentState = newState;
        if (RoundDirector.instance != null)
        {
            RoundDirector.instance.Recount();
        }
    }

    private void Update()
    {
        if (!IsActive)
        {
            return;
        }
        haulCurrent = 0;
        Transform area = extractionArea != null ? extractionArea.transform : transform;
        foreach (ValuableObject v in FindObjectsByType<ValuableObject>(FindObjectsSortMode.None))
        {
            if (v == null)
            {
                continue;
            }
            Vector3 d = v.transform.position - area.position;
            if (Mathf.Abs(d.x) <= areaHalfSize.x && Mathf.Abs(d.z) <= areaHalfSize.z && Mathf.Abs(d.y) <= areaHalfSize.y)
            {
                haulCurrent += Mathf.RoundToInt(v.dollarValueCurrent);
            }
        }
    }
}

/// <summary>A hurting volume (hazard, enemy attack or death pit): damages the players standing in its collider.</summary>
public class HurtCollider : MonoBehaviour
{
    public bool deathPit;
    public bool playerLogic = true;
    public bool detectionOnly;
    public bool playerKill;
    public int playerDamage = 10;
    public float playerDamageCooldown = 0.25f;
    public Enemy enemyHost;

    private readonly Dictionary<PlayerAvatar, float> _cool = new Dictionary<PlayerAvatar, float>();

    private void Update()
    {
        if (!playerLogic || detectionOnly || (!playerKill && playerDamage <= 0))
        {
            return;
        }
        Collider col = GetComponent<Collider>();
        if (col == null || !col.enabled)
        {
            return;
        }
        Bounds b = col.bounds;
        foreach (PlayerAvatar p in SemiFunc.PlayerGetList())
        {
            if (p == null || p.deadSet || p.playerHealth == null)
            {
                continue;
            }
            Vector3 feet = p.transform.position;
            if (!b.Contains(feet) && !b.Contains(feet + Vector3.up * 0.9f))
            {
                continue;
            }
            float until;
            if (_cool.TryGetValue(p, out until) && Time.time < until)
            {
                continue;
            }
            _cool[p] = Time.time + Mathf.Max(0.1f, playerDamageCooldown);
            if (playerKill || deathPit)
            {
                p.playerHealth.Hurt(p.playerHealth.health, false);
            }
            else
            {
                p.playerHealth.Hurt(playerDamage, false);
            }
        }
    }
}
