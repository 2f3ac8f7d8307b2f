// Stand-in for the game's scenes and RPCs: builds a round (HUD, players with their body rig, StartOfRound) and syncs game events with named messages.
using System;
using System.Collections.Generic;
using GameNetcodeStuff;
using LethalLib.Modules;
using TMPro;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using Object = UnityEngine.Object;

namespace StandIns
{
    /// <summary>
    /// What the game's scenes and RPCs do, for the host example and tests. Every peer builds the
    /// same round; the server gives each connecting client the next player and every peer learns
    /// it. Game events (grab, drop, damage, death, ship phases, suits) reach the other peers as
    /// "StandIn." named messages: a client sends to the server, which applies and passes them on.
    /// </summary>
    public static class GameScene
    {
        private const string MsgPlayerAssigned = "StandIn.PlayerAssigned";
        private const string MsgGrab = "StandIn.Grab";
        private const string MsgDiscard = "StandIn.Discard";
        private const string MsgDamage = "StandIn.Damage";
        private const string MsgHealth = "StandIn.Health";
        private const string MsgKilled = "StandIn.Killed";
        private const string MsgLand = "StandIn.Land";
        private const string MsgShipLeave = "StandIn.ShipLeave";
        private const string MsgResetShip = "StandIn.ResetShip";
        private const string MsgSuit = "StandIn.Suit";
        private const string MsgDespawn = "StandIn.Despawn";

        private static readonly string[] AllMessages =
        {
            MsgPlayerAssigned, MsgGrab, MsgDiscard, MsgDamage, MsgHealth, MsgKilled,
            MsgLand, MsgShipLeave, MsgResetShip, MsgSuit, MsgDespawn
        };

        /// <summary>First NetworkObjectId of the players (player i has PlayerObjectIdBase + i).</summary>
        public const ulong PlayerObjectIdBase = 1000;

        private static readonly List<PlayerControllerB> _players = new List<PlayerControllerB>();
        // Server: which player each client controls.
        private static readonly Dictionary<ulong, int> _assignments = new Dictionary<ulong, int>();
        private static NetworkManager _session;
        private static CustomMessagingManager _messaging;
        private static GameObject _hudRoot;

        public static IReadOnlyList<PlayerControllerB> Players => _players;

        public static PlayerControllerB Player(int playerIndex) => _players[playerIndex];

        /// <summary>The player controlled on this peer (null until the server assigned one).</summary>
        public static PlayerControllerB LocalPlayer
        {
            get
            {
                var nm = NetworkManager.Singleton;
                if (nm == null) return null;
                foreach (var player in _players)
                {
                    if (player != null && player.isPlayerControlled && player.actualClientId == nm.LocalClientId)
                        return player;
                }
                return null;
            }
        }

        internal static PlayerControllerB[] PlayersArray() => _players.ToArray();

        // ------------------------------------------------------------------
        // Building
        // ------------------------------------------------------------------

        /// <summary>A "NetworkManager" object with the component, knowing every registered prefab.</summary>
        public static NetworkManager CreateNetworkManager()
        {
            var go = new GameObject("NetworkManager");
            Object.DontDestroyOnLoad(go);
            var nm = go.AddComponent<NetworkManager>();
            foreach (var prefab in NetworkPrefabs.registeredPrefabs)
            {
                if (prefab != null) nm.AddNetworkPrefab(prefab);
            }
            return nm;
        }

