// Stand-in for the Unity engine's meshes, renderers, shaders and materials. Nothing is drawn:
// meshes keep their data, skinned renderers bake their skin, materials keep their properties.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum IndexFormat { UInt16, UInt32 }
    public enum RenderQueue { AlphaTest = 2450 }
}

namespace UnityEngine
{
    public enum SkinQuality { Auto = 0, Bone1 = 1, Bone2 = 2, Bone4 = 4 }

    public sealed class Mesh : Object
    {
        private Vector3[] positions = new Vector3[0], normalVectors = new Vector3[0];
        private Vector2[] coordinates = new Vector2[0];
        private BoneWeight[] weights = new BoneWeight[0];
        private Matrix4x4[] poses = new Matrix4x4[0];
        private int[][] submeshes = { new int[0] };
        private readonly List<string> shapes = new List<string>();
        public IndexFormat indexFormat;
        public Bounds bounds { get; private set; }

        public Vector3[] vertices { get { return (Vector3[])positions.Clone(); } set { positions = (Vector3[])value.Clone(); } }
        public Vector3[] normals { get { return (Vector3[])normalVectors.Clone(); } set { normalVectors = (Vector3[])value.Clone(); } }
        public Vector2[] uv { get { return (Vector2[])coordinates.Clone(); } set { coordinates = (Vector2[])value.Clone(); } }
        public BoneWeight[] boneWeights { get { return (BoneWeight[])weights.Clone(); } set { weights = (BoneWeight[])value.Clone(); } }
        public Matrix4x4[] bindposes { get { return (Matrix4x4[])poses.Clone(); } set { poses = (Matrix4x4[])value.Clone(); } }
        public int subMeshCount
        {
            get { return submeshes.Length; }
            set { Array.Resize(ref submeshes, value); for (int i = 0; i < value; i++) if (submeshes[i] == null) submeshes[i] = new int[0]; }
        }
        public void SetTriangles(int[] triangles, int submesh)
        {
            // Unlike Unity, whose SetTriangles recalculates the mesh bounds by default, this stub
            // leaves bounds as they were until RecalculateBounds is called.
            if (submesh < 0 || submesh >= submeshes.Length) throw new IndexOutOfRangeException("Submesh index is out of range.");
            if (triangles.Length % 3 != 0 || triangles.Any(i => i < 0 || i >= positions.Length)) throw new ArgumentException("Triangles are not whole or index missing vertices.");
            submeshes[submesh] = (int[])triangles.Clone();
        }
        public int[] GetTriangles(int submesh) { return (int[])submeshes[submesh].Clone(); }
        public void AddBlendShapeFrame(string shapeName, float frameWeight, Vector3[] deltaVertices, Vector3[] deltaNormals, Vector3[] deltaTangents)
        {
            // Only the name is kept here: the frame weight and all deltas are dropped, so no later
            // bake shows the shape, and a second frame for an existing name throws, where Unity
            // adds it as another frame of that shape.
            if (deltaVertices.Length != positions.Length) throw new ArgumentException("Blend shape deltas must match the vertex count.");
            if (shapes.Contains(shapeName)) throw new ArgumentException("Blend shape already exists: " + shapeName);
            shapes.Add(shapeName);
        }
        public void RecalculateBounds()
        {
            var result = new Bounds(positions.Length > 0 ? positions[0] : Vector3.zero, Vector3.zero);
            foreach (Vector3 position in positions) result.Encapsulate(position);
            bounds = result;
        }

        /// <summary>The skinned copy: each vertex through its four bones' matrices into the renderer's space.</summary>
        internal void Skin(Mesh target, Matrix4x4[] skin)
        {
            var skinned = new Vector3[positions.Length];
            var turned = new Vector3[normalVectors.Length];
            for (int i = 0; i < positions.Length; i++)
            {
                BoneWeight w = weights[i];
                // Every vertex blends all four weights whatever quality is set to, while Unity's
                // SkinnedMeshRenderer.quality caps how many bones count per vertex.
                Matrix4x4 m = Matrix4x4.Blend(Matrix4x4.Blend(Matrix4x4.Blend(Matrix4x4.Blend(default(Matrix4x4), skin[w.boneIndex0], w.weight0),
                    skin[w.boneIndex1], w.weight1), skin[w.boneIndex2], w.weight2), skin[w.boneIndex3], w.weight3);
                skinned[i] = m.MultiplyPoint3x4(positions[i]);
                if (i < turned.Length) turned[i] = m.MultiplyVector(normalVectors[i]).normalized;
            }
            target.positions = skinned; target.normalVectors = turned; target.coordinates = (Vector2[])coordinates.Clone();
            target.submeshes = submeshes.Select(s => (int[])s.Clone()).ToArray();
            target.RecalculateBounds();
        }
    }

