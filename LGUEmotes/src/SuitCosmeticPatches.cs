using BepInEx.Bootstrap;
using GameNetcodeStuff;
using HarmonyLib;
using ModelReplacement;
using ModelReplacement.Monobehaviors;
using ModelReplacement.AvatarBodyUpdater;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace LGUEmotes;

/// <summary>
/// Takes over MoreCompanyCosmeticManager.UpdateModelReplacement for suit bodies.
/// MoreCompany's spawned cosmetics are tracked in a managed list. Each visible
/// cosmetic is detached to world space and placed from its avatar bone, the
/// bone's RotationOffset cosmetic settings and a fixed world scale applied on
/// top of the cosmetic prefab's own scale.
/// </summary>
[HarmonyPatch]
internal static class SuitCosmeticPatches
{
    /// <summary>
    /// Uniform world scale applied on top of the cosmetic prefab's original local scale.
    /// </summary>
    private const float CosmeticWorldScale = 0.38f;

    /// <summary>
    /// Cosmetic type value treated as a hat: hats are skipped on a detached head, and
    /// BoneNameForCosmeticType maps it to "spine.004".
    /// </summary>
    private const int HatCosmeticType = 0;

    // reflection setup — initialized once on first prefix call
    private static bool _reflectionInitialized;
    /// <summary>
    /// Meaningful only once _reflectionInitialized is set; setup runs at most once per session, so
    /// a failure is never retried.
    /// </summary>
    private static bool _reflectionValid;

    private static Type _cosmeticApplicationType;
    private static FieldInfo _spawnedCosmeticsField;
    private static FieldInfo _spawnedCosmeticsIdsField;
    private static FieldInfo _detachedHeadField;
    private static MethodInfo _applyCosmeticMethod;

    private static FieldInfo _cosmeticTypeField;
    private static FieldInfo _cosmeticIdField;
    private static FieldInfo _cosmeticsSyncOtherField;
    private static PropertyInfo _configValueProp;
    private static FieldInfo _locallySelectedCosmeticsField;
    private static FieldInfo _registryCosmeticInstancesField;

    private static readonly FieldInfo BodyReplacementField = AccessTools.Field(typeof(ManagerBase), "bodyReplacement");
    private static readonly FieldInfo BodyReplacementExistsField = AccessTools.Field(typeof(ManagerBase), "bodyReplacementExists");
    private static readonly FieldInfo ControllerField = AccessTools.Field(typeof(ManagerBase), "controller");
    private static readonly FieldInfo WasUsingAvatarTransformsField = AccessTools.Field(typeof(MoreCompanyCosmeticManager), "wasUsingAvatarTransforms");