        /// <summary>
        /// Builds the round on this peer once the session is listening: GameNetworkManager,
        /// SoundManager, the HUD, the players (scene NetworkObjects with fixed ids) and
        /// StartOfRound last. The host controls player 0.
        /// </summary>
        public static void BuildRound(int playerCount = 4)
        {
            var nm = NetworkManager.Singleton;
            if (nm == null || !nm.IsListening || nm.CustomMessagingManager == null)
                throw new InvalidOperationException("GameScene.BuildRound needs a listening NetworkManager (start the host or client first).");
            if (playerCount < 1) throw new ArgumentOutOfRangeException(nameof(playerCount));

            EndSession();
            _players.Clear();
            _assignments.Clear();
            _session = nm;
            _messaging = nm.CustomMessagingManager;
            RegisterHandlers();

            if (GameNetworkManager.Instance == null)
            {
                var go = new GameObject("GameNetworkManager");
                Object.DontDestroyOnLoad(go);
                go.AddComponent<GameNetworkManager>();
            }
            if (SoundManager.Instance == null)
            {
                var go = new GameObject("SoundManager");
                Object.DontDestroyOnLoad(go);
                go.AddComponent<SoundManager>();
            }

            BuildHud();

            for (int i = 0; i < playerCount; i++)
            {
                var player = BuildPlayer(i);
                _players.Add(player);
                nm.SpawnManager.SpawnSceneObject(player.NetworkObject, PlayerObjectIdBase + (ulong)i, NetworkManager.ServerClientId);
            }

            if (nm.IsServer)
            {
                if (nm.IsHost) AssignPlayer(0, nm.LocalClientId);
                nm.OnClientConnectedCallback += OnClientConnected;
                foreach (var clientId in nm.ConnectedClientsIds)
                {
                    if (clientId != nm.LocalClientId) OnClientConnected(clientId);
                }
            }

            new GameObject("StartOfRound").AddComponent<StartOfRound>();
        }

        private static void BuildHud()
        {
            _hudRoot = new GameObject("Systems");
            var hud = _hudRoot.AddComponent<HUDManager>();
            var ui = new GameObject("UI");
            ui.transform.SetParent(_hudRoot.transform, false);

            var canvasGo = new GameObject("Canvas", typeof(RectTransform), typeof(Canvas));
            var canvasRect = (RectTransform)canvasGo.transform;
            canvasRect.SetParent(ui.transform, false);
            canvasRect.sizeDelta = new Vector2(1920f, 1080f);

            var container = UiChild(canvasRect, "IngamePlayerHUD");
            UiChild(canvasRect, "QuickMenu");
            hud.HUDContainer = container.gameObject;

            string[] elementNames = { "TopLeftCorner", "PlayerInfo", "Inventory", "Tooltips", "ScanInfo" };
            var elements = new HUDElement[elementNames.Length];
            for (int i = 0; i < elementNames.Length; i++)
            {
                var element = UiChild(container, elementNames[i]);
                var group = element.gameObject.AddComponent<CanvasGroup>();
                group.alpha = 1f;
                elements[i] = new HUDElement { canvasGroup = group };
            }
            hud.HUDElements = elements;

            var tipsPanel = UiChild(container, "TipsPanel");
            hud.tipsPanelHeader = UiText(tipsPanel, "Header");
            hud.tipsPanelBody = UiText(tipsPanel, "Body");

            var tooltips = container.Find("Tooltips");
            hud.controlTipLines = new TextMeshProUGUI[4];
            for (int i = 0; i < hud.controlTipLines.Length; i++)
                hud.controlTipLines[i] = UiText(tooltips, $"ControlTip{i + 1}");

            var audio = new GameObject("UIAudio");
            audio.transform.SetParent(ui.transform, false);
            hud.UIAudio = audio.AddComponent<AudioSource>();
            hud.UIAudio.playOnAwake = false;
            hud.UIAudio.spatialBlend = 0f;
        }

        private static RectTransform UiChild(Transform parent, string name)
        {
            var go = new GameObject(name, typeof(RectTransform));
            var rect = (RectTransform)go.transform;
            rect.SetParent(parent, false);
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.sizeDelta = Vector2.zero;
            return rect;
        }

        private static TextMeshProUGUI UiText(Transform parent, string name)
        {
            var rect = UiChild(parent, name);
            var text = rect.gameObject.AddComponent<TextMeshProUGUI>();
            text.text = string.Empty;
            return text;
        }

