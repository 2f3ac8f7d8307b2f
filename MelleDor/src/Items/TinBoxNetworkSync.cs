/*
 * Relays Tin Box events between the server and clients over Netcode named messages, with items
 * looked up in a static table keyed by NetworkObjectId. Clients send use requests and spent-state
 * queries to the server. The server runs the item's server-side handler, and for each visible
 * effect it applies the change locally when it is the host, then writes one buffer and sends it to
 * every other connected client. Receiving handlers read fields in the order they were written and
 * call the matching Apply method on the item. Handlers are registered by EnsureHandlersRegistered,
 * which the request senders and SendToRemoteClients call first, and removed by Reset, which also
 * empties the table.
 */
using System;
using System.Collections.Generic;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;
using Unity.Collections;
using Unity.Netcode;

namespace MelleDor.Items
{
    /// <summary>
    /// Named-message sync for the Tin Box: use requests, shake, final hit, vibrate,
    /// tray/beam opening and spent state. Items are looked up by NetworkObjectId;
    /// unknown ids are ignored.
    /// </summary>
    internal static class TinBoxNetworkSync
    {
        /// <summary>
        /// Shared by every send and receive path. Entries are added by RegisterItem and removed by
        /// UnregisterItem or Reset, so an item that was never registered cannot receive any
        /// message.
        /// </summary>
        private static readonly Dictionary<ulong, TinBoxItem> LiveItems = new Dictionary<ulong, TinBoxItem>();

        /// <summary>
        /// Sender and receiver register these exact strings, so renaming one on only one side
        /// silently drops that message.
        /// </summary>
        private const string MsgUseRequest     = "MelleDor.TinBox.UseRequest";      // client → server
        private const string MsgShake          = "MelleDor.TinBox.Shake";           // server → clients (+ host)
        private const string MsgFinalHit       = "MelleDor.TinBox.FinalHit";        // server → clients (+ host)
        private const string MsgStartVibrate   = "MelleDor.TinBox.StartVibrate";    // server → clients (+ host)
        private const string MsgOpenTrayBeam   = "MelleDor.TinBox.OpenTrayBeam";    // server → clients (+ host)
        private const string MsgMarkSpent      = "MelleDor.TinBox.MarkSpent";       // server → clients
        private const string MsgStateSyncReq   = "MelleDor.TinBox.StateSyncReq";    // client → server

        /// <summary>
        /// Prevents registering the same handler names twice. Reset clears it so that handlers can
        /// be registered again later.
        /// </summary>
        private static bool _registered;

        internal static void RegisterItem(TinBoxItem item)
        {
            // Only spawned items are stored. Registering again with the same id overwrites the
            // earlier entry.
            if (item != null && item.NetworkObject != null && item.IsSpawned)
                LiveItems[item.NetworkObjectId] = item;
        }

        internal static void UnregisterItem(TinBoxItem item)
        {
            // No spawn check here, so removal still works while the item is despawning. Removing
            // an id that is not present does nothing.
            if (item != null && item.NetworkObject != null)
                LiveItems.Remove(item.NetworkObjectId);
        }

        internal static void EnsureHandlersRegistered()
        {
            var nm = NetworkManager.Singleton;
            // When networking has not started, the method returns without setting the flag, so a
            // later call tries again.
            if (_registered || nm == null || nm.CustomMessagingManager == null) return;
            var mgr = nm.CustomMessagingManager;
            mgr.RegisterNamedMessageHandler(MsgUseRequest,    OnUseRequest);
            mgr.RegisterNamedMessageHandler(MsgShake,         OnShake);
            mgr.RegisterNamedMessageHandler(MsgFinalHit,      OnFinalHit);
            mgr.RegisterNamedMessageHandler(MsgStartVibrate,  OnStartVibrate);
            mgr.RegisterNamedMessageHandler(MsgOpenTrayBeam,  OnOpenTrayBeam);
            mgr.RegisterNamedMessageHandler(MsgMarkSpent,     OnMarkSpent);
            mgr.RegisterNamedMessageHandler(MsgStateSyncReq,  OnStateSyncRequest);
            // Set only after all seven handlers are registered.
            _registered = true;
        }

        /// <summary>Drop everything this module learned about live items and unregister the message handlers.</summary>
        internal static void Reset()
        {
            // The table is cleared even if handlers were never registered.
            LiveItems.Clear();
            var nm = NetworkManager.Singleton;
            if (_registered && nm != null && nm.CustomMessagingManager != null)
            {
                var mgr = nm.CustomMessagingManager;
                mgr.UnregisterNamedMessageHandler(MsgUseRequest);
                mgr.UnregisterNamedMessageHandler(MsgShake);
                mgr.UnregisterNamedMessageHandler(MsgFinalHit);
                mgr.UnregisterNamedMessageHandler(MsgStartVibrate);
                mgr.UnregisterNamedMessageHandler(MsgOpenTrayBeam);
                mgr.UnregisterNamedMessageHandler(MsgMarkSpent);
                mgr.UnregisterNamedMessageHandler(MsgStateSyncReq);
            }
            // Cleared even when the manager is already gone, so the next EnsureHandlersRegistered
            // registers against whatever manager exists then.
            _registered = false;
        }

