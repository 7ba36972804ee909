// Stand-in for the game's directors and managers (GameDirector, RunManager, RoundDirector, StatsManager, ShopManager, ...).
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.Localization;

public class GameDirector : MonoBehaviour
{
    public enum gameState
    {
        Load,
        Start,
        Main,
        Outro,
        End,
        EndWait,
        Death
    }

    public static GameDirector instance;

    public gameState currentState = gameState.Main;
    public List<PlayerAvatar> PlayerList = new List<PlayerAvatar>();

    private void Awake()
    {
        instance = this;
    }
}

public class RunManager : MonoBehaviour
{
    public static RunManager instance;

    public Level levelCurrent;
    public Level levelMainMenu;
    public Level levelLobbyMenu;
    public Level levelLobby;
    public Level levelShop;
    public Level levelTutorial;
    public Level levelArena;
    public int levelsCompleted;

    private void Awake()
    {
        instance = this;
    }
}

public class RoundDirector : MonoBehaviour
{
    public static RoundDirector instance;

    public int currentHaul;
    public int haulGoal;
    public int extractionPoints;
    public int extractionPointsCompleted;
    public bool extractionPointsFetched;
    public bool extractionPointActive;
    public bool allExtractionPointsCompleted;
    public List<GameObject> extractionPointList = new List<GameObject>();

    private void Awake()
    {
        instance = this;
    }

    private void Update()
    {
        Recount();
    }

    /// <summary>Recomputes the totals from the extraction points in the list.</summary>
    public void Recount()
    {
        extractionPointList.RemoveAll(g => g == null);
        int count = 0;
        int done = 0;
        ExtractionPoint active = null;
        foreach (GameObject go in extractionPointList)
        {
            ExtractionPoint p = go.GetComponent<ExtractionPoint>();
            if (p == null)
            {
                continue;
            }
            count++;
            if (p.currentState == ExtractionPoint.State.Complete)
            {
                done++;
            }
            else if (p.IsActive)
            {
                active = p;
            }
        }
        extractionPoints = count;
        extractionPointsCompleted = done;
        extractionPointsFetched = count > 0;
        extractionPointActive = active != null;
        allExtractionPointsCompleted = count > 0 && done == count;
        currentHaul = active != null ? active.haulCurrent : 0;
        if (active != null && active.haulGoal > 0)
        {
            haulGoal = active.haulGoal;
        }
    }
}

public class StatsManager : MonoBehaviour
{
    public static StatsManager instance;

    public Dictionary<string, int> runStats = new Dictionary<string, int> { { "level", 0 }, { "currency", 0 }, { "lives", 3 } };
    public Dictionary<string, int> playerHealth = new Dictionary<string, int>();
    public Dictionary<string, int> playerUpgradeHealth = new Dictionary<string, int>();
    public Dictionary<string, int> playerUpgradeStamina = new Dictionary<string, int>();
    public Dictionary<string, int> playerUpgradeExtraJump = new Dictionary<string, int>();
    public Dictionary<string, int> playerUpgradeLaunch = new Dictionary<string, int>();
    public Dictionary<string, int> playerUpgradeMapPlayerCount = new Dictionary<string, int>();
    public Dictionary<string, int> playerUpgradeSpeed = new Dictionary<string, int>();
    public Dictionary<string, int> playerUpgradeStrength = new Dictionary<string, int>();
    public Dictionary<string, int> playerUpgradeRange = new Dictionary<string, int>();
    public Dictionary<string, int> playerUpgradeThrow = new Dictionary<string, int>();

    private void Awake()
    {
        instance = this;
    }

    /// <summary>Extra maximum health from the player's health upgrades (20 per tier).</summary>
    public int GetPlayerMaxHealth(string _steamID)
    {
        int tier;
        return _steamID != null && playerUpgradeHealth.TryGetValue(_steamID, out tier) ? tier * 20 : 0;
    }

    /// <summary>The upgrade dictionary for a kind name (speed, jump, stamina, health, strength, range, throw, launch, map).</summary>
    public Dictionary<string, int> UpgradeDictionary(string kind)
    {
        switch ((kind ?? "").ToLowerInvariant())
        {
            case "speed": return playerUpgradeSpeed;
            case "jump":
            case "extrajump": return playerUpgradeExtraJump;
            case "stamina": return playerUpgradeStamina;
            case "health": return playerUpgradeHealth;
            case "strength": return playerUpgradeStrength;
            case "range": return playerUpgradeRange;
            case "throw": return playerUpgradeThrow;
            case "launch": return playerUpgradeLaunch;
            case "map": return playerUpgradeMapPlayerCount;
            default: return null;
        }
    }

    /// <summary>Adds one tier of an upgrade to a player; a health tier also raises that player's maximum health by 20.</summary>
    public int PlayerUpgrade(string kind, string _steamID)
    {
        Dictionary<string, int> d = UpgradeDictionary(kind);
        if (d == null || string.IsNullOrEmpty(_steamID))
        {
            return -1;
        }
        int tier;
        d.TryGetValue(_steamID, out tier);
        d[_steamID] = ++tier;
        if (d == playerUpgradeHealth && GameDirector.instance != null)
        {
            foreach (PlayerAvatar p in GameDirector.instance.PlayerList)
            {
                if (p != null && p.steamID == _steamID && p.playerHealth != null)
                {
                    p.playerHealth.maxHealth += 20;
                    p.playerHealth.health += 20;
                }
            }
        }
        return tier;
    }
}