    /// <summary>
    /// Caches CosmeticApplication and CosmeticInstance field references via
    /// reflection, resolving from live MCC assemblies at runtime. Returns false
    /// if MCC is missing or renamed.
    /// </summary>
    private static bool EnsureReflection()
    {
        if (_reflectionInitialized)
            return _reflectionValid;
        // Set before the lookups so a failing or throwing setup is not repeated every frame.
        _reflectionInitialized = true;

        try {
            _cosmeticApplicationType = AccessTools.TypeByName("MoreCompany.Cosmetics.CosmeticApplication");
            var cosmeticInstanceType = AccessTools.TypeByName("MoreCompany.Cosmetics.CosmeticInstance");
            var cosmeticRegistryType = AccessTools.TypeByName("MoreCompany.Cosmetics.CosmeticRegistry");
            var mainClassType = AccessTools.TypeByName("MoreCompany.MainClass");

            // Returns with _reflectionValid still false, so every later call also returns false.
            if (_cosmeticApplicationType is null || cosmeticInstanceType is null
                || cosmeticRegistryType is null || mainClassType is null || BodyReplacementField is null || ControllerField is null)
                return false;

            // CosmeticApplication fields
            _spawnedCosmeticsField = AccessTools.Field(_cosmeticApplicationType, "spawnedCosmetics");
            _spawnedCosmeticsIdsField = AccessTools.Field(_cosmeticApplicationType, "spawnedCosmeticsIds");
            _detachedHeadField = AccessTools.Field(_cosmeticApplicationType, "detachedHead");
            _applyCosmeticMethod = AccessTools.Method(_cosmeticApplicationType, "ApplyCosmetic",
                new[] { typeof(string), typeof(bool) });

            // CosmeticInstance fields
            _cosmeticTypeField = AccessTools.Field(cosmeticInstanceType, "cosmeticType");
            _cosmeticIdField = AccessTools.Field(cosmeticInstanceType, "cosmeticId");

            // CosmeticRegistry fields
            _locallySelectedCosmeticsField = AccessTools.Field(cosmeticRegistryType, "locallySelectedCosmetics");
            _registryCosmeticInstancesField = AccessTools.Field(cosmeticRegistryType, "cosmeticInstances");

            // MainClass config field
            _cosmeticsSyncOtherField = AccessTools.Field(mainClassType, "cosmeticsSyncOther");
            // The Value property is taken from the config object's runtime type; if the object is
            // null at this moment, _configValueProp stays null and sync always reads as enabled.
            if (_cosmeticsSyncOtherField is not null) {
                var configObj = _cosmeticsSyncOtherField.GetValue(null);
                if (configObj is not null)
                    _configValueProp = configObj.GetType().GetProperty("Value", BindingFlags.Instance | BindingFlags.Public);
            }

            // Only these three are required; the other members are optional and each use checks
            // for null or falls back.
            _reflectionValid = _spawnedCosmeticsField is not null
                && _cosmeticTypeField is not null && _cosmeticIdField is not null;
        }
        catch (Exception ex) {
            Plugin.Log.LogWarning($"SuitCosmeticPatches: reflection setup failed: {ex.Message}");
            _reflectionValid = false;
        }

        return _reflectionValid;
    }

    // Per-manager tracked state; ConditionalWeakTable lets an entry be collected together with its manager.
    private static readonly ConditionalWeakTable<MoreCompanyCosmeticManager, ManagerState> States = new();

    /// <summary>
    /// One entry per tracked spawned cosmetic, in application and list order; NeedsRebuild relies
    /// on this order matching MCC's lists exactly.
    /// </summary>
    private sealed class TrackedCosmetic
    {
        public object InstanceRef;            // CosmeticInstance component
        public GameObject CosmeticObj;        // the instantiated cosmetic GameObject
        public Transform ModelParent;         // avatar bone transform the cosmetic follows
        public Renderer[] Renderers;          // cached renderers used for enable/shadow-cast updates
        public Vector3 PrefabScale;           // prefab.transform.localScale at spawn
        public Vector3 MccScale;              // avatar RotationOffset.MCCScale (Vector3.one when absent)
        public Vector3 LocalPosOffset;        // avatar RotationOffset.MCCPosition (zero when absent)
        public Quaternion EffectiveRotOffset; // rotation applied on top of the bone's rotation
        public bool DoRender;                 // avatar RotationOffset.RenderMCC
    }

    private sealed class ManagerState
    {
        public BodyReplacementBase LastBodyReplacement;
        public AvatarUpdater LastCosmeticAvatar;
        /// <summary>
        /// Starts at -1 so the first pass can never take the spawn fast path, as real counts are
        /// zero or more.
        /// </summary>
        public int LastLocalSelectionCount = -1;
        public readonly List<TrackedCosmetic> Entries = new();
    }

