using System;
using System.Collections;
using System.Collections.Generic;
using GameNetcodeStuff;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace MelleDor.Items;

/// <summary>
/// Host-authoritative shield state keyed by client id. The host applies every change first and
/// broadcasts it; clients mirror the broadcast and report only damage taken by their own player.
/// </summary>
internal static class DondaVestShieldManager
{
    /// <summary>
    /// Holds only positive values because ApplyShieldStateLocal removes an entry at zero, so Count
    /// &gt; 0 means at least one live shield.
    /// </summary>
    private static readonly Dictionary<ulong, int> ShieldByClientId = new();

    private const string MsgEquipRequest = "ZENRIRIX.DondaVest.EquipReq";
    private const string MsgShieldReport = "ZENRIRIX.DondaVest.ShieldReport";
    private const string MsgShieldState = "ZENRIRIX.DondaVest.ShieldState";
    private const string MsgRequestFullSync = "ZENRIRIX.DondaVest.SyncReq";

    // Fallback cleanup must happen on the server/host.
    private const float RemoteDespawnFallbackDelaySeconds = 2f;

    // ulong + int + byte + consumed ulong.
    private const int ShieldStatePayloadBytes = 8 + 4 + 1 + 8;

    /// <summary>
    /// Prevents registering the four named-message handlers twice; ResetAll clears it after
    /// unregistering.
    /// </summary>
    private static bool _handlersRegistered;
    /// <summary>
    /// A client asks for the full shield table once per session; ResetAll clears the flag so the
    /// next session asks again.
    /// </summary>
    private static bool _requestedInitialSync;

    internal static bool HasAnyActiveShields => ShieldByClientId.Count > 0;

    /// <summary>
    /// The configured value is raised to at least 1 so an equip always yields a live shield, and
    /// 100 is used when the config entry is absent. A configured 0 or -5 gives 1.
    /// </summary>
    internal static int MaxShieldHp =>
        DrabenoContentPlugin.DondaVestShieldHp != null
            ? Mathf.Max(1, DrabenoContentPlugin.DondaVestShieldHp.Value)
            : 100;

    /// <summary>
    /// A missing entry reads as 0, which every caller treats as no shield.
    /// </summary>
    internal static int GetShieldHp(ulong clientId) =>
        ShieldByClientId.TryGetValue(clientId, out var hp) ? hp : 0;

    /// <summary>
    /// Lethal Company can reuse one PlayerControllerB object for several
    /// different clients across a run, so shields are keyed by client id
    /// instead of by player object.
    ///
    /// The host's player object is the notable special case: Unity can report
    /// actualClientId 0, while multiplayer clients usually use 1+.
    /// </summary>
    internal static bool TryGetNetworkedShieldClientId(PlayerControllerB player, out ulong clientId)
    {
        clientId = 0UL;
        if (player == null)
            return false;

        var id = player.actualClientId;
        // Id 0 is accepted only for the first entry of allPlayerScripts. Any other controller
        // reporting 0 counts as not networked, so it cannot read or overwrite the host's shield.
        if (id == 0UL)
        {
            var round = StartOfRound.Instance;
            if (round != null &&
                round.allPlayerScripts != null &&
                round.allPlayerScripts.Length > 0 &&
                round.allPlayerScripts[0] != null &&
                player != round.allPlayerScripts[0])
            {
                return false;
            }
        }

        clientId = id;
        return true;
    }

    internal static void EnsureHandlersRegistered()
    {
        var networkManager = NetworkManager.Singleton;
        if (networkManager == null || networkManager.CustomMessagingManager == null)
            return;

        if (!_handlersRegistered)
        {
            networkManager.CustomMessagingManager.RegisterNamedMessageHandler(MsgEquipRequest, OnServerEquipRequest);
            networkManager.CustomMessagingManager.RegisterNamedMessageHandler(MsgShieldReport, OnServerShieldReport);
            networkManager.CustomMessagingManager.RegisterNamedMessageHandler(MsgShieldState, OnClientShieldState);
            networkManager.CustomMessagingManager.RegisterNamedMessageHandler(MsgRequestFullSync, OnServerFullSyncRequest);
            _handlersRegistered = true;
        }

        // Only a connected non-host client requests a full sync; the host already holds the
        // authoritative table.
        if (!networkManager.IsServer && networkManager.IsConnectedClient && !_requestedInitialSync)
        {
            // Set before sending so repeated calls from the equip and damage paths never resend.
            _requestedInitialSync = true;

            // The server handler never reads this payload; the single marker byte only gives the
            // message a body.
            using var writer = new FastBufferWriter(4, Allocator.Temp);
            byte marker = 1;
            writer.WriteValueSafe(in marker);
            networkManager.CustomMessagingManager.SendNamedMessage(MsgRequestFullSync, NetworkManager.ServerClientId, writer, NetworkDelivery.ReliableFragmentedSequenced);
        }
    }

