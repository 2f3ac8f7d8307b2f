// Stand-in for the maker's core companion mod: the Drabeno spawn signal and summon registry, the HUD takeover signal, and the plug-in that keeps their network messages registered.
using System;
using System.Collections.Generic;
using BepInEx;
using GameNetcodeStuff;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using ZENRIRIXCore.Modules.Drabeno;

namespace ZENRIRIXCore
{
    /// <summary>
    /// Registers the core's named messages on each new listening session, clears the Drabeno
    /// activity when the ship leaves or resets (shipIsLeaving set or shipHasLanded cleared) and
    /// when the session ends.
    /// </summary>
    [BepInPlugin("com.zenririx.core", "ZENRIRIX Core", "1.0.0")]
    public class CorePlugin : BaseUnityPlugin
    {
        private bool _wasLanded;

        private void Update()
        {
            CoreNet.EnsureHandlers();

            var round = StartOfRound.Instance;
            bool landed = round != null && round.shipHasLanded && !round.shipIsLeaving;
            if (_wasLanded && !landed)
                DrabenoSummonRegistry.ClearActive();
            _wasLanded = landed;
        }

        private void OnDestroy()
        {
            CoreNet.Forget();
            DrabenoSummonRegistry.ClearActive();
        }
    }

    internal static class CoreNet
    {
        internal const string SpawnedMessage = "ZENRIRIXCore.Drabeno.Spawned";
        internal const string ActiveMessage = "ZENRIRIXCore.Drabeno.Active";

        private static CustomMessagingManager _registeredOn;

        /// <summary>Registers the handlers once per listening CustomMessagingManager; forgets it when the session stops.</summary>
        internal static void EnsureHandlers()
        {
            var manager = NetworkManager.Singleton;
            if (manager == null || !manager.IsListening || manager.CustomMessagingManager == null)
            {
                if (_registeredOn != null)
                {
                    _registeredOn = null;
                    DrabenoSummonRegistry.ClearActive();
                }
                return;
            }

            var messaging = manager.CustomMessagingManager;
            if (ReferenceEquals(messaging, _registeredOn))
                return;

            messaging.RegisterNamedMessageHandler(SpawnedMessage, OnSpawnedMessage);
            messaging.RegisterNamedMessageHandler(ActiveMessage, OnActiveMessage);
            _registeredOn = messaging;
        }

        internal static void Forget() => _registeredOn = null;

        /// <summary>Server: sends one int or bool payload to every connected client except this peer.</summary>
        internal static void SendToOtherClients<T>(string name, T value) where T : unmanaged
        {
            var manager = NetworkManager.Singleton;
            if (manager == null || !manager.IsListening || !manager.IsServer || manager.CustomMessagingManager == null)
                return;

            var targets = new List<ulong>();
            foreach (var clientId in manager.ConnectedClientsIds)
            {
                if (clientId != manager.LocalClientId)
                    targets.Add(clientId);
            }
            if (targets.Count == 0)
                return;

            var writer = new FastBufferWriter(16, Allocator.Temp);
            try
            {
                writer.WriteValueSafe(value);
                manager.CustomMessagingManager.SendNamedMessage(name, targets, writer, NetworkDelivery.ReliableSequenced);
            }
            finally
            {
                writer.Dispose();
            }
        }

        private static void OnSpawnedMessage(ulong senderClientId, FastBufferReader messagePayload)
        {
            if (senderClientId != NetworkManager.ServerClientId)
                return;
            messagePayload.ReadValueSafe(out int targetPlayerIndex);
            DrabenoSpawnedSignal.FireLocal(targetPlayerIndex);
        }

        private static void OnActiveMessage(ulong senderClientId, FastBufferReader messagePayload)
        {
            if (senderClientId != NetworkManager.ServerClientId)
                return;
            messagePayload.ReadValueSafe(out bool active);
            if (active)
                DrabenoSummonRegistry.MarkActive();
            else
                DrabenoSummonRegistry.ClearActive();
        }
    }
}

namespace ZENRIRIXCore.Modules.Drabeno
{
    public static class DrabenoSpawnedSignal
    {
        public static event Action<int> SpawnedForTargetPlayerIndex;

