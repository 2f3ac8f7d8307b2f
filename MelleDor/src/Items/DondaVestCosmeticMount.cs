/*
 * Keeps one worn vest visual per networked client on a chest bone of whichever body the player
 * shows, and removes it on death, loss of control or zero shield HP. SyncPlayer checks the cached
 * MountState for staleness, resolves the body target (a ModelReplacement model found by
 * reflection, another active humanoid rig, or the vanilla body) and rebuilds through
 * MountAndFitOnTarget when the target or scale changes. Fitting measures the torso in bind-pose
 * space and lets DondaVestShieldMath size the vest. Each call that keeps a mount copies layer and
 * visibility from the body, and all state lives in the static MountsByClientId.
 */
using System;
using System.Collections.Generic;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

namespace MelleDor.Items
{
    /// <summary>
    /// External vest overlay with dynamic sizing.
    ///
    /// Single mount per player; refit triggers only when ModelReplacement reparents the body root
    /// or swaps the model, when the suit or scale changes, or on a small interval probe.
    /// Back-depth clamping lives in <see cref="DondaVestShieldMath"/>.
    /// </summary>
    internal static class DondaVestCosmeticMount
    {
        /// <summary>
        /// True while at least one client has an entry; entries are added only by
        /// MountAndFitOnTarget and removed only by UnmountPlayer or ClearAll.
        /// </summary>
        internal static bool HasAnyMounted => MountsByClientId.Count > 0;

        /// <summary>
        /// Every anchor gets this exact name, and DestroyStrayAnchorsUnder finds leftover anchors
        /// by an ordinal match on it. RetireAnchorObject renames retired anchors so the sweep does
        /// not match them again.
        /// </summary>
        private const string VestAnchorName = "ZENRIRIX_DondaVestWorn";
        private const int LayerDefault = 0;
        /// <summary>
        /// Layer that SyncCameraLayerAndVisibility gives the local player's vest while the player's
        /// own gameplay camera is active; remote vests are moved off it to LayerDefault.
        /// </summary>
        private const int LayerEnemiesNotRendered = 23;
        /// <summary>
        /// Even when no cached value changes, SyncPlayer re-resolves the body target once this much
        /// unscaled time has passed since the last resolve.
        /// </summary>
        private const float SuitProbeIntervalSeconds = 0.25f;

        /// <summary>
        /// Set once the reflection search is final: either the ModelReplacement base type was
        /// found, or the search failed while StartOfRound already existed. Until then the search is
        /// repeated.
        /// </summary>
        private static bool _mrapiSearched;
        /// <summary>
        /// Reflection handles into ModelReplacement's BodyReplacementBase. Each member is looked up
        /// both as a field and as a property, and the reader methods try the field first. A null
        /// type makes ResolveTargetBody go straight to the other body sources.
        /// </summary>
        private static Type _bodyReplacementBaseType;
        private static System.Reflection.FieldInfo  _mrapiIsActiveField;
        private static System.Reflection.PropertyInfo _mrapiIsActiveProp;
        private static System.Reflection.FieldInfo  _mrapiReplacementModelField;
        private static System.Reflection.PropertyInfo _mrapiReplacementModelProp;
        private static System.Reflection.FieldInfo  _mrapiViewStateField;
        private static System.Reflection.PropertyInfo _mrapiViewStateProp;

        /// <summary>
        /// Destroys every tracked anchor and empties the map. Unlike UnmountPlayer, it does not
        /// sweep player hierarchies, so untracked anchors with the vest name stay where they are.
        /// </summary>
        internal static void ClearAll()
        {
            foreach (MountState entry in MountsByClientId.Values)
            {
                // entry?. tolerates a null value in the map. RetireAnchorObject also returns early
                // for an anchor already destroyed, because Unity's == null is true for destroyed
                // objects.
                RetireAnchorObject(entry?.VestAnchor);
            }
            MountsByClientId.Clear();
        }

        /// <summary>
        /// Drops the tracked mount for clientId if there is one, then sweeps the whole player
        /// hierarchy by name. This also destroys copies that are not in the map, for example ones
        /// left under an earlier body. With a null player only the map entry is removed.
        /// </summary>
        internal static void UnmountPlayer(ulong clientId, PlayerControllerB player)
        {
            if (MountsByClientId.TryGetValue(clientId, out MountState entry))
            {
                RetireAnchorObject(entry?.VestAnchor);
                MountsByClientId.Remove(clientId);
            }

            if (player != null)
            {
                DestroyStrayAnchorsUnder(player.transform);
            }
        }

        /// <summary>
        /// With no client id there is no map entry to drop, so only the name sweep under the player
        /// is done.
        /// </summary>
        internal static void ClearUnnetworkedPlayer(PlayerControllerB player)
        {
            if (player != null)
            {
                DestroyStrayAnchorsUnder(player.transform);
            }
        }

        /// <summary>
        /// Repeated calls stay cheap when nothing changes: the body target is re-resolved only when
        /// the staleness checks fire, and the anchor is rebuilt only when the target, its kind or a
        /// scale changes.
        /// </summary>
        internal static void SyncPlayer(PlayerControllerB player)
        {
            if (player == null)
            {
                return;
            }

            // Without a shield client id there is no key into MountsByClientId, so nothing is
            // mounted, changed or removed.
            if (!DondaVestShieldManager.TryGetNetworkedShieldClientId(player, out ulong clientId))
            {
                return;
            }

            // Death or shield HP at or below zero removes the vest before asset readiness is
            // checked, so removal still happens while the prefab is unavailable.
            if (player.isPlayerDead || DondaVestShieldManager.GetShieldHp(clientId) <= 0)
            {
                UnmountPlayer(clientId, player);
                return;
            }

            // A player slot that nobody controls also loses its vest.
            if (!player.isPlayerControlled && !player.isPlayerDead)
            {
                UnmountPlayer(clientId, player);
                return;
            }

            // Until the worn prefab is loaded nothing new is mounted, and existing mounts are left
            // as they are.
            if (!DondaVestAssets.Ready || DondaVestAssets.WornPrefab == null)
            {
                return;
            }

            // entry stays null for a client that was never mounted or has been unmounted.
            MountsByClientId.TryGetValue(clientId, out MountState entry);

            // ResolveTargetBody looks for a non-vanilla humanoid rig only while this renderer is
            // disabled, so a flip of this flag means the chosen body may be different.
            bool vanillaModelEnabled = player.thisPlayerModel != null && player.thisPlayerModel.enabled;
            // Any of these forces a new resolve: a missing piece, a body root that is destroyed or
            // inactive, a suit change, a flip of the vanilla model flag, or an elapsed probe time.
            // Destroyed Unity objects compare equal to null, so objects destroyed elsewhere are
            // caught as well.
            bool refreshTarget = entry == null
                || entry.Player != player
                || entry.VestAnchor == null
                || entry.VestVisual == null
                || entry.AnchorBone == null
                || entry.TargetBodyRoot == null
                || !entry.TargetBodyRoot.gameObject.activeInHierarchy
                || entry.LastSuitId != player.currentSuitID
                || entry.LastVanillaModelEnabled != vanillaModelEnabled
                || Time.unscaledTime >= entry.NextSuitProbeAt;

            // When the target came from a ModelReplacement component, its live state is read on
            // every call. If it turned inactive or now points at a different model than the
            // mounted body root, the target is re-resolved at once instead of waiting for the
            // probe.
            if (!refreshTarget && entry.MrapiComponent != null)
            {
                if (!ReadMrapiIsActive(entry.MrapiComponent)
                    || ReadMrapiReplacementModel(entry.MrapiComponent) != entry.TargetBodyRoot.gameObject)
                {
                    refreshTarget = true;
                }
            }

            if (refreshTarget)
            {
                // Without a body root nothing is changed on this call, and the old mount and its
                // cached probe time stay as they were.
                ResolvedBodyTarget newTarget = ResolveTargetBody(player);
                if (newTarget.BodyRoot == null)
                {
                    return;
                }

                // ResolveTargetBody reads only; MountAndFitOnTarget does the teardown + remount.
                if (entry == null
                    || entry.Player != player
                    || entry.VestAnchor == null
                    || entry.VestVisual == null
                    || entry.AnchorBone == null
                    || entry.TargetBodyRoot != newTarget.BodyRoot
                    || entry.IsExternalSuit != newTarget.IsExternalSuit)
                {
                    // A full rebuild happens only when the anchor pieces are gone or the resolved
                    // body root or its kind (external or vanilla) differs. Otherwise the existing
                    // anchor and fit are kept.
                    entry = MountAndFitOnTarget(player, clientId, in newTarget, entry);
                    // At this point the old anchor is already retired, so on the next call the
                    // entry's destroyed VestAnchor fails the staleness check and a rebuild is
                    // tried again.
                    if (entry == null)
                    {
                        return;
                    }
                }
                else
                {
                    // Same body root, so the anchor and fit are kept and only the component
                    // references are refreshed. A null renderer from the new target does not
                    // overwrite one that is already known.
                    entry.MrapiComponent = newTarget.MrapiComponent;
                    entry.HumanoidAnimator = newTarget.HumanoidAnimator;
                    if (newTarget.PrimaryBodyRenderer != null)
                    {
                        entry.PrimaryBodyRenderer = newTarget.PrimaryBodyRenderer;
                    }
                }

                // Stores the values the staleness check compares against and schedules the next
                // forced probe, e.g. a resolve at unscaled time 10.0 schedules the next one at
                // 10.25.
                entry.LastSuitId = player.currentSuitID;
                entry.LastVanillaModelEnabled = vanillaModelEnabled;
                entry.NextSuitProbeAt = Time.unscaledTime + SuitProbeIntervalSeconds;
            }

            // Scale-driven refit catches rig changes that don't alter body root identity.
            if (entry.AnchorBone != null && entry.TargetBodyRoot != null)
            {
                Vector3 bodyScale = entry.TargetBodyRoot.localScale;
                Vector3 anchorScale = entry.AnchorBone.localScale;
                float anchorMag = entry.AnchorBone.lossyScale.magnitude;
                float lastMag = Mathf.Max(0.0001f, entry.LastAnchorLossyMagnitude);
                // There are three triggers. The body root's or the anchor bone's local scale can
                // move by more than 0.001 in length (1e-6 squared). Or the anchor's world scale
                // magnitude can change by more than 5%: a cached unit scale of 1.732 refits once
                // the value leaves about 1.645 to 1.819. lastMag is floored at 0.0001 so a zero
                // cache still gives a threshold, and a near-zero current magnitude never triggers.
                bool scaleChanged =
                    (bodyScale - entry.LastBodyRootLocalScale).sqrMagnitude > 1.0e-6f
                    || (anchorScale - entry.LastAnchorLocalScale).sqrMagnitude > 1.0e-6f
                    || (anchorMag > 1.0e-5f
                        && Mathf.Abs(anchorMag - entry.LastAnchorLossyMagnitude) > 0.05f * lastMag);

                if (scaleChanged)
                {
                    // A scale change always rebuilds the anchor, even on the same body root,
                    // because the fit is stored in the anchor's local transform. The new state
                    // records the current scales, so the same change does not fire again.
                    ResolvedBodyTarget forRefit = ResolveTargetBody(player);
                    if (forRefit.BodyRoot != null)
                    {
                        entry = MountAndFitOnTarget(player, clientId, in forRefit, entry);
                        if (entry == null)
                        {
                            return;
                        }
                    }
                }
            }

            // Runs on every call that gets here, because the camera and the body renderer's layer,
            // enabled flag and mask can change without any refit.
            SyncCameraLayerAndVisibility(player, entry);
        }

