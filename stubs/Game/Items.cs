// Stand-in for the game's grabbable objects (PhysGrabObject, impact detector, ValuableObject, ItemAttributes, Item, PhysGrabCart, PhysGrabHinge).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;
using UnityEngine.Localization;

/// <summary>Anything a player can grab.</summary>
public class PhysGrabObject : MonoBehaviour
{
    public Rigidbody rb;
    public PhotonView photonView;
    public bool grabbed;
    public List<PhysGrabber> playerGrabbing = new List<PhysGrabber>();
    /// <summary>Seconds left during which impacts cannot break the object.</summary>
    public float indestructibleTimer;

    public bool Indestructible => indestructibleTimer > 0f;

    private void Awake()
    {
        if (rb == null) rb = GetComponent<Rigidbody>();
        if (photonView == null) photonView = GetComponent<PhotonView>();
    }

    private void Update()
    {
        indestructibleTimer = Mathf.Max(0f, indestructibleTimer - Time.deltaTime);
        playerGrabbing.RemoveAll(g => g == null);
    }

    public void OverrideIndestructible(float time = 0.1f)
    {
        indestructibleTimer = Mathf.Max(indestructibleTimer, time);
    }

    public void ResetIndestructible()
    {
        indestructibleTimer = 0f;
    }
}

/// <summary>Breaks a grabbable object on hard hits: a valuable loses value and is destroyed at zero.</summary>
public class PhysGrabObjectImpactDetector : MonoBehaviour
{
    public PhysGrabObject physGrabObject;
    public ValuableObject valuableObject;
    /// <summary>Relative speeds (m/s) from which an impact is a light, medium or heavy break.</summary>
    public float breakSpeedLight = 3f;
    public float breakSpeedMedium = 5f;
    public float breakSpeedHeavy = 8f;

    private void Awake()
    {
        if (physGrabObject == null) physGrabObject = GetComponent<PhysGrabObject>();
        if (valuableObject == null) valuableObject = GetComponent<ValuableObject>();
    }

    private void OnCollisionEnter(Collision collision)
    {
        if (physGrabObject != null && physGrabObject.Indestructible)
        {
            return;
        }
        float speed = collision.relativeVelocity.magnitude;
        if (speed < breakSpeedLight)
        {
            return;
        }
        int level = speed >= breakSpeedHeavy ? 3 : speed >= breakSpeedMedium ? 2 : 1;
        Break(level, transform.position);
    }

    /// <summary>Breaks by a level (1 light, 2 medium, 3 heavy): a valuable loses 10 %, 25 % or 50 % of its original value.</summary>
    public void Break(int breakLevel, Vector3 contactPoint)
    {
        ValuableObject v = valuableObject != null ? valuableObject : GetComponent<ValuableObject>();
        float fraction = breakLevel >= 3 ? 0.5f : breakLevel == 2 ? 0.25f : 0.1f;
        float lost = v != null ? Mathf.Min(v.dollarValueCurrent, Mathf.Max(1f, v.dollarValueOriginal * fraction)) : 0f;
        BreakRPC(lost, contactPoint, breakLevel, v != null);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void BreakRPC(float valueLost, Vector3 _contactPoint, int breakLevel, bool _loseValue, PhotonMessageInfo _info = default)
    {
        if (!_loseValue)
        {
            return;
        }
        ValuableObject v = valuableObject != null ? valuableObject : GetComponent<ValuableObject>();
        if (v == null)
        {
            return;
        }
        v.dollarValueCurrent = Mathf.Max(0f, v.dollarValueCurrent - valueLost);
        if (v.dollarValueCurrent <= 0f)
        {
            Destroy(gameObject);
        }
    }
}

public class ValuableObject : MonoBehaviour
{
    public float dollarValueOriginal;
    public float dollarValueCurrent;
    public bool dollarValueSet;
    public PhysGrabObject physGrabObject;

    private void Awake()
    {
        if (physGrabObject == null) physGrabObject = GetComponent<PhysGrabObject>();
    }

    /// <summary>Sets the original and current value.</summary>
    public void DollarValueSetLogic(float value)
    {
        dollarValueOriginal = value;
        dollarValueCurrent = value;
        dollarValueSet = true;
    }
}

public class Item : ScriptableObject
{
    public string itemName = "";
    public LocalizedAsset itemNameLocalized;
    public SemiFunc.itemType itemType;
    public int value;
}

public class ItemAttributes : MonoBehaviour
{
    public Item item;
    public string itemName = "";
    public bool shopItem;
    public int value;
}

/// <summary>A cart: counts the valuables lying in its box (inCart).</summary>
public class PhysGrabCart : MonoBehaviour
{
    public Transform inCart;
    public bool cartBeingPulled;
    public bool isSmallCart;
    public int haulCurrent;
    public int itemsInCartCount;
    public PhysGrabObject physGrabObject;

    private void Awake()
    {
        if (physGrabObject == null) physGrabObject = GetComponent<PhysGrabObject>();
    }

    private void Update()
    {
        if (physGrabObject != null)
        {
            cartBeingPulled = physGrabObject.playerGrabbing.Count > 0;
        }
        int haul = 0;
        int count = 0;
        if (inCart != null)
        {
            foreach (ValuableObject v in FindObjectsByType<ValuableObject>(FindObjectsSortMode.None))
            {
                if (v != null && Inside(v.transform.position))
                {
                    haul += Mathf.RoundToInt(v.dollarValueCurrent);
                    count++;
                }
            }
        }
        haulCurrent = haul;
        itemsInCartCount = count;
    }

    /// <summary>True when a world point is inside the cart's box.</summary>
    public bool Inside(Vector3 p)
    {
        if (inCart == null)
        {
            return false;
        }
        Vector3 local = Quaternion.Inverse(inCart.rotation) * (p - inCart.position);
        Vector3 h = inCart.localScale * 0.5f;
        return Mathf.Abs(local.x) <= h.x && Mathf.Abs(local.z) <= h.z && Mathf.Abs(local.y) <= h.y + 0.3f;
    }
}

/// <summary>A hinged door or lid.</summary>
public class PhysGrabHinge : MonoBehaviour
{
    public bool closed = true;
    public bool broken;
    public bool dead;
    public PhysGrabObject physGrabObject;

    private void Awake()
    {
        if (physGrabObject == null) physGrabObject = GetComponent<PhysGrabObject>();
    }
}