    /// <summary>
    /// Replaces the UpdateModelReplacement body with a managed version that
    /// places each tracked cosmetic in world space from its avatar bone.
    /// </summary>
    [HarmonyPatch(typeof(MoreCompanyCosmeticManager), "UpdateModelReplacement")]
    [HarmonyPrefix]
    private static bool UpdateModelReplacementPrefix(MoreCompanyCosmeticManager __instance)
    {
        // Returning true lets MCC's original method run, so without MoreCompany or valid
        // reflection cosmetics behave as unpatched.
        if (!ModelReplacementAPI.moreCompanyPresent || __instance == null || !EnsureReflection())
            return true;

        try
        {
            if (!(BodyReplacementExistsField is not null && (bool)BodyReplacementExistsField.GetValue(__instance)))
                return true;

            var bodyReplacement = BodyReplacementField.GetValue(__instance) as BodyReplacementBase;
            var controller = ControllerField.GetValue(__instance) as PlayerControllerB;
            // Returning false skips the original as well, so with no view state or cosmetic avatar
            // nothing is placed this frame.
            if (bodyReplacement == null || controller == null || bodyReplacement.viewState == null || bodyReplacement.cosmeticAvatar is null)
                return false;

            var state = States.GetOrCreateValue(__instance);
            // Counts as ragdoll only once the replacement has switched its cosmetic avatar to the
            // ragdoll avatar.
            bool ragdoll = controller.deadBody != null && bodyReplacement.replacementDeadBody != null
                           && bodyReplacement.cosmeticAvatar == bodyReplacement.ragdollAvatar;

            // Only the local player spawns from the local selection; other players use the
            // applications already on their rig.
            if (__instance.localPlayer && !ragdoll)
                EnsureLocalPlayerCosmeticsSpawned(controller, state);

            var applications = GetCosmeticApplications(controller, ragdoll);
            if (NeedsRebuild(state, bodyReplacement, applications))
                RebuildTrackedCosmetics(state, bodyReplacement, applications);

            WasUsingAvatarTransformsField?.SetValue(__instance, true);

            // Ragdoll forces third person, so the dead body's cosmetics do not depend on the
            // living view state.
            var viewState = ragdoll ? ViewState.ThirdPerson : bodyReplacement.viewState.GetViewState();
            // Local cosmetics are always shown; other players' only while cosmeticsSyncOther is
            // on, or when it cannot be read.
            bool globalVisible = __instance.localPlayer || GetCosmeticsSyncEnabled();
            int visibleLayer = ragdoll ? ViewStateManager.ragdollLayer : bodyReplacement.viewState.VisibleLayer;

            for (int i = 0; i < state.Entries.Count; i++)
            {
                var entry = state.Entries[i];
                if (entry.CosmeticObj == null)
                    continue;

                // Entries without a bone are deactivated rather than placed, as is everything
                // outside third person or with RenderMCC off.
                if (!((viewState == ViewState.ThirdPerson && entry.DoRender) && globalVisible && entry.ModelParent != null))
                {
                    if (entry.CosmeticObj.activeSelf)
                        entry.CosmeticObj.SetActive(false);
                    continue;
                }

                if (!entry.CosmeticObj.activeSelf)
                    entry.CosmeticObj.SetActive(true);

                // Detach to world space, then place from the bone's pose plus the cached offsets and scale.
                var tf = entry.CosmeticObj.transform;
                // Detaching keeps the world pose; from then on nothing moves the cosmetic but this
                // loop, so it is placed every frame.
                if (tf.parent != null)
                    tf.SetParent(null, worldPositionStays: true);
                // Example: prefab scale (1,1,1) and MCCScale (2,1,1) give (0.76, 0.38, 0.38).
                tf.localScale = Vector3.Scale(entry.PrefabScale * CosmeticWorldScale, entry.MccScale);
                Quaternion rot = entry.ModelParent.rotation * entry.EffectiveRotOffset;
                // The offset is applied in the cosmetic's final rotated frame: with identity
                // rotations, MCCPosition (0,0,0.1) moves it 0.1 along the bone's forward axis.
                Vector3 pos = entry.ModelParent.position + rot * entry.LocalPosOffset;
                tf.SetPositionAndRotation(pos, rot);

                // Reapplied every frame so the whole hierarchy follows view-state layer changes.
                SetLayerRecursive(tf, visibleLayer);

                if (entry.Renderers is not null)
                {
                    for (int r = 0; r < entry.Renderers.Length; r++)
                    {
                        var renderer = entry.Renderers[r];
                        if (renderer == null) continue;
                        // Forced on with shadows every visible frame, overriding whatever state
                        // other code left.
                        renderer.enabled = true;
                        renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
                    }
                }
            }

            // False skips MCC's original update for this frame.
            return false;
        }
        catch (Exception ex)
        {
            // Any exception hands this frame to the original; the next frame tries the managed
            // path again.
            Plugin.Log.LogWarning($"SuitCosmeticPatches: UpdateModelReplacement fallback due to error: {ex.Message}");
            return true;
        }
    }

