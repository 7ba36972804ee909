// Stand-in for the game's player classes (PlayerAvatar, PlayerHealth, PlayerAvatarVisuals, PlayerExpression, PlayerCosmetics, PhysGrabber, ...).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

public class PlayerAvatar : MonoBehaviour
{
    /// <summary>The local player's avatar.</summary>
    public static PlayerAvatar instance;

    public bool isLocal;
    public string playerName = "Player";
    public string steamID = "";
    public bool deadSet;
    public bool isDisabled;

    public PhotonView photonView;
    public PlayerHealth playerHealth;
    public PhysGrabber physGrabber;
    public PlayerTumble tumble;
    public PlayerDeathHead playerDeathHead;
    public PlayerAvatarVisuals playerAvatarVisuals;
    public PlayerCosmetics playerCosmetics;
    public FlashlightController flashlightController;
    public Transform playerTransform;
    /// <summary>The voice that speaks this player's chat lines (may be null).</summary>
    public TTSVoice voice;

    private void Awake()
    {
        Wire();
    }

    /// <summary>Fills the part references from the components on this object and its children.</summary>
    public void Wire()
    {
        if (photonView == null) photonView = GetComponent<PhotonView>();
        if (playerHealth == null) playerHealth = GetComponentInChildren<PlayerHealth>(true);
        if (physGrabber == null) physGrabber = GetComponentInChildren<PhysGrabber>(true);
        if (tumble == null) tumble = GetComponentInChildren<PlayerTumble>(true);
        if (playerAvatarVisuals == null) playerAvatarVisuals = GetComponentInChildren<PlayerAvatarVisuals>(true);
        if (playerCosmetics == null) playerCosmetics = GetComponentInChildren<PlayerCosmetics>(true);
        if (flashlightController == null) flashlightController = GetComponentInChildren<FlashlightController>(true);
        if (voice == null) voice = GetComponentInChildren<TTSVoice>(true);
        if (playerTransform == null) playerTransform = transform;
        if (playerHealth != null) playerHealth.playerAvatar = this;
        if (physGrabber != null) physGrabber.playerAvatar = this;
        if (playerAvatarVisuals != null) playerAvatarVisuals.playerAvatar = this;
        if (isLocal) instance = this;
    }

    /// <summary>Sends a chat line: it reaches the chat and this player's voice speaks it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ChatMessageSend(string _message, string localeCode)
    {
        if (string.IsNullOrWhiteSpace(_message))
        {
            return;
        }
        if (ChatManager.instance != null)
        {
            ChatManager.instance.MessageReceived(this, _message);
        }
        if (voice != null && !deadSet)
        {
            voice.TTSSpeakNow(_message, false, localeCode);
        }
    }

    /// <summary>The player dies: marked dead and disabled, the death head is left where the body was.</summary>
    public void PlayerDeath(int enemyIndex)
    {
        if (deadSet)
        {
            return;
        }
        deadSet = true;
        isDisabled = true;
        if (playerHealth != null)
        {
            playerHealth.health = 0;
        }
        if (physGrabber != null)
        {
            physGrabber.ReleaseObject();
        }
        if (playerDeathHead != null)
        {
            playerDeathHead.transform.position = transform.position + Vector3.up * 0.3f;
            playerDeathHead.gameObject.SetActive(true);
        }
    }

    /// <summary>Brings a dead player back with a quarter of the maximum health.</summary>
    public void Revive(bool _revivedByTruck = false)
    {
        if (!deadSet && !isDisabled)
        {
            return;
        }
        Vector3 at = playerDeathHead != null ? playerDeathHead.transform.position : transform.position;
        deadSet = false;
        isDisabled = false;
        transform.position = new Vector3(at.x, transform.position.y, at.z);
        if (playerHealth != null)
        {
            playerHealth.health = _revivedByTruck ? playerHealth.maxHealth : Mathf.Max(1, playerHealth.maxHealth / 4);
        }
        if (playerDeathHead != null)
        {
            playerDeathHead.gameObject.SetActive(false);
        }
    }

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
        if (GameDirector.instance != null)
        {
            GameDirector.instance.PlayerList.Remove(this);
        }
    }
}