        /// <summary>
        /// One player: the root (NetworkObject + PlayerControllerB), the vanilla body rig under
        /// "ScavengerModel" and the first-person arms under "ScavengerModelArmsOnly". Bind pose
        /// in metres: feet on the ground, hips 1 m up, Y up, Z forward, left = -X.
        /// </summary>
        private static PlayerControllerB BuildPlayer(int index)
        {
            var root = new GameObject(index == 0 ? "Player" : $"Player ({index})");
            root.AddComponent<NetworkObject>();
            var player = root.AddComponent<PlayerControllerB>();
            player.playerClientId = (ulong)index;
            player.playerUsername = $"Player #{index}";

            // Third-person body.
            var model = Bone(root.transform, "ScavengerModel", 0f, 0f, 0f);
            player.playerBodyAnimator = model.gameObject.AddComponent<Animator>();
            var metarig = Bone(model, "metarig", 0f, 0f, 0f);
            var spine = Bone(metarig, "spine", 0f, 1f, 0f);
            var spine1 = Bone(spine, "spine.001", 0f, 0.12f, 0f);
            var spine2 = Bone(spine1, "spine.002", 0f, 0.12f, 0f);
            var spine3 = Bone(spine2, "spine.003", 0f, 0.14f, 0f);
            Bone(spine3, "spine.004", 0f, 0.2f, 0f);
            Arm(spine3, "L", -1f);
            var bodyRightHand = Arm(spine3, "R", 1f);
            Bone(spine3, "LeftArm_target", -0.55f, 0.05f, 0.25f);
            Bone(spine3, "RightArm_target", 0.55f, 0.05f, 0.25f);
            Leg(spine, "L", -1f);
            Leg(spine, "R", 1f);
            var cameraContainer = Bone(metarig, "CameraContainer", 0f, 1.6f, 0.1f);
            var mainCamera = Bone(cameraContainer, "MainCamera", 0f, 0f, 0f);
            player.gameplayCamera = mainCamera.gameObject.AddComponent<Camera>();

            var bodyBones = new List<Transform>();
            CollectSkinBones(spine, bodyBones);
            var bones = bodyBones.ToArray();
            player.thisPlayerModel = PlaceholderMesh.AddSkinned(Bone(model, "LOD1", 0f, 0f, 0f).gameObject, "PlayerBodyLOD1", bones, spine);
            player.thisPlayerModelLOD1 = PlaceholderMesh.AddSkinned(Bone(model, "LOD2", 0f, 0f, 0f).gameObject, "PlayerBodyLOD2", bones, spine);
            player.thisPlayerModelLOD2 = PlaceholderMesh.AddSkinned(Bone(model, "LOD3", 0f, 0f, 0f).gameObject, "PlayerBodyLOD3", bones, spine);

            // First-person arms.
            var armsRoot = Bone(root.transform, "ScavengerModelArmsOnly", 0f, 0f, 0f);
            var armsRig = Bone(armsRoot, "metarig", 0f, 0f, 0f);
            var armsSpine3 = Bone(armsRig, "spine.003", 0f, 1.38f, 0f);
            Arm(armsSpine3, "L", -1f);
            var armsRightHand = Arm(armsSpine3, "R", 1f);
            var rigArms = Bone(armsSpine3, "RigArms", 0f, 0f, 0f);
            Bone(Bone(rigArms, "RightArm", 0f, 0f, 0f), "ArmsRightArm_target", 0.3f, 0.05f, 0.4f);
            Bone(Bone(rigArms, "LeftArm", 0f, 0f, 0f), "ArmsLeftArm_target", -0.3f, 0.05f, 0.4f);

            var armBones = new List<Transform>();
            CollectSkinBones(armsSpine3, armBones);
            player.thisPlayerModelArms = PlaceholderMesh.AddSkinned(Bone(armsRoot, "Arms", 0f, 0f, 0f).gameObject, "PlayerArms", armBones.ToArray(), armsSpine3);

            player.serverItemHolder = Bone(bodyRightHand, "ServerItemHolder", 0.05f, 0f, 0.05f);
            player.localItemHolder = Bone(armsRightHand, "LocalItemHolder", 0.05f, 0f, 0.05f);

            // Players are spread 2 m apart along X from the origin, unlike the game, which places
            // them at the ship's spawn positions.
            root.transform.position = new Vector3(index * 2f, 0f, 0f);
            return player;
        }

