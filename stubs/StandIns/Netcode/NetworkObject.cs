// Stand-in for Unity.Netcode's NetworkObject, NetworkBehaviour and NetworkSpawnManager: ids, ownership, spawn/despawn with OnNetworkSpawn/OnNetworkDespawn.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Unity.Netcode
{
    public class NetworkSpawnManager
    {
        private readonly NetworkManager _manager;
        private ulong _nextNetworkObjectId = 1;

        public readonly Dictionary<ulong, NetworkObject> SpawnedObjects = new Dictionary<ulong, NetworkObject>();

        internal NetworkSpawnManager(NetworkManager manager)
        {
            _manager = manager;
        }

        internal void ResetIds() => _nextNetworkObjectId = 1;

        /// <summary>Next free id; ids already taken (e.g. by scene objects) are skipped.</summary>
        internal ulong NextNetworkObjectId()
        {
            while (SpawnedObjects.ContainsKey(_nextNetworkObjectId)) _nextNetworkObjectId++;
            return _nextNetworkObjectId++;
        }

        /// <summary>Registers an object that every peer builds itself (a scene object) under a fixed id; sends nothing.</summary>
        public void SpawnSceneObject(NetworkObject obj, ulong networkObjectId, ulong ownerClientId)
        {
            obj.Register(networkObjectId, ownerClientId, sceneObject: true);
            obj.InvokeNetworkSpawn();
        }
    }

    public class NetworkObject : MonoBehaviour
    {
        /// <summary>Identifies the prefab across peers; the plug-ins set this field by reflection.</summary>
        public uint GlobalObjectIdHash;

        public bool SynchronizeTransform = true;
        public bool SceneMigrationSynchronization = true;
        public bool DontDestroyWithOwner;

        // Session state, not prefab data: Instantiate leaves it at its defaults in the clone.
        [NotCloned] private ulong _networkObjectId;
        [NotCloned] private ulong _ownerClientId;
        [NotCloned] private bool _isSpawned;
        [NotCloned] private bool _isSceneObject;

        public ulong NetworkObjectId => _networkObjectId;
        public ulong OwnerClientId { get => _ownerClientId; internal set => _ownerClientId = value; }
        public bool IsSpawned => _isSpawned;
        internal bool IsSceneObject => _isSceneObject;

        public bool IsOwner
        {
            get
            {
                var nm = NetworkManager.Singleton;
                return nm != null && nm.IsListening && OwnerClientId == nm.LocalClientId;
            }
        }

        private void OnDestroy()
        {
            if (!IsSpawned || !IsRegistered()) return;
            var nm = NetworkManager.Singleton;
            if (nm.IsServer) nm.BroadcastDespawn(NetworkObjectId);
            nm.SpawnManager.SpawnedObjects.Remove(NetworkObjectId);
            MarkDespawned();
        }

        private bool IsRegistered()
        {
            var nm = NetworkManager.Singleton;
            return nm != null && nm.SpawnManager.SpawnedObjects.TryGetValue(NetworkObjectId, out var registered) && ReferenceEquals(registered, this);
        }

        public void Spawn(bool destroyWithScene = false) => SpawnWithOwnership(NetworkManager.ServerClientId, destroyWithScene);

        /// <summary>
        /// destroyWithScene is ignored here and nothing records it, unlike Unity Netcode, where it
        /// decides whether the spawned object is destroyed when its scene unloads.
        /// </summary>
        public void SpawnWithOwnership(ulong clientId, bool destroyWithScene = false)
        {
            var nm = RequireServer();
            if (IsSpawned) throw new InvalidOperationException($"{name} is already spawned.");
            Register(nm.SpawnManager.NextNetworkObjectId(), clientId, sceneObject: false);
            nm.BroadcastSpawn(this);
            InvokeNetworkSpawn();
        }

        public void Despawn(bool destroy = true)
        {
            var nm = RequireServer();
            if (!IsSpawned) throw new InvalidOperationException($"{name} is not spawned.");
            nm.BroadcastDespawn(NetworkObjectId);
            DespawnLocally(destroy);
        }

        public void ChangeOwnership(ulong newOwnerClientId)
        {
            var nm = RequireServer();
            if (!IsSpawned) throw new InvalidOperationException($"{name} is not spawned.");
            // Only the owner id changes and the change is broadcast; no OnGainedOwnership or
            // OnLostOwnership is called on the object's NetworkBehaviours, unlike Unity Netcode,
            // which calls them on the peers that gain or lose ownership.
            OwnerClientId = newOwnerClientId;
            nm.BroadcastOwnership(this);
        }

        private static NetworkManager RequireServer()
        {
            var nm = NetworkManager.Singleton;
            if (nm == null || !nm.IsListening)
                throw new InvalidOperationException("NetworkManager is not listening; start a host first.");
            if (!nm.IsServer)
                throw new InvalidOperationException("Only the server can spawn, despawn or change ownership of NetworkObjects.");
            return nm;
        }

        internal void Register(ulong networkObjectId, ulong ownerClientId, bool sceneObject)
        {
            _networkObjectId = networkObjectId;
            _ownerClientId = ownerClientId;
            _isSceneObject = sceneObject;
            _isSpawned = true;
            NetworkManager.Singleton.SpawnManager.SpawnedObjects[networkObjectId] = this;
        }

        /// <summary>OnNetworkDespawn, unregister and (optionally) destroy, on this peer only.</summary>
        internal void DespawnLocally(bool destroy)
        {
            var nm = NetworkManager.Singleton;
            if (IsRegistered()) nm.SpawnManager.SpawnedObjects.Remove(NetworkObjectId);
            MarkDespawned();
            if (destroy) Destroy(gameObject);
        }

        /// <summary>Calls OnNetworkDespawn and leaves the object unspawned (the caller has unregistered it).</summary>
        internal void MarkDespawned()
        {
            if (!_isSpawned) return;
            _isSpawned = false;
            foreach (var behaviour in OwnBehaviours()) behaviour.OnNetworkDespawn();
        }

        internal void InvokeNetworkSpawn()
        {
            foreach (var behaviour in OwnBehaviours()) behaviour.OnNetworkSpawn();
        }

        private List<NetworkBehaviour> OwnBehaviours()
        {
            var result = new List<NetworkBehaviour>();
            foreach (var behaviour in GetComponentsInChildren<NetworkBehaviour>(true))
                if (behaviour.NetworkObject == this) result.Add(behaviour);
            return result;
        }
    }

    public abstract class NetworkBehaviour : MonoBehaviour
    {
        private NetworkObject _networkObject;

        public NetworkObject NetworkObject
        {
            get
            {
                if (_networkObject == null) _networkObject = GetComponentInParent<NetworkObject>(true);
                return _networkObject;
            }
        }

        public ulong NetworkObjectId => NetworkObject != null ? NetworkObject.NetworkObjectId : 0;
        public ulong OwnerClientId => NetworkObject != null ? NetworkObject.OwnerClientId : 0;
        public bool IsSpawned => NetworkObject != null && NetworkObject.IsSpawned;
        public bool IsOwner => NetworkObject != null && NetworkObject.IsOwner;

        public bool IsServer => NetworkManager.Singleton != null && NetworkManager.Singleton.IsServer;

        public virtual void OnNetworkSpawn() { }
        public virtual void OnNetworkDespawn() { }
    }
}
