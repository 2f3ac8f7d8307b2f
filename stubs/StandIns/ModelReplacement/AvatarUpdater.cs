// Stand-in for ModelReplacementAPI's AvatarUpdater: poses a replacement model's humanoid bones after the player's rig.
using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using UnityEngine;

namespace ModelReplacement.AvatarBodyUpdater
{
    /// <summary>
    /// Maps the vanilla player rig ("ScavengerModel/metarig") onto a humanoid model through the model's
    /// Animator. Posing rule (kept simple): each mapped model bone's world rotation is set to
    /// <c>playerWorld * Inverse(playerBindWorld) * modelBindWorld</c>, i.e. the player bone's world
    /// rotation change since its bind pose is applied to the model bone's bind world rotation, so an
    /// unmapped bone between two mapped ones (the Neck) does not add to its child. Bind poses are the
    /// world rotations at construction time.
    /// </summary>
    public class AvatarUpdater
    {
        private static readonly Dictionary<string, HumanBodyBones> PlayerBoneToHuman = new Dictionary<string, HumanBodyBones>
        {
            { "spine", HumanBodyBones.Hips },
            { "spine.001", HumanBodyBones.Spine },
            { "spine.002", HumanBodyBones.Chest },
            { "spine.003", HumanBodyBones.UpperChest },
            { "spine.004", HumanBodyBones.Head },
            { "shoulder.L", HumanBodyBones.LeftShoulder },
            { "arm.L_upper", HumanBodyBones.LeftUpperArm },
            { "arm.L_lower", HumanBodyBones.LeftLowerArm },
            { "hand.L", HumanBodyBones.LeftHand },
            { "finger1.L", HumanBodyBones.LeftThumbProximal },
            { "finger1.L.001", HumanBodyBones.LeftThumbIntermediate },
            { "finger2.L", HumanBodyBones.LeftIndexProximal },
            { "finger2.L.001", HumanBodyBones.LeftIndexIntermediate },
            { "finger3.L", HumanBodyBones.LeftMiddleProximal },
            { "finger3.L.001", HumanBodyBones.LeftMiddleIntermediate },
            { "finger4.L", HumanBodyBones.LeftRingProximal },
            { "finger4.L.001", HumanBodyBones.LeftRingIntermediate },
            { "finger5.L", HumanBodyBones.LeftLittleProximal },
            { "finger5.L.001", HumanBodyBones.LeftLittleIntermediate },
            { "thigh.L", HumanBodyBones.LeftUpperLeg },
            { "shin.L", HumanBodyBones.LeftLowerLeg },
            { "foot.L", HumanBodyBones.LeftFoot },
            { "shoulder.R", HumanBodyBones.RightShoulder },
            { "arm.R_upper", HumanBodyBones.RightUpperArm },
            { "arm.R_lower", HumanBodyBones.RightLowerArm },
            { "hand.R", HumanBodyBones.RightHand },
            { "finger1.R", HumanBodyBones.RightThumbProximal },
            { "finger1.R.001", HumanBodyBones.RightThumbIntermediate },
            { "finger2.R", HumanBodyBones.RightIndexProximal },
            { "finger2.R.001", HumanBodyBones.RightIndexIntermediate },
            { "finger3.R", HumanBodyBones.RightMiddleProximal },
            { "finger3.R.001", HumanBodyBones.RightMiddleIntermediate },
            { "finger4.R", HumanBodyBones.RightRingProximal },
            { "finger4.R.001", HumanBodyBones.RightRingIntermediate },
            { "finger5.R", HumanBodyBones.RightLittleProximal },
            { "finger5.R.001", HumanBodyBones.RightLittleIntermediate },
            { "thigh.R", HumanBodyBones.RightUpperLeg },
            { "shin.R", HumanBodyBones.RightLowerLeg },
            { "foot.R", HumanBodyBones.RightFoot },
        };

        private struct BonePair
        {
            public Transform PlayerBone;
            public Transform ModelBone;
            public Quaternion PlayerBindWorld;
            public Quaternion ModelBindWorld;
        }

        protected PlayerControllerB player;
        protected GameObject model;
        protected Animator modelAnimator;
        private readonly List<BonePair> pairs = new List<BonePair>();

        public AvatarUpdater(PlayerControllerB player, GameObject model)
        {
            this.player = player;
            this.model = model;
            if (player == null || model == null) return;
            modelAnimator = model.GetComponentInChildren<Animator>(true);
            Transform rig = player.transform.Find("ScavengerModel/metarig");
            if (modelAnimator == null || rig == null) return;
            foreach (var entry in PlayerBoneToHuman)
            {
                Transform playerBone = FindDeep(rig, entry.Key);
                Transform modelBone = modelAnimator.GetBoneTransform(entry.Value);
                if (playerBone == null || modelBone == null) continue;
                pairs.Add(new BonePair
                {
                    PlayerBone = playerBone,
                    ModelBone = modelBone,
                    PlayerBindWorld = playerBone.rotation,
                    ModelBindWorld = modelBone.rotation,
                });
            }
        }

        /// <summary>The model's transform for a player rig bone name, or null when the name is not
        /// mapped or the model has no such humanoid bone (a missing UpperChest falls back to Chest).</summary>
        public Transform GetAvatarTransformFromBoneName(string playerBoneName)
        {
            if (modelAnimator == null || playerBoneName == null) return null;
            if (!PlayerBoneToHuman.TryGetValue(playerBoneName, out HumanBodyBones bone)) return null;
            Transform t = modelAnimator.GetBoneTransform(bone);
            if (t == null && bone == HumanBodyBones.UpperChest)
                t = modelAnimator.GetBoneTransform(HumanBodyBones.Chest);
            return t;
        }

        /// <summary>Puts the model root on the player and applies each mapped bone's rotation change.</summary>
        public void Update()
        {
            if (player == null || model == null) return;
            model.transform.SetPositionAndRotation(player.transform.position, player.transform.rotation);
            for (int i = 0; i < pairs.Count; i++)
            {
                BonePair p = pairs[i];
                if (p.PlayerBone == null || p.ModelBone == null) continue;
                p.ModelBone.rotation = p.PlayerBone.rotation * Quaternion.Inverse(p.PlayerBindWorld) * p.ModelBindWorld;
            }
        }

        private static Transform FindDeep(Transform root, string name) =>
            root.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == name);
    }
}
