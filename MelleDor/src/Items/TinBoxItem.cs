/*
 * Turns a held box into a three-press summoning device that drops from the holder, shakes on the
 * floor, opens its lid and casts a beam toward a portal spot, then becomes a worthless non-scrap
 * object. The owning client only sends use requests through TinBoxNetworkSync. The server
 * validates and counts the presses, runs the timed summon coroutine and broadcasts each stage.
 * Every client then applies that stage through one of the Apply*Client methods, which set the
 * shared _phase and start sounds, lights or the beam. Update animates purely from _phase and the
 * timers those methods set, and every Apply method calls CacheChildren first so the cached
 * transforms exist before any visual is touched.
 */
using System;
using System.Collections;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

namespace MelleDor.Items;

public sealed class TinBoxItem : GrabbableObject
{
    /// <summary>
    /// The client rejects presses closer together than this; the server uses 85% of it (0.612 s),
    /// so a press arriving 0.5 s after the last accepted one is dropped, while one at 0.65 s
    /// passes.
    /// </summary>
    private const float UseDebounceSeconds = 0.72f;
    /// <summary>
    /// The server waits this plus 0.15 s (0.55 s) before vibrating; the client drop coroutine
    /// finishes after 0.32 + 0.1 = 0.42 s, so the item is already released when vibration starts.
    /// </summary>
    private const float HitImpactDropDelaySeconds = 0.4f;
    /// <summary>
    /// Serves as both the server's wait and the denominator of the client ramp in Update, so the
    /// client vibration reaches full strength when the server moves on to the beam.
    /// </summary>
    private const float FloorVibrateDurationSeconds = 2.85f;
    private const float BeamToPortalSpawnDelaySeconds = 0.45f;
    private const float BeamFadeAfterPortalSeconds = 1.15f;
    /// <summary>
    /// Applied as an X rotation on DiscLidPivot; Update eases toward it at 420 degrees per second,
    /// so a full open from 0 takes about 0.2 s.
    /// </summary>
    private const float LidOpenAngleDegrees = -85f;

    /// <summary>
    /// The server only moves forward through these, with one exception: the summon coroutine can
    /// fall back from FinalHitDropping to Idle.
    /// </summary>
    private enum SequencePhase : byte
    {
        Idle,
        FinalHitDropping,
        FloorVibrating,
        BeamOpeningPortal,
        Spent
    }

    /// <summary>
    /// Gates everything: CanActivateForPlayer needs Idle, Update runs the vibration branch only in
    /// FloorVibrating, and the shake wobble is suppressed during it.
    /// </summary>
    private SequencePhase _phase = SequencePhase.Idle;
    /// <summary>
    /// Authoritative on the server; clients overwrite their copy from the shake and final-hit
    /// broadcasts.
    /// </summary>
    private int _pressCount;
    private Transform _visualRoot;
    private Transform _discLidPivot;
    private Transform _beamOrigin;
    private AudioSource _audio;
    private AudioSource _vibrateLoopAudio;
    private Light _bayLight;
    private LineRenderer _beamLine;
    /// <summary>
    /// Captured once in CacheChildren; every shake and vibration offset is added to these, and
    /// ResetVisualOffset restores them.
    /// </summary>
    private Vector3 _visualBaseLocalPos;
    private Quaternion _visualBaseLocalRot;
    private float _lidAngle;
    private float _targetLidAngle;
    private float _localShakeTimer;
    private float _localShakeStrength;
    private float _vibrateElapsed;
    /// <summary>
    /// Negative infinity lets the very first press pass the debounce check.
    /// </summary>
    private float _lastClientUseAt = float.NegativeInfinity;
    private float _lastServerUseAt = float.NegativeInfinity;
    private Vector3 _beamTargetWorld;
    private bool _beamActive;

    internal bool IsSpent => _phase == SequencePhase.Spent;

    /// <summary>
    /// Holds the arm targets for both rigs, the arms-only model and the full-body spine hierarchy,
    /// and hands them to the interaction clip helper.
    /// </summary>
    private static readonly string[] ShakeBonePaths =
    {
        "ScavengerModelArmsOnly/metarig/spine.003/RigArms/RightArm/ArmsRightArm_target",
        "ScavengerModelArmsOnly/metarig/spine.003/RigArms/LeftArm/ArmsLeftArm_target",
        "spine/spine.001/spine.002/spine.003/RightArm_target",
        "spine/spine.001/spine.002/spine.003/LeftArm_target"
    };