    public class Renderer : Component
    {
        private Material[] materials = new Material[0];
        public bool enabled = true;
        public Material[] sharedMaterials { get { return (Material[])materials.Clone(); } set { materials = (Material[])value.Clone(); } }
    }

    public sealed class MeshRenderer : Renderer { }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh;
    }

    public sealed class SkinnedMeshRenderer : Renderer
    {
        private Transform[] boneList = new Transform[0];
        public Mesh sharedMesh;
        public Transform rootBone;
        public SkinQuality quality;
        public Bounds localBounds;
        public Transform[] bones { get { return (Transform[])boneList.Clone(); } set { boneList = (Transform[])value.Clone(); } }

        /// <summary>Skins the shared mesh in the bones' current pose into mesh, in this renderer's local space.</summary>
        public void BakeMesh(Mesh mesh)
        {
            Matrix4x4[] poses = sharedMesh.bindposes;
            Matrix4x4 toLocal = transform.worldToLocalMatrix;
            var skin = new Matrix4x4[boneList.Length];
            for (int i = 0; i < skin.Length; i++) skin[i] = toLocal * boneList[i].localToWorldMatrix * poses[i];
            sharedMesh.Skin(mesh, skin);
        }
    }

    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, Shader> builtIn = new Dictionary<string, Shader>
        {
            { "Standard", new Shader("Standard", "_Color _MainTex _Cutoff _Glossiness _GlossMapScale _SmoothnessTextureChannel _Metallic _MetallicGlossMap _SpecularHighlights _GlossyReflections _BumpScale _BumpMap _Parallax _ParallaxMap _OcclusionStrength _OcclusionMap _EmissionColor _EmissionMap _DetailMask _DetailAlbedoMap _DetailNormalMapScale _DetailNormalMap _UVSec _Mode _SrcBlend _DstBlend _ZWrite") },
            { "Unlit/Texture", new Shader("Unlit/Texture", "_MainTex") },
        };
        internal readonly HashSet<string> properties;
        private Shader(string name, string propertyNames) { this.name = name; properties = new HashSet<string>(propertyNames.Split(' ')); }
        /// <summary>The built-in shader of that name, or null.</summary>
        public static Shader Find(string name) { Shader shader; return builtIn.TryGetValue(name, out shader) ? shader : null; }
    }

    public class Material : Object
    {
        private readonly Dictionary<string, object> values;
        private readonly HashSet<string> keywords;
        public Shader shader;
        public int renderQueue = 2000;

        public Material(Shader shader) { this.shader = shader; values = new Dictionary<string, object>(); keywords = new HashSet<string>(); }
        public Material(Material source)
        {
            name = source.name; shader = source.shader; renderQueue = source.renderQueue;
            values = new Dictionary<string, object>(source.values); keywords = new HashSet<string>(source.keywords);
        }
        public Texture mainTexture { get { object t; return values.TryGetValue("_MainTex", out t) ? (Texture)t : null; } set { values["_MainTex"] = value; } }
        public bool HasProperty(string name) { return shader != null && shader.properties.Contains(name); }
        public void SetColor(string name, Color value) { values[name] = value; }
        public void SetFloat(string name, float value) { values[name] = value; }
        public void SetInt(string name, int value) { values[name] = (float)value; }
        public void SetTexture(string name, Texture value) { values[name] = value; }
        public void EnableKeyword(string keyword) { keywords.Add(keyword); }
        public void DisableKeyword(string keyword) { keywords.Remove(keyword); }
    }
}