        private static Transform Bone(Transform parent, string name, float x, float y, float z)
        {
            var t = new GameObject(name).transform;
            t.SetParent(parent, false);
            t.localPosition = new Vector3(x, y, z);
            return t;
        }

        /// <summary>Shoulder → upper arm → lower arm → hand with five two-joint fingers; returns the hand.</summary>
        private static Transform Arm(Transform chest, string side, float sign)
        {
            var shoulder = Bone(chest, $"shoulder.{side}", 0.04f * sign, 0.12f, 0f);
            var upper = Bone(shoulder, $"arm.{side}_upper", 0.14f * sign, 0f, 0f);
            var lower = Bone(upper, $"arm.{side}_lower", 0.28f * sign, 0f, 0f);
            var hand = Bone(lower, $"hand.{side}", 0.25f * sign, 0f, 0f);
            float[] spread = { 0.04f, 0.03f, 0.01f, -0.01f, -0.03f };
            for (int f = 1; f <= 5; f++)
            {
                var finger = Bone(hand, $"finger{f}.{side}", (f == 1 ? 0.03f : 0.09f) * sign, 0f, spread[f - 1]);
                Bone(finger, $"finger{f}.{side}.001", 0.03f * sign, 0f, 0f);
            }
            return hand;
        }

        private static void Leg(Transform hips, string side, float sign)
        {
            var thigh = Bone(hips, $"thigh.{side}", 0.1f * sign, -0.05f, 0f);
            var shin = Bone(thigh, $"shin.{side}", 0f, -0.45f, 0f);
            Bone(shin, $"foot.{side}", 0f, -0.42f, 0.05f);
        }

        /// <summary>The bone and every bone below it, leaving out IK targets and rig helpers.</summary>
        private static void CollectSkinBones(Transform bone, List<Transform> bones)
        {
            if (bone.name.EndsWith("_target", StringComparison.Ordinal) || bone.name == "RigArms") return;
            bones.Add(bone);
            for (int i = 0; i < bone.childCount; i++) CollectSkinBones(bone.GetChild(i), bones);
        }

        // ------------------------------------------------------------------
        // Players and clients
        // ------------------------------------------------------------------

        private static void OnClientConnected(ulong clientId)
        {
            var nm = NetworkManager.Singleton;
            if (nm == null || !nm.IsServer || clientId == nm.LocalClientId) return;

            if (!_assignments.ContainsKey(clientId))
            {
                int index = _players.FindIndex(p => p != null && !p.isPlayerControlled);
                if (index < 0)
                {
                    Console.WriteLine($"[GameScene] Client {clientId} connected but every player is taken.");
                    return;
                }
                AssignPlayer(index, clientId);
            }

            // The newcomer learns every assignment; the others learn the new one.
            foreach (var pair in _assignments)
                SendAssignment(pair.Value, pair.Key, clientId);
            foreach (var other in nm.ConnectedClientsIds)
            {
                if (other != nm.LocalClientId && other != clientId)
                    SendAssignment(_assignments[clientId], clientId, other);
            }

            // The newcomer also learns the ship's phase and the suit each player wears.
            var round = StartOfRound.Instance;
            // A client that joins while the ship has landed or is leaving is brought into that
            // phase here, whereas the game itself only lets clients join while the ship is in
            // orbit.
            if (round != null && round.shipHasLanded) Send(MsgLand, clientId, w => w.WriteValueSafe((byte)1));
            if (round != null && round.shipIsLeaving) Send(MsgShipLeave, clientId, w => w.WriteValueSafe((byte)1));
            for (int i = 0; i < _players.Count; i++)
            {
                if (_players[i] == null) continue;
                Send(MsgSuit, clientId, w =>
                {
                    w.WriteValueSafe(i);
                    w.WriteValueSafe(_players[i].currentSuitID);
                });
            }
        }

