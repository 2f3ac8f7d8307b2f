// Stand-in for Unity.Netcode's NetworkManager: host/client sessions over loopback TCP (see LoopbackTransport) or in-process for tests, spawn sync and connection callbacks.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using UnityEngine;

namespace Unity.Netcode
{
    public class NetworkManager : MonoBehaviour
    {
        public const ulong ServerClientId = 0;

        public static NetworkManager Singleton { get; private set; }

        /// <summary>Where the host listens and the client connects.</summary>
        public string ConnectAddress = "127.0.0.1";
        public int Port = 7777;

        public bool IsServer { get; private set; }
        public bool IsHost { get; private set; }
        public bool IsClient { get; private set; }
        public bool IsConnectedClient { get; private set; }
        public bool IsListening { get; private set; }
        public ulong LocalClientId { get; private set; }

        private readonly List<ulong> _connectedClientsIds = new List<ulong>();
        public IReadOnlyList<ulong> ConnectedClientsIds => _connectedClientsIds;

        public CustomMessagingManager CustomMessagingManager { get; private set; }

        private NetworkSpawnManager _spawnManager;
        public NetworkSpawnManager SpawnManager => _spawnManager ?? (_spawnManager = new NetworkSpawnManager(this));

        public event Action<ulong> OnClientConnectedCallback;
        public event Action<ulong> OnClientDisconnectCallback;

        private readonly List<GameObject> _prefabs = new List<GameObject>();

        internal bool InProcess { get; private set; }
        private LoopbackTransport _transport;
        private LoopbackTransport.Connection _serverConnection;
        private readonly Dictionary<ulong, LoopbackTransport.Connection> _clientConnections = new Dictionary<ulong, LoopbackTransport.Connection>();
        private ulong _nextClientId = 1;
        private bool _shuttingDown;

        private enum FrameKind : byte { Named = 1, ClientId = 2, Spawn = 3, Despawn = 4, Ownership = 5, ClientConnected = 6, ClientDisconnected = 7 }

        private void Awake() { Singleton = this; }
        private void OnEnable() { Singleton = this; }

        private void OnDestroy()
        {
            if (IsListening) ShutdownInternal(destroyObjects: false);
            if (Singleton == this) Singleton = null;
        }

        public void AddNetworkPrefab(GameObject prefab)
        {
            if (prefab != null && !_prefabs.Contains(prefab)) _prefabs.Add(prefab);
        }

        /// <summary>The registered prefab whose NetworkObject carries this hash (read now, not when added).</summary>
        internal GameObject FindPrefab(uint globalObjectIdHash)
        {
            foreach (var prefab in _prefabs)
            {
                if (prefab == null) continue;
                var netObj = prefab.GetComponent<NetworkObject>();
                if (netObj != null && netObj.GlobalObjectIdHash == globalObjectIdHash) return prefab;
            }
            return null;
        }

        // ---- starting and stopping ----

        public bool StartHost()
        {
            if (IsListening) return false;
            LoopbackTransport transport;
            try { transport = LoopbackTransport.Listen(ConnectAddress, Port); }
            catch (SocketException e)
            {
                Console.Error.WriteLine($"[Netcode] StartHost failed on {ConnectAddress}:{Port}: {e.Message}");
                return false;
            }
            _transport = transport;
            BeginSession(server: true, localClientId: ServerClientId, inProcess: false);
            OnClientConnectedCallback?.Invoke(ServerClientId);
            return true;
        }

        public bool StartClient()
        {
            if (IsListening) return false;
            LoopbackTransport transport;
            try { transport = LoopbackTransport.Connect(ConnectAddress, Port, out _serverConnection); }
            catch (SocketException e)
            {
                Console.Error.WriteLine($"[Netcode] StartClient failed to reach {ConnectAddress}:{Port}: {e.Message}");
                return false;
            }
            _transport = transport;
            BeginSession(server: false, localClientId: 0, inProcess: false);
            IsConnectedClient = false; // until the server's id assignment arrives

            // The handshake ends before the client loads the game scene, so the scene's Awake code
            // sees a connected client; only the id frame is taken here, the rest waits for Update.
            var deadline = DateTime.UtcNow.AddSeconds(5);
            // Netcode's StartClient returns at once and finishes connecting over later frames.
            // This one blocks the calling thread for up to five seconds and returns false after
            // shutting down if no id frame arrives in time.
            while (!IsConnectedClient && IsListening && DateTime.UtcNow < deadline)
            {
                if (_transport.TryDequeue(out var ev)) HandleOnClient(ev);
                else Thread.Sleep(5);
            }
            if (IsConnectedClient) return true;
            Shutdown();
            return false;
        }