    /// <summary>
    /// Full teardown for leaving a session. Handlers are unregistered so the next
    /// EnsureHandlersRegistered registers them on the current NetworkManager.
    /// </summary>
    internal static void ResetAll()
    {
        DondaVestCosmeticMount.ClearAll();
        ShieldByClientId.Clear();
        _requestedInitialSync = false;

        var networkManager = NetworkManager.Singleton;
        if (_handlersRegistered && networkManager != null && networkManager.CustomMessagingManager != null)
        {
            networkManager.CustomMessagingManager.UnregisterNamedMessageHandler(MsgEquipRequest);
            networkManager.CustomMessagingManager.UnregisterNamedMessageHandler(MsgShieldReport);
            networkManager.CustomMessagingManager.UnregisterNamedMessageHandler(MsgShieldState);
            networkManager.CustomMessagingManager.UnregisterNamedMessageHandler(MsgRequestFullSync);
        }
        // Cleared even when no manager is left, so registration is retried later.
        _handlersRegistered = false;
    }

    /// <summary>
    /// Round transitions recreate every client-side PlayerControllerB object,
    /// so a stale object->shield map must be discarded before new contracts run.
    /// </summary>
    internal static void ClearAllShieldsForNewRound()
    {
        // Unlike ResetAll, this keeps the handlers and the sync flag and drops only state and
        // cosmetics.
        DondaVestCosmeticMount.ClearAll();
        ShieldByClientId.Clear();
    }

    internal static void RequestEquipFromLocalClient(DondaVestItem item, PlayerControllerB player)
    {
        // Only the owner of the player object may request an equip.
        if (item == null || player == null || !player.IsOwner)
            return;

        EnsureHandlersRegistered();

        var networkManager = NetworkManager.Singleton;
        if (networkManager == null)
            return;

        // An unspawned item has no network id the server could resolve.
        var itemNet = item.NetworkObject;
        if (itemNet == null || !itemNet.IsSpawned)
            return;

        // The host equips directly with its own client id instead of messaging itself.
        if (networkManager.IsServer)
        {
            ServerExecuteEquip(player.actualClientId, itemNet.NetworkObjectId);
            return;
        }

        if (networkManager.CustomMessagingManager != null)
        {
            // The payload is only the 8-byte item id. The server takes the player from the sender
            // id, so a client cannot equip for someone else.
            using var writer = new FastBufferWriter(8, Allocator.Temp);
            var id = itemNet.NetworkObjectId;
            writer.WriteValueSafe(in id);
            networkManager.CustomMessagingManager.SendNamedMessage(MsgEquipRequest, NetworkManager.ServerClientId, writer, NetworkDelivery.ReliableFragmentedSequenced);
        }
    }

    private static void OnServerEquipRequest(ulong senderClientId, FastBufferReader reader)
    {
        var networkManager = NetworkManager.Singleton;
        if (networkManager == null || !networkManager.IsServer)
            return;

        reader.ReadValueSafe(out ulong itemNetworkId);
        ServerExecuteEquip(senderClientId, itemNetworkId);
    }