        private static void AssignPlayer(int index, ulong clientId)
        {
            _assignments[clientId] = index;
            ApplyAssignment(index, clientId);
            var netObj = _players[index].NetworkObject;
            if (netObj.OwnerClientId != clientId) netObj.ChangeOwnership(clientId);
        }

        private static void SendAssignment(int index, ulong clientId, ulong targetClientId)
        {
            Send(MsgPlayerAssigned, targetClientId, w =>
            {
                w.WriteValueSafe(index);
                w.WriteValueSafe(clientId);
            });
        }

        private static void ApplyAssignment(int index, ulong clientId)
        {
            var player = _players[index];
            player.actualClientId = clientId;
            player.isPlayerControlled = true;

            var nm = NetworkManager.Singleton;
            if (nm == null || clientId != nm.LocalClientId) return;
            if (GameNetworkManager.Instance != null) GameNetworkManager.Instance.localPlayerController = player;
            if (StartOfRound.Instance != null)
            {
                StartOfRound.Instance.localPlayerController = player;
                StartOfRound.Instance.activeCamera = player.gameplayCamera;
            }
        }

        // ------------------------------------------------------------------
        // Host / test commands
        // ------------------------------------------------------------------

        /// <summary>Server: spawns a copy of the item's prefab with a random scrap value.</summary>
        public static GrabbableObject SpawnItem(Item item, Vector3 position)
        {
            var nm = NetworkManager.Singleton;
            if (nm == null || !nm.IsServer) throw new InvalidOperationException("Only the server spawns items.");
            if (item == null || item.spawnPrefab == null) throw new ArgumentException("The item has no spawn prefab.", nameof(item));

            var go = Object.Instantiate(item.spawnPrefab, position, Quaternion.identity);
            var grabbable = go.GetComponent<GrabbableObject>();
            grabbable.scrapValue = UnityEngine.Random.Range(item.minValue, item.maxValue + 1);
            go.GetComponent<NetworkObject>().Spawn();
            return grabbable;
        }

        /// <summary>The player picks the item up, on every peer.</summary>
        public static void Give(int playerIndex, GrabbableObject item)
        {
            if (item == null) throw new ArgumentNullException(nameof(item));
            Player(playerIndex).GrabObject(item);
        }

        /// <summary>Uses the player's held item; only the peer controlling the player can.</summary>
        public static void Use(int playerIndex)
        {
            var player = Player(playerIndex);
            if (!player.IsOwner)
            {
                Console.WriteLine($"[GameScene] Use: player {playerIndex} is not controlled on this peer; nothing used.");
                return;
            }
            if (player.currentlyHeldObjectServer == null)
            {
                Console.WriteLine($"[GameScene] Use: player {playerIndex} holds nothing.");
                return;
            }
            player.ActivateItem();
        }

        /// <summary>Damages the player on the peer controlling it (asked there when that is another peer).</summary>
        public static void Damage(int playerIndex, int amount)
        {
            var player = Player(playerIndex);
            if (player.IsOwner) player.DamagePlayer(amount);
            else SendDamageRequest(player, playerIndex, amount, false, ulong.MaxValue);
        }

        /// <summary>Kills the player on the peer controlling it (asked there when that is another peer).</summary>
        public static void Kill(int playerIndex)
        {
            var player = Player(playerIndex);
            if (player.IsOwner) player.KillPlayer(Vector3.zero);
            else SendDamageRequest(player, playerIndex, 0, true, ulong.MaxValue);
        }

        public static void SwitchSuit(int playerIndex, int suitId)
        {
            UnlockableSuit.SwitchSuitForPlayer(Player(playerIndex), suitId);
            SendToOthers(MsgSuit, w =>
            {
                w.WriteValueSafe(playerIndex);
                w.WriteValueSafe(suitId);
            });
        }

        /// <summary>Host: the ship lands, on every peer.</summary>
        public static void Land()
        {
            if (!RequireServer(nameof(Land))) return;
            StartOfRound.Instance.StartGame();
            SendToOthers(MsgLand, w => w.WriteValueSafe((byte)1));
        }

