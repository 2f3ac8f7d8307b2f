// Stand-in for the game's round and session objects: StartOfRound, unlockables, GameNetworkManager, HUD, sound, dead bodies.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using StandIns;
using TMPro;
using Unity.Netcode;
using UnityEngine;

public class AllItemsList : ScriptableObject
{
    public List<Item> itemsList = new List<Item>();
}

public class UnlockablesList : ScriptableObject
{
    public List<UnlockableItem> unlockables = new List<UnlockableItem>();
}

[Serializable]
public class UnlockableItem
{
    public string unlockableName;
    /// <summary>0 = suit.</summary>
    public int unlockableType;
    public Material suitMaterial;
    public bool alreadyUnlocked;
}

/// <summary>A suit on the ship's rack; suit ids are indices into StartOfRound's unlockables.</summary>
public class UnlockableSuit : NetworkBehaviour
{
    public static void SwitchSuitForPlayer(PlayerControllerB player, int suitID, bool playAudio = true)
    {
        if (player == null) return;
        player.currentSuitID = suitID;
    }
}

public class DeadBodyInfo : MonoBehaviour
{
    public PlayerControllerB playerScript;
    public int playerObjectId;
    public Vector3 velocity;
}

/// <summary>The round: players, item and unlockable lists, and the ship's phase.</summary>
public class StartOfRound : NetworkBehaviour
{
    public static StartOfRound Instance { get; private set; }

    public PlayerControllerB[] allPlayerScripts = new PlayerControllerB[0];
    public PlayerControllerB localPlayerController;
    public AllItemsList allItemsList;
    public UnlockablesList unlockablesList;
    public Camera activeCamera;
    public bool inShipPhase = true;
    public bool shipHasLanded;
    public bool shipIsLeaving;

    /// <summary>
    /// Registers the round and fills its lists: the scene's players, the registered items, the
    /// default suit followed by the registered unlockables (in order).
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        Instance = this;
        allPlayerScripts = GameScene.PlayersArray();
        localPlayerController = GameScene.LocalPlayer;
        activeCamera = localPlayerController != null ? localPlayerController.gameplayCamera : null;

        allItemsList = ScriptableObject.CreateInstance<AllItemsList>();
        foreach (var scrap in LethalLib.Modules.Items.scrapItems) allItemsList.itemsList.Add(scrap.item);
        foreach (var plain in LethalLib.Modules.Items.plainItems) allItemsList.itemsList.Add(plain.item);

        unlockablesList = ScriptableObject.CreateInstance<UnlockablesList>();
        unlockablesList.unlockables.Add(new UnlockableItem { unlockableName = "Orange suit", unlockableType = 0, alreadyUnlocked = true });
        foreach (var registered in LethalLib.Modules.Unlockables.registeredUnlockables)
            unlockablesList.unlockables.Add(registered.unlockable);
    }

    private void OnDestroy()
    {
        if (Instance == this) Instance = null;
    }

    /// <summary>The ship lands on the moon.</summary>
    public void StartGame()
    {
        inShipPhase = false;
        shipHasLanded = true;
        shipIsLeaving = false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShipLeave()
    {
        shipIsLeaving = true;
    }

    /// <summary>Back in orbit: everyone is alive at full health and bodies are cleared.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ResetShip()
    {
        foreach (var player in allPlayerScripts)
        {
            if (player == null) continue;
            player.isPlayerDead = false;
            player.health = 100;
            if (player.deadBody != null) Destroy(player.deadBody.gameObject);
            player.deadBody = null;
        }
        inShipPhase = true;
        shipHasLanded = false;
        shipIsLeaving = false;
    }
}

/// <summary>The session object that outlives rounds.</summary>
public class GameNetworkManager : MonoBehaviour
{
    public static GameNetworkManager Instance { get; private set; }

    public PlayerControllerB localPlayerController;

    private void Awake()
    {
        Instance = this;
    }

    private void OnDestroy()
    {
        if (Instance == this) Instance = null;
    }

    /// <summary>Leaves the session: Netcode shuts down and the round's objects are destroyed.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Disconnect()
    {
        GameScene.EndSession();
        if (NetworkManager.Singleton != null) NetworkManager.Singleton.Shutdown();
        GameScene.DestroyRoundObjects();
        localPlayerController = null;
    }
}

[Serializable]
public class HUDElement
{
    public CanvasGroup canvasGroup;
}

public class HUDManager : NetworkBehaviour
{
    public static HUDManager Instance { get; private set; }

    public GameObject HUDContainer;
    public HUDElement[] HUDElements = new HUDElement[0];
    public AudioSource UIAudio;
    public TextMeshProUGUI tipsPanelHeader;
    public TextMeshProUGUI tipsPanelBody;
    public TextMeshProUGUI[] controlTipLines = new TextMeshProUGUI[0];

    /// <summary>The last tip shown (header, body, warning), for the host and tests to read.</summary>
    public string lastTipHeader;
    public string lastTipBody;
    public bool lastTipWasWarning;
    public int tipsShown;

    private void Awake()
    {
        Instance = this;
    }

    private void OnDestroy()
    {
        if (Instance == this) Instance = null;
    }

    public void DisplayTip(string headerText, string bodyText, bool isWarning = false, bool useSave = false, string prefsKey = "LC_Tip1")
    {
        if (tipsPanelHeader != null) tipsPanelHeader.text = headerText;
        if (tipsPanelBody != null) tipsPanelBody.text = bodyText;
        lastTipHeader = headerText;
        lastTipBody = bodyText;
        lastTipWasWarning = isWarning;
        tipsShown++;
    }

    public void ClearControlTips()
    {
        foreach (var line in controlTipLines)
        {
            if (line != null) line.text = string.Empty;
        }
    }
}

public class SoundManager : MonoBehaviour
{
    public static SoundManager Instance { get; private set; }

    /// <summary>The in-world ("diagetic") master volume offset in decibels; 0 is normal.</summary>
    public float DiageticMasterVolume { get; private set; }

    private void Awake()
    {
        Instance = this;
    }

    private void OnDestroy()
    {
        if (Instance == this) Instance = null;
    }

    public void SetDiageticMasterVolume(float volume)
    {
        DiageticMasterVolume = volume;
    }
}