        /// <summary>
        /// Snapshot of the choice made by ResolveTargetBody. It holds the body root and whether it
        /// is a non-vanilla body, the ModelReplacement component (null unless found that way), a
        /// humanoid Animator (null for the vanilla body) and the renderer whose layer and
        /// visibility the vest copies.
        /// </summary>
        private readonly struct ResolvedBodyTarget
        {
            public readonly Transform BodyRoot;
            public readonly bool IsExternalSuit;
            public readonly Component MrapiComponent;
            public readonly Animator HumanoidAnimator;
            public readonly Renderer PrimaryBodyRenderer;

            public ResolvedBodyTarget(
                Transform bodyRoot,
                bool isExternalSuit,
                Component mrapiComponent,
                Animator humanoidAnimator,
                Renderer primaryBodyRenderer)
            {
                BodyRoot = bodyRoot;
                IsExternalSuit = isExternalSuit;
                MrapiComponent = mrapiComponent;
                HumanoidAnimator = humanoidAnimator;
                PrimaryBodyRenderer = primaryBodyRenderer;
            }
        }

        /// <summary>
        /// Resolve an external model body if a ModelReplacement component is active and has a
        /// replacement model, then any other active humanoid rig, else the vanilla body.
        /// </summary>
        private static ResolvedBodyTarget ResolveTargetBody(PlayerControllerB player)
        {
            // The reflection setup is lazy and repeats until it is final, so an early call here
            // may walk every loaded assembly.
            EnsureMrapiReflectionInitialized();

            if (_bodyReplacementBaseType != null)
            {
                Component[] comps = player.GetComponents(_bodyReplacementBaseType);
                if (comps != null)
                {
                    // Components are walked from the last to the first in GetComponents order, so
                    // when several are active with a model, the later one wins. Inactive
                    // components and components without a model are skipped.
                    for (int i = comps.Length - 1; i >= 0; i--)
                    {
                        Component comp = comps[i];
                        if (comp == null || !ReadMrapiIsActive(comp))
                        {
                            continue;
                        }

                        GameObject replacement = ReadMrapiReplacementModel(comp);
                        if (replacement == null)
                        {
                            continue;
                        }

                        // The Animator may be null or non-humanoid. ResolveAnchorBone and
                        // FitVestAnchorToTorso then fall back to searching bones by name.
                        Animator anim = replacement.GetComponentInChildren<Animator>(true);
                        Renderer primary = FindPrimaryBodyRenderer(replacement.transform, player, true);
                        return new ResolvedBodyTarget(replacement.transform, true, comp, anim, primary);
                    }
                }
            }

            // Other rigs are searched only while the vanilla renderer exists and is disabled. When
            // it is enabled, the vanilla body is used whenever no active replacement model was
            // found.
            if (player.thisPlayerModel != null && !player.thisPlayerModel.enabled)
            {
                // Animators under the parent of the first-person arms model are skipped, so that
                // rig is never taken as a full body.
                Transform armsParent = player.thisPlayerModelArms != null
                    ? player.thisPlayerModelArms.transform.parent
                    : null;

                Animator[] animators = player.GetComponentsInChildren<Animator>(true);
                for (int i = 0; i < animators.Length; i++)
                {
                    Animator anim = animators[i];
                    // The player's own body animator is skipped, as are inactive and non-humanoid
                    // animators. The first remaining one in hierarchy order is used.
                    if (anim == null || anim == player.playerBodyAnimator)
                    {
                        continue;
                    }

                    if (!anim.gameObject.activeInHierarchy || !anim.isHuman)
                    {
                        continue;
                    }

                    if (armsParent != null && anim.transform.IsChildOf(armsParent))
                    {
                        continue;
                    }

                    Renderer primary = FindPrimaryBodyRenderer(anim.transform, player, true);
                    // No ModelReplacement component is recorded here, so for this target
                    // SyncPlayer re-resolves only through its general checks: probe time, suit id,
                    // the vanilla flag, or an inactive or destroyed root.
                    return new ResolvedBodyTarget(anim.transform, true, null, anim, primary);
                }
            }

            // Vanilla fallback chain: a direct child named "ScavengerModel", else the vanilla
            // renderer's parent (or the renderer itself when it has none), else the player
            // transform. BodyRoot is therefore never null for a non-null player.
            Transform bodyRoot = player.transform.Find("ScavengerModel");
            if (bodyRoot == null && player.thisPlayerModel != null)
            {
                bodyRoot = player.thisPlayerModel.transform.parent ?? player.thisPlayerModel.transform;
            }

            if (bodyRoot == null)
            {
                bodyRoot = player.transform;
            }

            // The vanilla renderer is recorded when it exists. Otherwise FindPrimaryBodyRenderer
            // picks the largest non-shadow skinned mesh under the body root.
            Renderer vanillaRenderer = player.thisPlayerModel != null
                ? player.thisPlayerModel
                : FindPrimaryBodyRenderer(bodyRoot, player, false);
            return new ResolvedBodyTarget(bodyRoot, false, null, null, vanillaRenderer);
        }

        /// <summary>
        /// Finds ModelReplacement.BodyReplacementBase by full name in the loaded assemblies without
        /// a compile-time reference. It caches its isActive, replacementModel and viewState
        /// members. The flags include non-public instance members and ignore case, so any casing of
        /// these names matches.
        /// </summary>
        private static void EnsureMrapiReflectionInitialized()
        {
            // Returns at once after a successful search, or after a failed search has been marked
            // final.
            if (_bodyReplacementBaseType != null || _mrapiSearched)
            {
                return;
            }

            // The first assembly that defines the type wins. GetType with false returns null
            // instead of throwing when the type is absent.
            foreach (System.Reflection.Assembly asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                Type t = asm.GetType("ModelReplacement.BodyReplacementBase", false);
                if (t == null)
                {
                    continue;
                }

                _bodyReplacementBaseType = t;
                _mrapiIsActiveField = t.GetField(
                    "isActive",
                    System.Reflection.BindingFlags.Public
                    | System.Reflection.BindingFlags.NonPublic
                    | System.Reflection.BindingFlags.Instance
                    | System.Reflection.BindingFlags.IgnoreCase);
                _mrapiIsActiveProp = t.GetProperty(
                    "isActive",
                    System.Reflection.BindingFlags.Public
                    | System.Reflection.BindingFlags.NonPublic
                    | System.Reflection.BindingFlags.Instance
                    | System.Reflection.BindingFlags.IgnoreCase);
                _mrapiReplacementModelField = t.GetField(
                    "replacementModel",
                    System.Reflection.BindingFlags.Public
                    | System.Reflection.BindingFlags.NonPublic
                    | System.Reflection.BindingFlags.Instance
                    | System.Reflection.BindingFlags.IgnoreCase);
                _mrapiReplacementModelProp = t.GetProperty(
                    "replacementModel",
                    System.Reflection.BindingFlags.Public
                    | System.Reflection.BindingFlags.NonPublic
                    | System.Reflection.BindingFlags.Instance
                    | System.Reflection.BindingFlags.IgnoreCase);
                _mrapiViewStateField = t.GetField(
                    "viewState",
                    System.Reflection.BindingFlags.Public
                    | System.Reflection.BindingFlags.NonPublic
                    | System.Reflection.BindingFlags.Instance
                    | System.Reflection.BindingFlags.IgnoreCase);
                _mrapiViewStateProp = t.GetProperty(
                    "viewState",
                    System.Reflection.BindingFlags.Public
                    | System.Reflection.BindingFlags.NonPublic
                    | System.Reflection.BindingFlags.Instance
                    | System.Reflection.BindingFlags.IgnoreCase);
                break;
            }

            // A failed search is marked final only once StartOfRound.Instance exists, so a failed
            // search made before that is repeated on the next call.
            if (_bodyReplacementBaseType != null || StartOfRound.Instance != null)
            {
                _mrapiSearched = true;
            }
        }