        /// <summary>Fires the event on this peer; a listening server also tells the other clients, which fire it too.</summary>
        public static void Raise(int targetPlayerIndex)
        {
            CoreNet.EnsureHandlers();
            FireLocal(targetPlayerIndex);
            CoreNet.SendToOtherClients(CoreNet.SpawnedMessage, targetPlayerIndex);
        }

        internal static void FireLocal(int targetPlayerIndex) => SpawnedForTargetPlayerIndex?.Invoke(targetPlayerIndex);
    }

    public struct PortalSpot
    {
        public Vector3 Position;
        public float YawDegrees;
        public float WidthMeters;
        public bool OnWall;
        public bool Walks;
        public bool Outside;
    }

    public static class DrabenoSummonRegistry
    {
        private const float PortalDistanceMeters = 3f;
        private const float PortalWidthMeters = 2.4f;
        /// <summary>The game's interiors lie far below the moon surface, so a spot below this height is inside.</summary>
        private const float InteriorBelowY = -80f;

        private static bool _active;
        private static NetworkManager _activeSession;
        private static GameObject _drabeno;

        /// <summary>Active only within the session it was marked in.</summary>
        public static bool IsDrabenoActiveOnMoon()
        {
            return _active && _activeSession != null && _activeSession == NetworkManager.Singleton && _activeSession.IsListening;
        }

        /// <summary>A spot 3 m in front of the activator's horizontal facing (world forward without one), at the origin's height, facing back toward the origin.</summary>
        public static bool TryResolvePortalSpotNear(Vector3 origin, PlayerControllerB activator, out PortalSpot spot)
        {
            Vector3 forward = activator != null ? activator.transform.forward : Vector3.forward;
            forward.y = 0f;
            if (forward.sqrMagnitude < 1e-6f)
                forward = Vector3.forward;
            forward.Normalize();

            Vector3 position = origin + forward * PortalDistanceMeters;
            position.y = origin.y;
            Vector3 back = origin - position;

            spot = new PortalSpot
            {
                Position = position,
                YawDegrees = Mathf.Atan2(back.x, back.z) * Mathf.Rad2Deg,
                WidthMeters = PortalWidthMeters,
                OnWall = false,
                Walks = true,
                Outside = origin.y > InteriorBelowY
            };
            return true;
        }

        /// <summary>
        /// Server only. Marks Drabeno active (synced to clients), places a plain "Drabeno" object at
        /// the spot and raises the spawn signal for the hunted player. The enemy itself (AI, model,
        /// sounds) is not rebuilt here.
        /// </summary>
        public static bool TrySummonDrabenoAtPortal(PortalSpot spot, PlayerControllerB huntedTarget)
        {
            var manager = NetworkManager.Singleton;
            if (manager == null || !manager.IsListening || !manager.IsServer)
                return false;
            if (huntedTarget == null || IsDrabenoActiveOnMoon())
                return false;

            CoreNet.EnsureHandlers();
            MarkActive();
            _drabeno = new GameObject("Drabeno");
            _drabeno.transform.SetPositionAndRotation(spot.Position, Quaternion.Euler(0f, spot.YawDegrees, 0f));
            CoreNet.SendToOtherClients(CoreNet.ActiveMessage, true);

            DrabenoSpawnedSignal.Raise((int)huntedTarget.playerClientId);
            return true;
        }

        internal static void MarkActive()
        {
            _active = true;
            _activeSession = NetworkManager.Singleton;
        }

        internal static void ClearActive()
        {
            _active = false;
            _activeSession = null;
            if (_drabeno != null)
                UnityEngine.Object.Destroy(_drabeno);
            _drabeno = null;
        }
    }
}

namespace ZENRIRIXCore.Modules.Hud
{
    /// <summary>
    /// Who holds the HUD takeover voice. The HUD modules that would yield to it are not rebuilt,
    /// so it only keeps the holders for others to read.
    /// </summary>
    public static class AlertTakeoverHudSignal
    {
        private static readonly List<string> _holders = new List<string>();

        public static bool IsActive => _holders.Count > 0;

        public static void Begin(string holder, float fadeOutSeconds)
        {
            if (!string.IsNullOrEmpty(holder) && !_holders.Contains(holder))
                _holders.Add(holder);
        }

        public static void End(string holder, float fadeInSeconds) => _holders.Remove(holder);
    }
}
