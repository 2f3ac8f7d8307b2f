/*
 * Builds a player body replacement from a suit's imported model prefab, adjusts that template
 * before returning it, and corrects bone poses every frame afterwards. LoadAssetsAndReturnModel
 * clones the prefab, parks it far below the scene, and updates its offset and rotation components.
 * For Whistleblower it also remaps skin weights once into a statically cached mesh. Once the base
 * class has created the live model, view model and shadow, AddModelScripts, GetViewModelUpdater
 * and Start record neck and finger bind rotations from them. LateUpdate runs after the base
 * update, blends half the head turn into the neck, pulls lagging finger joints along during custom
 * emotes, and refreshes cosmetics. The template clone is destroyed in Start or OnDestroy.
 */
using System.Linq;
using System.Collections.Generic;
using ModelReplacement;
using ModelReplacement.AvatarBodyUpdater;
using ModelReplacement.Monobehaviors;
using ModelReplacement.Scripts.Player;
using TooManyEmotes;
using UnityEngine;
using Object = UnityEngine.Object;

namespace LGUEmotes;

/// <summary>
/// Shared MR2 body-replacement logic for every LGUEmotes suit.
///
/// Each suit supplies only its imported model prefab (<see cref="Suits.ModelPrefabFor"/>).
/// </summary>
public abstract class SuitBodyReplacement : BodyReplacementBase
{
    /// <summary>
    /// The template clone stays at this far-off point from LoadAssetsAndReturnModel until
    /// ReleaseModelTemplate destroys it.
    /// </summary>
    private static readonly Vector3 TemplateParkPosition = new Vector3(0f, -5000f, 0f);

    /// <summary>Sanitized Whistleblower mesh, built once and shared by every instance.</summary>
    private static Mesh _cachedWhistleblowerMesh;

    // ------------------------------------------------------------------
    // MR2 body-replacement template
    // ------------------------------------------------------------------

    /// <summary>Instantiated model template, parked off-screen until Start releases it.</summary>
    private GameObject _modelTemplate;

    /// <summary>Chest-to-neck half slerp state, re-applied in LateUpdate.</summary>
    private NeckRigState _liveNeck;
    /// <summary>
    /// Set only in Start and only when a shadow model exists; otherwise it stays default with Valid
    /// false, so ApplyHalfNeckSlerp skips it.
    /// </summary>
    private NeckRigState _shadowNeck;

    /// <summary>Finger bind poses of the live model and of the view model, used to couple the
    /// intermediate finger bones to their proximal bones while a TMe custom emote plays.</summary>
    private FingerPairBind[] _liveFingers;
    /// <summary>
    /// Null when there is no view model or none of the finger bone pairs were found;
    /// ApplyTmeFingerCoupling returns early on null.
    /// </summary>
    private FingerPairBind[] _viewModelFingers;

    /// <summary>The proximal + intermediate bone pairs of the index, middle, ring and little
    /// fingers on both hands.</summary>
    private static readonly (HumanBodyBones prox, HumanBodyBones inter)[] FourFingerPairs =
    {
        (HumanBodyBones.LeftIndexProximal,  HumanBodyBones.LeftIndexIntermediate),
        (HumanBodyBones.LeftMiddleProximal, HumanBodyBones.LeftMiddleIntermediate),
        (HumanBodyBones.LeftRingProximal,   HumanBodyBones.LeftRingIntermediate),
        (HumanBodyBones.LeftLittleProximal, HumanBodyBones.LeftLittleIntermediate),
        (HumanBodyBones.RightIndexProximal,  HumanBodyBones.RightIndexIntermediate),
        (HumanBodyBones.RightMiddleProximal, HumanBodyBones.RightMiddleIntermediate),
        (HumanBodyBones.RightRingProximal,   HumanBodyBones.RightRingIntermediate),
        (HumanBodyBones.RightLittleProximal, HumanBodyBones.RightLittleIntermediate),
    };

    /// <summary>Name tokens of view-model renderers that are not arms and are removed.</summary>
    private static readonly string[] NonArmViewModelTokens =
    {
        "WBHead",
        "HeadUltra",
        "DRABENO_PROOF_",
        "Eye",
        "Lash",
        "TearLine",
        "Teeth",
        "Tongue",
        "Hair",
        "Scalp",
        "CargoPants",
        "AnkleBoots",
    };