        /// <summary>
        /// The component counts as active unless it is a disabled Behaviour, its bool isActive
        /// reads false, or reading throws. When neither member exists or it is not a bool, the
        /// result is true.
        /// </summary>
        private static bool ReadMrapiIsActive(Component comp)
        {
            if (comp == null)
            {
                return false;
            }

            if (comp is Behaviour behaviour && !behaviour.enabled)
            {
                return false;
            }

            try
            {
                if (_mrapiIsActiveField != null && _mrapiIsActiveField.FieldType == typeof(bool))
                {
                    return (bool)_mrapiIsActiveField.GetValue(comp);
                }

                if (_mrapiIsActiveProp != null && _mrapiIsActiveProp.PropertyType == typeof(bool))
                {
                    return (bool)_mrapiIsActiveProp.GetValue(comp, null);
                }
            }
            catch
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// The field takes precedence over the property. A missing member, a value that is not a
        /// GameObject, or an exception all give null, which ResolveTargetBody treats as no
        /// replacement.
        /// </summary>
        private static GameObject ReadMrapiReplacementModel(Component comp)
        {
            if (comp == null)
            {
                return null;
            }

            try
            {
                if (_mrapiReplacementModelField != null)
                {
                    return _mrapiReplacementModelField.GetValue(comp) as GameObject;
                }

                if (_mrapiReplacementModelProp != null)
                {
                    return _mrapiReplacementModelProp.GetValue(comp, null) as GameObject;
                }
            }
            catch
            {
                return null;
            }

            return null;
        }

        /// <summary>
        /// Rebuilds the vest from scratch on the given target. It retires the old anchor, sweeps
        /// strays, picks the anchor bone, creates an empty anchor under that bone holding a prefab
        /// instance, fits the anchor to the torso, and stores a new MountState in place of any old
        /// one. It returns null and stores nothing if no anchor bone is found.
        /// </summary>
        private static MountState MountAndFitOnTarget(
            PlayerControllerB player,
            ulong clientId,
            in ResolvedBodyTarget target,
            MountState existingState)
        {
            if (existingState?.VestAnchor != null)
            {
                RetireAnchorObject(existingState.VestAnchor);
            }

            // The old anchor was renamed when retired, so this sweep does not match it again. The
            // sweep covers the whole player hierarchy, which removes anchors left under an earlier
            // body of this player.
            DestroyStrayAnchorsUnder(player.transform);

            Transform anchorBone = ResolveAnchorBone(in target);
            if (anchorBone == null)
            {
                return null;
            }

            GameObject anchorObj = new GameObject(VestAnchorName);
            // worldPositionStays is false, so the anchor starts at the bone origin with identity
            // local rotation and unit scale. FitVestAnchorToTorso overwrites all three.
            anchorObj.transform.SetParent(anchorBone, false);

            GameObject vestVisual = UnityEngine.Object.Instantiate(
                DondaVestAssets.WornPrefab,
                anchorObj.transform,
                false);
            vestVisual.name = "DondaVestWornVisual";
            // The -90° turn about X maps the prefab's mesh +Z onto the anchor's +Y, and mesh +Y
            // onto anchor -Z. This is why the mesh Z extent serves as the worn half-height and the
            // centre components are swapped below.
            vestVisual.transform.localRotation = Quaternion.Euler(-90f, 0f, 0f);
            vestVisual.transform.localScale = Vector3.one;

            // Used when no mesh is found or its Z extent is 0.05 or less.
            float wornHalfHeight = 0.2403f;
            Vector3 meshCenterOffset = Vector3.zero;
            MeshFilter mf = vestVisual.GetComponentInChildren<MeshFilter>(true);
            if (mf != null && mf.sharedMesh != null)
            {
                Bounds b = mf.sharedMesh.bounds;
                if (b.extents.z > 0.05f)
                {
                    wornHalfHeight = b.extents.z;
                }

                // Adding the negated rotated bounds centre puts the mesh centre on the anchor
                // origin: centre (cx, cy, cz) lands at (cx, cz, -cy), so the offset is (-cx, -cz,
                // cy). Small components are ignored. For example, centre (0.01, 0.02, 0.03) gives
                // (-0.01, -0.03, 0), because 0.02 is under the 0.04 limit for Y.
                float offX = Mathf.Abs(b.center.x) > 0.005f ? -b.center.x : 0f;
                float offZ = Mathf.Abs(b.center.z) > 0.005f ? -b.center.z : 0f;
                float offY = Mathf.Abs(b.center.y) > 0.04f ? b.center.y : 0f;
                meshCenterOffset = new Vector3(offX, offZ, offY);
            }

            vestVisual.transform.localPosition = meshCenterOffset;

            // Every collider in the instantiated visual is removed. Unity's Destroy takes effect
            // at the end of the frame, not at once.
            Collider[] colliders = vestVisual.GetComponentsInChildren<Collider>(true);
            for (int i = 0; i < colliders.Length; i++)
            {
                if (colliders[i] != null)
                {
                    UnityEngine.Object.Destroy(colliders[i]);
                }
            }

            // The visual is already under the anchor here, so the skinned-mesh and mesh-filter
            // collectors can leave out the vest's own meshes by hierarchy.
            FitVestAnchorToTorso(player, in target, anchorBone, anchorObj.transform, wornHalfHeight);

            // The new state records the scales that SyncPlayer's refit trigger compares against,
            // plus the cached renderers and transforms that SyncCameraLayerAndVisibility walks.
            // LastAppliedLayer int.MinValue makes the first layer sync apply, and a zero mask lets
            // the first non-zero body mask apply.
            MountState newState = new MountState
            {
                Player = player,
                TargetBodyRoot = target.BodyRoot,
                IsExternalSuit = target.IsExternalSuit,
                MrapiComponent = target.MrapiComponent,
                HumanoidAnimator = target.HumanoidAnimator,
                AnchorBone = anchorBone,
                LastBodyRootLocalScale = target.BodyRoot.localScale,
                LastAnchorLocalScale = anchorBone.localScale,
                LastAnchorLossyMagnitude = anchorBone.lossyScale.magnitude,
                LastSuitId = player.currentSuitID,
                LastVanillaModelEnabled = player.thisPlayerModel != null && player.thisPlayerModel.enabled,
                NextSuitProbeAt = Time.unscaledTime + SuitProbeIntervalSeconds,
                VestAnchor = anchorObj,
                VestVisual = vestVisual,
                PrimaryBodyRenderer = target.PrimaryBodyRenderer ?? FindPrimaryBodyRenderer(target.BodyRoot, player, target.IsExternalSuit),
                VestRenderers = anchorObj.GetComponentsInChildren<Renderer>(true),
                VestTransforms = anchorObj.GetComponentsInChildren<Transform>(true),
                LastAppliedLayer = int.MinValue,
                LastAppliedVisible = true,
                LastRenderingLayerMask = 0u
            };

            // Replaces any previous entry. Callers continue with the returned object, because the
            // old state is no longer in the map.
            MountsByClientId[clientId] = newState;
            // Applied here as well, so a freshly built vest matches the body in the same frame
            // even if the caller then returns early.
            SyncCameraLayerAndVisibility(player, newState);
            return newState;
        }

        /// <summary>
        /// Chooses the parent bone for the anchor. A non-vanilla body tries the humanoid upper
        /// chest, chest, then spine, then a case-insensitive name list, then the body root. The
        /// vanilla body tries the exact bones "spine.003" and "spine.002", then the body root. The
        /// result is null only when BodyRoot is null.
        /// </summary>
        private static Transform ResolveAnchorBone(in ResolvedBodyTarget target)
        {
            if (target.IsExternalSuit)
            {
                if (target.HumanoidAnimator != null && target.HumanoidAnimator.isHuman)
                {
                    Transform boneUpperChest = target.HumanoidAnimator.GetBoneTransform(HumanBodyBones.UpperChest);
                    if (boneUpperChest != null)
                    {
                        return boneUpperChest;
                    }

                    Transform boneChest = target.HumanoidAnimator.GetBoneTransform(HumanBodyBones.Chest);
                    if (boneChest != null)
                    {
                        return boneChest;
                    }

                    Transform boneSpine = target.HumanoidAnimator.GetBoneTransform(HumanBodyBones.Spine);
                    if (boneSpine != null)
                    {
                        return boneSpine;
                    }
                }

                // Names are tried in list order, each against the whole subtree, so an earlier
                // name wins even over a bone nearer the root.
                return FindBoneCaseInsensitive(
                        target.BodyRoot,
                        "UpperChest",
                        "spine.003",
                        "Spine2",
                        "Chest",
                        "spine.002",
                        "Spine1",
                        "Spine",
                        "Torso")
                    ?? target.BodyRoot;
            }

            // The vanilla body uses a case-sensitive depth-first search by exact name.
            return FindBoneExact(target.BodyRoot, "spine.003")
                ?? FindBoneExact(target.BodyRoot, "spine.002")
                ?? target.BodyRoot;
        }

        /// <summary>
        /// Sets the anchor's local position, rotation and scale. Work happens in a space B. With
        /// usable bind poses, B is the primary mesh's rest space scaled by the reference bone's
        /// current world scale per axis. Otherwise it is the anchor bone's local space scaled to
        /// world size. Landmarks, a torso basis and vertex extents measured in B go to
        /// ComputeVestFit, and sRigid maps the result from B into the anchor bone's local space.
        /// </summary>
        private static void FitVestAnchorToTorso(
            PlayerControllerB player,
            in ResolvedBodyTarget target,
            Transform anchorBone,
            Transform vestAnchorTf,
            float wornHalfHeight)
        {
            Transform hipsTf;
            Transform spineMidTf;
            Transform neckTf;
            Transform headTf;
            Transform leftUpperArmTf;
            Transform rightUpperArmTf;
            Transform leftShoulderTf;
            Transform rightShoulderTf;

            // Landmarks come from humanoid Animator lookups for external bodies with a humanoid
            // rig, from exact vanilla bone names for the vanilla body, and from case-insensitive
            // name lists for other rigs. Any landmark may stay null, and BonePosInB callers then
            // supply a default position near the anchor.
            if (target.IsExternalSuit && target.HumanoidAnimator != null && target.HumanoidAnimator.isHuman)
            {
                Animator anim = target.HumanoidAnimator;
                hipsTf = anim.GetBoneTransform(HumanBodyBones.Hips);
                spineMidTf = anim.GetBoneTransform(HumanBodyBones.Chest) ?? anim.GetBoneTransform(HumanBodyBones.Spine) ?? anchorBone;
                neckTf = anim.GetBoneTransform(HumanBodyBones.Neck);
                headTf = anim.GetBoneTransform(HumanBodyBones.Head);
                leftUpperArmTf = anim.GetBoneTransform(HumanBodyBones.LeftUpperArm);
                rightUpperArmTf = anim.GetBoneTransform(HumanBodyBones.RightUpperArm);
                leftShoulderTf = anim.GetBoneTransform(HumanBodyBones.LeftShoulder);
                rightShoulderTf = anim.GetBoneTransform(HumanBodyBones.RightShoulder);
            }
            else if (!target.IsExternalSuit)
            {
                hipsTf = FindBoneExact(target.BodyRoot, "spine");
                spineMidTf = FindBoneExact(target.BodyRoot, "spine.002") ?? anchorBone;
                neckTf = FindBoneExact(target.BodyRoot, "spine.004");
                // The vanilla body uses one bone for both neck and head, so BuildExcludedBoneSet
                // adds only that bone's subtree and no separate neck.
                headTf = neckTf;
                leftUpperArmTf = FindBoneExact(target.BodyRoot, "arm.L_upper") ?? FindBoneExact(target.BodyRoot, "shoulder.L");
                rightUpperArmTf = FindBoneExact(target.BodyRoot, "arm.R_upper") ?? FindBoneExact(target.BodyRoot, "shoulder.R");
                leftShoulderTf = FindBoneExact(target.BodyRoot, "shoulder.L");
                rightShoulderTf = FindBoneExact(target.BodyRoot, "shoulder.R");
            }
            else
            {
                hipsTf = FindBoneCaseInsensitive(target.BodyRoot, "Hips", "Pelvis", "spine");
                spineMidTf = anchorBone;
                neckTf = FindBoneCaseInsensitive(target.BodyRoot, "Neck", "spine.004");
                headTf = FindBoneCaseInsensitive(target.BodyRoot, "Head");
                leftUpperArmTf = FindBoneCaseInsensitive(
                    target.BodyRoot,
                    "LeftUpperArm",
                    "UpperArm_L",
                    "arm.L_upper",
                    "L_UpperArm");
                rightUpperArmTf = FindBoneCaseInsensitive(
                    target.BodyRoot,
                    "RightUpperArm",
                    "UpperArm_R",
                    "arm.R_upper",
                    "R_UpperArm");
                leftShoulderTf = FindBoneCaseInsensitive(
                    target.BodyRoot,
                    "LeftShoulder",
                    "Clavicle_L",
                    "shoulder.L");
                rightShoulderTf = FindBoneCaseInsensitive(
                    target.BodyRoot,
                    "RightShoulder",
                    "Clavicle_R",
                    "shoulder.R");
            }

            // For the vanilla body the only candidate is the vanilla renderer. Otherwise the
            // candidates are every skinned mesh under the body root except those under the vest
            // anchor or the arms rig. The primary mesh defines the bind-pose space.
            List<SkinnedMeshRenderer> candidateSmrs = CollectCandidateSmrs(target.BodyRoot, player, target.IsExternalSuit, vestAnchorTf);
            SkinnedMeshRenderer primarySmr = ChoosePrimaryBodySmr(candidateSmrs, player, target.IsExternalSuit);

            Matrix4x4 sMesh;
            Matrix4x4[] primaryBinds = null;
            Transform[] primaryBones = null;
            Dictionary<Transform, int> primaryBoneMap = null;
            int refBoneIdx = -1;
            Transform refBone = null;

            // Bind-pose space needs the primary mesh's bones and bind poses, of equal non-zero
            // length. Without them the anchor-local fallback space is used.
            if (primarySmr != null && primarySmr.sharedMesh != null)
            {
                primaryBones = primarySmr.bones;
                primaryBinds = TryGetBindposes(primarySmr.sharedMesh);
                if (primaryBones != null && primaryBinds != null && primaryBones.Length > 0 && primaryBinds.Length == primaryBones.Length)
                {
                    // If a bone appears more than once in the bone list, its first index is kept.
                    primaryBoneMap = new Dictionary<Transform, int>(primaryBones.Length);
                    for (int i = 0; i < primaryBones.Length; i++)
                    {
                        Transform t = primaryBones[i];
                        if (t != null && !primaryBoneMap.ContainsKey(t))
                        {
                            primaryBoneMap[t] = i;
                        }
                    }

                    // The reference bone is the first of the anchor, mid-spine, hips and anchor
                    // parent that the primary mesh is skinned to. Failing that it is the first
                    // non-null bone in the mesh's list. B is built around its bind pose.
                    Transform[] refCandidates = new[] { anchorBone, spineMidTf, hipsTf, anchorBone.parent };
                    for (int i = 0; i < refCandidates.Length; i++)
                    {
                        Transform t = refCandidates[i];
                        if (t != null && primaryBoneMap.TryGetValue(t, out int idx))
                        {
                            refBone = t;
                            refBoneIdx = idx;
                            break;
                        }
                    }

                    if (refBoneIdx < 0)
                    {
                        for (int i = 0; i < primaryBones.Length; i++)
                        {
                            if (primaryBones[i] != null)
                            {
                                refBone = primaryBones[i];
                                refBoneIdx = i;
                                break;
                            }
                        }
                    }
                }
            }

            bool hasBindPoseSpace = refBoneIdx >= 0 && refBone != null;
            Matrix4x4 sRigid;
            Matrix4x4 worldToBFallback = Matrix4x4.identity;

            float mirrorFactor;
            if (hasBindPoseSpace)
            {
                // refBone.localToWorldMatrix * refBind maps mesh rest space into world space at
                // the current pose. Its column lengths become sMesh, so B keeps mesh axes but
                // world-sized lengths: with columns of length 0.01, a vertex 100 units out in the
                // mesh is 1 unit out in B. A negative determinant marks a mirrored body and sets
                // mirrorFactor to -1 for the basis builder.
                Matrix4x4 refBind = primaryBinds[refBoneIdx];
                Matrix4x4 bindWorld = refBone.localToWorldMatrix * refBind;
                Vector3 extracted = ExtractMatrixColumnMagnitudes(in bindWorld);
                mirrorFactor = bindWorld.determinant < 0f ? -1f : 1f;
                sMesh = Matrix4x4.Scale(extracted);
                Matrix4x4 sMeshInv = Matrix4x4.Scale(new Vector3(1f / extracted.x, 1f / extracted.y, 1f / extracted.z));
                // bodyLinear maps mesh space into the anchor bone's local space. It uses the bind
                // pose directly when the reference bone is the anchor, and otherwise goes through
                // world space from the reference bone's current pose. sRigid = bodyLinear *
                // sMeshInv therefore takes a point in B back to anchor-local coordinates.
                Matrix4x4 bodyLinear = (refBone == anchorBone)
                    ? refBind
                    : (anchorBone.worldToLocalMatrix * refBone.localToWorldMatrix * refBind);
                sRigid = bodyLinear * sMeshInv;
            }
            else
            {
                // In the fallback, B is anchor-local space scaled by the anchor's per-axis world
                // scale, and sRigid undoes that scale. With anchor world scale 2, a world point 1
                // unit from the bone is 1 in B and 0.5 in anchor-local space.
                Matrix4x4 anchorWorld = anchorBone.localToWorldMatrix;
                Vector3 extracted = ExtractMatrixColumnMagnitudes(in anchorWorld);
                mirrorFactor = anchorWorld.determinant < 0f ? -1f : 1f;
                sMesh = Matrix4x4.Scale(extracted);
                worldToBFallback = sMesh * anchorBone.worldToLocalMatrix;
                Vector3 inverseAnchorScale = new Vector3(1f / extracted.x, 1f / extracted.y, 1f / extracted.z);
                sRigid = Matrix4x4.Scale(inverseAnchorScale);
            }

            // Gives a bone's position in B, with fallbackB used only when the bone is null. In
            // bind space it tries, in order: the bone's own bind pose in the primary mesh, its
            // bind pose in another candidate mapped through a shared bone, its current offset from
            // the nearest ancestor skinned in the primary mesh, and its current offset from the
            // reference bone. Outside bind space it transforms the bone's world position.
            Vector3 BonePosInB(Transform boneTf, Vector3 fallbackB)
            {
                if (boneTf == null)
                {
                    return fallbackB;
                }

                if (hasBindPoseSpace)
                {
                    if (primaryBoneMap.TryGetValue(boneTf, out int idx))
                    {
                        // The inverse bind pose maps bone-local space to mesh space, so the bone
                        // origin gives the bone's rest position in the mesh, and sMesh scales it
                        // into B.
                        Vector3 mesh = primaryBinds[idx].inverse.MultiplyPoint3x4(Vector3.zero);
                        return sMesh.MultiplyPoint3x4(mesh);
                    }

                    for (int s = 0; s < candidateSmrs.Count; s++)
                    {
                        SkinnedMeshRenderer other = candidateSmrs[s];
                        if (other == null || other == primarySmr || other.sharedMesh == null)
                        {
                            continue;
                        }

                        if (TryMapSubBoneToPrimaryMesh(other, boneTf, primaryBoneMap, primaryBinds, out Vector3 otherMesh))
                        {
                            return sMesh.MultiplyPoint3x4(otherMesh);
                        }
                    }

                    // Combines the two poses: the bone's present offset from its skinned ancestor
                    // is placed into that ancestor's rest frame.
                    for (Transform p = boneTf.parent; p != null; p = p.parent)
                    {
                        if (primaryBoneMap.TryGetValue(p, out int pIdx))
                        {
                            Vector3 localToP = p.InverseTransformPoint(boneTf.position);
                            Vector3 inMeshA = primaryBinds[pIdx].inverse.MultiplyPoint3x4(localToP);
                            return sMesh.MultiplyPoint3x4(inMeshA);
                        }
                    }

                    Vector3 localToRef = refBone.InverseTransformPoint(boneTf.position);
                    Vector3 inMeshRef = primaryBinds[refBoneIdx].inverse.MultiplyPoint3x4(localToRef);
                    return sMesh.MultiplyPoint3x4(inMeshRef);
                }

                return worldToBFallback.MultiplyPoint3x4(boneTf.position);
            }

            // Defaults used only for missing bones, in world-sized B units along B's y axis: hips
            // 0.28 below the anchor, neck 0.22 above, head 0.28 above.
            Vector3 anchorB = BonePosInB(anchorBone, Vector3.zero);
            Vector3 hipsB = hipsTf != null
                ? BonePosInB(hipsTf, anchorB - Vector3.up * 0.28f)
                : anchorB - Vector3.up * 0.28f;
            Vector3 spineMidB = spineMidTf != null ? BonePosInB(spineMidTf, anchorB) : anchorB;

            Vector3 neckBasisB;
            if (neckTf != null)
            {
                neckBasisB = BonePosInB(neckTf, anchorB + Vector3.up * 0.22f);
            }
            else if (headTf != null)
            {
                // Without a neck bone, the neck point is placed 82% of the way from the hips to
                // the head.
                neckBasisB = Vector3.Lerp(
                    hipsB,
                    BonePosInB(headTf, anchorB + Vector3.up * 0.28f),
                    0.82f);
            }
            else
            {
                // Without neck or head, the hips-to-anchor direction is extended to 1.65 times
                // that distance, at least 0.48. Hips 0.3 below the anchor give a neck 0.495 above
                // the hips. If the anchor sits on the hips, the direction is zero and upVec below
                // falls back to Vector3.up.
                Vector3 up = (anchorB - hipsB).normalized;
                neckBasisB = hipsB + up * Mathf.Max(0.48f, (anchorB - hipsB).magnitude * 1.65f);
            }

            // upVec and right0 only place the default arm points, 86% of the way up the
            // hips-to-neck line and 0.2 to either side. The final axes come from
            // BuildOrthonormalTorsoBasis.
            Vector3 upVec = (neckBasisB - hipsB).sqrMagnitude > 1.0e-5f
                ? (neckBasisB - hipsB).normalized
                : Vector3.up;
            Vector3 fwdHint = Vector3.forward;
            Vector3 right0 = Vector3.Cross(upVec, fwdHint).sqrMagnitude > 0.0001f
                ? Vector3.Cross(upVec, fwdHint).normalized
                : Vector3.right;

            Vector3 rArmB, lArmB;
            if (leftUpperArmTf != null)
            {
                lArmB = BonePosInB(leftUpperArmTf, Vector3.Lerp(hipsB, neckBasisB, 0.86f) - right0 * 0.2f);
            }
            else
            {
                lArmB = Vector3.Lerp(hipsB, neckBasisB, 0.86f) - right0 * 0.2f;
            }

            if (rightUpperArmTf != null)
            {
                rArmB = BonePosInB(rightUpperArmTf, Vector3.Lerp(hipsB, neckBasisB, 0.86f) + right0 * 0.2f);
            }
            else
            {
                rArmB = Vector3.Lerp(hipsB, neckBasisB, 0.86f) + right0 * 0.2f;
            }

            DondaVestShieldMath.TorsoBasis basis = DondaVestShieldMath.BuildOrthonormalTorsoBasis(
                ToMathVec(hipsB),
                ToMathVec(neckBasisB),
                ToMathVec(lArmB),
                ToMathVec(rArmB),
                mirrorFactor);
            Vector3 rightB = ToUnityVec(basis.RightB);
            Vector3 upB = ToUnityVec(basis.UpB);
            Vector3 forwardB = ToUnityVec(basis.ForwardB);

            // Shoulder height above the hips along the basis up axis, averaged over both arm
            // points. When both clavicle bones exist and sit higher on average, that value is
            // used: arms at 0.40 and 0.42 with clavicles at 0.45 and 0.47 give 0.46.
            float leftArmUp = Vector3.Dot(lArmB - hipsB, upB);
            float rightArmUp = Vector3.Dot(rArmB - hipsB, upB);
            float shoulderUp = 0.5f * (leftArmUp + rightArmUp);

            if (leftShoulderTf != null && rightShoulderTf != null)
            {
                float leftShoulderUp = Vector3.Dot(BonePosInB(leftShoulderTf, lArmB) - hipsB, upB);
                float rightShoulderUp = Vector3.Dot(BonePosInB(rightShoulderTf, rArmB) - hipsB, upB);
                float clavicleUp = 0.5f * (leftShoulderUp + rightShoulderUp);
                shoulderUp = Mathf.Max(shoulderUp, clavicleUp);
            }

            // rArmMid is the sideways midpoint of the arm points relative to the hips. fSpineMid
            // is the mid-spine's forward offset from the hips, the line that front and back depth
            // are measured from.
            float rArmMid = Vector3.Dot(0.5f * (lArmB + rArmB) - hipsB, rightB);
            float fSpineMid = Vector3.Dot(spineMidB - hipsB, forwardB);

            // Vertices weighted mostly to these bones, and mesh filters on them, are left out of
            // the torso extents.
            HashSet<Transform> excludedSubtreeBones = BuildExcludedBoneSet(in target, headTf, neckTf, leftUpperArmTf, rightUpperArmTf);

            // Pass 1: SkinnedMeshRenderer sampling (weighted).
            float rMin = float.PositiveInfinity;
            // The extents start at opposite infinities, so the first accepted sample sets both
            // ends. r values run sideways and f values forward along the basis, all relative to
            // the hips.
            float rMax = float.NegativeInfinity;
            float fBackRaw = float.PositiveInfinity;
            float fFront = float.NegativeInfinity;
            int smrSampleCount = 0;

            // Only meshes with readable vertices are sampled. Secondary meshes whose names suggest
            // head, hair, feet, gloves and similar parts are skipped, and each secondary mesh that
            // is kept needs a route into B through a bone it shares with the primary mesh.
            if (hasBindPoseSpace && primarySmr != null)
            {
                for (int s = 0; s < candidateSmrs.Count; s++)
                {
                    SkinnedMeshRenderer subSmr = candidateSmrs[s];
                    if (subSmr == null || subSmr.sharedMesh == null || !subSmr.sharedMesh.isReadable)
                    {
                        continue;
                    }

                    if (subSmr != primarySmr && IsNonTorsoSecondarySmr(subSmr))
                    {
                        continue;
                    }

                    Matrix4x4 subMeshToB;
                    if (subSmr != primarySmr)
                    {
                        if (!TryBuildSubSmrToBMatrix(subSmr, primaryBoneMap, primaryBinds, in sMesh, out subMeshToB))
                        {
                            continue;
                        }
                    }
                    else
                    {
                        subMeshToB = sMesh;
                    }

                    smrSampleCount += SampleReadableSmrTorso(
                        subSmr,
                        in subMeshToB,
                        hipsB,
                        in basis,
                        rArmMid,
                        excludedSubtreeBones,
                        ref rMin,
                        ref rMax,
                        ref fBackRaw,
                        ref fFront);
                }
            }

            // Pass 2: rigid MeshFilter sampling for body meshes without skinning.
            if (smrSampleCount < 12)
            {
                // Rigid parts are measured only when fewer than 12 skinned samples were found.
                // worldToBSolo maps world space to the reference bone's local space, then through
                // its inverse bind pose into mesh space, then by sMesh into B.
                Matrix4x4 worldToBSolo = hasBindPoseSpace
                    ? sMesh * primaryBinds[refBoneIdx].inverse * refBone.worldToLocalMatrix
                    : worldToBFallback;

                smrSampleCount += SampleRigidTorsoMeshFilters(
                    target.BodyRoot,
                    vestAnchorTf,
                    hipsTf,
                    spineMidTf,
                    anchorBone,
                    excludedSubtreeBones,
                    in worldToBSolo,
                    hipsB,
                    in basis,
                    rArmMid,
                    ref rMin,
                    ref rMax,
                    ref fBackRaw,
                    ref fFront);
            }

            float fMin;
            // The measured box is used only with at least 8 samples and non-degenerate width and
            // depth. Width is floored at 0.2 and front depth at 0.05. The back depth behind
            // mid-spine, at least 0.05, is clamped by ClampDorsalBackDepth before fMin is set.
            if (smrSampleCount >= 8 && fFront > fBackRaw && rMax > rMin)
            {
                float rWidth = Mathf.Max(0.2f, rMax - rMin);
                float fDepth = Mathf.Max(0.05f, fFront - fSpineMid);
                float backOut = DondaVestShieldMath.ClampDorsalBackDepth(
                    Mathf.Max(0.05f, fSpineMid - fBackRaw),
                    fDepth,
                    rWidth,
                    target.IsExternalSuit);
                fMin = fSpineMid - backOut;
            }
            else
            {
                // Fallback box: width is 82% of the arm span clamped to 0.26–0.72, and depth is
                // 62% of that, so a span of 0.5 gives width 0.41 and depth 0.2542. The box is
                // centred on rArmMid, with 54% of the depth in front of mid-spine and 46% behind.
                float armSpan = Mathf.Clamp(basis.ArmSpan * 0.82f, 0.26f, 0.72f);
                float defDepth = armSpan * 0.62f;

                if (primarySmr != null)
                {
                    Bounds lb = primarySmr.localBounds;
                    Matrix4x4 smrW = primarySmr.rootBone != null
                        ? primarySmr.rootBone.localToWorldMatrix
                        : primarySmr.transform.localToWorldMatrix;
                    // The primary mesh's local bounds are scaled to world size by its root bone's
                    // or its own world matrix. If the smaller of the X and Z sizes lies between
                    // 0.14 and 0.85, depth becomes that size or 82% of the width, whichever is
                    // smaller, clamped to 0.18–0.52.
                    Vector3 sc = ExtractMatrixColumnMagnitudes(in smrW);
                    Vector3 dim = Vector3.Scale(lb.extents, sc) * 2f;
                    float across = Mathf.Min(dim.x, dim.z);
                    if (across > 0.14f && across < 0.85f)
                    {
                        defDepth = Mathf.Clamp(Mathf.Min(across, armSpan * 0.82f), 0.18f, 0.52f);
                    }
                }

                rMin = rArmMid - 0.5f * armSpan;
                rMax = rArmMid + 0.5f * armSpan;
                fFront = fSpineMid + 0.54f * defDepth;
                fMin = fSpineMid - 0.46f * defDepth;
            }

            // Returns the vest centre in B and the world scale the anchor must end up with.
            DondaVestShieldMath.VestFitSolution fit = DondaVestShieldMath.ComputeVestFit(
                ToMathVec(hipsB),
                in basis,
                rMin,
                rMax,
                fMin,
                fFront,
                shoulderUp,
                wornHalfHeight);

            Vector3 vestCenterB = ToUnityVec(fit.VestCenterB);
            Vector3 worldScale = ToUnityVec(fit.WorldScale);

            // sRigid carries the centre and the forward and up axes from B into anchor-local
            // space.
            Vector3 localPos = sRigid.MultiplyPoint3x4(vestCenterB);
            Vector3 localForwardB = sRigid.MultiplyVector(forwardB);
            Vector3 localUpB = sRigid.MultiplyVector(upB);

            vestAnchorTf.localPosition = localPos;
            // For a mirrored anchor bone, the axes are taken to world space and applied as a world
            // rotation instead of a local one. If those axes are near zero, the rotation is left
            // as it is.
            if (anchorBone.localToWorldMatrix.determinant < 0f)
            {
                Matrix4x4 bToWorld = anchorBone.localToWorldMatrix * sRigid;
                Vector3 fwdW = bToWorld.MultiplyVector(forwardB);
                Vector3 upW = bToWorld.MultiplyVector(upB);
                if (fwdW.sqrMagnitude > 1.0e-8f && upW.sqrMagnitude > 1.0e-8f)
                {
                    vestAnchorTf.rotation = Quaternion.LookRotation(fwdW.normalized, upW.normalized);
                }
            }
            else if (localForwardB.sqrMagnitude > 1.0e-8f && localUpB.sqrMagnitude > 1.0e-8f)
            {
                vestAnchorTf.localRotation = Quaternion.LookRotation(localForwardB.normalized, localUpB.normalized);
            }
            else
            {
                vestAnchorTf.localRotation = Quaternion.identity;
            }

            // Local scale is reset to one first, so the measured world column lengths come only
            // from parents and rotation. Dividing the target world scale by them gives the local
            // scale: a target of 0.5 under parents that scale by 0.01 gives a local scale of 50.
            vestAnchorTf.localScale = Vector3.one;
            Matrix4x4 vestWorld = vestAnchorTf.localToWorldMatrix;
            Vector3 vestMagnitudes = ExtractMatrixColumnMagnitudes(in vestWorld);
            vestAnchorTf.localScale = new Vector3(
                worldScale.x / vestMagnitudes.x,
                worldScale.y / vestMagnitudes.y,
                worldScale.z / vestMagnitudes.z);
        }

        /// <summary>
        /// Reads the mesh's rest-space vertices, not the animated pose, transforms them into B and
        /// widens the extents with those inside the torso slab. Returns how many were taken. A
        /// vertex is dropped when over half its skin weight lies on excluded bones, when its height
        /// is outside the slab, or when it is more than 56% of the arm span sideways from the arm
        /// midpoint.
        /// </summary>
        private static int SampleReadableSmrTorso(
            SkinnedMeshRenderer smr,
            in Matrix4x4 meshToB,
            Vector3 hipsB,
            in DondaVestShieldMath.TorsoBasis basis,
            float rArmMid,
            HashSet<Transform> excludedSubtreeBones,
            ref float rMin,
            ref float rMax,
            ref float fBackRaw,
            ref float fFront)
        {
            Mesh mesh = smr.sharedMesh;
            Vector3[] verts;
            // Reading vertices or weights can throw. A failure on vertices gives zero samples, and
            // a failure on weights means sampling goes on without exclusion.
            try
            {
                verts = mesh.vertices;
            }
            catch
            {
                return 0;
            }

            if (verts == null || verts.Length == 0)
            {
                return 0;
            }

            // A mesh without bones, or with a weight count that differs from its vertex count, is
            // sampled with no weight exclusion.
            BoneWeight[] weights = null;
            bool[] boneIsExcluded = null;
            Transform[] subBones = smr.bones;
            if (subBones != null && subBones.Length > 0)
            {
                try
                {
                    weights = mesh.boneWeights;
                }
                catch
                {
                    weights = null;
                }

                // A bone counts as excluded when it is in the excluded set or its name passes
                // IsExcludedLimbOrHeadBoneName.
                if (weights != null && weights.Length == verts.Length)
                {
                    boneIsExcluded = new bool[subBones.Length];
                    for (int bi = 0; bi < subBones.Length; bi++)
                    {
                        Transform t = subBones[bi];
                        if (t != null && (excludedSubtreeBones.Contains(t) || IsExcludedLimbOrHeadBoneName(t.name)))
                        {
                            boneIsExcluded[bi] = true;
                        }
                    }
                }
            }

            // The slab runs from 20% to 88% of torso height above the hips, so a torso height of
            // 0.5 keeps heights from 0.10 to 0.44.
            float spineLift = 0.2f * basis.TorsoHeight;
            float spineCrown = 0.88f * basis.TorsoHeight;
            float armHalfWidth = 0.56f * basis.ArmSpan;

            Vector3 rightB = ToUnityVec(basis.RightB);
            Vector3 upB = ToUnityVec(basis.UpB);
            Vector3 forwardB = ToUnityVec(basis.ForwardB);

            int total = verts.Length;
            // Above 6000 vertices every (total/4000)-th vertex is read. For 10000 vertices the
            // step is 2, giving at most 5000 samples. The integer quotient is at least 1 in that
            // range.
            int step = total > 6000 ? total / 4000 : 1;
            int sampled = 0;

            for (int vi = 0; vi < total; vi += step)
            {
                if (boneIsExcluded != null)
                {
                    BoneWeight bw = weights[vi];
                    float excludeWeight = 0f;
                    // The uint casts reject negative and out-of-range bone indices with a single
                    // compare.
                    if ((uint)bw.boneIndex0 < (uint)boneIsExcluded.Length && boneIsExcluded[bw.boneIndex0]) excludeWeight += bw.weight0;
                    if ((uint)bw.boneIndex1 < (uint)boneIsExcluded.Length && boneIsExcluded[bw.boneIndex1]) excludeWeight += bw.weight1;
                    if ((uint)bw.boneIndex2 < (uint)boneIsExcluded.Length && boneIsExcluded[bw.boneIndex2]) excludeWeight += bw.weight2;
                    if ((uint)bw.boneIndex3 < (uint)boneIsExcluded.Length && boneIsExcluded[bw.boneIndex3]) excludeWeight += bw.weight3;
                    if (excludeWeight > 0.5f)
                    {
                        continue;
                    }
                }

                Vector3 vInB = meshToB.MultiplyPoint3x4(verts[vi]);
                Vector3 relB = vInB - hipsB;
                float up = Vector3.Dot(relB, upB);
                if (up < spineLift || up > spineCrown)
                {
                    continue;
                }

                float right = Vector3.Dot(relB, rightB);
                if (Mathf.Abs(right - rArmMid) > armHalfWidth)
                {
                    continue;
                }

                float fwd = Vector3.Dot(relB, forwardB);
                if (right < rMin) rMin = right;
                if (right > rMax) rMax = right;
                if (fwd < fBackRaw) fBackRaw = fwd;
                if (fwd > fFront) fFront = fwd;
                sampled++;
            }

            return sampled;
        }

        /// <summary>
        /// Measures unskinned parts from the eight corners of each mesh filter's local bounds. Only
        /// filters under the anchor, mid-spine or hips count, minus the vest, excluded bones and
        /// names flagged by IsNonTorsoMeshFilterName. The slab is wider than for skinned meshes,
        /// and sideways values are clamped into the arm band instead of being rejected.
        /// </summary>
        private static int SampleRigidTorsoMeshFilters(
            Transform bodyRoot,
            Transform vestAnchorTf,
            Transform hipsTf,
            Transform spineMidTf,
            Transform anchorBone,
            HashSet<Transform> excludedSubtreeBones,
            in Matrix4x4 worldToB,
            Vector3 hipsB,
            in DondaVestShieldMath.TorsoBasis basis,
            float rArmMid,
            ref float rMin,
            ref float rMax,
            ref float fBackRaw,
            ref float fFront)
        {
            // Inactive mesh filters are included as well.
            MeshFilter[] meshFilters = bodyRoot.GetComponentsInChildren<MeshFilter>(true);
            if (meshFilters == null || meshFilters.Length == 0)
            {
                return 0;
            }

            // With a torso height of 0.5 the slab runs from 0.06 to 0.475 above the hips.
            float spineLift = 0.12f * basis.TorsoHeight;
            float spineCrown = 0.95f * basis.TorsoHeight;
            float armHalfWidth = 0.58f * basis.ArmSpan;
            Vector3 rightB = ToUnityVec(basis.RightB);
            Vector3 upB = ToUnityVec(basis.UpB);
            Vector3 forwardB = ToUnityVec(basis.ForwardB);

            int sampled = 0;
            for (int mi = 0; mi < meshFilters.Length; mi++)
            {
                MeshFilter mf = meshFilters[mi];
                if (mf == null || mf.sharedMesh == null)
                {
                    continue;
                }

                Transform mTf = mf.transform;
                if (vestAnchorTf != null && mTf.IsChildOf(vestAnchorTf))
                {
                    continue;
                }

                // The excluded set holds whole subtrees, so checking the filter's own transform
                // also covers descendants of excluded bones.
                if (excludedSubtreeBones.Contains(mTf))
                {
                    continue;
                }

                if (IsNonTorsoMeshFilterName(mTf.name))
                {
                    continue;
                }

                bool isTorsoPart = false;
                if (anchorBone != null && mTf.IsChildOf(anchorBone))
                {
                    isTorsoPart = true;
                }
                else if (spineMidTf != null && mTf.IsChildOf(spineMidTf))
                {
                    isTorsoPart = true;
                }
                else if (hipsTf != null && mTf.IsChildOf(hipsTf))
                {
                    isTorsoPart = true;
                }

                if (!isTorsoPart)
                {
                    continue;
                }

                Bounds lb = mf.sharedMesh.bounds;
                Vector3 c = lb.center;
                Vector3 e = lb.extents;

                // Corner points go from mesh-local to world space at the current pose, then into
                // B.
                Matrix4x4 meshToB = worldToB * mTf.localToWorldMatrix;

                // The three sign loops visit all eight combinations of ±extent around the bounds
                // centre.
                for (int sx = -1; sx <= 1; sx += 2)
                {
                    for (int sy = -1; sy <= 1; sy += 2)
                    {
                        for (int sz = -1; sz <= 1; sz += 2)
                        {
                            Vector3 meshCorner = new Vector3(c.x + sx * e.x, c.y + sy * e.y, c.z + sz * e.z);
                            Vector3 p = meshToB.MultiplyPoint3x4(meshCorner);
                            Vector3 relB = p - hipsB;
                            float up = Vector3.Dot(relB, upB);
                            if (up < spineLift || up > spineCrown)
                            {
                                continue;
                            }

                            float rightP = Vector3.Dot(relB, rightB);
                            // A corner far to the side still widens the box, but only up to the
                            // edge of the arm band.
                            float rc = Mathf.Clamp(rightP, rArmMid - armHalfWidth, rArmMid + armHalfWidth);
                            float fwdP = Vector3.Dot(relB, forwardB);
                            if (rc < rMin) rMin = rc;
                            if (rc > rMax) rMax = rc;
                            if (fwdP < fBackRaw) fBackRaw = fwdP;
                            if (fwdP > fFront) fFront = fwdP;
                            sampled++;
                        }
                    }
                }
            }

            return sampled;
        }

        /// <summary>
        /// Builds a matrix from a secondary mesh's rest space into B through a bone both meshes
        /// skin to. The secondary bind pose takes secondary mesh space into that bone's local
        /// space, the inverse primary bind pose brings it into primary mesh space, and sMesh scales
        /// it into B. A shared bone whose name is not a limb or head is preferred; otherwise the
        /// last shared bone found is used.
        /// </summary>
        private static bool TryBuildSubSmrToBMatrix(
            SkinnedMeshRenderer subSmr,
            Dictionary<Transform, int> primaryBoneMap,
            Matrix4x4[] primaryBinds,
            in Matrix4x4 sMesh,
            out Matrix4x4 subMeshToB)
        {
            subMeshToB = Matrix4x4.identity;
            Transform[] subBones = subSmr.bones;
            Matrix4x4[] subBinds = TryGetBindposes(subSmr.sharedMesh);
            // Without bones, without bind poses, or with a count mismatch, no mapping is possible.
            if (subBones == null || subBinds == null || subBones.Length == 0 || subBinds.Length != subBones.Length)
            {
                return false;
            }

            int anchorPrimaryIdx = -1;
            int anchorSubIdx = -1;
            for (int bi = 0; bi < subBones.Length; bi++)
            {
                Transform t = subBones[bi];
                if (t != null && primaryBoneMap.TryGetValue(t, out int pIdx))
                {
                    anchorSubIdx = bi;
                    anchorPrimaryIdx = pIdx;
                    if (!IsExcludedLimbOrHeadBoneName(t.name))
                    {
                        break;
                    }
                }
            }

            if (anchorPrimaryIdx < 0)
            {
                return false;
            }

            subMeshToB = sMesh
                * primaryBinds[anchorPrimaryIdx].inverse
                * subBinds[anchorSubIdx];
            return true;
        }

        /// <summary>
        /// Gives a bone's rest position from a secondary mesh's bind pose, expressed in primary
        /// mesh space through the first bone, in secondary order, that both meshes share. It fails
        /// when the target is not among the secondary bones or when no bone is shared.
        /// </summary>
        private static bool TryMapSubBoneToPrimaryMesh(
            SkinnedMeshRenderer subSmr,
            Transform targetBone,
            Dictionary<Transform, int> primaryBoneMap,
            Matrix4x4[] primaryBinds,
            out Vector3 posPrimaryMesh)
        {
            posPrimaryMesh = Vector3.zero;
            Transform[] subBones = subSmr.bones;
            Matrix4x4[] subBinds = TryGetBindposes(subSmr.sharedMesh);
            if (subBones == null || subBinds == null || subBones.Length != subBinds.Length)
            {
                return false;
            }

            int targetSubIdx = -1;
            int parentSubIdx = -1;
            int parentPrimaryIdx = -1;
            for (int bi = 0; bi < subBones.Length; bi++)
            {
                Transform t = subBones[bi];
                if (t == targetBone)
                {
                    targetSubIdx = bi;
                }

                if (parentPrimaryIdx < 0 && t != null && primaryBoneMap.TryGetValue(t, out int pIdx))
                {
                    parentPrimaryIdx = pIdx;
                    parentSubIdx = bi;
                }
            }

            if (targetSubIdx < 0 || parentPrimaryIdx < 0)
            {
                return false;
            }

            Vector3 inSub = subBinds[targetSubIdx].inverse.MultiplyPoint3x4(Vector3.zero);
            Matrix4x4 subToPrimary = primaryBinds[parentPrimaryIdx].inverse * subBinds[parentSubIdx];
            posPrimaryMesh = subToPrimary.MultiplyPoint3x4(inSub);
            return true;
        }

        /// <summary>
        /// mesh.bindposes can throw. A null mesh or a failure returns null, which callers treat as
        /// no bind-pose data.
        /// </summary>
        private static Matrix4x4[] TryGetBindposes(Mesh mesh)
        {
            if (mesh == null)
            {
                return null;
            }

            try
            {
                return mesh.bindposes;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Collects the bones whose vertices and mesh filters count as non-torso. AddSubtree adds a
        /// bone and all its descendants recursively, and null roots are ignored.
        /// </summary>
        private static HashSet<Transform> BuildExcludedBoneSet(
            in ResolvedBodyTarget target,
            Transform headTf,
            Transform neckTf,
            Transform leftUpperArmTf,
            Transform rightUpperArmTf)
        {
            HashSet<Transform> excluded = new HashSet<Transform>();

            void AddSubtree(HashSet<Transform> bones, Transform root)
            {
                if (root == null)
                {
                    return;
                }

                bones.Add(root);
                for (int ci = 0; ci < root.childCount; ci++)
                {
                    AddSubtree(bones, root.GetChild(ci));
                }
            }

            AddSubtree(excluded, headTf);
            // Only the neck bone itself is added, not its descendants, and only when it is a
            // different bone from the head.
            if (headTf != null && neckTf != null && neckTf != headTf)
            {
                excluded.Add(neckTf);
            }

            AddSubtree(excluded, leftUpperArmTf);
            AddSubtree(excluded, rightUpperArmTf);

            // Humanoid rigs add the upper legs, jaw and eyes from the Animator. Other bodies look
            // up thigh bones by name.
            if (target.IsExternalSuit && target.HumanoidAnimator != null && target.HumanoidAnimator.isHuman)
            {
                Animator anim = target.HumanoidAnimator;
                AddSubtree(excluded, anim.GetBoneTransform(HumanBodyBones.LeftUpperLeg));
                AddSubtree(excluded, anim.GetBoneTransform(HumanBodyBones.RightUpperLeg));
                AddSubtree(excluded, anim.GetBoneTransform(HumanBodyBones.Jaw));
                AddSubtree(excluded, anim.GetBoneTransform(HumanBodyBones.LeftEye));
                AddSubtree(excluded, anim.GetBoneTransform(HumanBodyBones.RightEye));
            }
            else if (target.BodyRoot != null)
            {
                AddSubtree(excluded, FindBoneCaseInsensitive(target.BodyRoot, "thigh.L", "LeftUpLeg", "LeftUpperLeg"));
                AddSubtree(excluded, FindBoneCaseInsensitive(target.BodyRoot, "thigh.R", "RightUpLeg", "RightUpperLeg"));
            }

            return excluded;
        }

        private static List<SkinnedMeshRenderer> CollectCandidateSmrs(
            Transform bodyRoot,
            PlayerControllerB player,
            bool isExternalSuit,
            Transform vestAnchorTf)
        {
            List<SkinnedMeshRenderer> smrs = new List<SkinnedMeshRenderer>(4);
            if (bodyRoot == null)
            {
                return smrs;
            }

            // For the vanilla body the single candidate is the main vanilla renderer, so its LODs
            // and the arms model never enter the measurement.
            if (!isExternalSuit && player != null && player.thisPlayerModel != null)
            {
                smrs.Add(player.thisPlayerModel);
                return smrs;
            }

            Transform armsParent = player != null && player.thisPlayerModelArms != null
                ? player.thisPlayerModelArms.transform.parent
                : null;

            SkinnedMeshRenderer[] all = bodyRoot.GetComponentsInChildren<SkinnedMeshRenderer>(true);
            for (int i = 0; i < all.Length; i++)
            {
                SkinnedMeshRenderer smr = all[i];
                if (smr == null || smr.sharedMesh == null)
                {
                    continue;
                }

                if (vestAnchorTf != null && smr.transform.IsChildOf(vestAnchorTf))
                {
                    continue;
                }

                if (armsParent != null && smr.transform.IsChildOf(armsParent))
                {
                    continue;
                }

                // This check only runs for a vanilla-kind target whose vanilla renderer is null,
                // because the earlier branch returns in every other vanilla case.
                if (!isExternalSuit && player != null
                    && (smr == player.thisPlayerModelLOD1
                        || smr == player.thisPlayerModelLOD2
                        || smr == player.thisPlayerModelArms))
                {
                    continue;
                }

                smrs.Add(smr);
            }

            return smrs;
        }

        /// <summary>
        /// Scores each mesh as vertex count plus 20 per bone, so 3000 vertices and 50 bones score
        /// 4000. The top scorer not flagged as a non-torso secondary wins, and if every mesh is
        /// flagged, the top scorer overall is used. The vanilla body always uses its own renderer.
        /// </summary>
        private static SkinnedMeshRenderer ChoosePrimaryBodySmr(
            List<SkinnedMeshRenderer> smrs,
            PlayerControllerB player,
            bool isExternalSuit)
        {
            if (!isExternalSuit && player != null && player.thisPlayerModel != null)
            {
                return player.thisPlayerModel;
            }

            SkinnedMeshRenderer best = null;
            int bestScore = -1;
            SkinnedMeshRenderer largest = null;
            int largestScore = -1;

            for (int i = 0; i < smrs.Count; i++)
            {
                SkinnedMeshRenderer smr = smrs[i];
                if (smr == null || smr.sharedMesh == null)
                {
                    continue;
                }

                int score = smr.sharedMesh.vertexCount + (smr.bones != null ? smr.bones.Length * 20 : 0);
                if (score > largestScore)
                {
                    largestScore = score;
                    largest = smr;
                }

                if (IsNonTorsoSecondarySmr(smr))
                {
                    continue;
                }

                if (score > bestScore)
                {
                    bestScore = score;
                    best = smr;
                }
            }

            return best ?? largest;
        }

        /// <summary>
        /// Picks the renderer whose layer and visibility the vest mirrors. It is the vanilla
        /// renderer for the vanilla body, else the skinned mesh with the most vertices whose name
        /// lacks "Shadow", else the first MeshRenderer without "Shadow", else null.
        /// </summary>
        private static Renderer FindPrimaryBodyRenderer(Transform bodyRoot, PlayerControllerB player, bool isExternalSuit)
        {
            if (!isExternalSuit && player != null && player.thisPlayerModel != null)
            {
                return player.thisPlayerModel;
            }

            if (bodyRoot == null)
            {
                return null;
            }

            SkinnedMeshRenderer[] all = bodyRoot.GetComponentsInChildren<SkinnedMeshRenderer>(true);
            SkinnedMeshRenderer best = null;
            int bestVerts = -1;
            for (int i = 0; i < all.Length; i++)
            {
                SkinnedMeshRenderer smr = all[i];
                if (smr == null || smr.sharedMesh == null)
                {
                    continue;
                }

                if (smr.name.IndexOf("Shadow", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    continue;
                }

                int vc = smr.sharedMesh.vertexCount;
                if (vc > bestVerts)
                {
                    bestVerts = vc;
                    best = smr;
                }
            }

            if (best != null)
            {
                return best;
            }

            MeshRenderer[] mrs = bodyRoot.GetComponentsInChildren<MeshRenderer>(true);
            for (int i = 0; i < mrs.Length; i++)
            {
                if (mrs[i] != null && mrs[i].name.IndexOf("Shadow", StringComparison.OrdinalIgnoreCase) < 0)
                {
                    return mrs[i];
                }
            }

            return null;
        }

        /// <summary>
        /// Tests the renderer name plus the mesh name, lower-cased, by substring. Torso words win
        /// over the rest: "HeadAndBody" is kept because of "body", while "HairMesh" is flagged
        /// because of "hair".
        /// </summary>
        private static bool IsNonTorsoSecondarySmr(SkinnedMeshRenderer smr)
        {
            string meshName = smr.sharedMesh != null ? smr.sharedMesh.name : string.Empty;
            string both = (smr.name + " " + meshName).ToLowerInvariant();

            if (both.Contains("carrier") || both.Contains("torso") || both.Contains("chest")
                || both.Contains("body") || both.Contains("shirt") || both.Contains("jacket")
                || both.Contains("coat"))
            {
                return false;
            }

            return both.Contains("head") || both.Contains("hair") || both.Contains("brow")
                || both.Contains("lash") || both.Contains("eye") || both.Contains("teeth")
                || both.Contains("tongue") || both.Contains("jaw") || both.Contains("beard")
                || both.Contains("helmet") || both.Contains("visor")
                || both.Contains("boot") || both.Contains("shoe") || both.Contains("foot") || both.Contains("feet")
                || both.Contains("glove")
                || both.Contains("armsonly") || both.Contains("lod2") || both.Contains("lod3")
                || both.Contains("shadow");
        }

        /// <summary>
        /// Substring test on the lower-cased name, so "LeftHandGuard" is flagged by "hand". A null
        /// or empty name counts as torso.
        /// </summary>
        private static bool IsNonTorsoMeshFilterName(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return false;
            }

            string low = name.ToLowerInvariant();
            return low.Contains("head") || low.Contains("jaw") || low.Contains("eye") || low.Contains("ear")
                || low.Contains("hat") || low.Contains("brow") || low.Contains("teeth")
                || low.Contains("arm") || low.Contains("hand") || low.Contains("finger")
                || low.Contains("thigh") || low.Contains("shin") || low.Contains("calf") || low.Contains("leg")
                || low.Contains("foot") || low.Contains("shoe") || low.Contains("shadow");
        }

        /// <summary>
        /// Used for weight exclusion and for choosing a shared bone. The vanilla upper spine bones
        /// "spine.004" to "spine.006" are excluded by exact name. Shoulder, clavicle and collar
        /// names are kept before the arm test runs, so "shoulder.L" counts as torso while
        /// "arm.L_upper" is excluded.
        /// </summary>
        private static bool IsExcludedLimbOrHeadBoneName(string boneName)
        {
            if (string.IsNullOrEmpty(boneName))
            {
                return false;
            }

            string b = boneName.ToLowerInvariant();

            if (b == "spine.004" || b == "spine.005" || b == "spine.006")
            {
                return true;
            }

            if (b.Contains("shoulder") || b.Contains("clavicle") || b.Contains("collar"))
            {
                return false;
            }

            return b.Contains("arm") || b.Contains("forearm") || b.Contains("elbow") || b.Contains("wrist")
                || b.Contains("hand") || b.Contains("finger") || b.Contains("thumb") || b.Contains("index")
                || b.Contains("middle") || b.Contains("ring") || b.Contains("pinky")
                || b.Contains("thigh") || b.Contains("upleg") || b.Contains("leg")
                || b.Contains("knee") || b.Contains("calf") || b.Contains("shin")
                || b.Contains("ankle") || b.Contains("foot") || b.Contains("toe")
                || b.Contains("head") || b.Contains("jaw") || b.Contains("eye") || b.Contains("tongue") || b.Contains("ear");
        }

        /// <summary>
        /// Copies layer, enabled state and rendering layer mask from the body onto the vest. Each
        /// one is written only when it differs from the last applied value.
        /// </summary>
        private static void SyncCameraLayerAndVisibility(PlayerControllerB player, MountState state)
        {
            if (state?.VestAnchor == null)
            {
                return;
            }

            PlayerControllerB localPlayer = GameNetworkManager.Instance != null
                ? GameNetworkManager.Instance.localPlayerController
                : null;
            // The local player is matched by reference to the network manager's local controller.
            // Netcode ownership decides only when no local controller is available.
            bool isLocalPlayer = (localPlayer != null && (object)player == localPlayer)
                || (localPlayer == null && player.IsOwner);

            int targetLayer;
            bool renderersEnabled = true;

            uint renderingLayerMask = 0u;
            if (!isLocalPlayer)
            {
                if (state.IsExternalSuit && state.PrimaryBodyRenderer != null)
                {
                    int r = state.PrimaryBodyRenderer.gameObject.layer;
                    // A remote player's vest never uses LayerEnemiesNotRendered: that body layer
                    // becomes LayerDefault, any other layer is copied, and vanilla bodies use
                    // LayerDefault.
                    targetLayer = r == LayerEnemiesNotRendered ? LayerDefault : r;
                    renderingLayerMask = state.PrimaryBodyRenderer.renderingLayerMask;
                }
                else
                {
                    targetLayer = LayerDefault;
                }
            }
            else if (state.IsExternalSuit)
            {
                if (state.PrimaryBodyRenderer != null)
                {
                    // The local player's external body passes its layer, enabled flag and mask
                    // straight to the vest, so the vest hides whenever the body renderer is
                    // disabled.
                    targetLayer = state.PrimaryBodyRenderer.gameObject.layer;
                    renderersEnabled = state.PrimaryBodyRenderer.enabled;
                    renderingLayerMask = state.PrimaryBodyRenderer.renderingLayerMask;
                }
                else
                {
                    // With no known body renderer, the local vest goes on LayerDefault while a
                    // camera other than the player's gameplay camera is active, and on
                    // LayerEnemiesNotRendered otherwise.
                    bool otherCameraActive = StartOfRound.Instance != null
                        && StartOfRound.Instance.activeCamera != null
                        && StartOfRound.Instance.activeCamera != player.gameplayCamera;
                    targetLayer = otherCameraActive ? LayerDefault : LayerEnemiesNotRendered;
                }
            }
            else
            {
                // The local vanilla body gets LayerDefault when its model is enabled on
                // LayerDefault or another camera is active, and LayerEnemiesNotRendered otherwise.
                bool vanillaWorld = player.thisPlayerModel != null
                    && player.thisPlayerModel.enabled
                    && player.thisPlayerModel.gameObject.layer == LayerDefault;
                bool forceFirstPerson = StartOfRound.Instance != null
                    && StartOfRound.Instance.activeCamera != null
                    && StartOfRound.Instance.activeCamera != player.gameplayCamera;
                targetLayer = vanillaWorld || forceFirstPerson
                    ? LayerDefault
                    : LayerEnemiesNotRendered;
            }

            // The layer is written to every transform cached at mount time, but only when it
            // differs from the last applied layer.
            if (targetLayer != state.LastAppliedLayer && state.VestTransforms != null)
            {
                for (int i = 0; i < state.VestTransforms.Length; i++)
                {
                    Transform t = state.VestTransforms[i];
                    if (t != null)
                    {
                        t.gameObject.layer = targetLayer;
                    }
                }

                state.LastAppliedLayer = targetLayer;
            }

            bool visibilityChanged = renderersEnabled != state.LastAppliedVisible;
            // A zero mask is never applied, so the vest keeps its prior mask whenever the body
            // reports none. Vanilla bodies always give zero here.
            bool layerMaskChanged = renderingLayerMask != 0u &&
                                   renderingLayerMask != state.LastRenderingLayerMask;

            if ((visibilityChanged || layerMaskChanged) && state.VestRenderers != null)
            {
                for (int i = 0; i < state.VestRenderers.Length; i++)
                {
                    Renderer r = state.VestRenderers[i];
                    if (r == null)
                    {
                        continue;
                    }

                    if (visibilityChanged)
                    {
                        r.enabled = renderersEnabled;
                    }
                    if (layerMaskChanged)
                    {
                        r.renderingLayerMask = renderingLayerMask;
                    }
                }

                state.LastAppliedVisible = renderersEnabled;
                if (layerMaskChanged)
                {
                    state.LastRenderingLayerMask = renderingLayerMask;
                }
            }
        }

        private static DondaVestShieldMath.Vec3 ToMathVec(Vector3 v)
        {
            return new DondaVestShieldMath.Vec3(v.x, v.y, v.z);
        }

        private static Vector3 ToUnityVec(DondaVestShieldMath.Vec3 v)
        {
            return new Vector3(v.X, v.Y, v.Z);
        }

        /// <summary>
        /// Reads the first three matrix columns as Vector3, dropping the w row, and returns their
        /// magnitudes as computed by DondaVestShieldMath.ExtractColumnMagnitudes.
        /// </summary>
        private static Vector3 ExtractMatrixColumnMagnitudes(in Matrix4x4 m)
        {
            Vector3 c0 = m.GetColumn(0);
            Vector3 c1 = m.GetColumn(1);
            Vector3 c2 = m.GetColumn(2);
            DondaVestShieldMath.Vec3 extracted = DondaVestShieldMath.ExtractColumnMagnitudes(ToMathVec(c0), ToMathVec(c1), ToMathVec(c2));
            return ToUnityVec(extracted);
        }

        /// <summary>
        /// Depth-first and case-sensitive, with the root itself checked first. The first match in
        /// child order wins.
        /// </summary>
        private static Transform FindBoneExact(Transform root, string exactName)
        {
            if (root == null)
            {
                return null;
            }

            if (string.Equals(root.name, exactName, StringComparison.Ordinal))
            {
                return root;
            }

            for (int i = 0; i < root.childCount; i++)
            {
                Transform result = FindBoneExact(root.GetChild(i), exactName);
                if (result != null)
                {
                    return result;
                }
            }

            return null;
        }

        /// <summary>
        /// Gathers the whole subtree, inactive parts included, once. Each name is then tried in
        /// order against all of it, so list order sets the priority.
        /// </summary>
        private static Transform FindBoneCaseInsensitive(Transform root, params string[] names)
        {
            if (root == null || names == null || names.Length == 0)
            {
                return null;
            }

            Transform[] all = root.GetComponentsInChildren<Transform>(true);
            for (int i = 0; i < names.Length; i++)
            {
                string target = names[i];
                for (int j = 0; j < all.Length; j++)
                {
                    if (string.Equals(all[j].name, target, StringComparison.OrdinalIgnoreCase))
                    {
                        return all[j];
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Destroy waits until the end of the frame. The new name keeps DestroyStrayAnchorsUnder
        /// from matching the anchor again, and deactivating it hides it at once.
        /// </summary>
        private static void RetireAnchorObject(GameObject anchorObj)
        {
            if (anchorObj == null)
            {
                return;
            }

            anchorObj.name = "ZENRIRIX_DondaVestWorn_Removed";
            anchorObj.SetActive(false);
            UnityEngine.Object.Destroy(anchorObj);
        }

        /// <summary>
        /// Any transform under root with the exact anchor name is retired, the root included.
        /// </summary>
        private static void DestroyStrayAnchorsUnder(Transform root)
        {
            if (root == null)
            {
                return;
            }

            Transform[] all = root.GetComponentsInChildren<Transform>(true);
            for (int i = 0; i < all.Length; i++)
            {
                Transform t = all[i];
                if (t != null && string.Equals(t.name, VestAnchorName, StringComparison.Ordinal))
                {
                    RetireAnchorObject(t.gameObject);
                }
            }
        }

        /// <summary>
        /// Per-client cache. It holds references to the mounted body and anchor, the values the
        /// staleness and scale checks compare against, and the last applied layer, visibility and
        /// mask. LastSuitId starts at -1.
        /// </summary>
        private sealed class MountState
        {
            public PlayerControllerB Player;
            public Transform TargetBodyRoot;
            public bool IsExternalSuit;
            public Component MrapiComponent;
            public Animator HumanoidAnimator;
            public Transform AnchorBone;
            public Vector3 LastBodyRootLocalScale;
            public Vector3 LastAnchorLocalScale;
            public float LastAnchorLossyMagnitude;
            public bool LastVanillaModelEnabled;
            public float NextSuitProbeAt;
            public int LastSuitId = -1;
            public GameObject VestAnchor;
            public GameObject VestVisual;
            public Renderer PrimaryBodyRenderer;
            public Renderer[] VestRenderers;
            public Transform[] VestTransforms;
            public int LastAppliedLayer = int.MinValue;
            public bool LastAppliedVisible = true;
            public uint LastRenderingLayerMask;
        }

        /// <summary>
        /// Keyed by the shield client id from DondaVestShieldManager, one entry per client.
        /// </summary>
        private static readonly Dictionary<ulong, MountState> MountsByClientId = new Dictionary<ulong, MountState>();
    }
}