    /// <summary>
    /// Spawns locally selected cosmetic IDs that are missing from the
    /// CosmeticApplication's spawned list, adding a CosmeticApplication to the
    /// player's rig when none exists yet.
    /// </summary>
    private static void EnsureLocalPlayerCosmeticsSpawned(PlayerControllerB controller, ManagerState state)
    {
        // Any of these missing means local spawning is skipped without warning.
        if (_locallySelectedCosmeticsField is null || _applyCosmeticMethod is null || _spawnedCosmeticsIdsField is null)
            return;

        var locallySelectedObj = _locallySelectedCosmeticsField.GetValue(null);
        if (locallySelectedObj is not System.Collections.IList locallySelectedIds)
            return;
        // An empty selection leaves LastLocalSelectionCount unchanged.
        if (locallySelectedIds.Count == 0)
            return;

        var controllerGameObj = controller.gameObject;
        Component applicationComponent = controllerGameObj.GetComponentInChildren(_cosmeticApplicationType, true);
        if (applicationComponent == null)
        {
            // A new CosmeticApplication is only added on the metarig; without that path nothing is
            // spawned this pass.
            var avatar = controllerGameObj.transform.Find("ScavengerModel/metarig");
            if (avatar == null)
                return;
            applicationComponent = avatar.gameObject.AddComponent(_cosmeticApplicationType);
        }

        var spawnedIdsObj = _spawnedCosmeticsIdsField.GetValue(applicationComponent);
        if (spawnedIdsObj is not System.Collections.IList spawnedIds)
            return;

        // Fast-path: local selection count unchanged since the last pass and every selected id
        // already spawned → skip the spawn search.
        if (state.LastLocalSelectionCount == locallySelectedIds.Count && spawnedIds.Count >= locallySelectedIds.Count
            && locallySelectedIds.Cast<object>().All(id => string.IsNullOrEmpty(id as string) || spawnedIds.Contains(id)))
            return;

        // One argument array is reused for every invoke.
        var args = new object[2];
        for (int i = 0; i < locallySelectedIds.Count; i++)
        {
            var id = locallySelectedIds[i] as string;
            // Null, empty, non-string and already spawned ids are skipped, so repeated passes do
            // not spawn duplicates.
            if (string.IsNullOrEmpty(id) || spawnedIds.Contains(id))
                continue;

            args[0] = id;
            args[1] = false;
            _applyCosmeticMethod.Invoke(applicationComponent, args);
        }

        // Recorded only after the loop, so an exception from ApplyCosmetic leaves the count
        // unchanged and the next pass retries.
        state.LastLocalSelectionCount = locallySelectedIds.Count;
    }

    // When ragdolling, prefer the CosmeticApplications under the dead body; otherwise
    // (or when the dead body has none) use those under the player controller.
    private static Component[] GetCosmeticApplications(PlayerControllerB controller, bool isRagdoll)
    {
        if (isRagdoll && controller.deadBody != null)
        {
            // Inactive components are included so disabled parts of the body still count.
            var ragdollApps = controller.deadBody.gameObject.GetComponentsInChildren(_cosmeticApplicationType, true);
            if (ragdollApps is not null && ragdollApps.Length > 0)
                return ragdollApps;
        }

        return controller.gameObject.GetComponentsInChildren(_cosmeticApplicationType, true);
    }