        internal static void SendUseRequestToServer(ulong netId)
        {
            EnsureHandlersRegistered();
            var nm = NetworkManager.Singleton;
            if (nm == null) return;

            // On a server or host no message is sent. The handler runs directly, with the local
            // client id as the requester.
            if (nm.IsServer)
            {
                if (LiveItems.TryGetValue(netId, out var local) && local != null)
                    local.HandleUseRequestOnServer(nm.LocalClientId);
                return;
            }

            if (nm.CustomMessagingManager == null) return;

            // Capacity is exactly one ulong. The Temp allocation is disposed when the using block
            // ends.
            using (var writer = new FastBufferWriter(sizeof(ulong), Allocator.Temp, -1))
            {
                writer.WriteValueSafe(netId);
                nm.CustomMessagingManager.SendNamedMessage(MsgUseRequest, NetworkManager.ServerClientId, writer, NetworkDelivery.ReliableSequenced);
            }
        }

        /// <summary>
        /// Clients ask the host whether this item is already spent.
        /// </summary>
        internal static void RequestSpentStateFromServer(ulong netId)
        {
            EnsureHandlersRegistered();
            var nm = NetworkManager.Singleton;
            // The server already owns the spent state, so only clients ask for it.
            if (nm == null || nm.IsServer || nm.CustomMessagingManager == null) return;
            using (var writer = new FastBufferWriter(sizeof(ulong), Allocator.Temp, -1))
            {
                writer.WriteValueSafe(netId);
                nm.CustomMessagingManager.SendNamedMessage(MsgStateSyncReq, NetworkManager.ServerClientId, writer, NetworkDelivery.ReliableSequenced);
            }
        }

        /// <summary>Server broadcasts to all clients (and the host) that an item shook, with the press count.</summary>
        internal static void BroadcastShake(ulong netId, int pressCount)
        {
            // Host runs a client too — apply locally.
            if (LiveItems.TryGetValue(netId, out var local) && local != null
                && NetworkManager.Singleton != null && NetworkManager.Singleton.IsHost)
                local.ApplyShakeClient(pressCount);

            // Payload is netId (8 bytes) then pressCount (4 bytes), 12 bytes within the 16-byte
            // buffer. OnShake reads the fields in the same order.
            SendToRemoteClients(MsgShake, w =>
            {
                w.WriteValueSafe(netId);
                w.WriteValueSafe(pressCount);
            }, 16);
        }

        /// <summary>Server broadcasts to all clients (and the host) that the final hit landed.</summary>
        internal static void BroadcastFinalHit(ulong netId, ulong activatorClientId)
        {
            // Apply locally for the host; remote sends skip it.
            if (LiveItems.TryGetValue(netId, out var local) && local != null
                && NetworkManager.Singleton != null && NetworkManager.Singleton.IsHost)
                local.ApplyFinalHitClient(activatorClientId);

            // Two ulongs fill 16 of the 24 bytes. The activator id lets each client know who
            // triggered the final hit.
            SendToRemoteClients(MsgFinalHit, w =>
            {
                w.WriteValueSafe(netId);
                w.WriteValueSafe(activatorClientId);
            }, 24);
        }

        /// <summary>
        /// Carries only the item id, with no extra parameters.
        /// </summary>
        internal static void BroadcastStartVibrate(ulong netId)
        {
            // Apply locally for the host; remote sends skip it.
            if (LiveItems.TryGetValue(netId, out var local) && local != null
                && NetworkManager.Singleton != null && NetworkManager.Singleton.IsHost)
                local.ApplyStartVibrateClient();

            SendToRemoteClients(MsgStartVibrate, w => w.WriteValueSafe(netId), 16);
        }

        /// <summary>
        /// Payload is the ulong id, a Vector3 (three floats) and a float yaw: 8 + 12 + 4 = 24 bytes
        /// within 32.
        /// </summary>
        internal static void BroadcastOpenTrayAndBeam(ulong netId, Vector3 portalPos, float portalYaw)
        {
            if (LiveItems.TryGetValue(netId, out var local) && local != null
                && NetworkManager.Singleton != null && NetworkManager.Singleton.IsHost)
                local.ApplyOpenTrayAndBeamClient(portalPos, portalYaw);

            SendToRemoteClients(MsgOpenTrayBeam, w =>
            {
                w.WriteValueSafe(netId);
                w.WriteValueSafe(portalPos);
                w.WriteValueSafe(portalYaw);
            }, 32);
        }

        /// <summary>
        /// Reaches every client that is connected now. Clients that join later learn the spent
        /// state through RequestSpentStateFromServer instead.
        /// </summary>
        internal static void BroadcastMarkSpent(ulong netId)
        {
            if (LiveItems.TryGetValue(netId, out var local) && local != null
                && NetworkManager.Singleton != null && NetworkManager.Singleton.IsHost)
                local.ApplySpentClient();

            SendToRemoteClients(MsgMarkSpent, w => w.WriteValueSafe(netId), 16);
        }

