// Stand-in for TooManyEmotes' per-player emote controller: a custom emote curls the player's rig fingers while it plays.
using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using UnityEngine;

namespace TooManyEmotes
{
    public class EmoteControllerPlayer : MonoBehaviour
    {
        public static Dictionary<PlayerControllerB, EmoteControllerPlayer> allPlayerEmoteControllers =
            new Dictionary<PlayerControllerB, EmoteControllerPlayer>();

        /// <summary>Proximal finger bones the stand-in emote curls; the ".001" intermediates are left alone.</summary>
        private static readonly string[] CurledBoneNames =
        {
            "finger2.L", "finger3.L", "finger4.L", "finger5.L",
            "finger2.R", "finger3.R", "finger4.R", "finger5.R",
        };
        private const float CurlDegrees = 40f;

        public PlayerControllerB playerController;
        /// <summary>The custom emote playing, or null.</summary>
        public string performingEmoteName;

        private Transform[] curledBones;
        private Quaternion[] restRotations;

        /// <summary>Returns the player's controller, adding one when it has none.</summary>
        public static EmoteControllerPlayer EnsureForPlayer(PlayerControllerB player)
        {
            if (player == null) return null;
            if (allPlayerEmoteControllers.TryGetValue(player, out EmoteControllerPlayer existing) && existing != null)
                return existing;
            EmoteControllerPlayer found = player.GetComponent<EmoteControllerPlayer>();
            return found != null ? found : player.gameObject.AddComponent<EmoteControllerPlayer>();
        }

        private void Awake()
        {
            playerController = GetComponent<PlayerControllerB>();
            if (playerController != null) allPlayerEmoteControllers[playerController] = this;
        }

        private void OnDestroy()
        {
            if (playerController != null
                && allPlayerEmoteControllers.TryGetValue(playerController, out EmoteControllerPlayer mapped)
                && ReferenceEquals(mapped, this))
                allPlayerEmoteControllers.Remove(playerController);
        }

        public bool IsPerformingCustomEmote() => performingEmoteName != null;

        /// <summary>
        /// PerformEmote in this stub only stores the name and bends eight finger bones of the
        /// player's rig by a fixed 40 degrees each frame, unlike TooManyEmotes, which plays the
        /// emote's animation on the player.
        /// </summary>
        public void PerformEmote(string emoteName)
        {
            if (playerController == null || emoteName == null) return;
            if (performingEmoteName == null) CaptureRest();
            performingEmoteName = emoteName;
            playerController.performingEmote = true;
        }

        public void StopPerformingEmote()
        {
            if (performingEmoteName == null) return;
            performingEmoteName = null;
            for (int i = 0; curledBones != null && i < curledBones.Length; i++)
                if (curledBones[i] != null) curledBones[i].localRotation = restRotations[i];
            if (playerController != null) playerController.performingEmote = false;
        }

        private void Update()
        {
            if (performingEmoteName == null || playerController == null) return;
            Quaternion curl = Quaternion.AngleAxis(CurlDegrees, Vector3.right);
            for (int i = 0; i < curledBones.Length; i++)
                if (curledBones[i] != null) curledBones[i].localRotation = restRotations[i] * curl;
            playerController.performingEmote = true;
        }

        private void CaptureRest()
        {
            Transform rig = playerController.transform.Find("ScavengerModel/metarig");
            curledBones = new Transform[CurledBoneNames.Length];
            restRotations = new Quaternion[CurledBoneNames.Length];
            for (int i = 0; i < CurledBoneNames.Length; i++)
            {
                curledBones[i] = rig != null ? FindDeep(rig, CurledBoneNames[i]) : null;
                restRotations[i] = curledBones[i] != null ? curledBones[i].localRotation : Quaternion.identity;
            }
        }

        private static Transform FindDeep(Transform root, string name) =>
            root.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == name);
    }
}