    /// <summary>
    /// Returns null when Suits has no prefab for this concrete type; otherwise returns the modified
    /// clone, never the prefab asset itself.
    /// </summary>
    protected override GameObject LoadAssetsAndReturnModel()
    {
        var prefab = Suits.ModelPrefabFor(GetType());
        if (prefab == null) return null;

        // Edits made by UpgradeTemplateIfNeeded go to this clone, so the shared prefab asset keeps
        // its imported settings.
        _modelTemplate = Object.Instantiate(prefab);
        // Reusing the prefab name keeps Unity's "(Clone)" suffix off the template.
        _modelTemplate.name = prefab.name;
        _modelTemplate.transform.position = TemplateParkPosition;
        // Runs before the return so the object handed to the base class already carries the
        // upgraded offsets and, for Whistleblower, the remapped mesh.
        UpgradeTemplateIfNeeded(_modelTemplate);
        return _modelTemplate;
    }

    protected override void AddModelScripts()
    {
        base.AddModelScripts();
        // Runs after base.AddModelScripts, which is when replacementModel is available; the
        // rotations read here act as the bind pose for the LateUpdate corrections.
        _liveNeck = CaptureNeckState(replacementModel);
        _liveFingers = CaptureFingerBinds(replacementModel);
    }

    protected override ViewModelUpdater GetViewModelUpdater()
    {
        // A view model with no arm triangles left after pruning is destroyed, and the field is
        // cleared so the base updater sees none.
        if (replacementViewModel != null && !PruneAndValidateViewModel(replacementViewModel))
        {
            Object.Destroy(replacementViewModel);
            replacementViewModel = null;
        }
        // Capture the view model's finger binds from its own bind pose.
        if (replacementViewModel != null)
            _viewModelFingers = CaptureFingerBinds(replacementViewModel);
        // The base class receives the pruned view model, or null if it was discarded above.
        return base.GetViewModelUpdater();
    }

    protected override void Start()
    {
        base.Start();
        // The shadow copy is read only after base.Start, which is the earliest point this code
        // reads it.
        if (replacementModelShadow != null)
            _shadowNeck = CaptureNeckState(replacementModelShadow);
        // After Start the parked template is no longer needed.
        ReleaseModelTemplate();
    }

    public override void LateUpdate()
    {
        base.LateUpdate();
        // Applied after base.LateUpdate so the half slerp works on the pose the base update just
        // wrote.
        ApplyHalfNeckSlerp(ref _liveNeck);
        // An inactive shadow is skipped, which saves the rotation work.
        if (replacementModelShadow != null && replacementModelShadow.activeInHierarchy)
            ApplyHalfNeckSlerp(ref _shadowNeck);
        // Finger coupling is limited to TooManyEmotes custom emotes; other animation keeps its own
        // finger poses.
        if (IsPerformingTmeCustomEmote())
        {
            ApplyTmeFingerCoupling(_liveFingers);
            if (replacementViewModel != null && replacementViewModel.activeInHierarchy)
                ApplyTmeFingerCoupling(_viewModelFingers);
        }
        // Cosmetics are refreshed last, after the neck and finger corrections, and only when
        // moreCompanyPresent is set and a cosmeticManager exists.
        if (ModelReplacementAPI.moreCompanyPresent && cosmeticManager != null)
            cosmeticManager.UpdateModelReplacement();
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        ReleaseModelTemplate();
    }

    private void ReleaseModelTemplate()
    {
        // The null check lets both Start and OnDestroy call this; whichever runs second does
        // nothing.
        if (_modelTemplate == null) return;
        Destroy(_modelTemplate);
        _modelTemplate = null;
    }

    // ------------------------------------------------------------------
    // MR2 preflight
    // ------------------------------------------------------------------