    private static void ServerExecuteEquip(ulong playerClientId, ulong itemNetworkId)
    {
        var networkManager = NetworkManager.Singleton;
        if (networkManager == null || !networkManager.IsServer || networkManager.SpawnManager == null)
            return;

        if (!networkManager.SpawnManager.SpawnedObjects.TryGetValue(itemNetworkId, out var itemNet) || itemNet == null)
            return;

        var vestItem = itemNet.GetComponent<DondaVestItem>();
        if (vestItem == null)
            return;

        var holder = vestItem.playerHeldBy;
        // The requester must be the living player currently holding this vest, or the request is
        // dropped with no shield change.
        if (holder == null || holder.actualClientId != playerClientId || holder.isPlayerDead)
            return;

        // Stays 0 when the host consumes its own vest; on the wire 0 means no item for clients to
        // remove.
        ulong despawnNetId = 0;

        // HOST EDGE CASE:
        // The host holds the item itself, so it can despawn the held object directly.
        if (holder.IsOwner)
        {
            try
            {
                HUDManager.Instance?.ClearControlTips();
                holder.DespawnHeldObject();
            }
            catch (Exception ex)
            {
                DrabenoContentPlugin.Log?.LogWarning("[DondaVest] Host DespawnHeldObject fallback on equip: " + ex.Message);
                // If the normal held-item despawn throws, the network object is despawned directly
                // so the vest is still consumed.
                if (itemNet != null && itemNet.IsSpawned)
                    itemNet.Despawn(destroy: true);
            }
        }
        else
        {
            // A remote holder clears its own hotbar, so the id travels with the state broadcast. A
            // delayed server fallback removes the object if it is still spawned.
            despawnNetId = itemNet.NetworkObjectId;

            // DespawnHeldObject() clears the holder's ItemSlot before the server-owned
            // Despawn packet reaches the remote player. Do not depend on a clear local
            // reference: after that slot reset, a local null check sees no hotbar item.
            var round = StartOfRound.Instance;
            // StartOfRound hosts the coroutine; the holder is used only when no round object
            // exists.
            MonoBehaviour coroutineHost = round ?? (MonoBehaviour)holder;
            if (coroutineHost != null)
                coroutineHost.StartCoroutine(ServerFallbackDespawnCoroutine(itemNet, vestItem, RemoteDespawnFallbackDelaySeconds));
        }

        // Every equip sets the shield to the full maximum, replacing any remaining value rather
        // than adding to it.
        BroadcastState(playerClientId, MaxShieldHp, showEquipNotice: true, consumedItemNetId: despawnNetId);
    }

    private static void OnServerShieldReport(ulong senderClientId, FastBufferReader reader)
    {
        var networkManager = NetworkManager.Singleton;
        if (networkManager == null || !networkManager.IsServer)
            return;

        reader.ReadValueSafe(out int reportedHp);

        // Clamp, then cap at the current value so a report can only lower HP. With max 100 and
        // current 40, a report of 70 gives 40, and a report of -5 gives 0, which removes the
        // shield.
        int clamped = Mathf.Clamp(reportedHp, 0, MaxShieldHp);
        int current = GetShieldHp(senderClientId);

        // Clients may only report damage being applied. Never let them upgrade HP.
        if (clamped > current)
            clamped = current;

        BroadcastState(senderClientId, clamped, showEquipNotice: false, consumedItemNetId: 0);
    }

    private static void OnServerFullSyncRequest(ulong senderClientId, FastBufferReader reader)
    {
        var networkManager = NetworkManager.Singleton;
        if (networkManager == null || !networkManager.IsServer || networkManager.CustomMessagingManager == null)
            return;

        foreach (var kv in ShieldByClientId)
        {
            if (kv.Value <= 0)
                continue;

            // Same layout as BroadcastState, sent only to the requester. Notice flag 0 shows no
            // equip tip, and consumed id 0 removes no hotbar item.
            using var writer = new FastBufferWriter(ShieldStatePayloadBytes, Allocator.Temp);
            ulong id = kv.Key;
            writer.WriteValueSafe(in id);
            int hp = kv.Value;
            writer.WriteValueSafe(in hp);
            byte noNotice = 0;
            writer.WriteValueSafe(in noNotice);
            id = 0;
            writer.WriteValueSafe(in id);

            // Late joiners need the state of every active plate,
            // not just the local player whose damage hook happened to send a report.
            networkManager.CustomMessagingManager.SendNamedMessage(MsgShieldState, senderClientId, writer, NetworkDelivery.ReliableFragmentedSequenced);
        }
    }