public class PlayerHealth : MonoBehaviour
{
    public int health = 100;
    public int maxHealth = 100;
    public PlayerAvatar playerAvatar;
    public float invincibleTimer;

    private void Update()
    {
        invincibleTimer = Mathf.Max(0f, invincibleTimer - Time.deltaTime);
    }

    /// <summary>Takes damage; at zero health the player dies.</summary>
    public void Hurt(int damage, bool savingGrace, int enemyIndex = -1)
    {
        if (damage <= 0 || invincibleTimer > 0f || Dead)
        {
            return;
        }
        if (savingGrace && health > 5 && damage >= health)
        {
            damage = health - 1;
        }
        health = Mathf.Max(0, health - damage);
        if (health <= 0 && playerAvatar != null)
        {
            playerAvatar.PlayerDeath(enemyIndex);
        }
    }

    /// <summary>Heals this player by another's hand, up to the maximum; no effect on a dead player.</summary>
    public void HealOther(int healAmount, bool effect)
    {
        Heal(healAmount, effect);
    }

    public void Heal(int healAmount, bool effect = true)
    {
        if (healAmount <= 0 || Dead)
        {
            return;
        }
        health = Mathf.Min(maxHealth, health + healAmount);
    }

    private bool Dead => playerAvatar != null ? playerAvatar.deadSet : health <= 0;
}

public class PlayerDeathHead : MonoBehaviour
{
    public PlayerAvatar playerAvatar;
}

public class PlayerTumble : MonoBehaviour
{
    public bool isTumbling;
}

public class PlayerController : MonoBehaviour
{
    public static PlayerController instance;

    public PlayerAvatar playerAvatarScript;

    private void Awake()
    {
        instance = this;
    }
}

public class PlayerAvatarMenu : MonoBehaviour
{
}

public class PlayerAvatarVisuals : MonoBehaviour
{
    public PlayerAvatar playerAvatar;
    public PlayerAvatarMenu playerAvatarMenu;
    public bool isMenuAvatar;
    public Animator animator;
    public PlayerCosmetics playerCosmetics;
    public PlayerAvatarRightArm playerAvatarRightArm;

    public GameObject animBotRoot;
    public GameObject meshParent;

    public Transform headUpTransform;
    public Transform headSideTransform;
    public Transform bodyTopUpTransform;
    public Transform bodyTopSideTransform;
    public Transform leanTransform;
    public Transform tiltTransform;
    public Transform legTwistTransform;
    public Transform headLookAtTransform;

    public SpringQuaternion bodySpring = new SpringQuaternion();
    public SpringFloat lookUpSpring = new SpringFloat();
    public SpringQuaternion lookSideSpring = new SpringQuaternion();
    public SpringQuaternion leanSpring = new SpringQuaternion();
    public SpringQuaternion tiltSpring = new SpringQuaternion();
    public SpringQuaternion legTwistSpring = new SpringQuaternion();
}

public class PlayerAvatarRightArm : MonoBehaviour
{
    public Transform rightArmTransform;
    public Transform rightArmParentTransform;

    public void GrabberPoseOverride(float _time)
    {
    }
}

public class PlayerAvatarLeftArm : MonoBehaviour
{
    public Transform leftArmTransform;
}

public class PlayerAvatarTalkAnimation : MonoBehaviour
{
    public GameObject objectToRotate;
    public float rotationMaxAngle = 45f;
}

public class PlayerSpringImpulse : MonoBehaviour
{
}

public class EyeSettings
{
    public float upperLidAngle;
    public float upperLidClosedPercent;
    public float lowerLidAngle;
    public float lowerLidClosedPercent;
    public float pupilSize = 1f;
}

