// Stand-in for the maker's interaction-animation companion mod: validates and records clip playbacks per player (no animation is evaluated).
using System.Collections.Generic;
using BepInEx;
using GameNetcodeStuff;
using UnityEngine;
using ZENRIRIXInteractions.InteractionAnimationApi;

namespace ZENRIRIXInteractions
{
    /// <summary>The API reports initialized once this plug-in has woken.</summary>
    [BepInPlugin("com.zenririx.interactions", "ZENRIRIX Interactions", "1.0.0")]
    public class InteractionsPlugin : BaseUnityPlugin
    {
        private void Awake() => LCInteractionAnimationAPI.SetInitialized(true);

        private void OnDestroy() => LCInteractionAnimationAPI.SetInitialized(false);
    }
}

namespace ZENRIRIXInteractions.InteractionAnimationApi
{
    public enum InteractionBodyMask
    {
        FullBody,
        UpperBodyAndFirstPersonArms,
        RightArmOnly
    }

    /// <summary>Ordered from lowest to highest.</summary>
    public enum InteractionAnimationPriority
    {
        Ambient = 0,
        Gesture = 1,
        AbilityAction = 2,
    }

    public enum InteractionAnimationConflictPolicy
    {
        /// <summary>Refused while any clip plays for the player.</summary>
        RejectIfBusy,
        /// <summary>Replaces a playing clip of equal or lower priority; refused by a higher one.</summary>
        PreemptByPriority
    }

    public class PlayClipOptions
    {
        public AnimationClip Clip { get; set; }
        public InteractionBodyMask Mask { get; set; } = InteractionBodyMask.UpperBodyAndFirstPersonArms;
        public string[] CustomBonePaths { get; set; }
        public bool Loop { get; set; }
        /// <summary>0 or less: the clip's length (endless when looping).</summary>
        public float DurationSeconds { get; set; }
        public float FadeInSeconds { get; set; }
        public float FadeOutSeconds { get; set; }
        public bool[] LayerAdditive { get; set; }
        public bool DampenAnimationRigging { get; set; }
        public InteractionAnimationPriority Priority { get; set; } = InteractionAnimationPriority.Gesture;
        public InteractionAnimationConflictPolicy ConflictPolicy { get; set; } = InteractionAnimationConflictPolicy.RejectIfBusy;
    }

    public class InteractionPlayback
    {
        public PlayerControllerB Player;
        public AnimationClip Clip;
        public InteractionBodyMask Mask;
        public Transform[] Bones;
        public InteractionAnimationPriority Priority;
        public bool Loop;
        public bool Additive;
        public float StartTime;
        public float DurationSeconds;
        /// <summary>Time the playback ends (earlier when preempted).</summary>
        public float EndTime;

        public bool IsPlaying => Time.time < EndTime;
    }

    public static class LCInteractionAnimationAPI
    {
        private const string BodyRigRoot = "ScavengerModel/metarig";
        private static readonly Dictionary<PlayerControllerB, InteractionPlayback> Playbacks =
            new Dictionary<PlayerControllerB, InteractionPlayback>();

        public static bool IsInitialized { get; private set; }

        internal static void SetInitialized(bool value)
        {
            IsInitialized = value;
            if (!value)
                Playbacks.Clear();
        }

        public static bool TryPlayClip(PlayerControllerB player, PlayClipOptions options,
            out InteractionPlayback playback, out string failureReason)
        {
            playback = null;
            failureReason = null;

            if (!IsInitialized) { failureReason = "interaction API not initialized"; return false; }
            if (player == null) { failureReason = "player is null"; return false; }
            if (player.isPlayerDead) { failureReason = "player is dead"; return false; }
            if (options == null) { failureReason = "options are null"; return false; }
            if (options.Clip == null) { failureReason = "clip is null"; return false; }

            var bones = new List<Transform>();
            if (options.CustomBonePaths != null && options.CustomBonePaths.Length > 0)
            {
                var rig = player.transform.Find(BodyRigRoot);
                foreach (var path in options.CustomBonePaths)
                {
                    if (string.IsNullOrEmpty(path))
                        continue;
                    // Paths are taken from the player root, or else from the body rig root.
                    var bone = player.transform.Find(path);
                    if (bone == null && rig != null)
                        bone = rig.Find(path);
                    if (bone != null)
                        bones.Add(bone);
                }
                if (bones.Count == 0) { failureReason = "none of the custom bone paths resolve"; return false; }
            }

            float now = Time.time;
            if (Playbacks.TryGetValue(player, out var current) && current.IsPlaying)
            {
                if (options.ConflictPolicy != InteractionAnimationConflictPolicy.PreemptByPriority)
                {
                    failureReason = $"busy with '{current.Clip?.name}' ({current.Priority})";
                    return false;
                }
                if (current.Priority > options.Priority)
                {
                    failureReason = $"'{current.Clip?.name}' has higher priority ({current.Priority} > {options.Priority})";
                    return false;
                }
                current.EndTime = now;
            }

            float duration = options.DurationSeconds > 0f ? options.DurationSeconds : options.Clip.length;
            bool endless = options.Loop && options.DurationSeconds <= 0f;
            playback = new InteractionPlayback
            {
                Player = player,
                Clip = options.Clip,
                Mask = options.Mask,
                Bones = bones.ToArray(),
                Priority = options.Priority,
                Loop = options.Loop,
                Additive = options.LayerAdditive != null && options.LayerAdditive.Length > 0 && options.LayerAdditive[0],
                StartTime = now,
                DurationSeconds = duration,
                EndTime = endless ? float.PositiveInfinity : now + duration
            };
            Playbacks[player] = playback;
            return true;
        }
    }
}