    private static void BroadcastState(ulong playerClientId, int newShieldHp, bool showEquipNotice, ulong consumedItemNetId)
    {
        // The host applies first so its own state and HUD match the broadcast. OnClientShieldState
        // then ignores the echo on the host.
        ApplyShieldStateLocal(playerClientId, newShieldHp, showEquipNotice);

        var networkManager = NetworkManager.Singleton;
        if (networkManager == null || !networkManager.IsServer || networkManager.CustomMessagingManager == null)
            return;

        // 21 bytes in fixed order: client id, HP, notice flag, consumed item id. Readers must use
        // the same order.
        using var writer = new FastBufferWriter(ShieldStatePayloadBytes, Allocator.Temp);
        writer.WriteValueSafe(in playerClientId);
        writer.WriteValueSafe(in newShieldHp);

        byte notice = showEquipNotice ? (byte)1 : (byte)0;
        writer.WriteValueSafe(in notice);

        // Broadcast despawn target with shield state. The target scans its own hotbar
        // slots because its local NetworkObject reference may already be invalid/null
        // after the server-side DespawnHeldObject() resets ItemSlot[currentItemSlot].
        writer.WriteValueSafe(in consumedItemNetId);
        networkManager.CustomMessagingManager.SendNamedMessageToAll(MsgShieldState, writer, NetworkDelivery.ReliableFragmentedSequenced);
    }

    private static void OnClientShieldState(ulong senderClientId, FastBufferReader reader)
    {
        // Server has already performed this exact state transition. Re-running it
        // would create duplicate HUD notices on the host.
        var networkManager = NetworkManager.Singleton;
        if (networkManager != null && networkManager.IsServer)
            return;

        reader.ReadValueSafe(out ulong playerClientId);
        reader.ReadValueSafe(out int newShieldHp);
        reader.ReadValueSafe(out byte noticeByte);

        // The consumed id is optional. A payload without its trailing 8 bytes still parses, and 0
        // means nothing to remove.
        ulong consumedItemNetId = 0UL;
        if (reader.TryBeginRead(8))
            reader.ReadValueSafe(out consumedItemNetId);

        // Only the owning client removes the item from its own hotbar; other clients just update
        // shield state.
        if (consumedItemNetId != 0UL)
        {
            var player = FindPlayerByClientId(playerClientId);
            if (player != null && player.IsOwner)
                ConsumeOwnedVestFromHotbar(player, consumedItemNetId);
        }

        ApplyShieldStateLocal(playerClientId, newShieldHp, showEquipNotice: noticeByte != 0);
    }