    /// <summary>
    /// Covers only the right arm target and the right-hand finger bones, in both rig hierarchies.
    /// </summary>
    private static readonly string[] FistHitBonePaths =
    {
        "ScavengerModelArmsOnly/metarig/spine.003/RigArms/RightArm/ArmsRightArm_target",
        "spine/spine.001/spine.002/spine.003/RightArm_target",
        "ScavengerModelArmsOnly/metarig/spine.003/shoulder.R/arm.R_upper/arm.R_lower/hand.R/finger1.R",
        "ScavengerModelArmsOnly/metarig/spine.003/shoulder.R/arm.R_upper/arm.R_lower/hand.R/finger2.R",
        "ScavengerModelArmsOnly/metarig/spine.003/shoulder.R/arm.R_upper/arm.R_lower/hand.R/finger3.R",
        "ScavengerModelArmsOnly/metarig/spine.003/shoulder.R/arm.R_upper/arm.R_lower/hand.R/finger4.R",
        "ScavengerModelArmsOnly/metarig/spine.003/shoulder.R/arm.R_upper/arm.R_lower/hand.R/finger5.R",
        "ScavengerModelArmsOnly/metarig/spine.003/shoulder.R/arm.R_upper/arm.R_lower/hand.R/finger1.R/finger1.R.001",
        "ScavengerModelArmsOnly/metarig/spine.003/shoulder.R/arm.R_upper/arm.R_lower/hand.R/finger2.R/finger2.R.001",
        "ScavengerModelArmsOnly/metarig/spine.003/shoulder.R/arm.R_upper/arm.R_lower/hand.R/finger3.R/finger3.R.001",
        "ScavengerModelArmsOnly/metarig/spine.003/shoulder.R/arm.R_upper/arm.R_lower/hand.R/finger4.R/finger4.R.001",
        "ScavengerModelArmsOnly/metarig/spine.003/shoulder.R/arm.R_upper/arm.R_lower/hand.R/finger5.R/finger5.R.001",
        "spine/spine.001/spine.002/spine.003/shoulder.R/arm.R_upper/arm.R_lower/hand.R/finger1.R",
        "spine/spine.001/spine.002/spine.003/shoulder.R/arm.R_upper/arm.R_lower/hand.R/finger2.R",
        "spine/spine.001/spine.002/spine.003/shoulder.R/arm.R_upper/arm.R_lower/hand.R/finger3.R",
        "spine/spine.001/spine.002/spine.003/shoulder.R/arm.R_upper/arm.R_lower/hand.R/finger4.R",
        "spine/spine.001/spine.002/spine.003/shoulder.R/arm.R_upper/arm.R_lower/hand.R/finger5.R",
        "spine/spine.001/spine.002/spine.003/shoulder.R/arm.R_upper/arm.R_lower/hand.R/finger1.R/finger1.R.001",
        "spine/spine.001/spine.002/spine.003/shoulder.R/arm.R_upper/arm.R_lower/hand.R/finger2.R/finger2.R.001",
        "spine/spine.001/spine.002/spine.003/shoulder.R/arm.R_upper/arm.R_lower/hand.R/finger3.R/finger3.R.001",
        "spine/spine.001/spine.002/spine.003/shoulder.R/arm.R_upper/arm.R_lower/hand.R/finger4.R/finger4.R.001",
        "spine/spine.001/spine.002/spine.003/shoulder.R/arm.R_upper/arm.R_lower/hand.R/finger5.R/finger5.R.001"
    };

    /// <summary>
    /// Makes sure an inserted battery exists and the item has fallback sounds before the base Start
    /// runs.
    /// </summary>
    public override void Start()
    {
        if (insertedBattery == null)
        {
            insertedBattery = new Battery(false, 1f);
        }

        DondaVestRegistry.EnsureFallbackItemSfx(itemProperties);
        base.Start();
    }