        /// <summary>Host: the ship leaves, on every peer.</summary>
        public static void ShipLeave()
        {
            if (!RequireServer(nameof(ShipLeave))) return;
            StartOfRound.Instance.ShipLeave();
            SendToOthers(MsgShipLeave, w => w.WriteValueSafe((byte)1));
        }

        /// <summary>Host: back in orbit for a new round, on every peer.</summary>
        public static void ResetShip()
        {
            if (!RequireServer(nameof(ResetShip))) return;
            StartOfRound.Instance.ResetShip();
            SendToOthers(MsgResetShip, w => w.WriteValueSafe((byte)1));
        }

        public static void Disconnect()
        {
            if (GameNetworkManager.Instance != null) GameNetworkManager.Instance.Disconnect();
        }

        private static bool RequireServer(string command)
        {
            var nm = NetworkManager.Singleton;
            if (nm != null && nm.IsServer && StartOfRound.Instance != null) return true;
            Console.WriteLine($"[GameScene] {command}: only the host runs this.");
            return false;
        }

        // ------------------------------------------------------------------
        // Session end
        // ------------------------------------------------------------------

        /// <summary>Unregisters the sync messages and the connect callback of the current session.</summary>
        internal static void EndSession()
        {
            if (_messaging != null)
            {
                foreach (var name in AllMessages) _messaging.UnregisterNamedMessageHandler(name);
            }
            if (_session != null) _session.OnClientConnectedCallback -= OnClientConnected;
            _messaging = null;
            _session = null;
        }

        /// <summary>Destroys StartOfRound, the players and the HUD (end of frame).</summary>
        internal static void DestroyRoundObjects()
        {
            if (StartOfRound.Instance != null) Object.Destroy(StartOfRound.Instance.gameObject);
            foreach (var player in _players)
            {
                if (player == null) continue;
                if (player.deadBody != null) Object.Destroy(player.deadBody.gameObject);
                Object.Destroy(player.gameObject);
            }
            _players.Clear();
            _assignments.Clear();
            if (_hudRoot != null) Object.Destroy(_hudRoot);
            _hudRoot = null;
        }

        // ------------------------------------------------------------------
        // Sync (called by the game types)
        // ------------------------------------------------------------------

        internal static void SendGrab(PlayerControllerB player, GrabbableObject item)
        {
            int index = IndexOf(player);
            if (index < 0 || item.NetworkObject == null) return;
            ulong itemId = item.NetworkObjectId;
            SendToOthers(MsgGrab, w =>
            {
                w.WriteValueSafe(index);
                w.WriteValueSafe(itemId);
            });
        }

        internal static void SendDiscard(PlayerControllerB player, Vector3 position)
        {
            int index = IndexOf(player);
            if (index < 0) return;
            SendToOthers(MsgDiscard, w =>
            {
                w.WriteValueSafe(index);
                w.WriteValueSafe(position);
            });
        }

        internal static void SendHealth(PlayerControllerB player)
        {
            int index = IndexOf(player);
            if (index < 0) return;
            int health = player.health;
            SendToOthers(MsgHealth, w =>
            {
                w.WriteValueSafe(index);
                w.WriteValueSafe(health);
            });
        }

        internal static void SendKilled(PlayerControllerB player, Vector3 bodyVelocity, bool spawnBody)
        {
            int index = IndexOf(player);
            if (index < 0) return;
            SendToOthers(MsgKilled, w =>
            {
                w.WriteValueSafe(index);
                w.WriteValueSafe(spawnBody);
                w.WriteValueSafe(bodyVelocity);
            });
        }

        /// <summary>The server despawns the item; a client asks the server to.</summary>
        internal static void DespawnItem(GrabbableObject item)
        {
            var nm = NetworkManager.Singleton;
            var netObj = item.NetworkObject;
            if (nm == null || netObj == null || !netObj.IsSpawned) return;
            if (nm.IsServer)
            {
                netObj.Despawn(true);
                return;
            }
            ulong id = netObj.NetworkObjectId;
            Send(MsgDespawn, NetworkManager.ServerClientId, w => w.WriteValueSafe(id));
        }

