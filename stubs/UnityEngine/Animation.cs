// Stand-in for Unity's humanoid animation: HumanBodyBones and HumanTrait in Unity's order, the
// avatar description types, AvatarBuilder.BuildHumanAvatar and Animator.GetBoneTransform.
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

    public static class HumanTrait
    {
        public static int BoneCount => (int)HumanBodyBones.LastBone;
        // The enum's names, but fingers spelled "Left Thumb Proximal".
        public static string[] BoneName => (string[])names.Clone();
        static readonly string[] names = Enumerable.Range(0, BoneCount).Select(i => i < 24 || i > 53 ? ((HumanBodyBones)i).ToString()
            : (i < 39 ? "Left " : "Right ") + new[] { "Thumb", "Index", "Middle", "Ring", "Little" }[(i - 24) % 15 / 3] + " " + new[] { "Proximal", "Intermediate", "Distal" }[(i - 24) % 3]).ToArray();
        // Hips, Spine, Head and both sides' UpperLeg, LowerLeg, Foot, UpperArm, LowerArm, Hand.
        internal static readonly int[] Required = { 0, 7, 10, 1, 2, 3, 4, 5, 6, 13, 14, 15, 16, 17, 18 };
    }

    public struct HumanLimit
    {
        public bool useDefaultValues;
    }

    public struct HumanBone
    {
        public string boneName, humanName;
        public HumanLimit limit;
    }

    public struct SkeletonBone
    {
        public string name;
        public Vector3 position, scale;
        public Quaternion rotation;
    }

    public struct HumanDescription
    {
        public HumanBone[] human;
        public SkeletonBone[] skeleton;
        public float upperArmTwist, lowerArmTwist, upperLegTwist, lowerLegTwist, armStretch, legStretch, feetSpacing;
        public bool hasTranslationDoF;
    }

    public class Avatar : Object
    {
        internal readonly Dictionary<int, string> bones = new Dictionary<int, string>();
        internal Avatar() { }
        public bool isValid { get; internal set; }
        public bool isHuman { get; internal set; }
    }

    public static class AvatarBuilder
    {
        // Maps each human name to the transform named boneName under go; human only when every required bone is found.
        public static Avatar BuildHumanAvatar(GameObject go, HumanDescription humanDescription)
        {
            // The skeleton poses and the twist, stretch, spacing and translation settings are
            // ignored here; Unity uses the skeleton array for the avatar's rest pose.
            Avatar avatar = new Avatar();
            string[] names = HumanTrait.BoneName;
            foreach (HumanBone hb in humanDescription.human ?? new HumanBone[0])
            {
                int i = Array.IndexOf(names, hb.humanName);
                if (i >= 0 && Animator.Find(go.transform, hb.boneName) != null) avatar.bones[i] = hb.boneName;
                else Debug.LogWarning("AvatarBuilder '" + go.name + "': human bone '" + hb.humanName + "' (" + hb.boneName + ") not found.");
            }
            string missing = HumanTrait.Required.Where(i => !avatar.bones.ContainsKey(i)).Select(i => names[i]).FirstOrDefault();
            if (missing != null) Debug.LogError("AvatarBuilder '" + go.name + "': Required human bone '" + missing + "' not found");
            avatar.isValid = avatar.isHuman = missing == null;
            return avatar;
        }
    }

    public enum AnimatorCullingMode { AlwaysAnimate, CullUpdateTransforms, CullCompletely }

    public class Animator : Behaviour
    {
        public Avatar avatar { get; set; }
        public bool isHuman => avatar != null && avatar.isHuman;
        public bool applyRootMotion { get; set; }
        public AnimatorCullingMode cullingMode { get; set; }

        // Finds the mapped bone by name under this object, so it works on an Instantiate copy.
        public Transform GetBoneTransform(HumanBodyBones humanBoneId) => isHuman && avatar.bones.TryGetValue((int)humanBoneId, out string n) ? Find(transform, n) : null;

        // Depth first, the root included.
        internal static Transform Find(Transform t, string name)
        {
            if (t.name == name) return t;
            foreach (Transform c in t.children) { Transform found = Find(c, name); if (found != null) return found; }
            return null;
        }
    }
}