    private void UpgradeTemplateIfNeeded(GameObject template)
    {
        // The template's first Animator holds the OffsetBuilder and later provides Head and Neck
        // for the Whistleblower pass.
        var animator = template.GetComponentInChildren<Animator>();
        if (animator != null)
        {
            var offset = animator.GetComponent<OffsetBuilder>();
            if (offset != null)
            {
                // Both flags are forced on so every suit template builds a view model.
                offset.UseNoPostProcessing = true;
                offset.GenerateViewModel = true;
            }
        }

        // Inactive children are included, so disabled parts get the same treatment.
        foreach (var ro in template.GetComponentsInChildren<RotationOffset>(true))
        {
            // Only offsets whose MCCRotation is still identity are filled in with the inverse of
            // offset; values already set are kept, so a second pass changes nothing.
            if (IsIdentity(ro.MCCRotation) && !IsIdentity(ro.offset))
            {
                ro.MCCRotation = Quaternion.Inverse(ro.offset);
                ro.RenderMCC = true;
            }
        }

        // The weight remap applies only to WhistleblowerBodyReplacement instances.
        if (this is WhistleblowerBodyReplacement)
            SanitizeLegacyWhistleblowerTemplate(template, animator);
    }

    /// <summary>
    /// Moves skin weight of vertices at or above head height off shoulder, arm, spine and hip bones
    /// and partly off the neck onto the Head bone. The mesh must be readable, because vertices and
    /// weights are read back on the CPU.
    /// </summary>
    private static void SanitizeLegacyWhistleblowerTemplate(GameObject template, Animator anim)
    {
        var smr = template.GetComponentInChildren<SkinnedMeshRenderer>(true);
        if (smr == null || smr.sharedMesh == null || !smr.sharedMesh.isReadable)
            return;

        // The first sanitized mesh is shared by every later instance, so the vertex pass runs at
        // most once per process.
        if (_cachedWhistleblowerMesh != null)
        {
            smr.sharedMesh = _cachedWhistleblowerMesh;
            return;
        }

        // These transforms give world heights; when missing, the code falls back to bindposes or a
        // fixed offset.
        var headTf = anim != null ? anim.GetBoneTransform(HumanBodyBones.Head) : null;
        var neckTf = anim != null ? anim.GetBoneTransform(HumanBodyBones.Neck) : null;
        var bones = smr.bones;
        int headIdx = System.Array.FindIndex(bones, b =>
            b != null && string.Equals(b.name, "Head", System.StringComparison.OrdinalIgnoreCase));
        int neckIdx = System.Array.FindIndex(bones, b =>
            b != null && string.Equals(b.name, "neck", System.StringComparison.OrdinalIgnoreCase));
        // Without a bone named Head there is nowhere to move weight, so the mesh is left
        // untouched.
        if (headIdx < 0)
            return;

        var limbBones = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase)
        {
            "LeftShoulder", "RightShoulder",
            "LeftArm", "RightArm", "LeftForeArm", "RightForeArm", "LeftHand", "RightHand",
            "Spine", "Spine01", "Spine02", "Hips", "head_end", "headfront"
        };

        // Weights change on a copy, so the original shared mesh is not modified.
        var mesh = Object.Instantiate(smr.sharedMesh);
        mesh.name = smr.sharedMesh.name + "_Sanitized";
        var bindposes = mesh.bindposes;
        // The inverse head bindpose gives the head's position in mesh space; identity is used when
        // the bindposes array is too short.
        var headInv = bindposes != null && headIdx < bindposes.Length
            ? bindposes[headIdx].inverse
            : Matrix4x4.identity;
        // Template root position is subtracted because the template is parked: a root at y -5000
        // and head at -4998.4 give 1.6.
        float headBindLocalY = headTf != null
            ? headTf.position.y - template.transform.position.y
            : headInv.GetColumn(3).y;
        float headBindLocalZ = headTf != null
            ? headTf.position.z - template.transform.position.z
            : headInv.GetColumn(3).z;
        // With no Neck transform, the neck height is taken as 0.068 below the head.
        float neckBindLocalY = neckTf != null
            ? neckTf.position.y - template.transform.position.y
            : headBindLocalY - 0.068f;

