/*
 * Builds the vest's network prefab at runtime, registers it with LethalLib, and keeps the
 * resulting prefab and Item for other code. EnsureRegistered assembles the prop with its physics
 * body, audio, visual model, collider, scan node and Item data under a hidden holder, then
 * registers it as a network prefab. EnsureFallbackItemSfx borrows grab, drop and pocket sounds
 * from other entries in the game's item list, so it has no effect until StartOfRound exists.
 * AssignStableGlobalObjectIdHash derives the prefab's network identity from a fixed key, so every
 * run computes the same hash.
 */
using LethalLib.Modules;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using Unity.Netcode;
using UnityEngine;

namespace MelleDor.Items
{
    internal static class DondaVestRegistry
    {
        internal const string DisplayName = "Donda Vest";

        /// <summary>
        /// Set by the first EnsureRegistered call whether it succeeds or not, so a failed
        /// registration is never attempted again.
        /// </summary>
        private static bool _registered;
        internal static GameObject Prefab { get; private set; }
        internal static Item ItemProperties { get; private set; }

        /// <summary>
        /// Returns true when the prefab and Item exist. Only the first call does any work; each
        /// later call just reports whether that call set both properties. A first call made before
        /// the asset bundle is ready therefore leaves the item unregistered for the rest of the
        /// session.
        /// </summary>
        internal static bool EnsureRegistered()
        {
            if (_registered)
            {
                return Prefab != null && ItemProperties != null;
            }

            _registered = true;

            if (!DondaVestAssets.Ready || DondaVestAssets.PickupPrefab == null)
            {
                DrabenoContentPlugin.Log?.LogWarning("[DondaVest] Bundle not ready; skipping item registration.");
                return false;
            }

            GameObject root = null;

            try
            {
                // The template sits under an inactive, hidden holder that survives scene loads, so
                // it never becomes active in a scene. Root's own active flag stays true, which
                // means copies instantiated from it start active.
                GameObject holder = new GameObject("ZENRIRIX_DondaVestPrefabHolder");
                holder.hideFlags = HideFlags.HideAndDontSave;
                holder.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(holder);

                root = new GameObject("ZENRIRIX_DondaVest");
                root.transform.SetParent(holder.transform, false);
                root.layer = LayerMask.NameToLayer("Props");
                root.tag = "PhysicsProp";

                NetworkObject netObj = root.AddComponent<NetworkObject>();
                netObj.SynchronizeTransform = true;
                netObj.SceneMigrationSynchronization = true;
                netObj.DontDestroyWithOwner = true;
                // The hash comes from a constant string rather than being generated, so every
                // client resolves the same prefab identity.
                AssignStableGlobalObjectIdHash(netObj, "ZENRIRIXContent.DondaVest.ShieldScrap");

                // The body starts kinematic with no gravity. It is handed to the item as propBody
                // below.
                Rigidbody rb = root.AddComponent<Rigidbody>();
                rb.mass = 1f;
                rb.isKinematic = true;
                rb.useGravity = false;
                rb.angularDrag = 4f;

                // Fully 3D sound with linear falloff, heard at full volume up to 1.5 m and silent
                // beyond 20 m.
                AudioSource src = root.AddComponent<AudioSource>();
                src.playOnAwake = false;
                src.spatialBlend = 1f;
                src.rolloffMode = AudioRolloffMode.Linear;
                src.minDistance = 1.5f;
                src.maxDistance = 20f;

                // The model becomes a child of root, scaled to 0.85, flipped 180 degrees about X,
                // and shifted up and forward over the collider.
                GameObject visual = UnityEngine.Object.Instantiate(DondaVestAssets.PickupPrefab, root.transform, false);
                visual.name = "DondaVestPickupVisual";
                visual.transform.localScale = Vector3.one * 0.85f;
                visual.transform.localRotation = Quaternion.Euler(180f, 0f, 0f);
                visual.transform.localPosition = new Vector3(0f, 0.106f, 0.204f);

                // The first MeshRenderer found, including ones on inactive children, becomes
                // mainObjectRenderer; this is null if the model has none.
                MeshRenderer meshRend = visual.GetComponentInChildren<MeshRenderer>(true);

                // A 0.22-high box centred 0.11 up puts its bottom at 0.11 - 0.11 = 0, level with
                // root's origin.
                BoxCollider col = root.AddComponent<BoxCollider>();
                col.center = new Vector3(0f, 0.11f, 0f);
                col.size = new Vector3(0.38f, 0.22f, 0.42f);

                DondaVestItem item = root.AddComponent<DondaVestItem>();
                item.grabbable = true;
                item.grabbableToEnemies = true;
                item.propBody = rb;
                item.originalScale = Vector3.one;
                item.mainObjectRenderer = meshRend;
                item.propColliders = new Collider[] { col };
                item.insertedBattery = new Battery(false, 1f);
                item.customGrabTooltip = "Grab Donda Vest : [E]";

                // The scan node is a child placed at the collider centre. It has a kinematic body
                // and a trigger box the same size as the prop, shows the display name from 1 to 13
                // units, and needs line of sight.
                GameObject scan = new GameObject("ScanNode");
                scan.layer = LayerMask.NameToLayer("ScanNode");
                scan.transform.SetParent(root.transform, false);
                scan.transform.localPosition = col.center;

                Rigidbody scanRb = scan.AddComponent<Rigidbody>();
                scanRb.isKinematic = true;
                scanRb.useGravity = false;

                BoxCollider scanCol = scan.AddComponent<BoxCollider>();
                scanCol.isTrigger = true;
                scanCol.size = col.size;

                ScanNodeProperties scanProps = scan.AddComponent<ScanNodeProperties>();
                scanProps.headerText = DisplayName;
                scanProps.subText = "Value: $0";
                scanProps.nodeType = 2;
                scanProps.minRange = 1;
                scanProps.maxRange = 13;
                scanProps.requiresLineOfSight = true;
                scanProps.creatureScanID = -1;

                // Item data is created in code rather than loaded; spawnPrefab points back at
                // root, so the two reference each other.
                Item itemProps = ScriptableObject.CreateInstance<Item>();
                itemProps.name = "ZENRIRIX_DondaVest_Item";
                itemProps.itemName = DisplayName;
                itemProps.itemIcon = DondaVestAssets.IconSprite;
                itemProps.spawnPrefab = root;
                itemProps.spawnPositionTypes = new List<ItemGroup>();
                itemProps.isScrap = true;
                itemProps.isConductiveMetal = false;
                itemProps.requiresBattery = false;
                itemProps.automaticallySetUsingPower = false;
                itemProps.meshVariants = Array.Empty<Mesh>();
                itemProps.materialVariants = Array.Empty<Material>();
                itemProps.twoHanded = false;
                itemProps.twoHandedAnimation = false;
                itemProps.canBeGrabbedBeforeGameStart = true;
                itemProps.itemSpawnsOnGround = true;
                itemProps.grabAnimationTime = 0.25f;
                itemProps.syncGrabFunction = true;
                itemProps.syncUseFunction = false;
                itemProps.syncDiscardFunction = true;
                itemProps.allowDroppingAheadOfPlayer = true;
                itemProps.canBeInspected = true;
                // Config values are used when their entries exist; otherwise value falls back to
                // 45 to 85 and weight to 1.08.
                itemProps.minValue = DrabenoContentPlugin.DondaVestMinValue?.Value ?? 45;
                itemProps.maxValue = DrabenoContentPlugin.DondaVestMaxValue?.Value ?? 85;
                itemProps.weight = DrabenoContentPlugin.DondaVestWeight?.Value ?? 1.08f;
                itemProps.positionOffset = new Vector3(0.05f, -0.1f, 0.12f);
                itemProps.rotationOffset = new Vector3(70f, 0f, 0f);
                itemProps.restingRotation = new Vector3(0f, 0f, 0f);
                itemProps.verticalOffset = 0.02f;
                itemProps.toolTips = new[]
                {
                    "Equip Donda Vest : [LMB]"
                };
                // Assigned after the Item is fully filled in, so the component and the registered
                // data share one instance.
                item.itemProperties = itemProps;

                // Mixer groups are fixed before registration, so the registered prefab already
                // carries them.
                Utilities.FixMixerGroups(root);
                NetworkPrefabs.RegisterNetworkPrefab(root);

                // A spawn weight of zero or less still registers the item, just not as spawnable
                // scrap. For example, 0 calls RegisterItem, while the default of 25 calls
                // RegisterScrap for all level types.
                int rarity = DrabenoContentPlugin.DondaVestSpawnWeight?.Value ?? 25;
                if (rarity > 0)
                {
                    LethalLib.Modules.Items.RegisterScrap(itemProps, rarity, Levels.LevelTypes.All);
                }
                else
                {
                    LethalLib.Modules.Items.RegisterItem(itemProps);
                }

                // These are published only after every step above has succeeded; on an exception
                // they stay null.
                Prefab = root;
                ItemProperties = itemProps;
                // StartOfRound may not exist yet at this point, in which case this returns early;
                // DondaVestItem calls it again on Start and on spawn.
                EnsureFallbackItemSfx(itemProps);

                DrabenoContentPlugin.Log?.LogInfo(
                    $"[DondaVest] Registered scrap item '{DisplayName}' (rarity={rarity}, value={itemProps.minValue}-{itemProps.maxValue}, shield={DondaVestShieldManager.MaxShieldHp}HP).");
                return true;
            }
            catch (Exception ex)
            {
                // Root is destroyed on failure so a half-built prefab is not left behind.
                if (root != null)
                {
                    UnityEngine.Object.DestroyImmediate(root);
                }

                DrabenoContentPlugin.Log?.LogError($"[DondaVest] Registration failed: {ex}");
                return false;
            }
        }

