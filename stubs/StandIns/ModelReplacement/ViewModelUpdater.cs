// Stand-in for ModelReplacementAPI's ViewModelUpdater: keeps a first-person view model under the player's camera.
using GameNetcodeStuff;
using UnityEngine;

namespace ModelReplacement.Scripts.Player
{
    public class ViewModelUpdater
    {
        public GameObject viewModel;
        public PlayerControllerB controller;
        /// <summary>The model's head position relative to its root at build time.</summary>
        private readonly Vector3 headOffset;

        public ViewModelUpdater(GameObject viewModel, PlayerControllerB controller)
        {
            this.viewModel = viewModel;
            this.controller = controller;
            if (viewModel == null) return;
            Animator anim = viewModel.GetComponentInChildren<Animator>(true);
            Transform head = anim != null ? anim.GetBoneTransform(HumanBodyBones.Head) : null;
            if (head != null)
                headOffset = viewModel.transform.InverseTransformPoint(head.position);
        }

        /// <summary>Parents the view model to the gameplay camera with its head at the camera.</summary>
        public void Update()
        {
            if (viewModel == null || controller == null || controller.gameplayCamera == null) return;
            Transform cam = controller.gameplayCamera.transform;
            if (viewModel.transform.parent != cam)
                viewModel.transform.SetParent(cam, false);
            viewModel.transform.localRotation = Quaternion.identity;
            viewModel.transform.localPosition = -headOffset;
        }
    }
}