        /// <summary>Tests: a host without sockets; sends to remote clients land in CustomMessagingManager.Outbox.</summary>
        public bool StartHostInProcess()
        {
            if (IsListening) return false;
            BeginSession(server: true, localClientId: ServerClientId, inProcess: true);
            OnClientConnectedCallback?.Invoke(ServerClientId);
            return true;
        }

        /// <summary>Tests: a connected client without sockets; sends to the server land in CustomMessagingManager.Outbox.</summary>
        public bool StartClientInProcess(ulong localClientId)
        {
            if (IsListening) return false;
            BeginSession(server: false, localClientId: localClientId, inProcess: true);
            if (!_connectedClientsIds.Contains(localClientId)) _connectedClientsIds.Add(localClientId);
            OnClientConnectedCallback?.Invoke(localClientId);
            return true;
        }

        /// <summary>Tests: an in-process host learns of a connected client.</summary>
        public void AddInProcessClient(ulong id)
        {
            if (!IsServer || !InProcess)
                throw new InvalidOperationException("AddInProcessClient needs a host started with StartHostInProcess.");
            if (_connectedClientsIds.Contains(id)) return;
            _connectedClientsIds.Add(id);
            OnClientConnectedCallback?.Invoke(id);
        }

        private void BeginSession(bool server, ulong localClientId, bool inProcess)
        {
            IsServer = server;
            IsHost = server;
            IsClient = true;
            IsConnectedClient = true;
            IsListening = true;
            InProcess = inProcess;
            LocalClientId = localClientId;
            _connectedClientsIds.Clear();
            _connectedClientsIds.Add(ServerClientId);
            _nextClientId = 1;
            SpawnManager.ResetIds();
            CustomMessagingManager = new CustomMessagingManager(this);
        }

        /// <summary>Raises the disconnect callbacks, closes the sockets, despawns every object and stops listening.</summary>
        public void Shutdown()
        {
            if (!IsListening || _shuttingDown) return;
            _shuttingDown = true;
            try
            {
                if (IsServer)
                {
                    foreach (ulong id in new List<ulong>(_connectedClientsIds))
                        if (id != LocalClientId) OnClientDisconnectCallback?.Invoke(id);
                }
                else
                {
                    OnClientDisconnectCallback?.Invoke(LocalClientId);
                }
                ShutdownInternal(destroyObjects: true);
            }
            finally { _shuttingDown = false; }
        }

        private void ShutdownInternal(bool destroyObjects)
        {
            _transport?.Stop();
            _transport = null;
            _serverConnection = null;
            _clientConnections.Clear();

            var spawned = new List<NetworkObject>(SpawnManager.SpawnedObjects.Values);
            SpawnManager.SpawnedObjects.Clear();
            foreach (var netObj in spawned)
            {
                if (netObj == null) continue;
                netObj.MarkDespawned();
                if (destroyObjects && !netObj.IsSceneObject) Destroy(netObj.gameObject);
            }

            IsServer = IsHost = IsClient = IsConnectedClient = IsListening = false;
            InProcess = false;
            LocalClientId = 0;
            _connectedClientsIds.Clear();
            CustomMessagingManager = null;
        }

        // ---- main-thread pump ----

        private void Update()
        {
            while (_transport != null && _transport.TryDequeue(out var ev))
            {
                if (IsServer) HandleOnServer(ev);
                else HandleOnClient(ev);
            }
        }

