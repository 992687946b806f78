// Stand-in for the base character mod: its plug-in, so the add-on finds it by GUID (and refuses
// it, as any build but the one it was made for), and GetPrefabFlat, which here builds reference
// model 0 itself instead of loading it from the game's asset bundles.
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using UnityEngine;

namespace UmamusumeSemiBots
{
    /// <summary>
    /// Builds reference model 0 entirely in code and throws for any other index: Bone names each
    /// new child after its human bone and records it in a map, and Avatar turns that map into paths
    /// under the root, so the bone names serve as the lookup paths. The controller lists four state
    /// paths, the first being the default. Skin gives every bone a four-vertex tetrahedron weighted
    /// to it alone and spreads bones over the submeshes in order, bone times material count over
    /// bone count; Face and Hair take the unlit shader. Smol repeats this with three bones and one
    /// material.
    /// </summary>
    [BepInPlugin("UmamusumeSemiBots", "UmamusumeSemibots", "2.1.0")]
    public sealed class SemiBotsPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Reference model 0: a human rig facing +Z (its left on -X) under Armature, a skinned Body
        /// with five materials, and a small form Smol with its own rig, mesh and eye anchor.
        /// </summary>
        public static GameObject GetPrefabFlat(int index)
        {
            if (index != 0) throw new ArgumentOutOfRangeException("index", "The stand-in holds reference model 0 only.");
            var root = new GameObject("SemiBot");
            var bones = new Dictionary<HumanBodyBones, Transform>();
            Transform hips = Bone(bones, HumanBodyBones.Hips, Part("Armature", root.transform).transform, 0f, 0.95f, 0f);
            Transform chest = Bone(bones, HumanBodyBones.Chest, Bone(bones, HumanBodyBones.Spine, hips, 0f, 0.1f, 0f), 0f, 0.15f, 0f);
            Transform head = Bone(bones, HumanBodyBones.Head, Bone(bones, HumanBodyBones.Neck, chest, 0f, 0.2f, 0f), 0f, 0.1f, 0f);
            Bone(bones, HumanBodyBones.LeftEye, head, -0.03f, 0.08f, 0.08f);
            Bone(bones, HumanBodyBones.RightEye, head, 0.03f, 0.08f, 0.08f);
            foreach (float side in new[] { -1f, 1f })
            {
                string prefix = side < 0f ? "Left" : "Right";
                Func<string, HumanBodyBones> human = part => (HumanBodyBones)Enum.Parse(typeof(HumanBodyBones), prefix + part);
                Transform shoulder = Bone(bones, human("Shoulder"), chest, side * 0.05f, 0.15f, 0f);
                Bone(bones, human("Hand"), Bone(bones, human("LowerArm"), Bone(bones, human("UpperArm"), shoulder, side * 0.1f, 0f, 0f), side * 0.25f, 0f, 0f), side * 0.22f, 0f, 0f);
                Transform foot = Bone(bones, human("Foot"), Bone(bones, human("LowerLeg"), Bone(bones, human("UpperLeg"), hips, side * 0.1f, -0.05f, 0f), 0f, -0.4f, 0f), 0f, -0.42f, 0f);
                Bone(bones, human("Toes"), foot, 0f, -0.05f, 0.12f);
            }
            var animator = root.AddComponent<Animator>();
            animator.avatar = new Avatar(root.transform, bones);
            animator.runtimeAnimatorController = new RuntimeAnimatorController("SemiBot", "Base Layer.Stand", "Base Layer.SpecialIdle", "Base Layer.Crouch", "Base Layer.Stand to Crouch");
            animator.cullingMode = AnimatorCullingMode.CullUpdateTransforms;
            Shader standard = Shader.Find("Standard"), unlit = Shader.Find("Unlit/Texture");
            var surfaces = new[] { "Body", "Skin", "Face", "Eyes", "Hair" }.Select((name, i) => new Material(i == 2 || i == 4 ? unlit : standard) { name = name }).ToArray();
            Skin(Part("Body", root.transform), bones.Values.ToArray(), hips, 0.04f, surfaces);

            var small = Part("Smol", root.transform);
            var smallBones = new Dictionary<HumanBodyBones, Transform>();
            Transform smallHips = Bone(smallBones, HumanBodyBones.Hips, small.transform, 0f, 0.25f, 0f);
            Bone(smallBones, HumanBodyBones.Head, Bone(smallBones, HumanBodyBones.Spine, smallHips, 0f, 0.1f, 0f), 0f, 0.12f, 0f);
            small.AddComponent<Animator>().avatar = new Avatar(small.transform, smallBones);
            Skin(Part("SmolBody", small.transform), smallBones.Values.ToArray(), smallHips, 0.1f, new[] { new Material(standard) { name = "Smol" } });
            Part("SmolEyePosition", small.transform).transform.localPosition = new Vector3(0f, 0.5f, 0.1f);
            return root;
        }
        private static GameObject Part(string name, Transform parent)
        {
            var part = new GameObject(name);
            part.transform.SetParent(parent, false);
            return part;
        }
        private static Transform Bone(Dictionary<HumanBodyBones, Transform> bones, HumanBodyBones bone, Transform parent, float x, float y, float z)
        {
            Transform transform = Part(bone.ToString(), parent).transform;
            transform.localPosition = new Vector3(x, y, z);
            bones.Add(bone, transform);
            return transform;
        }
        /// <summary>A small tetrahedron at each bone, weighted to it alone, one submesh per material.</summary>
        private static void Skin(GameObject part, Transform[] bones, Transform rootBone, float size, Material[] materials)
        {
            var corners = new[] { new Vector3(1f, 1f, 1f), new Vector3(1f, -1f, -1f), new Vector3(-1f, 1f, -1f), new Vector3(-1f, -1f, 1f) };
            var faces = new[] { 0, 1, 2, 0, 3, 1, 0, 2, 3, 1, 3, 2 };
            var mesh = new Mesh { name = part.name, subMeshCount = materials.Length };
            var triangles = materials.Select(m => new List<int>()).ToArray();
            mesh.vertices = bones.SelectMany(b => corners.Select(c => part.transform.InverseTransformPoint(b.position) + c * size)).ToArray();
            mesh.normals = bones.SelectMany(b => corners.Select(c => c.normalized)).ToArray();
            mesh.uv = new Vector2[bones.Length * 4];
            mesh.boneWeights = Enumerable.Range(0, bones.Length * 4).Select(v => new BoneWeight { boneIndex0 = v / 4, weight0 = 1f }).ToArray();
            mesh.bindposes = bones.Select(b => b.worldToLocalMatrix * part.transform.localToWorldMatrix).ToArray();
            for (int bone = 0; bone < bones.Length; bone++) triangles[bone * materials.Length / bones.Length].AddRange(faces.Select(f => bone * 4 + f));
            for (int i = 0; i < materials.Length; i++) mesh.SetTriangles(triangles[i].ToArray(), i);
            mesh.RecalculateBounds();
            var renderer = part.AddComponent<SkinnedMeshRenderer>();
            renderer.sharedMesh = mesh;
            renderer.sharedMaterials = materials;
            renderer.bones = bones;
            renderer.rootBone = rootBone;
            renderer.localBounds = new Bounds(rootBone.InverseTransformPoint(part.transform.TransformPoint(mesh.bounds.center)), mesh.bounds.size);
        }
    }
}