        private static int IndexOf(PlayerControllerB player) => _players.IndexOf(player);

        private static void SendDamageRequest(PlayerControllerB player, int index, int amount, bool kill, ulong exceptClientId)
        {
            var nm = NetworkManager.Singleton;
            if (nm == null) return;
            ulong target = nm.IsServer ? player.OwnerClientId : NetworkManager.ServerClientId;
            if (target == exceptClientId) return;
            Send(MsgDamage, target, w =>
            {
                w.WriteValueSafe(index);
                w.WriteValueSafe(amount);
                w.WriteValueSafe(kill);
            });
        }

        private static void Send(string name, ulong targetClientId, Action<FastBufferWriter> write)
        {
            var nm = NetworkManager.Singleton;
            if (nm == null || nm.CustomMessagingManager == null) return;
            using (var writer = new FastBufferWriter(64, Allocator.Temp))
            {
                write(writer);
                nm.CustomMessagingManager.SendNamedMessage(name, targetClientId, writer, NetworkDelivery.ReliableSequenced);
            }
        }

        /// <summary>
        /// A game event applied here goes to the other peers: from a client to the server, from
        /// the server to every client but itself and the one it came from.
        /// </summary>
        private static void SendToOthers(string name, Action<FastBufferWriter> write, ulong exceptClientId = ulong.MaxValue)
        {
            var nm = NetworkManager.Singleton;
            if (nm == null || nm.CustomMessagingManager == null) return;
            using (var writer = new FastBufferWriter(64, Allocator.Temp))
            {
                write(writer);
                if (!nm.IsServer)
                {
                    nm.CustomMessagingManager.SendNamedMessage(name, NetworkManager.ServerClientId, writer, NetworkDelivery.ReliableSequenced);
                    return;
                }
                foreach (var clientId in nm.ConnectedClientsIds)
                {
                    if (clientId == nm.LocalClientId || clientId == exceptClientId) continue;
                    nm.CustomMessagingManager.SendNamedMessage(name, clientId, writer, NetworkDelivery.ReliableSequenced);
                }
            }
        }

        // ------------------------------------------------------------------
        // Message handlers
        // ------------------------------------------------------------------

        private static void RegisterHandlers()
        {
            _messaging.RegisterNamedMessageHandler(MsgPlayerAssigned, OnPlayerAssigned);
            _messaging.RegisterNamedMessageHandler(MsgGrab, OnGrab);
            _messaging.RegisterNamedMessageHandler(MsgDiscard, OnDiscard);
            _messaging.RegisterNamedMessageHandler(MsgDamage, OnDamage);
            _messaging.RegisterNamedMessageHandler(MsgHealth, OnHealth);
            _messaging.RegisterNamedMessageHandler(MsgKilled, OnKilled);
            _messaging.RegisterNamedMessageHandler(MsgLand, (sender, reader) => OnShipPhase(sender, MsgLand));
            _messaging.RegisterNamedMessageHandler(MsgShipLeave, (sender, reader) => OnShipPhase(sender, MsgShipLeave));
            _messaging.RegisterNamedMessageHandler(MsgResetShip, (sender, reader) => OnShipPhase(sender, MsgResetShip));
            _messaging.RegisterNamedMessageHandler(MsgSuit, OnSuit);
            _messaging.RegisterNamedMessageHandler(MsgDespawn, OnDespawnRequest);
        }

        /// <summary>The server passes a client's event on to the other clients, payload unchanged.</summary>
        private static void RelayFromServer(string name, FastBufferReader reader, ulong sender)
        {
            if (!NetworkManager.Singleton.IsServer) return;
            var payload = reader.ToArray();
            SendToOthers(name, w =>
            {
                foreach (var b in payload) w.WriteValueSafe(b);
            }, sender);
        }