        private void HandleOnServer(LoopbackTransport.Event ev)
        {
            var connection = ev.Connection;
            switch (ev.Kind)
            {
                case LoopbackTransport.EventKind.Accepted:
                    AcceptClient(connection);
                    break;
                case LoopbackTransport.EventKind.Frame:
                    if (!_clientConnections.ContainsKey(connection.ClientId)) return;
                    using (var reader = new BinaryReader(new MemoryStream(ev.Frame)))
                    {
                        // Clients only send named messages; the sender is the connection, not what it claims.
                        if ((FrameKind)reader.ReadByte() != FrameKind.Named) return;
                        string name = reader.ReadString();
                        reader.ReadUInt64();
                        byte[] payload = reader.ReadBytes(reader.ReadInt32());
                        CustomMessagingManager.Deliver(name, connection.ClientId, payload);
                    }
                    break;
                case LoopbackTransport.EventKind.Closed:
                    if (_clientConnections.TryGetValue(connection.ClientId, out var known) && known == connection)
                        DropClient(connection.ClientId);
                    break;
            }
        }

        private void AcceptClient(LoopbackTransport.Connection connection)
        {
            ulong id = _nextClientId++;
            connection.ClientId = id;
            _clientConnections[id] = connection;
            _connectedClientsIds.Add(id);

            _transport.Send(connection, Frame(FrameKind.ClientId, w =>
            {
                w.Write(id);
                w.Write(_connectedClientsIds.Count);
                foreach (ulong other in _connectedClientsIds) w.Write(other);
            }));
            foreach (var netObj in SpawnManager.SpawnedObjects.Values)
            {
                if (netObj == null) continue;
                if (netObj.IsSceneObject) _transport.Send(connection, OwnershipFrame(netObj));
                else _transport.Send(connection, SpawnFrame(netObj));
            }
            SendToClients(Frame(FrameKind.ClientConnected, w => w.Write(id)));
            OnClientConnectedCallback?.Invoke(id);
        }

        private void DropClient(ulong id)
        {
            var connection = _clientConnections[id];
            _clientConnections.Remove(id);
            _transport.Close(connection);
            _connectedClientsIds.Remove(id);

            foreach (var netObj in new List<NetworkObject>(SpawnManager.SpawnedObjects.Values))
            {
                if (netObj == null || netObj.OwnerClientId != id) continue;
                if (netObj.IsSceneObject || netObj.DontDestroyWithOwner) netObj.ChangeOwnership(ServerClientId);
                else netObj.Despawn(true);
            }
            SendToClients(Frame(FrameKind.ClientDisconnected, w => w.Write(id)));
            OnClientDisconnectCallback?.Invoke(id);
        }

