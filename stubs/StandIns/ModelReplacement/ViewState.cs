// Stand-in for ModelReplacementAPI's view state: which view a player's body is seen in on this peer.
using GameNetcodeStuff;
using UnityEngine;

namespace ModelReplacement
{
    public enum ViewState { None, ThirdPerson, FirstPerson }

    public class ViewStateManager
    {
        /// <summary>Layer for ragdoll (dead body) models.</summary>
        public static int ragdollLayer = 20;
        /// <summary>Layer the local player's own body uses in first person (hidden from its camera).</summary>
        private const int LocalFirstPersonLayer = 23;

        private readonly PlayerControllerB controller;

        public ViewStateManager(PlayerControllerB controller)
        {
            this.controller = controller;
        }

        /// <summary>None for a dead or uncontrolled player; FirstPerson for the local player while
        /// the active camera is its gameplay camera (or there is none); ThirdPerson otherwise.</summary>
        public ViewState GetViewState()
        {
            if (controller == null || controller.isPlayerDead || !controller.isPlayerControlled)
                return ViewState.None;
            GameNetworkManager net = GameNetworkManager.Instance;
            if (net == null || net.localPlayerController != controller)
                return ViewState.ThirdPerson;
            StartOfRound round = StartOfRound.Instance;
            Camera active = round != null ? round.activeCamera : null;
            if (active == null || active == controller.gameplayCamera)
                return ViewState.FirstPerson;
            return ViewState.ThirdPerson;
        }

        public int VisibleLayer => GetViewState() == ViewState.FirstPerson ? LocalFirstPersonLayer : 0;
    }
}
