// Stand-in for UnityEngine's Animator (human bone map only), animation/audio clips and AudioSource: plain state, nothing animates or sounds.
namespace UnityEngine
{
    public enum HumanBodyBones
    {
        Hips = 0,
        LeftUpperLeg = 1,
        RightUpperLeg = 2,
        LeftLowerLeg = 3,
        RightLowerLeg = 4,
        LeftFoot = 5,
        RightFoot = 6,
        Spine = 7,
        Chest = 8,
        Neck = 9,
        Head = 10,
        LeftShoulder = 11,
        RightShoulder = 12,
        LeftUpperArm = 13,
        RightUpperArm = 14,
        LeftLowerArm = 15,
        RightLowerArm = 16,
        LeftHand = 17,
        RightHand = 18,
        LeftToes = 19,
        RightToes = 20,
        LeftEye = 21,
        RightEye = 22,
        Jaw = 23,
        LeftThumbProximal = 24,
        LeftThumbIntermediate = 25,
        LeftThumbDistal = 26,
        LeftIndexProximal = 27,
        LeftIndexIntermediate = 28,
        LeftIndexDistal = 29,
        LeftMiddleProximal = 30,
        LeftMiddleIntermediate = 31,
        LeftMiddleDistal = 32,
        LeftRingProximal = 33,
        LeftRingIntermediate = 34,
        LeftRingDistal = 35,
        LeftLittleProximal = 36,
        LeftLittleIntermediate = 37,
        LeftLittleDistal = 38,
        RightThumbProximal = 39,
        RightThumbIntermediate = 40,
        RightThumbDistal = 41,
        RightIndexProximal = 42,
        RightIndexIntermediate = 43,
        RightIndexDistal = 44,
        RightMiddleProximal = 45,
        RightMiddleIntermediate = 46,
        RightMiddleDistal = 47,
        RightRingProximal = 48,
        RightRingIntermediate = 49,
        RightRingDistal = 50,
        RightLittleProximal = 51,
        RightLittleIntermediate = 52,
        RightLittleDistal = 53,
        UpperChest = 54,
        LastBone = 55,
    }

    public class Animator : Behaviour
    {
        // Indexed by (int)HumanBodyBones; an array so Instantiate remaps it to the clone's bones.
        private Transform[] _humanBones = new Transform[(int)HumanBodyBones.LastBone];

        /// <summary>
        /// isHuman can be set directly in this stub, and SetHumanBone turns it on; in Unity it is
        /// read-only and follows the Animator's Avatar.
        /// </summary>
        public bool isHuman { get; set; }

        /// <summary>
        /// SetHumanBone has no counterpart in Unity, whose Animator takes its bone map from its
        /// Avatar; here the bundle loader's human= key fills the map one bone at a time, and
        /// mapping null to a bone never turns isHuman off.
        /// </summary>
        public void SetHumanBone(HumanBodyBones bone, Transform t)
        {
            _humanBones[(int)bone] = t;
            if (t != null) isHuman = true;
        }

        public Transform GetBoneTransform(HumanBodyBones humanBoneId)
        {
            int i = (int)humanBoneId;
            if (!isHuman || i < 0 || i >= _humanBones.Length) return null;
            var t = _humanBones[i];
            return t != null ? t : null;
        }
    }

    public class AnimationClip : Object
    {
        public float length { get; internal set; }
    }

    public sealed class AudioClip : Object
    {
        internal AudioClip()
        {
        }

        public float length { get; internal set; }
    }

    public enum AudioRolloffMode { Logarithmic = 0, Linear = 1 }

    public class AudioSource : Behaviour
    {
        private bool _playing;
        private float _playStartTime;

        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public bool loop { get; set; }
        /// <summary>
        /// playOnAwake is only stored: nothing here starts playback when the component wakes,
        /// unlike Unity, where a source with this set and a clip starts playing by itself.
        /// </summary>
        public bool playOnAwake { get; set; } = true;
        public float spatialBlend { get; set; }
        public AudioRolloffMode rolloffMode { get; set; } = AudioRolloffMode.Logarithmic;
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;

        // Stand-in record of the last PlayOneShot, for a host to print.
        public AudioClip lastOneShotClip { get; private set; }
        public float lastOneShotVolumeScale { get; private set; }
        public int oneShotCount { get; private set; }

        // Playing from Play() until Stop(), or until a non-looping clip's length (at the current pitch) has passed.
        public bool isPlaying
        {
            get
            {
                if (!_playing || clip == null) return false;
                if (loop) return true;
                return Time.time - _playStartTime < clip.length / Mathf.Max(0.01f, Mathf.Abs(pitch));
            }
        }

        public void Play()
        {
            _playing = true;
            _playStartTime = Time.time;
        }

        public void Stop() => _playing = false;

        public void PlayOneShot(AudioClip clip, float volumeScale = 1f)
        {
            if (clip == null) return;
            lastOneShotClip = clip;
            lastOneShotVolumeScale = volumeScale;
            oneShotCount++;
        }
    }
}
