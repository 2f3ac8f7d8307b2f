// Stand-in for ModelReplacementAPI's helper components and managers: RotationOffset, OffsetBuilder, ManagerBase, MoreCompanyCosmeticManager.
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using UnityEngine;

namespace ModelReplacement.Monobehaviors
{
    /// <summary>Per-bone offsets a model carries; the MCC* fields place MoreCompany cosmetics.</summary>
    public class RotationOffset : MonoBehaviour
    {
        // default(Quaternion) is all zeros, so both rotations start at identity explicitly.
        public Quaternion offset = Quaternion.identity;
        public Quaternion MCCRotation = Quaternion.identity;
        public Vector3 MCCPosition = Vector3.zero;
        /// <summary>Zero means unset.</summary>
        public Vector3 MCCScale = Vector3.zero;
        public bool RenderMCC = true;
    }

    /// <summary>Model-level settings read by BodyReplacementBase when it builds the models.</summary>
    public class OffsetBuilder : MonoBehaviour
    {
        public bool UseNoPostProcessing;
        /// <summary>When set, BodyReplacementBase builds a first-person view model from the model.</summary>
        public bool GenerateViewModel;
    }

    /// <summary>Common state of the per-body managers.</summary>
    public abstract class ManagerBase
    {
        public BodyReplacementBase bodyReplacement;
        /// <summary>True from construction until the body replacement is destroyed.</summary>
        public bool bodyReplacementExists;
        public PlayerControllerB controller;

        protected ManagerBase(BodyReplacementBase bodyReplacement)
        {
            this.bodyReplacement = bodyReplacement;
            bodyReplacementExists = bodyReplacement != null;
            controller = bodyReplacement != null ? bodyReplacement.controller : null;
        }
    }

    /// <summary>Created by BodyReplacementBase when MoreCompany is loaded.</summary>
    public class MoreCompanyCosmeticManager : ManagerBase
    {
        public bool wasUsingAvatarTransforms;

        public MoreCompanyCosmeticManager(BodyReplacementBase bodyReplacement) : base(bodyReplacement) { }

        /// <summary>Whether the controller is the player controlled on this peer.</summary>
        public bool localPlayer
        {
            get
            {
                GameNetworkManager net = GameNetworkManager.Instance;
                return controller != null && net != null && net.localPlayerController == controller;
            }
        }

        /// <summary>
        /// LGUEmotes replaces this with a prefix; this original only runs when MoreCompany or the
        /// prefix's reflection on it is missing. The API stand-in does not reference MoreCompany, so
        /// there are no cosmetics it can reach: it only records that avatar transforms are not in use.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UpdateModelReplacement()
        {
            wasUsingAvatarTransforms = false;
        }
    }
}