public class ExpressionSettings
{
    public string expressionName = "";
    public float weight;
    public EyeSettings leftEye = new EyeSettings();
    public EyeSettings rightEye = new EyeSettings();
}

public class PlayerExpression : MonoBehaviour
{
    public GameObject eyelidLeft;
    public GameObject eyelidRight;
    public Transform pupilLeftScale;
    public Transform pupilRightScale;
    public Transform leftUpperEyelidRotationX;
    public Transform leftUpperEyeLidRotationZ;
    public Transform leftLowerEyelidRotationX;
    public Transform leftLowerEyelidRotationZ;
    public Transform rightUpperEyelidRotationX;
    public Transform rightUpperEyelidRotationZ;
    public Transform rightLowerEyelidRotationX;
    public Transform rightLowerEyelidRotationZ;
    public List<ExpressionSettings> expressions = new List<ExpressionSettings>();
}

public class FlashlightController : MonoBehaviour
{
    public PlayerAvatar PlayerAvatar;
    public Transform FollowTransformClient;
    public MeshRenderer mesh;
    public MeshRenderer meshShadows;
    public Light spotlight;
    public Behaviour halo;
    public Transform hideTransform;
    public Transform clickTransform;
    public float hiddenRot = 90f;
    public float introRotSpeed = 1f;
    public AnimationCurve introCurveRot;
    public AnimationCurve introCurveScale;
    public AnimationCurve lightOnCurve;
    public float lightOnSpeed = 1f;
    public float outroRotSpeed = 1f;
    public AnimationCurve outroCurveRot;
    public AnimationCurve outroCurveScale;
    public AnimationCurve clickCurve;
    public float clickSpeed = 1f;
    public float clickStrength = 1f;
}

public class PhysGrabBeam : MonoBehaviour
{
    public Transform PhysGrabPointOrigin;
}

/// <summary>The player's grabber: holds one PhysGrabObject in front of the player.</summary>
public class PhysGrabber : MonoBehaviour
{
    public enum GrabState
    {
        None,
        Grab,
        Climb
    }

    public PlayerAvatar playerAvatar;
    public bool grabbed;
    public PhysGrabObject grabbedPhysGrabObject;
    public float grabRange = 4f;
    public GrabState grabState = GrabState.None;
    public float grabDisableTimer;
    public float holdDistance = 1.5f;
    public GameObject physGrabBeam;
    public PhysGrabBeam physGrabBeamComponent;

    /// <summary>Starts holding an object (nothing happens while grabbing is disabled).</summary>
    public bool GrabStart(PhysGrabObject obj)
    {
        if (obj == null || grabDisableTimer > 0f)
        {
            return false;
        }
        ReleaseObject();
        grabbed = true;
        grabState = GrabState.Grab;
        grabbedPhysGrabObject = obj;
        if (!obj.playerGrabbing.Contains(this))
        {
            obj.playerGrabbing.Add(this);
        }
        obj.grabbed = true;
        return true;
    }

    public void ReleaseObject(float _disableTimer = 0.1f)
    {
        PhysGrabObject obj = grabbedPhysGrabObject;
        grabbed = false;
        grabState = GrabState.None;
        grabbedPhysGrabObject = null;
        if (obj != null)
        {
            obj.playerGrabbing.Remove(this);
            obj.grabbed = obj.playerGrabbing.Count > 0;
        }
    }

    private void Update()
    {
        grabDisableTimer = Mathf.Max(0f, grabDisableTimer - Time.deltaTime);
        if (grabbed && grabbedPhysGrabObject == null)
        {
            ReleaseObject();
        }
        if (!grabbed)
        {
            return;
        }
        Transform body = playerAvatar != null ? playerAvatar.transform : transform;
        Vector3 hold = body.position + body.forward * holdDistance + Vector3.up * 1f;
        PhysGrabObject o = grabbedPhysGrabObject;
        if (o.rb != null)
        {
            o.rb.position = hold;
            o.rb.linearVelocity = Vector3.zero;
        }
        o.transform.position = hold;
    }
}