    /// <summary>
    /// Registers this instance so incoming messages keyed by NetworkObjectId can reach it.
    /// Non-server instances then ask the server for its spent state.
    /// </summary>
    public override void OnNetworkSpawn()
    {
        base.OnNetworkSpawn();
        CacheChildren();
        TinBoxNetworkSync.EnsureHandlersRegistered();
        TinBoxNetworkSync.RegisterItem(this);

        if (!IsServer)
        {
            TinBoxNetworkSync.RequestSpentStateFromServer(NetworkObjectId);
        }
    }

    /// <summary>
    /// Unregisters before tearing down, so no further broadcast is routed to a despawning item,
    /// then stops the loop audio, beam and light.
    /// </summary>
    public override void OnNetworkDespawn()
    {
        TinBoxNetworkSync.UnregisterItem(this);
        StopVibrationAndBeam();
        base.OnNetworkDespawn();
    }

    /// <summary>
    /// Lookups are guarded by _visualRoot, so they run once once a visual is found. If the object
    /// has no children, the lookup repeats on every call, but the loop source is still created only
    /// once.
    /// </summary>
    private void CacheChildren()
    {
        if (_visualRoot != null)
        {
            return;
        }

        // Uses the named child, else the first child; the lid pivot and beam origin are then
        // searched anywhere under it.
        _visualRoot = transform.Find("TheTinBoxVisual") ?? (transform.childCount > 0 ? transform.GetChild(0) : null);
        if (_visualRoot != null)
        {
            _visualBaseLocalPos = _visualRoot.localPosition;
            _visualBaseLocalRot = _visualRoot.localRotation;
            _discLidPivot = FindDeep(_visualRoot, "DiscLidPivot");
            _beamOrigin = FindDeep(_visualRoot, "BeamOrigin");
        }

        _audio = GetComponent<AudioSource>();

        // A separate child source keeps the looping clip apart from the one-shot source _audio. It
        // plays in full 3D with linear falloff from 1.5 m to 24 m.
        if (_vibrateLoopAudio == null)
        {
            var loopObj = new GameObject("VibrateLoopAudio");
            loopObj.transform.SetParent(transform, false);
            _vibrateLoopAudio = loopObj.AddComponent<AudioSource>();
            _vibrateLoopAudio.playOnAwake = false;
            _vibrateLoopAudio.loop = true;
            _vibrateLoopAudio.spatialBlend = 1f;
            _vibrateLoopAudio.rolloffMode = AudioRolloffMode.Linear;
            _vibrateLoopAudio.minDistance = 1.5f;
            _vibrateLoopAudio.maxDistance = 24f;
            _vibrateLoopAudio.clip = DrabenoContentAssets.VibrateLoopSfx;
        }
    }

    /// <summary>
    /// Runs only for the owning holder on button down. It repeats the server's checks and applies a
    /// local debounce, then sends a request without changing any state; all visible changes wait
    /// for server broadcasts.
    /// </summary>
    public override void ItemActivate(bool used, bool buttonDown = true)
    {
        base.ItemActivate(used, buttonDown);

        if (!buttonDown || playerHeldBy == null || !playerHeldBy.IsOwner)
        {
            return;
        }

        if (!CanActivateForPlayer(playerHeldBy))
        {
            return;
        }

        if (Time.time - _lastClientUseAt < UseDebounceSeconds)
        {
            return;
        }

        _lastClientUseAt = Time.time;
        TinBoxNetworkSync.SendUseRequestToServer(NetworkObjectId);
    }