        private static bool TryGetPlayer(int index, out PlayerControllerB player)
        {
            player = index >= 0 && index < _players.Count ? _players[index] : null;
            return player != null;
        }

        private static void OnPlayerAssigned(ulong sender, FastBufferReader reader)
        {
            reader.ReadValueSafe(out int index);
            reader.ReadValueSafe(out ulong clientId);
            if (sender != NetworkManager.ServerClientId || !TryGetPlayer(index, out var player)) return;
            // The assignment carries the ownership too (in-process sessions send no ownership frames).
            if (player.NetworkObject != null) player.NetworkObject.OwnerClientId = clientId;
            ApplyAssignment(index, clientId);
        }

        private static void OnGrab(ulong sender, FastBufferReader reader)
        {
            reader.ReadValueSafe(out int index);
            reader.ReadValueSafe(out ulong itemId);
            var nm = NetworkManager.Singleton;
            if (!TryGetPlayer(index, out var player) || nm == null) return;
            if (!nm.SpawnManager.SpawnedObjects.TryGetValue(itemId, out var netObj) || netObj == null) return;
            var item = netObj.GetComponent<GrabbableObject>();
            if (item == null) return;
            player.ApplyGrab(item);
            RelayFromServer(MsgGrab, reader, sender);
        }

        private static void OnDiscard(ulong sender, FastBufferReader reader)
        {
            reader.ReadValueSafe(out int index);
            reader.ReadValueSafe(out Vector3 position);
            if (!TryGetPlayer(index, out var player)) return;
            player.ApplyDiscard(position);
            RelayFromServer(MsgDiscard, reader, sender);
        }

        private static void OnDamage(ulong sender, FastBufferReader reader)
        {
            reader.ReadValueSafe(out int index);
            reader.ReadValueSafe(out int amount);
            reader.ReadValueSafe(out bool kill);
            if (!TryGetPlayer(index, out var player)) return;
            if (player.IsOwner)
            {
                if (kill) player.KillPlayer(Vector3.zero);
                else player.DamagePlayer(amount);
            }
            else if (NetworkManager.Singleton.IsServer)
            {
                SendDamageRequest(player, index, amount, kill, sender);
            }
        }

        private static void OnHealth(ulong sender, FastBufferReader reader)
        {
            reader.ReadValueSafe(out int index);
            reader.ReadValueSafe(out int health);
            if (!TryGetPlayer(index, out var player)) return;
            player.health = health;
            RelayFromServer(MsgHealth, reader, sender);
        }

        private static void OnKilled(ulong sender, FastBufferReader reader)
        {
            reader.ReadValueSafe(out int index);
            reader.ReadValueSafe(out bool spawnBody);
            reader.ReadValueSafe(out Vector3 velocity);
            if (!TryGetPlayer(index, out var player)) return;
            // Not the owner here, so KillPlayer does not send it back.
            player.KillPlayer(velocity, spawnBody);
            RelayFromServer(MsgKilled, reader, sender);
        }

        private static void OnShipPhase(ulong sender, string message)
        {
            var round = StartOfRound.Instance;
            if (sender != NetworkManager.ServerClientId || round == null) return;
            if (message == MsgLand) round.StartGame();
            else if (message == MsgShipLeave) round.ShipLeave();
            else round.ResetShip();
        }

        private static void OnSuit(ulong sender, FastBufferReader reader)
        {
            reader.ReadValueSafe(out int index);
            reader.ReadValueSafe(out int suitId);
            if (!TryGetPlayer(index, out var player)) return;
            UnlockableSuit.SwitchSuitForPlayer(player, suitId);
            RelayFromServer(MsgSuit, reader, sender);
        }

        private static void OnDespawnRequest(ulong sender, FastBufferReader reader)
        {
            reader.ReadValueSafe(out ulong itemId);
            var nm = NetworkManager.Singleton;
            if (nm == null || !nm.IsServer) return;
            if (nm.SpawnManager.SpawnedObjects.TryGetValue(itemId, out var netObj) && netObj != null && netObj.IsSpawned)
                netObj.Despawn(true);
        }
    }
}
