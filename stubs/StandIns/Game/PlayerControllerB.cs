// Stand-in for the game's player controller: health, death, item slots, suit and body rig references.
using System.Runtime.CompilerServices;
using StandIns;
using Unity.Netcode;
using UnityEngine;

namespace GameNetcodeStuff
{
    public class PlayerControllerB : NetworkBehaviour
    {
        /// <summary>The player's index in StartOfRound.allPlayerScripts.</summary>
        public ulong playerClientId;
        /// <summary>The Netcode client id of the peer controlling this player.</summary>
        public ulong actualClientId;
        public bool isPlayerControlled;
        public bool isPlayerDead;
        public int health = 100;
        public string playerUsername = "Player";

        public GrabbableObject[] ItemSlots = new GrabbableObject[4];
        public int currentItemSlot;
        public GrabbableObject currentlyHeldObjectServer;
        public int currentSuitID;
        public DeadBodyInfo deadBody;
        public bool isInHangarShipRoom;
        public bool performingEmote;

        public Camera gameplayCamera;
        public SkinnedMeshRenderer thisPlayerModel;
        public SkinnedMeshRenderer thisPlayerModelLOD1;
        public SkinnedMeshRenderer thisPlayerModelLOD2;
        public SkinnedMeshRenderer thisPlayerModelArms;
        public Animator playerBodyAnimator;
        /// <summary>Where held items sit for other players (body rig's right hand).</summary>
        public Transform serverItemHolder;
        /// <summary>Where held items sit for the controlling player (first-person arms' right hand).</summary>
        public Transform localItemHolder;

        /// <summary>
        /// Takes damage. On the owner the new health reaches the other peers; at 0 the player dies.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DamagePlayer(int damageNumber, bool hasDamageSFX = true, bool callRPC = true)
        {
            if (isPlayerDead) return;
            health = Mathf.Max(0, health - damageNumber);
            if (callRPC && IsOwner) GameScene.SendHealth(this);
            if (health <= 0) KillPlayer(Vector3.zero);
        }

        /// <summary>
        /// Kills the player on this peer: items drop at its feet and a body is left behind. Run on
        /// the owner it tells the other peers, which run it too.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void KillPlayer(Vector3 bodyVelocity, bool spawnBody = true)
        {
            if (isPlayerDead) return;
            isPlayerDead = true;
            health = 0;
            DropAllHeldItems();

            if (spawnBody)
            {
                var body = new GameObject($"PlayerRagdoll ({playerUsername})");
                body.transform.SetPositionAndRotation(transform.position, transform.rotation);
                deadBody = body.AddComponent<DeadBodyInfo>();
                deadBody.playerScript = this;
                deadBody.playerObjectId = (int)playerClientId;
                deadBody.velocity = bodyVelocity;
            }

            if (IsOwner) GameScene.SendKilled(this, bodyVelocity, spawnBody);
        }

        /// <summary>The game animates the player here; the stand-in has nothing to do (plug-ins patch it).</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void LateUpdate()
        {
        }

        /// <summary>Picks the item up into the current slot on every peer.</summary>
        public void GrabObject(GrabbableObject item)
        {
            ApplyGrab(item);
            GameScene.SendGrab(this, item);
        }

        /// <summary>Uses the held item.</summary>
        public void ActivateItem()
        {
            if (currentlyHeldObjectServer != null) currentlyHeldObjectServer.ItemActivate(true, true);
        }

        /// <summary>Drops the held item at the player's feet (or at placePosition) on every peer.</summary>
        public void DiscardHeldObject(bool placeObject = false, NetworkObject parentObjectTo = null,
            Vector3 placePosition = default, bool matchRotationOfParent = true)
        {
            var position = placeObject ? placePosition : transform.position;
            ApplyDiscard(position);
            GameScene.SendDiscard(this, position);
        }

        /// <summary>Clears the held slot and has the server despawn the held item.</summary>
        public void DespawnHeldObject()
        {
            var item = currentlyHeldObjectServer != null ? currentlyHeldObjectServer : ItemSlots[currentItemSlot];
            ItemSlots[currentItemSlot] = null;
            currentlyHeldObjectServer = null;
            Despawn(item);
        }

        /// <summary>Clears one slot and has the server despawn its item.</summary>
        public void DestroyItemInSlotAndSync(int itemSlot)
        {
            var item = ItemSlots[itemSlot];
            ItemSlots[itemSlot] = null;
            if (currentlyHeldObjectServer == item) currentlyHeldObjectServer = null;
            Despawn(item);
        }

        /// <summary>Lets go of the item and has the server despawn it.</summary>
        private static void Despawn(GrabbableObject item)
        {
            if (item == null) return;
            item.playerHeldBy = null;
            item.isHeld = false;
            item.parentObject = null;
            GameScene.DespawnItem(item);
        }

        internal void ApplyGrab(GrabbableObject item)
        {
            ItemSlots[currentItemSlot] = item;
            currentlyHeldObjectServer = item;
            item.playerHeldBy = this;
            item.isHeld = true;
            item.parentObject = IsOwner && localItemHolder != null ? localItemHolder : serverItemHolder;

            var hud = HUDManager.Instance;
            if (IsOwner && hud != null && hud.controlTipLines != null)
            {
                var tips = item.itemProperties != null ? item.itemProperties.toolTips : null;
                for (int i = 0; i < hud.controlTipLines.Length; i++)
                {
                    if (hud.controlTipLines[i] != null)
                        hud.controlTipLines[i].text = tips != null && i < tips.Length ? tips[i] : string.Empty;
                }
            }
        }

        internal void ApplyDiscard(Vector3 position)
        {
            var item = currentlyHeldObjectServer != null ? currentlyHeldObjectServer : ItemSlots[currentItemSlot];
            ItemSlots[currentItemSlot] = null;
            currentlyHeldObjectServer = null;
            if (item != null) item.PlaceOnGround(position);
        }

        /// <summary>Removes an item from every slot of this player (and from the hand).</summary>
        internal void ForgetItem(GrabbableObject item)
        {
            for (int i = 0; i < ItemSlots.Length; i++)
            {
                if ((object)ItemSlots[i] == item) ItemSlots[i] = null;
            }
            if ((object)currentlyHeldObjectServer == item) currentlyHeldObjectServer = null;
        }

        private void DropAllHeldItems()
        {
            for (int i = 0; i < ItemSlots.Length; i++)
            {
                var item = ItemSlots[i];
                ItemSlots[i] = null;
                if (item != null) item.PlaceOnGround(transform.position);
            }
            currentlyHeldObjectServer = null;
        }
    }
}