    /// <summary>
    /// Client-side mirror of the host's post-DespawnHeldObject safety check.
    /// The item was probably held before equip, so first check currentlyHeldObjectServer;
    /// otherwise scan the hotbar slots for the consumed item.
    /// </summary>
    private static void ConsumeOwnedVestFromHotbar(PlayerControllerB player, ulong consumedItemNetId)
    {
        try
        {
            // DespawnHeldObject acts only on the held slot. If the player switched slots, the
            // matching slot is destroyed by index instead.
            if (player.currentlyHeldObjectServer != null &&
                player.currentlyHeldObjectServer.NetworkObjectId == consumedItemNetId)
            {
                HUDManager.Instance?.ClearControlTips();
                player.DespawnHeldObject();
                return;
            }

            if (player.ItemSlots != null)
            {
                for (int i = 0; i < player.ItemSlots.Length; i++)
                {
                    var slotItem = player.ItemSlots[i];
                    if (slotItem != null && slotItem.NetworkObjectId == consumedItemNetId)
                    {
                        HUDManager.Instance?.ClearControlTips();
                        player.DestroyItemInSlotAndSync(i);
                        return;
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // Failures are logged and swallowed so the caller still applies the shield state.
            DrabenoContentPlugin.Log?.LogWarning("[DondaVest] Remote client hotbar cleanup warning: " + ex.Message);
        }
    }

    /// <summary>
    /// Without a NetworkManager, state stays local, and the host broadcasts directly. A client
    /// applies at once and then reports to the host, which can lower the value but never raise it.
    /// </summary>
    internal static void ReportLocalShieldUpdate(ulong playerClientId, int newShieldHp)
    {
        EnsureHandlersRegistered();

        var networkManager = NetworkManager.Singleton;
        if (networkManager == null)
        {
            ApplyShieldStateLocal(playerClientId, newShieldHp, false);
            return;
        }

        if (networkManager.IsServer)
        {
            BroadcastState(playerClientId, newShieldHp, false, 0);
            return;
        }

        // The host's later broadcast overwrites this local value with the authoritative number.
        ApplyShieldStateLocal(playerClientId, newShieldHp, false);
        if (networkManager.CustomMessagingManager != null)
        {
            using var writer = new FastBufferWriter(4, Allocator.Temp);
            writer.WriteValueSafe(in newShieldHp);
            networkManager.CustomMessagingManager.SendNamedMessage(MsgShieldReport, NetworkManager.ServerClientId, writer, NetworkDelivery.ReliableFragmentedSequenced);
        }
    }

    private static void ApplyShieldStateLocal(ulong playerClientId, int newShieldHp, bool showEquipNotice)
    {
        // Read before the write so the broken tip fires only on a positive-to-zero transition.
        int previous = GetShieldHp(playerClientId);
        int next = Mathf.Max(0, newShieldHp);

        // Zero or negative HP removes the entry, keeping the map to live shields.
        if (next > 0)
            ShieldByClientId[playerClientId] = next;
        else
            ShieldByClientId.Remove(playerClientId);

        var player = FindPlayerByClientId(playerClientId);
        if (player != null)
        {
            // A dead player never gets the cosmetic mounted, even if an entry remains.
            if (next > 0 && !player.isPlayerDead)
                DondaVestCosmeticMount.SyncPlayer(player);
            else
                DondaVestCosmeticMount.UnmountPlayer(playerClientId, player);

            // Tips appear only on the client that owns this player.
            if (player.IsOwner)
            {
                var hud = HUDManager.Instance;
                if (hud != null)
                {
                    if (showEquipNotice)
                        hud.DisplayTip("DONDA VEST EQUIPPED", $"{next} HP shield active.", isWarning: false, useSave: false, prefsKey: "LC_Tip1");
                    else if (previous > 0 && next == 0)
                        hud.DisplayTip("DONDA VEST BROKEN", "Your vest absorbed 100 damage and shattered.", isWarning: true, useSave: false, prefsKey: "LC_Tip1");
                }
            }
        }
        else if (next == 0)
        {
            // With no matching controller, the cosmetic is still cleared by client id when the
            // shield ends.
            DondaVestCosmeticMount.UnmountPlayer(playerClientId, null);
        }
    }

    /// <summary>
    /// Returns null when no round is loaded or no controller matches.
    /// </summary>
    internal static PlayerControllerB FindPlayerByClientId(ulong clientId)
    {
        var round = StartOfRound.Instance;
        if (round == null || round.allPlayerScripts == null)
            return null;

        for (int i = 0; i < round.allPlayerScripts.Length; i++)
        {
            // Client id 0 is the start-of-round host's own controller. Other client
            // ids are real network clients and must never be promoted to that slot.
            if (clientId == 0UL && i > 0)
                continue;

            var player = round.allPlayerScripts[i];
            if (player != null && player.actualClientId == clientId)
                return player;
        }

        return null;
    }

    /// <summary>
    /// Server-only fallback that removes the consumed vest after a delay if it is
    /// still spawned, so it cannot survive on the server or in a remote hotbar.
    /// The cleanup does not depend on the item's owner.
    /// </summary>
    private static IEnumerator ServerFallbackDespawnCoroutine(NetworkObject itemNet, DondaVestItem vestItem, float delaySeconds)
    {
        // The delay gives the owning client time to drop the vest from its hotbar after the
        // broadcast. The server acts only if the vest is still spawned afterward.
        yield return new WaitForSeconds(delaySeconds);

        var networkManager = NetworkManager.Singleton;
        // Re-checked because the session may have ended during the delay.
        if (networkManager == null || !networkManager.IsServer)
            yield break;

        if (itemNet != null && itemNet.IsSpawned)
        {
            try
            {
                // Drop the item from its holder first, then fall through to the direct
                // despawn so the consumed item cannot survive on the server or in a remote hotbar.
                if (vestItem != null && vestItem.playerHeldBy != null)
                    vestItem.DiscardItem();
            }
            catch (Exception ex)
            {
                // Discard failures are logged at debug level, and the direct despawn below still
                // runs.
                DrabenoContentPlugin.Log?.LogDebug("[DondaVest] Fallback DiscardItem ignored: " + ex.Message);
            }

            if (itemNet != null && itemNet.IsSpawned)
                itemNet.Despawn(destroy: true);
        }
    }
}
