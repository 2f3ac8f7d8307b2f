// Stand-in for the game's item types: GrabbableObject, Item, ItemGroup, Battery, ScanNodeProperties.
using System;
using System.Collections.Generic;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

[Serializable]
public class Battery
{
    public bool empty;
    public float charge;

    public Battery(bool isEmpty, float newCharge)
    {
        empty = isEmpty;
        charge = newCharge;
    }
}

public class ItemGroup : ScriptableObject
{
}

/// <summary>The data of one kind of item (shared by every copy of it).</summary>
public class Item : ScriptableObject
{
    public string itemName;
    public GameObject spawnPrefab;
    public Sprite itemIcon;
    public string[] toolTips;
    public AudioClip grabSFX;
    public AudioClip dropSFX;
    public AudioClip pocketSFX;
    public float weight = 1f;
    public int minValue;
    public int maxValue;
    public bool isScrap;
    public bool isConductiveMetal;
    public bool requiresBattery;
    public bool automaticallySetUsingPower;
    public List<ItemGroup> spawnPositionTypes = new List<ItemGroup>();
    public Mesh[] meshVariants;
    public Material[] materialVariants;
    public bool twoHanded;
    public bool twoHandedAnimation;
    public bool canBeGrabbedBeforeGameStart;
    public bool itemSpawnsOnGround = true;
    public float grabAnimationTime;
    public bool syncGrabFunction;
    public bool syncUseFunction;
    public bool syncDiscardFunction;
    public bool allowDroppingAheadOfPlayer;
    public bool canBeInspected;
    public Vector3 positionOffset;
    public Vector3 rotationOffset;
    public Vector3 restingRotation;
    public float verticalOffset;
}

public class ScanNodeProperties : MonoBehaviour
{
    public int maxRange;
    public int minRange;
    public bool requiresLineOfSight;
    public string headerText;
    public string subText;
    public int nodeType;
    public int creatureScanID;
}

/// <summary>
/// An item in the world. While held, it follows its holder's hand every frame; grabbing,
/// dropping and despawning are driven by PlayerControllerB and the scene builder.
/// </summary>
public class GrabbableObject : NetworkBehaviour
{
    public bool grabbable = true;
    public bool grabbableToEnemies = true;
    public Rigidbody propBody;
    public Vector3 originalScale = Vector3.one;
    public MeshRenderer mainObjectRenderer;
    public Collider[] propColliders;
    public Battery insertedBattery;
    public string customGrabTooltip;
    public Item itemProperties;
    public PlayerControllerB playerHeldBy;
    public bool isHeld;
    public bool isInShipRoom;
    public int scrapValue;
    /// <summary>The holder's hand object the item follows while held.</summary>
    public Transform parentObject;

    public virtual void Start()
    {
    }

    public virtual void Update()
    {
        if (!isHeld || parentObject == null) return;
        var hand = parentObject.rotation;
        var offsetPosition = itemProperties != null ? itemProperties.positionOffset : Vector3.zero;
        var offsetRotation = itemProperties != null ? itemProperties.rotationOffset : Vector3.zero;
        transform.rotation = hand * Quaternion.Euler(offsetRotation.x, offsetRotation.y, offsetRotation.z);
        transform.position = parentObject.position + hand * offsetPosition;
    }

    /// <summary>Use of the held item (button press: used and buttonDown true).</summary>
    public virtual void ItemActivate(bool used, bool buttonDown = true)
    {
    }

    /// <summary>Lets go of the item on this peer only: its holder's slot is cleared.</summary>
    public virtual void DiscardItem()
    {
        if (playerHeldBy != null) playerHeldBy.ForgetItem(this);
        playerHeldBy = null;
        isHeld = false;
        parentObject = null;
    }

    /// <summary>A despawned item leaves its holder's slots on every peer.</summary>
    public override void OnNetworkDespawn()
    {
        base.OnNetworkDespawn();
        if (playerHeldBy != null) playerHeldBy.ForgetItem(this);
        playerHeldBy = null;
        isHeld = false;
        parentObject = null;
    }

    /// <summary>Puts the item down at a world position, resting upright.</summary>
    internal void PlaceOnGround(Vector3 position)
    {
        playerHeldBy = null;
        isHeld = false;
        parentObject = null;
        var resting = itemProperties != null ? itemProperties.restingRotation : Vector3.zero;
        transform.SetPositionAndRotation(position, Quaternion.Euler(resting.x, resting.y, resting.z));
    }
}
