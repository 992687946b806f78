// Stand-in for the Unity engine's animation types. There are no clips: an animator tracks which
// state it is in, and finds its human bones through its Avatar, but never moves a bone.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum HumanBodyBones
    {
        Hips, LeftUpperLeg, RightUpperLeg, LeftLowerLeg, RightLowerLeg, LeftFoot, RightFoot, Spine, Chest, Neck, Head,
        LeftShoulder, RightShoulder, LeftUpperArm, RightUpperArm, LeftLowerArm, RightLowerArm, LeftHand, RightHand,
        LeftToes, RightToes, LeftEye, RightEye, Jaw,
        LeftThumbProximal, LeftThumbIntermediate, LeftThumbDistal, LeftIndexProximal, LeftIndexIntermediate, LeftIndexDistal,
        LeftMiddleProximal, LeftMiddleIntermediate, LeftMiddleDistal, LeftRingProximal, LeftRingIntermediate, LeftRingDistal,
        LeftLittleProximal, LeftLittleIntermediate, LeftLittleDistal,
        RightThumbProximal, RightThumbIntermediate, RightThumbDistal, RightIndexProximal, RightIndexIntermediate, RightIndexDistal,
        RightMiddleProximal, RightMiddleIntermediate, RightMiddleDistal, RightRingProximal, RightRingIntermediate, RightRingDistal,
        RightLittleProximal, RightLittleIntermediate, RightLittleDistal,
        UpperChest, LastBone
    }

    public enum AnimatorCullingMode { AlwaysAnimate, CullUpdateTransforms, CullCompletely }

    /// <summary>
    /// A human bone map: each bone is kept as its path under the animated object, so any copy of
    /// that object finds its own bones.
    /// </summary>
    public sealed class Avatar : Object
    {
        internal readonly Dictionary<HumanBodyBones, string> paths = new Dictionary<HumanBodyBones, string>();
        private readonly bool allFound;
        /// <summary>The stand-in's way to build an Avatar, for the base mod's stand-in.</summary>
        public Avatar(Transform root, IDictionary<HumanBodyBones, Transform> bones)
        {
            allFound = true;
            foreach (var bone in bones)
            {
                var names = new List<string>();
                Transform current = bone.Value;
                for (; current != null && current != root; current = current.parent) names.Insert(0, current.name);
                if (current == null) allFound = false;
                else paths.Add(bone.Key, string.Join("/", names));
            }
        }
        public bool isHuman { get { return paths.ContainsKey(HumanBodyBones.Hips) && paths.ContainsKey(HumanBodyBones.Head); } }
        public bool isValid { get { return allFound && paths.Count > 0; } }
    }

    public class RuntimeAnimatorController : Object
    {
        internal readonly int[] states;
        /// <summary>The stand-in's way to build a controller: full state paths, the first being the default.</summary>
        public RuntimeAnimatorController(string name, params string[] statePaths)
        {
            this.name = name;
            states = statePaths.Select(Animator.StringToHash).ToArray();
        }
    }

    public struct AnimatorStateInfo
    {
        public int fullPathHash { get; internal set; }
    }

    public sealed class Animator : Behaviour
    {
        public Avatar avatar;
        public RuntimeAnimatorController runtimeAnimatorController;
        public AnimatorCullingMode cullingMode;
        private int? current, pending;

        /// <summary>The Hips' height over the animated object, in units of the engine's default human (hips 1 unit high).</summary>
        public float humanScale
        {
            get
            {
                Transform hips = GetBoneTransform(HumanBodyBones.Hips);
                return hips == null ? 1f : transform.InverseTransformPoint(hips.position).y;
            }
        }
        public Transform GetBoneTransform(HumanBodyBones humanBoneId)
        {
            string path;
            return avatar != null && avatar.paths.TryGetValue(humanBoneId, out path) ? transform.Find(path) : null;
        }
        /// <summary>Back to the controller's default state.</summary>
        public void Rebind() { current = pending = null; }
        /// <summary>Enters the state that Play asked for.</summary>
        public void Update(float deltaTime) { if (pending != null) { current = pending; pending = null; } }
        public void Play(int stateNameHash, int layer, float normalizedTime) { if (HasState(layer, stateNameHash)) pending = stateNameHash; }
        public bool HasState(int layerIndex, int stateID)
        {
            return layerIndex == 0 && runtimeAnimatorController != null && Array.IndexOf(runtimeAnimatorController.states, stateID) >= 0;
        }
        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex)
        {
            int state = current ?? (runtimeAnimatorController != null && runtimeAnimatorController.states.Length > 0 ? runtimeAnimatorController.states[0] : 0);
            return new AnimatorStateInfo { fullPathHash = state };
        }
        /// <summary>The CRC-32 of the name's UTF-8 bytes.</summary>
        public static int StringToHash(string name)
        {
            uint crc = 0xFFFFFFFF;
            foreach (byte b in System.Text.Encoding.UTF8.GetBytes(name))
            {
                crc ^= b;
                for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320 : crc >> 1;
            }
            return unchecked((int)~crc);
        }
    }
}
