/*
 * Builds the Tin Box's networked prefab at runtime from a bundle visual, creates its Item
 * definition from config values, and registers both with LethalLib. EnsureRegistered does this
 * work at most once per session. It checks the bundle, then assembles a GameObject under an
 * inactive holder with a NetworkObject, kinematic Rigidbody, 3D AudioSource, cloned visual, box
 * collider, TinBoxItem and scan node. It then registers the network prefab and its scrap rarities.
 * Prefab and ItemProperties are set only on success; on an exception the partly built objects are
 * destroyed. The NetworkObject hash comes from SHA-256 of a fixed key, so every game instance
 * computes the same value.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using GameNetcodeStuff;
using HarmonyLib;
using LethalLib.Modules;
using UnityEngine;
using Unity.Netcode;
using LevelTypes = LethalLib.Modules.Levels.LevelTypes;

namespace MelleDor.Items
{
    /// <summary>
    /// Builds the runtime prefab and Item for The Tin Box scrap item and registers it
    /// with LethalLib. Spawn rarity is configured separately for Offense,
    /// Experimentation and all other moons; value range and weight come from config.
    /// </summary>
    internal static class TinBoxRegistry
    {
        /// <summary>Shared catalog name for The Tin Box (status + teleport-portal lines).</summary>
        internal const string DisplayName = "The Tin Box";

        /// <summary>
        /// Set before any work starts, so a failed or skipped attempt is not retried. Later calls
        /// return false because Prefab stays null.
        /// </summary>
        private static bool _registered;

        /// <summary>The runtime-built item prefab, with the bundle visual cloned under it and TinBoxItem / AudioSource / colliders attached. Destroyed if registration throws.</summary>
        internal static GameObject Prefab { get; private set; }
        /// <summary>
        /// Holds the same Item that is assigned to the prefab's TinBoxItem and passed to LethalLib.
        /// </summary>
        internal static Item ItemProperties { get; private set; }

        /// <summary>Idempotent. Returns true if newly registered OR already registered in this session.</summary>
        internal static bool EnsureRegistered()
        {
            // Reports success only if the earlier attempt actually produced both objects.
            if (_registered) return Prefab != null && ItemProperties != null;
            _registered = true;

            if (!DrabenoContentAssets.Ready || DrabenoContentAssets.TinBoxVisualPrefab == null)
            {
                DrabenoContentPlugin.Log?.LogWarning("[TheTinBox] Bundle not ready; skipping item registration.");
                return false;
            }

            GameObject root = null;
            GameObject holder = null;
            try
            {
                // Inactive, hidden holder so the prefab never runs in the scene.
                holder = new GameObject("ZENRIRIX_TinBoxPrefabHolder");
                holder.hideFlags = HideFlags.HideAndDontSave;
                holder.SetActive(false);
                // Keeps the holder, and so the registered prefab, alive across scene loads.
                UnityEngine.Object.DontDestroyOnLoad(holder);

                root = new GameObject("ZENRIRIX_TheTinBox");
                // The root stays active itself but is inactive in the hierarchy because its parent
                // is inactive. Instantiated copies therefore start active.
                root.transform.SetParent(holder.transform, false);
                root.layer = LayerMask.NameToLayer("Props");
                root.tag = "PhysicsProp";

                var net = root.AddComponent<NetworkObject>();
                // Transform sync is on, and the object is not destroyed when its owner
                // disconnects.
                net.SynchronizeTransform = true;
                net.SceneMigrationSynchronization = true;
                net.DontDestroyWithOwner = true;
                // Any instance of this prefab must report one shared hash to every client.
                AssignStableGlobalObjectIdHash(net, "ZENRIRIXContent.TheTinBox.GameCube");

                var rb = root.AddComponent<Rigidbody>();
                rb.mass = 1.2f;
                // Starts kinematic with gravity off. The same Rigidbody is handed to the item as
                // propBody below.
                rb.isKinematic = true;
                rb.useGravity = false;
                rb.angularDrag = 4f;

                // Jingle source. Spatial audio so the box sounds from its own position.
                var src = root.AddComponent<AudioSource>();
                src.playOnAwake          = false;
                src.spatialBlend         = 1f; // full 3D
                src.rolloffMode          = AudioRolloffMode.Logarithmic;
                // Volume falls off logarithmically from 1.5 units and stops attenuating at 20
                // units.
                src.minDistance          = 1.5f;
                src.maxDistance          = 20f;

                // Clone of the visual from the bundle prefab.
                var visual = UnityEngine.Object.Instantiate(DrabenoContentAssets.TinBoxVisualPrefab, root.transform, false);
                visual.name = "TheTinBoxVisual";
                visual.transform.localPosition = Vector3.zero;
                visual.transform.localRotation = Quaternion.identity;
                visual.transform.localScale    = Vector3.one;
                // Also searches inactive children. It may return null if the visual has no
                // MeshRenderer, and that value becomes mainObjectRenderer.
                var mr = visual.GetComponentInChildren<MeshRenderer>(true);

                // Authored box-local collider: center (0, 0.095, 0), size (0.255, 0.195, 0.285).
                var bc = root.AddComponent<BoxCollider>();
                // Worked bounds: y spans 0.095 ± 0.0975, i.e. about -0.0025 to 0.1925, so the box
                // rests on the root's origin.
                bc.center = new Vector3(0f, 0.095f, 0f);
                bc.size = new Vector3(0.255f, 0.195f, 0.285f);

                // Grabbable item component.
                var item = root.AddComponent<TinBoxItem>();
                item.grabbable        = true;
                item.grabbableToEnemies = true;
                item.propBody         = rb;
                item.originalScale    = Vector3.one;
                item.mainObjectRenderer = mr;
                // Only the solid collider is listed here. The scan node's trigger collider is not
                // included.
                item.propColliders    = new Collider[] { bc };

                item.insertedBattery  = new Battery(false, 1f);
                item.customGrabTooltip = "Grab The Tin Box : [E]";

                // Scan node child, box-local (centered on the collider).
                var nodeGo = new GameObject("ScanNode") { layer = LayerMask.NameToLayer("ScanNode") };
                nodeGo.transform.SetParent(root.transform, false);
                // The scan trigger reuses the collider's center and size, so the scannable volume
                // matches the physical box.
                nodeGo.transform.localPosition = bc.center;
                var sNodeRb = nodeGo.AddComponent<Rigidbody>();
                sNodeRb.isKinematic = true;
                sNodeRb.useGravity  = false;
                var sNodeTrig = nodeGo.AddComponent<BoxCollider>();
                sNodeTrig.isTrigger = true;
                sNodeTrig.size      = bc.size;
                var snp = nodeGo.AddComponent<ScanNodeProperties>();
                snp.headerText        = DisplayName;
                // Static placeholder text set at build time.
                snp.subText           = "Value: $0";
                snp.nodeType          = 2;
                snp.minRange          = 1;
                snp.maxRange          = 13;
                snp.requiresLineOfSight = true;
                snp.creatureScanID    = -1;

                // Item ScriptableObject: 2H, battery-free scrap.
                var itemProps = ScriptableObject.CreateInstance<Item>();
                itemProps.name = "ZENRIRIX_TheTinBox_Item";
                itemProps.itemName = DisplayName;
                itemProps.itemIcon = DrabenoContentAssets.TinBoxIcon;
                itemProps.spawnPositionTypes = new List<ItemGroup>();
                itemProps.isScrap = true;
                itemProps.twoHanded = true;
                itemProps.twoHandedAnimation = true;
                itemProps.isConductiveMetal = false;
                itemProps.requiresBattery = false;
                itemProps.automaticallySetUsingPower = false;
                itemProps.meshVariants = Array.Empty<Mesh>();
                itemProps.materialVariants = Array.Empty<Material>();
                // Config values are read once here. Changing them later does not update this Item.
                itemProps.weight = DrabenoContentPlugin.TinBoxWeight.Value;
                itemProps.minValue = DrabenoContentPlugin.TinBoxMinValue.Value;
                itemProps.maxValue = DrabenoContentPlugin.TinBoxMaxValue.Value;
                itemProps.canBeGrabbedBeforeGameStart = true;
                itemProps.itemSpawnsOnGround = true;
                // The Item spawns copies of the hidden root prefab.
                itemProps.spawnPrefab = root;
                itemProps.grabAnimationTime = 0.25f;
                itemProps.syncGrabFunction = true;
                itemProps.syncUseFunction = false;
                itemProps.syncDiscardFunction = true;
                itemProps.allowDroppingAheadOfPlayer = true;
                itemProps.canBeInspected              = true;
                itemProps.restingRotation = new Vector3(0f, 0f, 0f);
                itemProps.rotationOffset  = new Vector3(-12f, 165f, -18f);
                itemProps.positionOffset  = new Vector3(-0.04f, 0.04f, 0.08f);
                itemProps.toolTips = new[] { "Shake : [LMB]" };

                item.itemProperties = itemProps;

                // Mixer groups are fixed and the prefab is registered for networking before any
                // scrap registration uses it.
                LethalLib.Modules.Utilities.FixMixerGroups(root);
                LethalLib.Modules.NetworkPrefabs.RegisterNetworkPrefab(root);

                // Equal non-zero rarities for all three lists: one LevelTypes.All RegisterScrap
                // covers every moon. A 0 rarity disables its list.
                int off = Math.Max(0, DrabenoContentPlugin.TinBoxOffenseRarity.Value);
                // Negative config values are clamped to 0, which disables that list. Example:
                // 30/30/30 takes the single All branch, while 0/20/30 registers Experimentation at
                // 20 and the remaining moons at 30.
                int exp = Math.Max(0, DrabenoContentPlugin.TinBoxExperimentationRarity.Value);
                int oth = Math.Max(0, DrabenoContentPlugin.TinBoxOtherMoonsRarity.Value);
                if (oth > 0 && off == oth && exp == oth)
                {
                    LethalLib.Modules.Items.RegisterScrap(itemProps, oth, LevelTypes.All);
                }
                else
                {
                    var rarities = new Dictionary<LevelTypes, int>();
                    if (off > 0) rarities[LevelTypes.OffenseLevel] = off;
                    if (exp > 0) rarities[LevelTypes.ExperimentationLevel] = exp;
                    if (oth > 0)
                    {
                        // The bitwise complement sets every flag bit except those two, standing in
                        // for all other moons.
                        LevelTypes allExceptOffenseAndExperimentation = ~(LevelTypes.OffenseLevel | LevelTypes.ExperimentationLevel);
                        rarities[allExceptOffenseAndExperimentation] = oth;
                    }
                    // When all three rarities are 0, the item is still registered, but with no
                    // rarity entries.
                    if (rarities.Count > 0) LethalLib.Modules.Items.RegisterScrap(itemProps, rarities, null);
                    else LethalLib.Modules.Items.RegisterItem(itemProps);
                }

                Prefab = root;
                ItemProperties = itemProps;

                DrabenoContentPlugin.Log?.LogInfo(
                    $"[TheTinBox] Registered '{DisplayName}' scrap " +
                    $"(Offense={off}, Experimentation={exp}, Other={oth}, value={itemProps.minValue}-{itemProps.maxValue}).");
                return true;
            }
            catch (Exception e)
            {
                // Removes the partly built prefab and its holder so that nothing half-configured
                // lingers.
                if (root != null) UnityEngine.Object.DestroyImmediate(root);
                if (holder != null) UnityEngine.Object.DestroyImmediate(holder);
                DrabenoContentPlugin.Log?.LogError($"[TheTinBox] Registration failed: {e}");
                return false;
            }
        }

        // Derives the hash from the key; a zero hash is replaced by a fixed fallback.
        private static void AssignStableGlobalObjectIdHash(NetworkObject netObj, string key)
        {
            using (var md = SHA256.Create())
            {
                var bytes = md.ComputeHash(Encoding.UTF8.GetBytes(key));
                // Takes the first four digest bytes as a uint in the platform's byte order. The
                // same key therefore gives the same hash on every instance running on the same
                // byte order.
                var hash = BitConverter.ToUInt32(bytes, 0);
                if (hash == 0u) hash = BrokenNetworkObjectIdHashFallback;
                // The field is set through reflection. If it is not found, the hash is silently
                // left unchanged.
                var f = typeof(NetworkObject).GetField("GlobalObjectIdHash", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                if (f != null) f.SetValue(netObj, hash);
            }
        }

        // "TINB"
        private const uint BrokenNetworkObjectIdHashFallback = 0x54494E42u;
    }
}