        var bWeights = mesh.boneWeights;
        var verts = mesh.vertices;
        for (int i = 0; i < verts.Length; i++)
        {
            // With headBindLocalY 1.6, a vertex at y 1.58 counts as shoulder (above 1.575) but not
            // as neck by height, which needs above 1.615.
            const float threshOffset = -0.025f;
            float localY = verts[i].y;
            float localZ = verts[i].z - headBindLocalZ;
            bool isShoulderVertex = localY > headBindLocalY + threshOffset;
            bool isNeckVertex = localY > headBindLocalY + 0.015f ||
                (localZ > 0.032f && localY > neckBindLocalY + 0.012f);
            if (!isShoulderVertex && !isNeckVertex)
                continue;

            var bw = bWeights[i];
            // Merges the four slots into a map; this drops weights at or below 1e-6 and
            // out-of-range indices, and adds together duplicate indices.
            var bi = new Dictionary<int, float>(4);
            void AddW(int bone, float w)
            {
                if (w <= 1e-6f || bone < 0 || bone >= bones.Length) return;
                bi[bone] = (bi.TryGetValue(bone, out var existing) ? existing : 0f) + w;
            }
            AddW(bw.boneIndex0, bw.weight0);
            AddW(bw.boneIndex1, bw.weight1);
            AddW(bw.boneIndex2, bw.weight2);
            AddW(bw.boneIndex3, bw.weight3);
            if (bi.Count == 0)
                continue;

            bool changed = false;
            // All weight on bones in limbBones is removed and added to Head, which makes the
            // vertex follow the head instead of the torso or arms.
            if (isShoulderVertex)
            {
                float limbWeight = 0f;
                foreach (var idx in bi.Keys.ToArray())
                {
                    string bname = bones[idx] != null ? bones[idx].name : string.Empty;
                    if (!limbBones.Contains(bname))
                        continue;
                    limbWeight += bi[idx];
                    bi.Remove(idx);
                    changed = true;
                }
                if (limbWeight > 0f)
                    bi[headIdx] = (bi.TryGetValue(headIdx, out var existing) ? existing : 0f) + limbWeight;
            }

            // The fraction of neck weight moved is the larger of two smooth ramps: height 0.002 to
            // 0.015 above the head, and depth 0.02 to 0.035 forward of it.
            if (isNeckVertex && neckIdx >= 0 && bi.TryGetValue(neckIdx, out float neckWeight) && neckWeight > 0f)
            {
                float neckAboveHead = Mathf.SmoothStep(0f, 1f,
                    Mathf.InverseLerp(headBindLocalY + 0.002f, headBindLocalY + 0.015f, verts[i].y));
                float headForward = Mathf.SmoothStep(0f, 1f,
                    Mathf.InverseLerp(0.02f, 0.035f, localZ));
                float move = Mathf.Max(neckAboveHead, headForward);
                if (move > 0.01f)
                {
                    float moved = neckWeight * move;
                    float remaining = neckWeight - moved;
                    // Tiny leftovers are dropped so they do not take one of the four slots.
                    if (remaining <= 0.0001f)
                        bi.Remove(neckIdx);
                    else
                        bi[neckIdx] = remaining;

                    bi[headIdx] = (bi.TryGetValue(headIdx, out var existing) ? existing : 0f) + moved;
                    changed = true;
                }
            }

            // Vertices where nothing moved keep their original BoneWeight exactly.
            if (!changed)
                continue;

            // Moving weight to Head can add a fifth bone, so only the four largest are kept and
            // renormalised. Example: neck .3, a .25, head .2, b .15, c .1 drops c, and dividing by
            // 0.9 gives .333, .278, .222, .167.
            var remapped = bi.OrderByDescending(kv => kv.Value).Take(4).ToArray();
            float total = remapped.Sum(kv => kv.Value);
            if (total <= 1e-6f)
                continue;

            var newWeight = new BoneWeight();
            if (remapped.Length > 0) { newWeight.boneIndex0 = remapped[0].Key; newWeight.weight0 = remapped[0].Value / total; }
            if (remapped.Length > 1) { newWeight.boneIndex1 = remapped[1].Key; newWeight.weight1 = remapped[1].Value / total; }
            if (remapped.Length > 2) { newWeight.boneIndex2 = remapped[2].Key; newWeight.weight2 = remapped[2].Value / total; }
            if (remapped.Length > 3) { newWeight.boneIndex3 = remapped[3].Key; newWeight.weight3 = remapped[3].Value / total; }
            bWeights[i] = newWeight;
        }