    /// <summary>
    /// Shared by client and server. It fails unless the box is Idle, the holder is alive, the ship
    /// has landed and is not in ship phase, neither holder nor item is in the ship room, and the
    /// summoned entity is not already active on the moon.
    /// </summary>
    private bool CanActivateForPlayer(PlayerControllerB holder)
    {
        if (_phase != SequencePhase.Idle || holder == null || holder.isPlayerDead)
        {
            return false;
        }

        var startOfRound = StartOfRound.Instance;
        if (startOfRound == null || startOfRound.inShipPhase || !startOfRound.shipHasLanded)
        {
            return false;
        }

        if (holder.isInHangarShipRoom || isInShipRoom)
        {
            return false;
        }

        if (CoreInteropBridge.IsDrabenoActiveOnMoon())
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// The server entry point for use requests. It rejects senders who are not the current holder
    /// by actualClientId. Presses 1 and 2 only broadcast a shake.
    /// </summary>
    internal void HandleUseRequestOnServer(ulong senderClientId)
    {
        if (!IsServer || _phase != SequencePhase.Idle)
        {
            return;
        }

        if (playerHeldBy == null || playerHeldBy.actualClientId != senderClientId)
        {
            return;
        }

        if (!CanActivateForPlayer(playerHeldBy))
        {
            return;
        }

        // Example: an accepted press at 10.0 s makes a request at 10.5 s fail (0.5 < 0.612), while
        // one at 10.7 s passes.
        if (Time.time - _lastServerUseAt < UseDebounceSeconds * 0.85f)
        {
            return;
        }

        _lastServerUseAt = Time.time;
        _pressCount++;
        DrabenoContentPlugin.Log?.LogInfo($"[TheTinBox] Server use press {_pressCount}/3 on netId={NetworkObjectId} by client={senderClientId}.");

        if (_pressCount < 3)
        {
            TinBoxNetworkSync.BroadcastShake(NetworkObjectId, _pressCount);
            return;
        }

        // The phase changes before anything is broadcast, so any further request fails the Idle
        // check at the top.
        _phase = SequencePhase.FinalHitDropping;
        // The holder is captured now because playerHeldBy can change once the item is discarded.
        // The coroutine needs this player for the portal search and the summon.
        var activator = playerHeldBy;
        var activatorClientId = activator.actualClientId;
        TinBoxNetworkSync.BroadcastFinalHit(NetworkObjectId, activatorClientId);
        StartCoroutine(ServerSummonSequenceCoroutine(activator));
    }

    /// <summary>
    /// Full timeline: 0.55 s to the drop, 2.85 s of vibration, 0.45 s of beam, then the summon and
    /// 1.15 s of fade, about 5.0 s in all. It re-checks for an already active entity between
    /// stages.
    /// </summary>
    private IEnumerator ServerSummonSequenceCoroutine(PlayerControllerB activator)
    {
        yield return new WaitForSeconds(HitImpactDropDelaySeconds + 0.15f);

        // If the entity appeared during the drop, the server returns to Idle with two presses
        // counted, so the next valid press is treated as the third and restarts the final hit.
        if (CoreInteropBridge.IsDrabenoActiveOnMoon())
        {
            _phase = SequencePhase.Idle;
            _pressCount = 2;
            yield break;
        }

        _phase = SequencePhase.FloorVibrating;
        TinBoxNetworkSync.BroadcastStartVibrate(NetworkObjectId);
        yield return new WaitForSeconds(FloorVibrateDurationSeconds);

        // An entity appearing during vibration ends the box for good, with no beam.
        if (CoreInteropBridge.IsDrabenoActiveOnMoon())
        {
            _phase = SequencePhase.Spent;
            TinBoxNetworkSync.BroadcastMarkSpent(NetworkObjectId);
            yield break;
        }

        // With no usable spot, the box is spent without a beam or a summon.
        if (!CoreInteropBridge.TryResolvePortalSpotNear(transform.position, activator, out var spot))
        {
            DrabenoContentPlugin.Log?.LogWarning("[TheTinBox] Could not resolve portal spot near activation area; marking spent without spawn.");
            _phase = SequencePhase.Spent;
            TinBoxNetworkSync.BroadcastMarkSpent(NetworkObjectId);
            yield break;
        }

        _phase = SequencePhase.BeamOpeningPortal;
        DrabenoContentPlugin.Log?.LogInfo($"[TheTinBox] Opening disc tray & beam toward portal spot pos={spot.Position} yaw={spot.YawDegrees:F1}.");
        TinBoxNetworkSync.BroadcastOpenTrayAndBeam(NetworkObjectId, spot.Position, spot.YawDegrees);

        yield return new WaitForSeconds(BeamToPortalSpawnDelaySeconds);

        // The summon is skipped if an entity appeared during the beam delay, but the fade and the
        // spent state still follow.
        if (!CoreInteropBridge.IsDrabenoActiveOnMoon())
        {
            var spawned = CoreInteropBridge.TrySummonDrabenoAtPortal(spot, activator);
            DrabenoContentPlugin.Log?.LogInfo($"[TheTinBox] TrySummonDrabenoAtPortal -> {spawned}.");
        }

        yield return new WaitForSeconds(BeamFadeAfterPortalSeconds);
        _phase = SequencePhase.Spent;
        TinBoxNetworkSync.BroadcastMarkSpent(NetworkObjectId);
    }

    /// <summary>
    /// Sets a 0.56 s wobble, matching the divisor in Update, so the wobble scale starts at the
    /// strength and falls linearly to zero. The second press shakes harder (1.0 versus 0.72),
    /// sounds lower and plays louder.
    /// </summary>
    internal void ApplyShakeClient(int pressCount)
    {
        CacheChildren();
        _pressCount = pressCount;
        _localShakeTimer = 0.56f;
        _localShakeStrength = pressCount >= 2 ? 1.0f : 0.72f;

        if (playerHeldBy != null && DrabenoContentAssets.ShakeClip != null)
        {
            CoreInteropBridge.TryPlayAdditiveInteractionClip(playerHeldBy, DrabenoContentAssets.ShakeClip, false, ShakeBonePaths, 0.05f, 0.1f);
        }

        if (_audio != null && DrabenoContentAssets.ShakeSfx != null)
        {
            _audio.pitch = pressCount >= 2 ? 0.92f : 1.04f;
            _audio.PlayOneShot(DrabenoContentAssets.ShakeSfx, pressCount >= 2 ? 0.95f : 0.75f);
        }
    }

    /// <summary>
    /// Mirrors the server's phase and press count so this client's state matches, then plays the
    /// fist animation on the holder and starts the drop timing.
    /// </summary>
    internal void ApplyFinalHitClient(ulong activatorClientId)
    {
        CacheChildren();
        _phase = SequencePhase.FinalHitDropping;
        _pressCount = 3;

        if (playerHeldBy != null && DrabenoContentAssets.FistHitClip != null)
        {
            CoreInteropBridge.TryPlayAdditiveInteractionClip(playerHeldBy, DrabenoContentAssets.FistHitClip, true, FistHitBonePaths, 0.05f, 0.12f);
        }

        StartCoroutine(ClientFinalHitAndDropCoroutine(activatorClientId));
    }

    /// <summary>
    /// The hit sound lands at 0.32 s together with a 1.35-strength shake for 0.35 s; the wobble
    /// scale starts at 0.35 / 0.56 × 1.35 ≈ 0.84.
    /// </summary>
    private IEnumerator ClientFinalHitAndDropCoroutine(ulong activatorClientId)
    {
        yield return new WaitForSeconds(0.32f);

        if (_audio != null && DrabenoContentAssets.FistHitSfx != null)
        {
            _audio.pitch = 1f;
            _audio.PlayOneShot(DrabenoContentAssets.FistHitSfx, 1f);
        }

        _localShakeTimer = 0.35f;
        _localShakeStrength = 1.35f;

        yield return new WaitForSeconds(0.1f);

        // Every client makes the item ungrabbable, but only the activating client, if it is still
        // holding the box, performs the discard.
        grabbable = false;
        grabbableToEnemies = false;

        var localPlayer = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
        if (localPlayer != null && localPlayer.actualClientId == activatorClientId && playerHeldBy == localPlayer)
        {
            localPlayer.DiscardHeldObject(false, null);
        }
    }

    /// <summary>
    /// Resets the elapsed time so the Update ramp starts from zero. The loop starts at 0.25 volume
    /// and 0.85 pitch, the same values the Update lerps begin at, so there is no audible jump.
    /// </summary>
    internal void ApplyStartVibrateClient()
    {
        CacheChildren();
        _phase = SequencePhase.FloorVibrating;
        _vibrateElapsed = 0f;
        grabbable = false;
        grabbableToEnemies = false;

        if (_vibrateLoopAudio != null && DrabenoContentAssets.VibrateLoopSfx != null)
        {
            _vibrateLoopAudio.volume = 0.25f;
            _vibrateLoopAudio.pitch = 0.85f;
            _vibrateLoopAudio.Play();
        }

        EnsureBayLight();
        if (_bayLight != null)
        {
            _bayLight.enabled = true;
            _bayLight.intensity = 1.2f;
        }
    }

    /// <summary>
    /// Leaving FloorVibrating ends the vibration branch in Update. The beam aims 1.15 m above the
    /// portal point, and the light jumps to intensity 10 and range 8.
    /// </summary>
    internal void ApplyOpenTrayAndBeamClient(Vector3 portalPos, float portalYaw)
    {
        CacheChildren();
        _phase = SequencePhase.BeamOpeningPortal;
        _targetLidAngle = LidOpenAngleDegrees;
        _beamTargetWorld = portalPos + Vector3.up * 1.15f;
        _beamActive = true;
        grabbable = false;
        grabbableToEnemies = false;

        if (_vibrateLoopAudio != null && _vibrateLoopAudio.isPlaying)
        {
            _vibrateLoopAudio.Stop();
        }

        if (_audio != null && DrabenoContentAssets.LidBeamSfx != null)
        {
            _audio.pitch = 1f;
            _audio.PlayOneShot(DrabenoContentAssets.LidBeamSfx, 1f);
        }

        EnsureBayLight();
        if (_bayLight != null)
        {
            _bayLight.enabled = true;
            _bayLight.intensity = 10f;
            _bayLight.range = 8f;
        }

        EnsureBeamLine();
        if (_beamLine != null)
        {
            _beamLine.enabled = true;
        }
    }

    /// <summary>
    /// The terminal state. The lid is snapped open instead of eased, effects stop and the scrap
    /// value drops to zero.
    /// </summary>
    internal void ApplySpentClient()
    {
        CacheChildren();
        _phase = SequencePhase.Spent;
        _targetLidAngle = LidOpenAngleDegrees;
        _lidAngle = LidOpenAngleDegrees;

        if (_discLidPivot != null)
        {
            _discLidPivot.localEulerAngles = new Vector3(_lidAngle, 0f, 0f);
        }

        StopVibrationAndBeam();
        ResetVisualOffset();

        grabbable = false;
        grabbableToEnemies = false;
        scrapValue = 0;

        if (itemProperties != null)
        {
            // Instantiate makes a copy, so marking it non-scrap and renaming it affects only this
            // item, not others sharing the original properties asset.
            var duplicate = UnityEngine.Object.Instantiate(itemProperties);
            duplicate.isScrap = false;
            duplicate.itemName = TinBoxRegistry.DisplayName;
            itemProperties = duplicate;
        }

        // Passing true includes inactive children, so every scan node is hidden.
        var scanNodes = GetComponentsInChildren<ScanNodeProperties>(true);
        for (var i = 0; i < scanNodes.Length; i++)
        {
            if (scanNodes[i] != null)
            {
                scanNodes[i].gameObject.SetActive(false);
            }
        }

        // NameToLayer returns -1 for an unknown layer, in which case the layers are left
        // unchanged.
        var defaultLayer = LayerMask.NameToLayer("Default");
        if (defaultLayer >= 0)
        {
            gameObject.layer = defaultLayer;
            if (propColliders != null)
            {
                for (var i = 0; i < propColliders.Length; i++)
                {
                    if (propColliders[i] != null)
                    {
                        propColliders[i].gameObject.layer = defaultLayer;
                    }
                }
            }
        }

        tag = "Untagged";
    }

    /// <summary>
    /// Each part is null-checked, so this also works before the beam or light has ever been
    /// created.
    /// </summary>
    private void StopVibrationAndBeam()
    {
        _beamActive = false;
        if (_vibrateLoopAudio != null && _vibrateLoopAudio.isPlaying)
        {
            _vibrateLoopAudio.Stop();
        }

        if (_beamLine != null)
        {
            _beamLine.enabled = false;
        }

        if (_bayLight != null)
        {
            _bayLight.enabled = false;
        }
    }

    private void ResetVisualOffset()
    {
        if (_visualRoot != null)
        {
            _visualRoot.localPosition = _visualBaseLocalPos;
            _visualRoot.localRotation = _visualBaseLocalRot;
        }
    }

    public override void Update()
    {
        base.Update();

        // The 0.1 degree tolerance stops rewriting the pivot once the lid has reached its target.
        if (_discLidPivot != null && Mathf.Abs(_lidAngle - _targetLidAngle) > 0.1f)
        {
            _lidAngle = Mathf.MoveTowards(_lidAngle, _targetLidAngle, Time.deltaTime * 420f);
            _discLidPivot.localEulerAngles = new Vector3(_lidAngle, 0f, 0f);
        }

        // Skipped while vibrating so the jitter branch alone drives the visual transform.
        if (_localShakeTimer > 0f && _visualRoot != null && _phase != SequencePhase.FloorVibrating)
        {
            _localShakeTimer = Mathf.Max(0f, _localShakeTimer - Time.deltaTime);
            // Example: with the timer at 0.28 and strength 1, t = 0.5, giving up to 0.006 of X
            // offset, 0.004 of Y offset and rotations of about 0.96° and 2.28°.
            var t = (_localShakeTimer / 0.56f) * _localShakeStrength;
            var wobble = Mathf.Sin(Time.time * 58f) * 0.012f * t;
            var wobbleY = Mathf.Cos(Time.time * 47f) * 0.008f * t;
            _visualRoot.localPosition = _visualBaseLocalPos + new Vector3(wobble, wobbleY, 0f);
            _visualRoot.localRotation = _visualBaseLocalRot * Quaternion.Euler(wobbleY * 240f, 0f, wobble * 380f);
            if (_localShakeTimer <= 0f)
            {
                ResetVisualOffset();
            }
        }

        if (_phase == SequencePhase.FloorVibrating)
        {
            _vibrateElapsed += Time.deltaTime;
            // u rises from 0 to 1 over 2.85 s and stays at 1 after that; squaring it back-loads
            // the build-up. At u = 0.5, jitter is ±0.0095, bounce height 0.0045, and the bounce
            // frequency 45 rad/s.
            var u = Mathf.Clamp01(_vibrateElapsed / FloorVibrateDurationSeconds);
            var buildUp = Mathf.Lerp(0.004f, 0.026f, u * u);
            var bounce = Mathf.Abs(Mathf.Sin(_vibrateElapsed * (24f + u * 42f))) * (0.018f * u * u);
            if (_visualRoot != null)
            {
                var jitter = new Vector3(
                    UnityEngine.Random.Range(-buildUp, buildUp),
                    bounce,
                    UnityEngine.Random.Range(-buildUp, buildUp));
                _visualRoot.localPosition = _visualBaseLocalPos + jitter;
                _visualRoot.localRotation = _visualBaseLocalRot * Quaternion.Euler(
                    UnityEngine.Random.Range(-8f, 8f) * u,
                    UnityEngine.Random.Range(-10f, 10f) * u,
                    UnityEngine.Random.Range(-8f, 8f) * u);
            }

            if (_vibrateLoopAudio != null && _vibrateLoopAudio.isPlaying)
            {
                // Volume ramps from 0.25 to 1 and pitch from 0.85 to 1.38, continuing from the
                // start values set in ApplyStartVibrateClient.
                _vibrateLoopAudio.volume = Mathf.Lerp(0.25f, 1f, u);
                _vibrateLoopAudio.pitch = Mathf.Lerp(0.85f, 1.38f, u);
            }

            if (_bayLight != null)
            {
                // Base intensity grows from 1 to 6.5, with a flicker between 70% and 100% of it.
                _bayLight.intensity = Mathf.Lerp(1f, 6.5f, u) * (0.7f + 0.3f * Mathf.Sin(Time.time * 45f));
            }
        }

        // Resetting the offset every frame keeps the box still while the beam is drawn.
        if (_beamActive && _beamLine != null && _beamLine.enabled)
        {
            ResetVisualOffset();
            var origin = _beamOrigin != null ? _beamOrigin.position : transform.position + Vector3.up * 0.16f;
            var target = _beamTargetWorld;
            // The control point sits 0.25 m above the midpoint, so the quadratic Bezier arcs
            // upward between origin and target.
            var control = Vector3.Lerp(origin, target, 0.5f) + Vector3.up * 0.25f;
            // Width swings between 0.027 and 0.083, narrow at the box (0.7×) and wide at the
            // portal (2.1×).
            var width = 0.055f + 0.028f * Mathf.Sin(Time.time * 48f);
            _beamLine.startWidth = width * 0.7f;
            _beamLine.endWidth = width * 2.1f;

            for (int i = 0, count = _beamLine.positionCount; i < count; i++)
            {
                // With 12 points, t steps by 1/11. Only the interior points jitter, up to 0.035,
                // so both ends stay fixed.
                var t = i / (float)(count - 1);
                var pos = (1f - t) * (1f - t) * origin + 2f * (1f - t) * t * control + t * t * target;
                if (i > 0 && i < count - 1)
                {
                    pos += UnityEngine.Random.insideUnitSphere * 0.035f;
                }

                _beamLine.SetPosition(i, pos);
            }

            if (_bayLight != null)
            {
                _bayLight.intensity = 9f + 4f * Mathf.Sin(Time.time * 52f);
            }
        }
    }

    /// <summary>
    /// Created lazily and parented to the beam origin if found, else to the root. It starts
    /// disabled until a stage turns it on.
    /// </summary>
    private void EnsureBayLight()
    {
        if (_bayLight != null)
        {
            return;
        }

        var lightObj = new GameObject("DiscBayPortalLight");
        lightObj.transform.SetParent(_beamOrigin != null ? _beamOrigin : transform, false);
        _bayLight = lightObj.AddComponent<Light>();
        _bayLight.type = LightType.Spot;
        _bayLight.color = new Color(1f, 0.28f, 0.05f, 1f);
        _bayLight.range = 6f;
        _bayLight.intensity = 2f;
        _bayLight.shadows = LightShadows.None;
        _bayLight.enabled = false;
    }

    /// <summary>
    /// Builds a 12-point world-space line, trying Sprites/Default and then Unlit/Color. If neither
    /// shader is found, no material is assigned.
    /// </summary>
    private void EnsureBeamLine()
    {
        if (_beamLine != null)
        {
            return;
        }

        var lineObj = new GameObject("DiscBayPortalBeam");
        lineObj.transform.SetParent(transform, false);
        _beamLine = lineObj.AddComponent<LineRenderer>();
        _beamLine.useWorldSpace = true;
        _beamLine.positionCount = 12;
        _beamLine.numCapVertices = 4;
        _beamLine.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        _beamLine.receiveShadows = false;

        var shader = Shader.Find("Sprites/Default") ?? Shader.Find("Unlit/Color");
        if (shader != null)
        {
            var mat = new Material(shader);
            if (DrabenoContentAssets.UiBeamGradient != null)
            {
                mat.mainTexture = DrabenoContentAssets.UiBeamGradient.texture;
            }

            _beamLine.material = mat;
        }

        // Colour runs from pale yellow through orange at 0.45 to red, while alpha drops from 0.98
        // to 0.75 along the line.
        var grad = new Gradient();
        grad.SetKeys(
            new[]
            {
                new GradientColorKey(new Color(1f, 0.92f, 0.65f), 0f),
                new GradientColorKey(new Color(1f, 0.32f, 0.05f), 0.45f),
                new GradientColorKey(new Color(0.88f, 0.08f, 0.04f), 1f)
            },
            new[]
            {
                new GradientAlphaKey(0.98f, 0f),
                new GradientAlphaKey(0.9f, 0.7f),
                new GradientAlphaKey(0.75f, 1f)
            });
        _beamLine.colorGradient = grad;
        _beamLine.enabled = false;
    }

    /// <summary>
    /// A depth-first search in preorder with an exact ordinal name match. The root itself is tested
    /// first, and the first match is returned.
    /// </summary>
    private static Transform FindDeep(Transform root, string name)
    {
        if (root == null)
        {
            return null;
        }

        if (string.Equals(root.name, name, StringComparison.Ordinal))
        {
            return root;
        }

        for (var i = 0; i < root.childCount; i++)
        {
            var found = FindDeep(root.GetChild(i), name);
            if (found != null)
            {
                return found;
            }
        }

        return null;
    }
}