        private void HandleOnClient(LoopbackTransport.Event ev)
        {
            if (ev.Kind == LoopbackTransport.EventKind.Closed)
            {
                OnClientDisconnectCallback?.Invoke(LocalClientId);
                ShutdownInternal(destroyObjects: true);
                return;
            }
            if (ev.Kind != LoopbackTransport.EventKind.Frame) return;

            using (var reader = new BinaryReader(new MemoryStream(ev.Frame)))
            {
                switch ((FrameKind)reader.ReadByte())
                {
                    case FrameKind.Named:
                    {
                        string name = reader.ReadString();
                        ulong sender = reader.ReadUInt64();
                        byte[] payload = reader.ReadBytes(reader.ReadInt32());
                        CustomMessagingManager.Deliver(name, sender, payload);
                        break;
                    }
                    case FrameKind.ClientId:
                    {
                        LocalClientId = reader.ReadUInt64();
                        int count = reader.ReadInt32();
                        _connectedClientsIds.Clear();
                        for (int i = 0; i < count; i++) _connectedClientsIds.Add(reader.ReadUInt64());
                        IsConnectedClient = true;
                        break;
                    }
                    case FrameKind.Spawn:
                    {
                        uint hash = reader.ReadUInt32();
                        ulong id = reader.ReadUInt64();
                        ulong owner = reader.ReadUInt64();
                        var position = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
                        var rotation = new Quaternion(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
                        SpawnFromServer(hash, id, owner, position, rotation);
                        break;
                    }
                    case FrameKind.Despawn:
                    {
                        if (SpawnManager.SpawnedObjects.TryGetValue(reader.ReadUInt64(), out var netObj) && netObj != null)
                            netObj.DespawnLocally(destroy: true);
                        break;
                    }
                    case FrameKind.Ownership:
                    {
                        ulong id = reader.ReadUInt64();
                        ulong owner = reader.ReadUInt64();
                        if (SpawnManager.SpawnedObjects.TryGetValue(id, out var netObj) && netObj != null)
                            netObj.OwnerClientId = owner;
                        break;
                    }
                    case FrameKind.ClientConnected:
                    {
                        ulong id = reader.ReadUInt64();
                        if (!_connectedClientsIds.Contains(id)) _connectedClientsIds.Add(id);
                        if (id == LocalClientId) OnClientConnectedCallback?.Invoke(id);
                        break;
                    }
                    case FrameKind.ClientDisconnected:
                        _connectedClientsIds.Remove(reader.ReadUInt64());
                        break;
                }
            }
        }

        private void SpawnFromServer(uint hash, ulong id, ulong owner, Vector3 position, Quaternion rotation)
        {
            var prefab = FindPrefab(hash);
            if (prefab == null)
            {
                Console.Error.WriteLine($"[Netcode] No network prefab with GlobalObjectIdHash {hash}; spawn of object {id} dropped.");
                return;
            }
            var instance = Instantiate(prefab);
            if (instance.transform.parent != null) instance.transform.SetParent(null, true);
            instance.transform.SetPositionAndRotation(position, rotation);
            if (!instance.activeSelf) instance.SetActive(true);
            var netObj = instance.GetComponent<NetworkObject>();
            netObj.Register(id, owner, sceneObject: false);
            netObj.InvokeNetworkSpawn();
        }

        // ---- what NetworkObject and CustomMessagingManager send ----

        internal void SendNamedOverSocket(string name, ulong clientId, byte[] bytes)
        {
            if (_transport == null) return;
            var frame = Frame(FrameKind.Named, w =>
            {
                w.Write(name);
                w.Write(LocalClientId);
                w.Write(bytes.Length);
                w.Write(bytes);
            });
            if (!IsServer) _transport.Send(_serverConnection, frame);
            else if (_clientConnections.TryGetValue(clientId, out var connection)) _transport.Send(connection, frame);
        }

        internal void BroadcastSpawn(NetworkObject netObj) => SendToClients(SpawnFrame(netObj));
        internal void BroadcastOwnership(NetworkObject netObj) => SendToClients(OwnershipFrame(netObj));
        internal void BroadcastDespawn(ulong networkObjectId) => SendToClients(Frame(FrameKind.Despawn, w => w.Write(networkObjectId)));

        private void SendToClients(byte[] frame)
        {
            if (_transport == null || !IsServer) return;
            foreach (var connection in _clientConnections.Values) _transport.Send(connection, frame);
        }

        /// <summary>
        /// Only the prefab hash, object id, owner, position and rotation are sent. Netcode's spawn
        /// data also carries scale, parenting and NetworkVariable state, so clients here start with
        /// the prefab's own values for those.
        /// </summary>
        private static byte[] SpawnFrame(NetworkObject netObj)
        {
            var position = netObj.transform.position;
            var rotation = netObj.transform.rotation;
            return Frame(FrameKind.Spawn, w =>
            {
                w.Write(netObj.GlobalObjectIdHash);
                w.Write(netObj.NetworkObjectId);
                w.Write(netObj.OwnerClientId);
                w.Write(position.x); w.Write(position.y); w.Write(position.z);
                w.Write(rotation.x); w.Write(rotation.y); w.Write(rotation.z); w.Write(rotation.w);
            });
        }

        private static byte[] OwnershipFrame(NetworkObject netObj) =>
            Frame(FrameKind.Ownership, w => { w.Write(netObj.NetworkObjectId); w.Write(netObj.OwnerClientId); });

        private static byte[] Frame(FrameKind kind, Action<BinaryWriter> body)
        {
            using (var stream = new MemoryStream())
            using (var writer = new BinaryWriter(stream))
            {
                writer.Write((byte)kind);
                body(writer);
                writer.Flush();
                return stream.ToArray();
            }
        }
    }
}