    // Rebuild when the avatar/replacement pair changed, or when the live spawned
    // cosmetics no longer match the tracked entries one by one.
    private static bool NeedsRebuild(ManagerState state, BodyReplacementBase bodyReplacement, Component[] applications)
    {
        // Reference checks: a new replacement, or an avatar swap such as to the ragdoll avatar,
        // forces a rebuild.
        if (!ReferenceEquals(state.LastBodyReplacement, bodyReplacement) || !ReferenceEquals(state.LastCosmeticAvatar, bodyReplacement.cosmeticAvatar))
            return true;

        // The skipping here must match RebuildTrackedCosmetics; otherwise the counts never agree
        // and every frame rebuilds.
        int count = 0;
        for (int i = 0; i < applications.Length; i++)
        {
            var application = applications[i];
            if (application == null) continue;

            // A missing detachedHead field reads as not detached.
            bool detachedHead = _detachedHeadField is not null && (bool)_detachedHeadField.GetValue(application);
            if (_spawnedCosmeticsField.GetValue(application) is not System.Collections.IList cosmetics)
                continue;

            for (int j = 0; j < cosmetics.Count; j++)
            {
                var instance = cosmetics[j] as Component;
                if (instance == null || instance.gameObject == null)
                    return true; // stale ref — destroyed / cleared

                if (detachedHead && Convert.ToInt32(_cosmeticTypeField.GetValue(instance)) == HatCosmeticType)
                    continue; // hats on a detached head are not tracked

                // More live cosmetics than tracked entries.
                if (count >= state.Entries.Count)
                    return true;

                var entry = state.Entries[count];
                // The same position must hold the same instance; a reordered list also rebuilds.
                if (!ReferenceEquals(entry.InstanceRef, instance) || entry.CosmeticObj == null || entry.ModelParent == null)
                    return true;

                count++;
            }
        }

        // Fewer live cosmetics than tracked entries also rebuilds.
        return count != state.Entries.Count;
    }