public class ShopManager : MonoBehaviour
{
    public static ShopManager instance;

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }
}

public class ChatManager : MonoBehaviour
{
    public static ChatManager instance;

    public bool chatActive;

    private void Awake()
    {
        instance = this;
    }

    /// <summary>Delivers a chat line from a player.</summary>
    public void MessageReceived(PlayerAvatar from, string message)
    {
        Debug.Log("[chat] " + (from != null ? from.playerName : "?") + ": " + message);
    }
}

public enum InputKey
{
    Jump,
    Movement,
    Crouch,
    Tumble,
    Sprint,
    MouseInput,
    Interact,
    Grab,
    Rotate,
    Map,
    Inventory1,
    Inventory2,
    Inventory3,
    Menu,
    Back,
    Confirm,
    Chat,
    Push,
    Pull,
    Middle,
    ToggleMute,
    PushToTalk
}

public class InputManager : MonoBehaviour
{
    public static InputManager instance;

    /// <summary>Seconds left during which aiming or all controls (except the listed keys) are off.</summary>
    public float disableAimingTimer;
    public float disableControlsTimer;
    public List<InputKey> enabledKeys = new List<InputKey>();

    /// <summary>Scroll input: positive pushes away, negative pulls in.</summary>
    public float pullAndPush;

    private void Awake()
    {
        instance = this;
    }

    private void Update()
    {
        float dt = Time.deltaTime;
        disableAimingTimer = Mathf.Max(0f, disableAimingTimer - dt);
        disableControlsTimer = Mathf.Max(0f, disableControlsTimer - dt);
    }

    /// <summary>
    /// This stub ignores the time and does nothing, while the game's InputManager keeps player
    /// movement disabled for that many seconds.
    /// </summary>
    public void DisableMovement(float time = 0.1f)
    {
    }

    public void DisableAiming(float time = 0.1f)
    {
        disableAimingTimer = Mathf.Max(disableAimingTimer, time);
    }

    public void DisableControlsExcept(float time, List<InputKey> exceptKeys)
    {
        disableControlsTimer = Mathf.Max(disableControlsTimer, time);
        enabledKeys = exceptKeys != null ? new List<InputKey>(exceptKeys) : new List<InputKey>();
    }

    public bool KeyEnabled(InputKey key)
    {
        return disableControlsTimer <= 0f || enabledKeys.Contains(key);
    }

    public float KeyPullAndPush()
    {
        float v = pullAndPush != 0f ? pullAndPush : Input.mouseScrollDelta.y;
        return KeyEnabled(InputKey.Push) ? v : 0f;
    }

    /// <summary>The engine key bound to a game input.</summary>
    public static KeyCode KeyOf(InputKey key)
    {
        switch (key)
        {
            case InputKey.Interact: return KeyCode.E;
            case InputKey.Grab: return KeyCode.Mouse0;
            case InputKey.Rotate: return KeyCode.Mouse1;
            case InputKey.Middle: return KeyCode.Mouse2;
            case InputKey.Jump: return KeyCode.Space;
            case InputKey.Crouch: return KeyCode.LeftControl;
            case InputKey.Tumble: return KeyCode.Q;
            case InputKey.Sprint: return KeyCode.LeftShift;
            case InputKey.Map: return KeyCode.Tab;
            case InputKey.Inventory1: return KeyCode.Alpha1;
            case InputKey.Inventory2: return KeyCode.Alpha2;
            case InputKey.Inventory3: return KeyCode.Alpha3;
            case InputKey.Menu: return KeyCode.Escape;
            case InputKey.Back: return KeyCode.Escape;
            case InputKey.Confirm: return KeyCode.Return;
            case InputKey.Chat: return KeyCode.T;
            case InputKey.ToggleMute: return KeyCode.M;
            case InputKey.PushToTalk: return KeyCode.V;
            default: return KeyCode.None;
        }
    }
}

public class CursorManager : MonoBehaviour
{
    public static CursorManager instance;

    private void Awake()
    {
        instance = this;
    }

    /// <summary>
    /// This stub ignores _time and does nothing, while the game's CursorManager unlocks the cursor
    /// for that many seconds.
    /// </summary>
    public void Unlock(float _time)
    {
    }
}

public class GameplayManager : MonoBehaviour
{
    public static GameplayManager instance;

    public float aimSensitivity = 35f;

    private void Awake()
    {
        instance = this;
    }
}

public class AssetManager : MonoBehaviour
{
    public static AssetManager instance;

    public AnimationCurve animationCurveImpact;

    private void Awake()
    {
        instance = this;
    }
}

public class AudioManager : MonoBehaviour
{
    public static AudioManager instance;

    public AudioMixerGroup TTSSoundGroup;

    private void Awake()
    {
        instance = this;
    }
}

public class EnvironmentDirector : MonoBehaviour
{
    public static EnvironmentDirector Instance;

    public bool AmbientLightOverrideShopFlashlight;

    private void Awake()
    {
        Instance = this;
    }
}

public class LocaleAsset : ScriptableObject
{
    public Locale LocaleReference;
}

public class LocalizationManager : MonoBehaviour
{
    public static LocalizationManager instance;

    public Dictionary<string, LocaleAsset> Locales = new Dictionary<string, LocaleAsset>();
    /// <summary>The game's language code (SemiFunc.LocaleGetCode).</summary>
    public string currentLocaleCode = "en";

    private void Awake()
    {
        instance = this;
    }
}