        /// <summary>
        /// Targeted reply used only by OnStateSyncRequest, so that only the asking client is told.
        /// </summary>
        private static void SendMarkSpentToClient(ulong targetClientId, ulong netId)
        {
            var nm = NetworkManager.Singleton;
            if (nm == null || !nm.IsServer || nm.CustomMessagingManager == null) return;
            using (var writer = new FastBufferWriter(sizeof(ulong), Allocator.Temp, -1))
            {
                writer.WriteValueSafe(netId);
                nm.CustomMessagingManager.SendNamedMessage(MsgMarkSpent, targetClientId, writer, NetworkDelivery.ReliableSequenced);
            }
        }

        /// <summary>
        /// The payload is written once and the same buffer is sent to each recipient. The capacity
        /// must cover everything the write delegate adds.
        /// </summary>
        private static void SendToRemoteClients(string msg, Action<FastBufferWriter> write, int capacity)
        {
            EnsureHandlersRegistered();
            var nm = NetworkManager.Singleton;
            // A non-server caller sends nothing. On a client, a Broadcast call therefore has no
            // effect beyond its host-only local apply, which also does not run.
            if (nm == null || !nm.IsServer || nm.CustomMessagingManager == null) return;
            using (var writer = new FastBufferWriter(capacity, Allocator.Temp, -1))
            {
                write(writer);
                foreach (var client in nm.ConnectedClientsIds)
                {
                    if (nm.IsHost && client == nm.LocalClientId) continue; // host already applied
                    nm.CustomMessagingManager.SendNamedMessage(msg, client, writer, NetworkDelivery.ReliableSequenced);
                }
            }
        }

        private static void OnUseRequest(ulong senderClientId, FastBufferReader reader)
        {
            var nm = NetworkManager.Singleton;
            // Only the server acts on use requests. The sender id is passed on so the item knows
            // which client asked.
            if (nm == null || !nm.IsServer) return;
            reader.ReadValueSafe(out ulong netId);
            if (LiveItems.TryGetValue(netId, out var item) && item != null)
                item.HandleUseRequestOnServer(senderClientId);
        }

        private static void OnShake(ulong senderClientId, FastBufferReader reader)
        {
            if (senderClientId != NetworkManager.ServerClientId) return; // only trust server-originated updates
            // Read order must match the write order in BroadcastShake, or the press count is read
            // from the wrong bytes.
            reader.ReadValueSafe(out ulong netId);
            reader.ReadValueSafe(out int pressCount);
            if (LiveItems.TryGetValue(netId, out var item) && item != null)
                item.ApplyShakeClient(pressCount);
        }

        private static void OnFinalHit(ulong senderClientId, FastBufferReader reader)
        {
            // Same server-only check as OnShake, which applies to every server-to-client message.
            if (senderClientId != NetworkManager.ServerClientId) return;
            reader.ReadValueSafe(out ulong netId);
            reader.ReadValueSafe(out ulong activatorClientId);
            if (LiveItems.TryGetValue(netId, out var item) && item != null)
                item.ApplyFinalHitClient(activatorClientId);
        }

        private static void OnStartVibrate(ulong senderClientId, FastBufferReader reader)
        {
            if (senderClientId != NetworkManager.ServerClientId) return;
            reader.ReadValueSafe(out ulong netId);
            if (LiveItems.TryGetValue(netId, out var item) && item != null)
                item.ApplyStartVibrateClient();
        }

        private static void OnOpenTrayBeam(ulong senderClientId, FastBufferReader reader)
        {
            if (senderClientId != NetworkManager.ServerClientId) return;
            reader.ReadValueSafe(out ulong netId);
            // Reads the Vector3, then the float, mirroring BroadcastOpenTrayAndBeam.
            reader.ReadValueSafe(out Vector3 pos);
            reader.ReadValueSafe(out float yaw);
            if (LiveItems.TryGetValue(netId, out var item) && item != null)
                item.ApplyOpenTrayAndBeamClient(pos, yaw);
        }

        private static void OnMarkSpent(ulong senderClientId, FastBufferReader reader)
        {
            if (senderClientId != NetworkManager.ServerClientId) return;
            reader.ReadValueSafe(out ulong netId);
            if (LiveItems.TryGetValue(netId, out var item) && item != null)
                item.ApplySpentClient();
        }

        private static void OnStateSyncRequest(ulong senderClientId, FastBufferReader reader)
        {
            var nm = NetworkManager.Singleton;
            if (nm == null || !nm.IsServer) return;
            reader.ReadValueSafe(out ulong netId);
            // The server replies only when the item is spent. For unspent or unknown items no
            // reply is sent, and the client keeps its current state.
            if (LiveItems.TryGetValue(netId, out var item) && item != null && item.IsSpent)
                SendMarkSpentToClient(senderClientId, netId);
        }
    }
}