        // The whole array is assigned back because boneWeights returns a copy.
        mesh.boneWeights = bWeights;
        _cachedWhistleblowerMesh = mesh;
        smr.sharedMesh = mesh;
    }

    /// <returns>True when the prefab still has triangle geometry to use.</returns>
    private static bool PruneAndValidateViewModel(GameObject viewModelRoot)
    {
        // All MeshRenderers and their MeshFilters are removed, so only skinned meshes can remain.
        foreach (var mr in viewModelRoot.GetComponentsInChildren<MeshRenderer>(true))
        {
            var mf = mr.GetComponent<MeshFilter>();
            if (mf != null) Destroy(mf);
            Destroy(mr);
        }

        int triangleCount = 0;
        foreach (var smr in viewModelRoot.GetComponentsInChildren<SkinnedMeshRenderer>(true))
        {
            string goName = smr.gameObject.name ?? string.Empty;
            string meshName = smr.sharedMesh != null ? smr.sharedMesh.name : string.Empty;
            // A renderer is dropped when any token appears in its GameObject or mesh name,
            // ignoring case.
            bool isIgnored = NonArmViewModelTokens.Any(tok =>
                goName.IndexOf(tok, System.StringComparison.OrdinalIgnoreCase) >= 0
                || meshName.IndexOf(tok, System.StringComparison.OrdinalIgnoreCase) >= 0);

            int indices = 0;
            if (!isIgnored && smr.sharedMesh != null)
            {
                for (int sm = 0; sm < smr.sharedMesh.subMeshCount; sm++)
                    indices += (int)smr.sharedMesh.GetIndexCount(sm);
            }

            if (isIgnored || indices <= 0)
            {
                // Dropped renderers also have their shared mesh destroyed.
                if (smr.sharedMesh != null) Destroy(smr.sharedMesh);
                Destroy(smr);
                continue;
            }

            // Every three indices count as one triangle; only the total being above zero matters
            // for the result.
            triangleCount += indices / 3;
        }

        return triangleCount > 0;
    }

    // ------------------------------------------------------------------
    // Neck half-slerp
    // ------------------------------------------------------------------

    private struct NeckRigState
    {
        /// <summary>
        /// Default-constructed states have Valid false, which is how failed captures mark
        /// themselves.
        /// </summary>
        public bool Valid;
        public Transform UpperChest;
        public Transform Neck;
        public Transform Head;
        public Quaternion NeckInUpperChestBind;
        public Quaternion HeadInUpperChestBind;
    }

    /// <summary>
    /// Records the bind-pose rotations of Neck and Head relative to UpperChest (Chest when the
    /// rig has no UpperChest). Each LateUpdate the Neck takes half of the Head's rotation away
    /// from its bind pose relative to the chest, while the Head keeps its world rotation.
    /// </summary>
    private static NeckRigState CaptureNeckState(GameObject root)
    {
        if (root == null) return default;
        var anim = root.GetComponentInChildren<Animator>();
        if (anim == null) return default;

        // Falls back to Chest for rigs without an UpperChest bone.
        var upperChest = anim.GetBoneTransform(HumanBodyBones.UpperChest)
            ?? anim.GetBoneTransform(HumanBodyBones.Chest);
        var neck = anim.GetBoneTransform(HumanBodyBones.Neck);
        var head = anim.GetBoneTransform(HumanBodyBones.Head);
        if (upperChest == null || neck == null || head == null) return default;

        var inv = Quaternion.Inverse(upperChest.rotation);
        return new NeckRigState
        {
            Valid = true,
            UpperChest = upperChest,
            Neck = neck,
            Head = head,
            NeckInUpperChestBind = inv * neck.rotation,
            HeadInUpperChestBind = inv * head.rotation
        };
    }

    /// <summary>
    /// Takes the head's rotation relative to the chest, removes its bind part to get the turn since
    /// bind, and gives the Neck half of it. Example: a head turned 60° about the chest-relative
    /// vertical gives the neck 30°.
    /// </summary>
    private static void ApplyHalfNeckSlerp(ref NeckRigState state)
    {
        if (!state.Valid || state.UpperChest == null || state.Neck == null || state.Head == null)
            return;

        var headWorld = state.Head.rotation;
        var headTurnSinceBind = Quaternion.Inverse(state.UpperChest.rotation) * headWorld
            * Quaternion.Inverse(state.HeadInUpperChestBind);
        var half = Quaternion.Slerp(Quaternion.identity, headTurnSinceBind, 0.5f);
        state.Neck.rotation = state.UpperChest.rotation * (half * state.NeckInUpperChestBind);
        // Rotating the Neck carries its child Head along, so the saved world rotation is written
        // back and the head keeps pointing where the animation put it.
        state.Head.rotation = headWorld;
    }

    // ------------------------------------------------------------------
    // TMe finger coupling
    // ------------------------------------------------------------------

    private struct FingerPairBind
    {
        public Transform Proximal;
        public Transform Intermediate;
        public Quaternion ProxBindLocal;
        public Quaternion InterBindLocal;
    }

    /// <summary>
    /// Pairs with a missing proximal or intermediate bone are skipped. Returns null when no pair is
    /// found, which turns coupling off for that model.
    /// </summary>
    private static FingerPairBind[] CaptureFingerBinds(GameObject root)
    {
        if (root == null) return null;
        var anim = root.GetComponentInChildren<Animator>();
        if (anim == null) return null;

        var list = new List<FingerPairBind>(FourFingerPairs.Length);
        foreach (var (proxBone, interBone) in FourFingerPairs)
        {
            var prox = anim.GetBoneTransform(proxBone);
            var inter = anim.GetBoneTransform(interBone);
            if (prox == null || inter == null) continue;
            list.Add(new FingerPairBind
            {
                Proximal = prox,
                Intermediate = inter,
                ProxBindLocal = prox.localRotation,
                InterBindLocal = inter.localRotation
            });
        }
        return list.Count > 0 ? list.ToArray() : null;
    }

    private bool IsPerformingTmeCustomEmote()
    {
        // True only when the player controller is performing an emote and the TooManyEmotes
        // controller mapped to it reports a custom emote.
        if (controller == null || !controller.performingEmote) return false;
        return EmoteControllerPlayer.allPlayerEmoteControllers != null
            && EmoteControllerPlayer.allPlayerEmoteControllers.TryGetValue(controller, out var emoteController)
            && emoteController != null
            && emoteController.IsPerformingCustomEmote();
    }

    /// <summary>When a proximal finger bone is bent at least 6 degrees away from its bind pose
    /// and its intermediate bone lags behind at less than 55% of that bend, the intermediate is
    /// moved 75% of the way toward the proximal's bend.</summary>
    private static void ApplyTmeFingerCoupling(FingerPairBind[] pairs)
    {
        if (pairs == null) return;
        for (int i = 0; i < pairs.Length; i++)
        {
            var p = pairs[i];
            if (p.Proximal == null || p.Intermediate == null) continue;

            // Bends are measured as local rotations relative to each bone's captured bind
            // rotation.
            Quaternion proxDelta = Quaternion.Inverse(p.ProxBindLocal) * p.Proximal.localRotation;
            float proxAngle = Quaternion.Angle(Quaternion.identity, proxDelta);
            // Proximal bends under 6° are treated as rest and left alone.
            if (proxAngle < 6f) continue;

            Quaternion interDelta = Quaternion.Inverse(p.InterBindLocal) * p.Intermediate.localRotation;
            // Example: proximal bent 40° and intermediate 10°, which is under 22°, so the
            // intermediate is slerped 75% toward the proximal's delta, about 32.5° when both bend
            // about the same axis.
            if (Quaternion.Angle(Quaternion.identity, interDelta) < proxAngle * 0.55f)
            {
                Quaternion coupled = Quaternion.Slerp(interDelta, proxDelta, 0.75f);
                p.Intermediate.localRotation = p.InterBindLocal * coupled;
            }
        }
    }

    private static bool IsIdentity(Quaternion q)
    {
        // Compares |w| with 1, so both q and -q count as identity, within a small tolerance on w
        // and on the length of the vector part.
        return Mathf.Abs(Mathf.Abs(q.w) - 1f) < 0.0001f && q.x * q.x + q.y * q.y + q.z * q.z < 0.000001f;
    }
}