        /// <summary>
        /// Fills only the grab, drop and pocket clips that are null on targetItem, which defaults
        /// to ItemProperties. It returns early if there is no target, if all three clips are set,
        /// or if there is no item list or the list is empty.
        /// </summary>
        internal static void EnsureFallbackItemSfx(Item targetItem = null)
        {
            targetItem ??= ItemProperties;
            if (targetItem == null)
            {
                return;
            }

            if (targetItem.grabSFX != null && targetItem.dropSFX != null && targetItem.pocketSFX != null)
            {
                return;
            }

            List<Item> all = StartOfRound.Instance?.allItemsList?.itemsList;
            if (all == null || all.Count == 0)
            {
                return;
            }

            AudioClip metalGrab = null;
            AudioClip metalDrop = null;
            AudioClip metalPocket = null;
            AudioClip anyGrab = null;
            AudioClip anyDrop = null;
            AudioClip anyPocket = null;

            // Each other non-null item offers its clips to the any* slots, where the first
            // non-null clip wins. Non-conductive items whose names contain one of the listed words
            // also fill the metal* slots, and those slots take priority when assigning below.
            for (int i = 0; i < all.Count; i++)
            {
                Item it = all[i];
                if (it == null || it == targetItem)
                {
                    continue;
                }

                if (anyGrab == null && it.grabSFX != null)
                {
                    anyGrab = it.grabSFX;
                }
                if (anyDrop == null && it.dropSFX != null)
                {
                    anyDrop = it.dropSFX;
                }
                if (anyPocket == null && it.pocketSFX != null)
                {
                    anyPocket = it.pocketSFX;
                }

                // Conductive items can only supply any* clips; the name check is skipped for them.
                if (it.isConductiveMetal)
                {
                    continue;
                }

                string n = it.itemName ?? string.Empty;
                bool preferred = n.IndexOf("belt", StringComparison.OrdinalIgnoreCase) >= 0
                    || n.IndexOf("clipboard", StringComparison.OrdinalIgnoreCase) >= 0
                    || n.IndexOf("walkie", StringComparison.OrdinalIgnoreCase) >= 0
                    || n.IndexOf("flashlight", StringComparison.OrdinalIgnoreCase) >= 0
                    || n.IndexOf("mask", StringComparison.OrdinalIgnoreCase) >= 0
                    || n.IndexOf("plush", StringComparison.OrdinalIgnoreCase) >= 0;

                if (!preferred)
                {
                    continue;
                }

                if (metalGrab == null && it.grabSFX != null)
                {
                    metalGrab = it.grabSFX;
                }
                if (metalDrop == null && it.dropSFX != null)
                {
                    metalDrop = it.dropSFX;
                }
                if (metalPocket == null && it.pocketSFX != null)
                {
                    metalPocket = it.pocketSFX;
                }
            }

            // The ??= operators keep existing clips. For example, if only a conductive item with a
            // grab clip is in the list, grab gets that clip and pocket falls back to the grab
            // clip, because no pocket clip was found.
            targetItem.grabSFX ??= metalGrab ?? anyGrab;
            targetItem.dropSFX ??= metalDrop ?? anyDrop;
            targetItem.pocketSFX ??= metalPocket ?? anyPocket ?? targetItem.grabSFX;
        }

        /// <summary>
        /// Hashes the UTF-8 key with SHA-256 and reads the first four digest bytes as a uint in the
        /// machine's byte order. A zero result is replaced with a fixed nonzero constant.
        /// </summary>
        private static void AssignStableGlobalObjectIdHash(NetworkObject netObj, string key)
        {
            uint hashValue;
            using (SHA256 sha = SHA256.Create())
            {
                byte[] bytes = Encoding.UTF8.GetBytes(key);
                byte[] digest = sha.ComputeHash(bytes);
                hashValue = BitConverter.ToUInt32(digest, 0);
                if (hashValue == 0)
                {
                    hashValue = 0x5A17D0DAu;
                }
            }

            // Reflection is used so both public and non-public field declarations are found. If no
            // such field exists, the null-conditional leaves the hash unchanged without any error.
            FieldInfo globalObjectIdHashField = typeof(NetworkObject).GetField(
                "GlobalObjectIdHash",
                BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
            globalObjectIdHashField?.SetValue(netObj, hashValue);
        }
    }
}