    // Rebuilds the managed tracked-cosmetics list from MCC's live spawned cosmetics,
    // resolving per-cosmetic avatar bone transform, RotationOffset (RenderMCC /
    // MCCPosition / MCCScale / MCCRotation) and the cosmetic prefab scale.
    private static void RebuildTrackedCosmetics(ManagerState state, BodyReplacementBase bodyReplacement, Component[] applications)
    {
        // The dropped entries were detached to world space; they are hidden so none stays frozen
        // at its last pose. Those tracked again are shown by the placing loop.
        for (int i = 0; i < state.Entries.Count; i++)
            if (state.Entries[i].CosmeticObj != null) state.Entries[i].CosmeticObj.SetActive(false);
        // The pair is recorded first so NeedsRebuild compares the next frame against this avatar
        // and replacement.
        state.Entries.Clear();
        state.LastBodyReplacement = bodyReplacement;
        state.LastCosmeticAvatar = bodyReplacement.cosmeticAvatar;

        var avatarTransform = bodyReplacement.cosmeticAvatar;
        // Optional; without the registry every prefab scale stays one.
        var registryInstances = _registryCosmeticInstancesField?.GetValue(null) as System.Collections.IDictionary;

        for (int i = 0; i < applications.Length; i++)
        {
            var application = applications[i];
            if (application == null) continue;

            bool detachedHead = _detachedHeadField is not null && (bool)_detachedHeadField.GetValue(application);
            if (_spawnedCosmeticsField.GetValue(application) is not System.Collections.IList cosmetics)
                continue;

            for (int j = 0; j < cosmetics.Count; j++)
            {
                var instance = cosmetics[j] as Component;
                if (instance == null || instance.gameObject == null)
                    continue;

                int typeInt = Convert.ToInt32(_cosmeticTypeField.GetValue(instance));
                if (detachedHead && typeInt == HatCosmeticType)
                    continue;

                string boneName = BoneNameForCosmeticType(typeInt);
                // An unknown type has no bone; it is still tracked but always hidden.
                Transform modelParent = boneName is not null ? avatarTransform.GetAvatarTransformFromBoneName(boneName) : null;

                var mccScale = Vector3.one;
                var mccRotOffset = Quaternion.identity;
                var mccPosOffset = Vector3.zero;
                // With a bone but no RotationOffset, the cosmetic renders with no position,
                // rotation or scale offset.
                bool doRender = modelParent != null;

                if (modelParent != null)
                {
                    var rotationOffset = modelParent.GetComponent<RotationOffset>();
                    if (rotationOffset != null)
                    {
                        doRender = rotationOffset.RenderMCC;
                        mccRotOffset = rotationOffset.MCCRotation;
                        mccPosOffset = rotationOffset.MCCPosition;
                        // A zero MCCScale counts as unset, so it becomes one instead of collapsing
                        // the cosmetic.
                        mccScale = SuitCosmeticMath.IsZeroScale(rotationOffset.MCCScale) ? Vector3.one : rotationOffset.MCCScale;
                        // When no cosmetic rotation is set but the bone has a rotation offset,
                        // use the inverse of that offset instead.
                        if (SuitCosmeticMath.IsIdentityRotation(rotationOffset.MCCRotation) && !SuitCosmeticMath.IsIdentityRotation(rotationOffset.offset))
                            mccRotOffset = Quaternion.Inverse(rotationOffset.offset);
                    }
                }

                Vector3 prefabScale = Vector3.one;
                var cosmeticId = _cosmeticIdField.GetValue(instance) as string;
                // A missing id, missing registry entry or non-Component prefab leaves the prefab
                // scale at one.
                if (!string.IsNullOrEmpty(cosmeticId) && registryInstances is not null && registryInstances.Contains(cosmeticId))
                {
                    var prefab = registryInstances[cosmeticId] as Component;
                    if (prefab != null)
                        prefabScale = prefab.transform.localScale;
                }

                state.Entries.Add(new TrackedCosmetic
                {
                    InstanceRef = instance,
                    CosmeticObj = instance.gameObject,
                    ModelParent = modelParent,
                    Renderers = instance.gameObject.GetComponentsInChildren<Renderer>(true),
                    PrefabScale = prefabScale,
                    MccScale = mccScale,
                    LocalPosOffset = mccPosOffset,
                    EffectiveRotOffset = mccRotOffset,
                    DoRender = doRender
                });
            }
        }
    }

    /// <summary>
    /// Types 1 and 3 share a bone; anything outside 0 to 6 gives null.
    /// </summary>
    private static string BoneNameForCosmeticType(int cosmeticType)
    {
        return cosmeticType switch
        {
            HatCosmeticType => "spine.004",
            1 => "arm.R_lower",
            2 => "spine.003",
            3 => "arm.R_lower",
            4 => "spine",
            5 => "shin.L",
            6 => "shin.R",
            _ => null,
        };
    }

    // Reads MoreCompany's cosmeticsSyncOther config via reflection. Default is true when unreachable.
    private static bool GetCosmeticsSyncEnabled()
    {
        if (_cosmeticsSyncOtherField is null || _configValueProp is null)
            return true;

        // Any failure reading the value, including a non-bool result, falls through to true.
        try {
            var config = _cosmeticsSyncOtherField.GetValue(null);
            if (config is not null)
                return (bool)_configValueProp.GetValue(config);
        }
        catch {}
        return true;
    }

    /// <summary>
    /// Recursion depth equals the hierarchy depth below the cosmetic.
    /// </summary>
    private static void SetLayerRecursive(Transform root, int layer)
    {
        root.gameObject.layer = layer;
        int childCount = root.childCount;
        for (int i = 0; i < childCount; i++)
            SetLayerRecursive(root.GetChild(i), layer);
    }
}
