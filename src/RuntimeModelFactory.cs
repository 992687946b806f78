/*
 * Builds a playable character template at runtime from two binary model files and some PNG
 * textures in one directory, grafting them onto a copy of an existing reference character so that
 * its Avatar, animator controller and small-form rig are reused. Create is the entry point: it
 * picks a shader from the reference's Body renderer, calls CreateTeto to rebuild the main skinned
 * mesh and CreatePear to replace the small-form mesh, renders portraits with an off-screen camera,
 * then checks the animated bone poses against the reference. The finished template lives under one
 * hidden storage object that survives scene loads and is destroyed if any step throws. Extra
 * checks and image dumps run only when the process command line carries a self-test flag, and the
 * alphaMasks cache is static state shared by every material built here.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;

namespace RepoTeto {
    internal static class RuntimeModelFactory {
        /// <summary>
        /// Reads a signed 32-bit count and rejects negative values or values above max, so every
        /// array and loop sized from file data is bounded before anything is allocated. For
        /// example, with max 1024 a stored value of 2000 throws InvalidDataException instead of
        /// allocating.
        /// </summary>
        private static int Count(BinaryReader reader, int max) {
            int n = reader.ReadInt32();
            if (n < 0 || n > max) throw new InvalidDataException("Invalid prepared asset count.");
            return n;
        }
        /// <summary>
        /// Strings are stored as a Count-checked length prefix of at most 4096 followed by that
        /// many UTF-8 bytes. A short read at the end of the stream throws rather than returning a
        /// truncated string.
        /// </summary>
        private static string Text(BinaryReader reader) {
            int n = Count(reader, 4096);
            byte[] bytes = reader.ReadBytes(n);
            if (bytes.Length != n) throw new EndOfStreamException();
            return Encoding.UTF8.GetString(bytes);
        }
        /// <summary>
        /// A vector is three consecutive floats in x, y, z order, read little-endian by
        /// BinaryReader.
        /// </summary>
        private static Vector3 Vec(BinaryReader reader) {
            return new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
        }
        /// <summary>
        /// The 2x2 size is only a placeholder, because LoadImage resizes the texture to the decoded
        /// image. Passing false keeps the pixels readable, which AlphaMask and MirrorPortrait need
        /// when they later call GetPixels32 on loaded textures. Clamp stops samples at UV borders
        /// from wrapping to the opposite edge.
        /// </summary>
        private static Texture2D Texture(string path) {
            var texture = new Texture2D(2, 2, TextureFormat.RGBA32, true);
            if (!ImageConversion.LoadImage(texture, File.ReadAllBytes(path), false)) throw new InvalidDataException("Cannot decode " + Path.GetFileName(path));
            texture.name = Path.GetFileNameWithoutExtension(path);
            texture.wrapMode = TextureWrapMode.Clamp;
            return texture;
        }
        /// <summary>
        /// Builds a fresh material from a bare shader. Each property is set only if the shader
        /// declares it, so the same routine works for the reference shader, Standard or
        /// Unlit/Texture. It is used only for the small-form mesh. Outline width depends on the
        /// shader name: 0.003 for the named chibi shader and 0.5 for any other shader that has the
        /// property.
        /// </summary>
        private static Material Surface(Shader shader, Texture2D texture, Color color, string name) {
            var material = new Material(shader);
            material.name = name;
            material.mainTexture = texture;
            if (material.HasProperty("_Color")) material.SetColor("_Color", color);
            if (material.HasProperty("_Glossiness")) material.SetFloat("_Glossiness", 0.12f);
            if (material.HasProperty("_Metallic")) material.SetFloat("_Metallic", 0f);
            if (material.HasProperty("_Cull")) material.SetInt("_Cull", 0);
            if (material.HasProperty("_ShadowTex")) material.SetTexture("_ShadowTex", texture);
            if (material.HasProperty("_MinBrightness")) material.SetFloat("_MinBrightness", 0.25f);
            if (material.HasProperty("_AmbientStrength")) material.SetFloat("_AmbientStrength", 0.35f);
            if (material.HasProperty("_ShadowStrength")) material.SetFloat("_ShadowStrength", 0.35f);
            if (material.HasProperty("_BrightnessClamp")) material.SetFloat("_BrightnessClamp", 1f);
            if (material.HasProperty("_RimStrength")) material.SetFloat("_RimStrength", 0f);
            if (material.HasProperty("_SpecularStrength")) material.SetFloat("_SpecularStrength", 0f);
            if (material.HasProperty("_MatcapStrength")) material.SetFloat("_MatcapStrength", 0f);
            if (material.HasProperty("_RflStrength")) material.SetFloat("_RflStrength", 0f);
            if (material.HasProperty("_OutlineWidth")) material.SetFloat("_OutlineWidth", shader.name == "Custom/Chibi Shader" ? 0.003f : 0.5f);
            // The mask is derived from the texture's alpha by the cached AlphaMask. When there is
            // no texture the mask property is left unchanged.
            if (material.HasProperty("_MaskTex") && texture != null) material.SetTexture("_MaskTex", AlphaMask(texture));
            // For Standard the glossiness is set again to zero, overriding the 0.12 set above, and
            // highlights, reflections and emission are turned off.
            if (shader.name == "Standard") {
                material.SetFloat("_Glossiness", 0f);
                material.SetFloat("_SpecularHighlights", 0f);
                material.SetFloat("_GlossyReflections", 0f);
                material.SetColor("_EmissionColor", Color.black);
                material.DisableKeyword("_EMISSION");
            }
            // Alpha below 0.25 is discarded. Where a _Mode property exists, as in Standard, mode 1
            // together with the _ALPHATEST_ON keyword selects cutout rendering, and the render
            // queue moves to AlphaTest so these surfaces draw after opaque geometry.
            if (material.HasProperty("_Cutoff")) {
                material.SetFloat("_Cutoff", 0.25f);
                if (material.HasProperty("_Mode")) { material.SetFloat("_Mode", 1f); material.EnableKeyword("_ALPHATEST_ON"); }
                material.renderQueue = (int)UnityEngine.Rendering.RenderQueue.AlphaTest;
            }
            return material;
        }
        /// <summary>
        /// Copies a reference material so its shader and all tuned values carry over, then swaps in
        /// only the texture, tint and alpha mask, turns emission off and zeroes the four highlight
        /// strengths. Unlike Surface, the AlphaTest queue is applied whether or not the shader has
        /// a cutoff. The name gets a fixed prefix ahead of the file's slot name.
        /// </summary>
        private static Material ReferenceSurface(Material template, Texture2D texture, Color color, string name) {
            var material = new Material(template);
            material.name = "Teto_" + name;
            material.mainTexture = texture;
            if (material.HasProperty("_Color")) material.SetColor("_Color", color);
            if (material.HasProperty("_ShadowTex")) material.SetTexture("_ShadowTex", texture);
            if (material.HasProperty("_MaskTex") && texture != null) material.SetTexture("_MaskTex", AlphaMask(texture));
            if (material.HasProperty("_EmissionColor")) material.SetColor("_EmissionColor", Color.black);
            if (material.HasProperty("_EmissionStrength")) material.SetFloat("_EmissionStrength", 0f);
            material.DisableKeyword("_EMISSION");
            foreach (string property in new[] { "_MatcapStrength", "_SpecularStrength", "_RflStrength", "_RimStrength" })
                if (material.HasProperty(property)) material.SetFloat(property, 0f);
            if (material.HasProperty("_Cutoff")) material.SetFloat("_Cutoff", 0.25f);
            material.renderQueue = (int)UnityEngine.Rendering.RenderQueue.AlphaTest;
            return material;
        }
        /// <summary>
        /// Keyed by source texture, so materials that share a texture also share one mask. Nothing
        /// in this class removes entries, so masks stay alive as long as this static dictionary.
        /// </summary>
        private static readonly Dictionary<Texture2D, Texture2D> alphaMasks = new Dictionary<Texture2D, Texture2D>();
        /// <summary>
        /// Each pixel becomes (255, source alpha, 0, 255): red is full, green carries the alpha and
        /// the mask itself is opaque. For example, (10, 20, 30, 128) becomes (255, 128, 0, 255).
        /// The source must be readable for GetPixels32.
        /// </summary>
        private static Texture2D AlphaMask(Texture2D source) {
            Texture2D result;
            if (alphaMasks.TryGetValue(source, out result)) return result;
            Color32[] pixels = source.GetPixels32();
            for (int i = 0; i < pixels.Length; i++) pixels[i] = new Color32(255, pixels[i].a, 0, 255);
            result = new Texture2D(source.width, source.height, TextureFormat.RGBA32, true);
            result.name = source.name + "_AlphaMask";
            result.wrapMode = source.wrapMode;
            result.SetPixels32(pixels);
            result.Apply();
            alphaMasks.Add(source, result);
            return result;
        }

        /// <summary>
        /// The reference must be an instantiable character with a humanoid Animator, a Body child
        /// and a Smol child. The returned assets hold the hidden storage object, the template
        /// prefab and the portrait textures; any failure destroys the storage and rethrows.
        /// </summary>
        public static RuntimeModelAssets Create(string directory, GameObject reference) {
            Transform referenceBody = reference.transform.Find("Body");
            SkinnedMeshRenderer referenceRenderer = referenceBody == null ? null : referenceBody.GetComponent<SkinnedMeshRenderer>();
            // The shader of the reference's first Body material is preferred so the new surfaces
            // match the game's lighting. Standard is the first fallback and Unlit/Texture the
            // last.
            Shader shader = referenceRenderer != null && referenceRenderer.sharedMaterials.Length > 0 ? referenceRenderer.sharedMaterials[0].shader : Shader.Find("Standard");
            if (shader == null) shader = Shader.Find("Unlit/Texture");
            if (shader == null) throw new InvalidOperationException("No supported texture shader in the game.");
            Debug.Log("[TetoAddon] Surface shader: " + shader.name);

            var result = new RuntimeModelAssets();
            // Storage is created before any model work and marked to survive scene loads. The
            // catch below destroys it, which also destroys the template once it has been parented
            // here.
            result.Storage = new GameObject("TetoAddon_Templates");
            UnityEngine.Object.DontDestroyOnLoad(result.Storage);
            try {
                // CreateTeto returns a root with its animator disabled. Parenting with
                // worldPositionStays false keeps the root's local zero position and rotation under
                // storage.
                GameObject root = CreateTeto(directory, shader, reference);
                root.transform.SetParent(result.Storage.transform, false);
                var animator = root.GetComponent<Animator>();
                // The controller is copied before CreatePear, whose self-test validation drives
                // the small rig with this root's controller.
                animator.runtimeAnimatorController = reference.GetComponent<Animator>().runtimeAnimatorController;
                CreatePear(directory, shader, reference, root);
                // Hiding the small form and freezing the animator makes the next portrait show
                // only the main body in its rest pose. The camera centres 0.12 above the head bone
                // with an orthographic half-height of 0.38.
                root.transform.Find("Smol").gameObject.SetActive(false);
                animator.enabled = false;
                result.Thumbnail = Portrait(root, root.transform.Find("Armature/Hips/Spine/Chest/Neck/Head").position + Vector3.up * 0.12f, 0.38f);
                File.WriteAllBytes(Path.Combine(directory, "preview-upperbody.png"), Portrait(root, new Vector3(0f, 1.3f, -0.05f), 0.48f).EncodeToPNG());
                // In self-test mode the reference is rendered with the same framing as
                // preview-upperbody.png, so the two images can be compared for lighting.
                if (Array.IndexOf(Environment.GetCommandLineArgs(), "--teto-self-test") >= 0) {
                    GameObject visualReference = UnityEngine.Object.Instantiate(reference);
                    visualReference.transform.position = Vector3.zero;
                    visualReference.GetComponent<Animator>().enabled = false;
                    visualReference.transform.Find("Smol").gameObject.SetActive(false);
                    File.WriteAllBytes(Path.Combine(directory, "test-reference-lighting.png"), Portrait(visualReference, new Vector3(0f, 1.3f, -0.05f), 0.48f).EncodeToPNG());
                    UnityEngine.Object.Destroy(visualReference);
                }
                // For the pear preview the main body is hidden and the small form is shown. The
                // framing is 0.58 of the larger of the baked height and width, but at least 0.2.
                // For example, a height of 0.6 and width of 0.4 give a half-height of 0.348.
                Transform peartoRoot = root.transform.Find("Smol");
                root.transform.Find("Body").gameObject.SetActive(false);
                peartoRoot.gameObject.SetActive(true);
                SkinnedMeshRenderer pear = peartoRoot.GetComponentInChildren<SkinnedMeshRenderer>(true);
                Bounds pearBounds = SkinnedWorldBounds(pear);
                float pearSize = Mathf.Max(Mathf.Max(pearBounds.size.y, pearBounds.size.x) * 0.58f, 0.2f);
                Texture2D pearThumbnail = Portrait(root, pearBounds.center, pearSize);
                // This writes the head portrait captured earlier, before CreateUiPortraits
                // replaces result.Thumbnail, so preview-teto.png always holds that earlier
                // framing.
                File.WriteAllBytes(Path.Combine(directory, "preview-teto.png"), result.Thumbnail.EncodeToPNG());
                File.WriteAllBytes(Path.Combine(directory, "preview-pearto.png"), pearThumbnail.EncodeToPNG());
                // Restores the template state: small form hidden but with the animator that
                // CreatePear disabled turned back on, and the main body visible again.
                peartoRoot.gameObject.SetActive(false);
                peartoRoot.GetComponent<Animator>().enabled = true;
                root.transform.Find("Body").gameObject.SetActive(true);
                CreateUiPortraits(directory, root, result);
                animator.enabled = true;
                // Storage is deactivated so the template stays invisible and inert. The validators
                // switch it on temporarily and off again in their finally blocks.
                result.Storage.SetActive(false);
                result.Prefab = root;
                // Throws if the rebuilt rig does not reproduce the reference's idle pose. The
                // catch then destroys storage, including the prefab.
                ValidateReferenceAnimation(root, reference, result.Storage);
                if (Array.IndexOf(Environment.GetCommandLineArgs(), "--teto-self-test") >= 0)
                    ValidateBodyPoses(root, reference, result.Storage, directory);
                Debug.Log("[TetoAddon] Prepared model created; main Avatar valid=" + animator.avatar.isValid + ", human=" + animator.avatar.isHuman);
                return result;
            } catch {
                UnityEngine.Object.Destroy(result.Storage);
                throw;
            }
        }
        /// <summary>
        /// The file holds an 8-byte ASCII tag, a bone table, a human-bone mapping, vertices,
        /// per-material triangle lists and blend shapes, with nothing after them. The model is
        /// built on a full copy of the reference, so its Avatar, animator and other components stay
        /// in place and only the Body mesh, materials and bone list change.
        /// </summary>
        private static GameObject CreateTeto(string directory, Shader shader, GameObject reference) {
            using (var reader = new BinaryReader(File.OpenRead(Path.Combine(directory, "teto.rpm")))) {
                string magic = Encoding.ASCII.GetString(reader.ReadBytes(8));
                if (magic != "TETO0001") throw new InvalidDataException("Unknown Teto model format.");
                GameObject root = UnityEngine.Object.Instantiate(reference);
                try {
                    root.name = "KasaneTeto";
                    root.transform.position = Vector3.zero;
                    root.transform.rotation = Quaternion.identity;
                    var animator = root.GetComponent<Animator>();
                    animator.enabled = false;
                    // A valid humanoid Avatar is required because every mapped bone below is
                    // looked up by HumanBodyBones on this animator.
                    if (animator.avatar == null || !animator.avatar.isHuman || !animator.avatar.isValid) throw new InvalidDataException("Reference Avatar is not valid.");
                    // The behaviour is matched by its full type name, so no compile-time reference
                    // to that type is needed. Matching instances anywhere under the copy are
                    // disabled.
                    foreach (MonoBehaviour behaviour in root.GetComponentsInChildren<MonoBehaviour>(true))
                        if (behaviour.GetType().FullName == "JigglePhysicsPlugin.JiggleRigBuilder")
                            behaviour.enabled = false;
                    Transform armature = root.transform.Find("Armature");
                    if (armature == null) throw new InvalidDataException("Reference armature is missing.");
                    // Each bone entry is a name, a parent index (negative for a root) and a rest
                    // position in the file's model space. Only a parent beyond the table or
                    // pointing at itself is rejected here; longer cycles are caught by the guarded
                    // ancestor walk below.
                    int boneCount = Count(reader, 1024);
                    var bones = new Transform[boneCount];
                    var parents = new int[boneCount];
                    var restPosition = new Vector3[boneCount];
                    var names = new string[boneCount];
                    for (int i = 0; i < boneCount; i++) {
                        names[i] = Text(reader);
                        parents[i] = reader.ReadInt32();
                        restPosition[i] = Vec(reader);
                        if (parents[i] >= boneCount || parents[i] == i) throw new InvalidDataException("Invalid bone hierarchy.");
                    }
                    // Each mapping entry is a HumanBodyBones name and a bone index. An unknown
                    // name throws from Enum.Parse and a repeated name throws from Dictionary.Add.
                    // Mapped bones reuse the reference's existing transforms rather than new ones,
                    // so the reference Avatar drives them directly.
                    int mappingCount = Count(reader, 100);
                    var humanToBone = new Dictionary<HumanBodyBones, int>();
                    for (int i = 0; i < mappingCount; i++) {
                        HumanBodyBones human = (HumanBodyBones)Enum.Parse(typeof(HumanBodyBones), Text(reader));
                        int index = reader.ReadInt32();
                        if (index < 0 || index >= boneCount) throw new InvalidDataException("Invalid human mapping.");
                        humanToBone.Add(human, index);
                        bones[index] = animator.GetBoneTransform(human);
                        if (bones[index] == null) throw new InvalidDataException("Reference bone missing: " + human);
                    }
                    // Detects a left/right flip by comparing the sign of right-minus-left
                    // upper-arm x in the file against the reference in root space. For example,
                    // +0.3 in the file and -0.3 in the reference means mirrored, and every rest x
                    // is negated. Both upper arms, both eyes, Neck, Spine, Chest, Hips, Head, both
                    // feet and both toes must be mapped, or the dictionary lookups throw.
                    float restWidth = restPosition[humanToBone[HumanBodyBones.RightUpperArm]].x - restPosition[humanToBone[HumanBodyBones.LeftUpperArm]].x;
                    float renderedWidth = root.transform.InverseTransformPoint(bones[humanToBone[HumanBodyBones.RightUpperArm]].position).x - root.transform.InverseTransformPoint(bones[humanToBone[HumanBodyBones.LeftUpperArm]].position).x;
                    bool mirrored = Mathf.Sign(restWidth) != Mathf.Sign(renderedWidth);
                    if (mirrored) for (int i = 0; i < restPosition.Length; i++) restPosition[i].x = -restPosition[i].x;
                    Debug.Log("[TetoAddon] Source left/right axis corrected=" + mirrored);
                    // The scale is the reference's eye height divided by the file's. For example,
                    // 1.4 over 1.55 gives about 0.903. Results outside 0.3 to 3 are rejected; a
                    // zero file height gives infinity, which fails the range check, or NaN for
                    // 0/0, which is checked explicitly.
                    float restEyeHeight = (restPosition[humanToBone[HumanBodyBones.LeftEye]].y + restPosition[humanToBone[HumanBodyBones.RightEye]].y) * 0.5f;
                    float modelEyeHeight = (root.transform.InverseTransformPoint(bones[humanToBone[HumanBodyBones.LeftEye]].position).y + root.transform.InverseTransformPoint(bones[humanToBone[HumanBodyBones.RightEye]].position).y) * 0.5f;
                    float scale = modelEyeHeight / restEyeHeight;
                    if (scale < 0.3f || scale > 3f || float.IsNaN(scale)) throw new InvalidDataException("Invalid reference scale.");
                    var humanBound = new bool[boneCount];
                    foreach (int index in humanToBone.Values) humanBound[index] = true;
                    // These are the shifts that put the file's neck, once scaled, exactly on the
                    // reference neck in y and z. They are reused below for torso children so those
                    // bones keep their spacing relative to the neck.
                    float torsoRestY = root.transform.InverseTransformPoint(bones[humanToBone[HumanBodyBones.Neck]].position).y - restPosition[humanToBone[HumanBodyBones.Neck]].y * scale;
                    float torsoRestZ = root.transform.InverseTransformPoint(bones[humanToBone[HumanBodyBones.Neck]].position).z - restPosition[humanToBone[HumanBodyBones.Neck]].z * scale;
                    // worldOffset is the translation added to a bone's scaled rest position to
                    // land it in the reference frame. It comes from the nearest human-mapped
                    // ancestor, or the bone itself when mapped. The walk counts its steps, and
                    // more than boneCount steps can only mean a cycle. For example, an unmapped
                    // hair bone under Head gets the reference head position minus the file head
                    // position times scale. Bones with no mapped ancestor get a zero offset.
                    var worldOffset = new Vector3[boneCount];
                    for (int i = 0; i < boneCount; i++) {
                        int parent = i;
                        int guard = 0;
                        while (parent >= 0 && !humanBound[parent] && ++guard <= boneCount) parent = parents[parent];
                        if (guard > boneCount) throw new InvalidDataException("Cyclic source hierarchy.");
                        worldOffset[i] = parent < 0 ? Vector3.zero : root.transform.InverseTransformPoint(bones[parent].position) - restPosition[parent] * scale;
                        // Overrides for particular parents: children of Spine or Chest take the
                        // neck's y shift, children of Hips, Spine or Chest take the neck's z
                        // shift, children of a toe use their ankle's offset and children of an eye
                        // use the head's offset. These override the mapped bone's own offset for
                        // its descendants.
                        if (parent == humanToBone[HumanBodyBones.Spine] || parent == humanToBone[HumanBodyBones.Chest]) worldOffset[i].y = torsoRestY;
                        if (parent == humanToBone[HumanBodyBones.Hips] || parent == humanToBone[HumanBodyBones.Spine] || parent == humanToBone[HumanBodyBones.Chest]) worldOffset[i].z = torsoRestZ;
                        if (parent == humanToBone[HumanBodyBones.RightToes] || parent == humanToBone[HumanBodyBones.LeftToes]) {
                            int ankle = humanToBone[parent == humanToBone[HumanBodyBones.RightToes] ? HumanBodyBones.RightFoot : HumanBodyBones.LeftFoot];
                            worldOffset[i] = root.transform.InverseTransformPoint(bones[ankle].position) - restPosition[ankle] * scale;
                        }
                        if (parent == humanToBone[HumanBodyBones.LeftEye] || parent == humanToBone[HumanBodyBones.RightEye])
                            worldOffset[i] = root.transform.InverseTransformPoint(bones[humanToBone[HumanBodyBones.Head]].position) - restPosition[humanToBone[HumanBodyBones.Head]] * scale;
                        // Bones without a human mapping have no counterpart in the reference rig. They
                        // are created fresh here under the armature, and given their own parents and
                        // positions in the loops below. They must exist before parenting, because a
                        // child may come before its parent in the list.
                        if (!humanBound[i]) { bones[i] = new GameObject(names[i]).transform; bones[i].SetParent(armature, false); }
                    }
                    Debug.Log("[TetoAddon] Torso rest spacing preserved relative to neck: yShift=" + torsoRestY +
                        "; source neck/chest spacing=" + ((restPosition[humanToBone[HumanBodyBones.Neck]].y - restPosition[humanToBone[HumanBodyBones.Chest]].y) * scale));
                    Debug.Log("[TetoAddon] Pelvis/torso depth aligned together: zShift=" + torsoRestZ + "; toe vertices retain ankle offset.");
                    // Parenting waits until every new bone exists. Roots go under the armature,
                    // and an unmapped bone with a mapped parent goes under the reference's own
                    // transform.
                    for (int i = 0; i < boneCount; i++) if (!humanBound[i]) bones[i].SetParent(parents[i] < 0 ? armature : bones[parents[i]], false);
                    var boneIndexes = new Dictionary<Transform, int>();
                    // Only the new bones are indexed, so the loop below moves them and never a
                    // reference bone.
                    for (int i = 0; i < boneCount; i++) if (!humanBound[i]) boneIndexes.Add(bones[i], i);
                    // Each new bone is placed at root.TransformPoint(rest times scale plus
                    // offset). GetComponentsInChildren lists parents before children, so a child
                    // is placed after its parent has moved and keeps the position it is given.
                    foreach (Transform transform in root.GetComponentsInChildren<Transform>(true)) {
                        int index;
                        if (boneIndexes.TryGetValue(transform, out index)) transform.position = root.transform.TransformPoint((restPosition[index] * scale) + worldOffset[index]);
                    }
                    Debug.Log("[TetoAddon] Original reference Avatar reused=" + (animator.avatar == reference.GetComponent<Animator>().avatar) + "; skeleton=" + reference.name + "; humanScale=" + animator.humanScale + "; eyeHeight=" + modelEyeHeight);
                    Debug.Log("[TetoAddon] Reference animation visibility preserved: " + animator.cullingMode);

                    // Each vertex holds a position, a normal, a UV, four bone indices and four
                    // weights. Positions are scaled and mirrored like the bones, and normals are
                    // only mirrored. A bone index outside the table throws
                    // IndexOutOfRangeException at the worldOffset lookup.
                    int vertexCount = Count(reader, 100000);
                    var vertices = new Vector3[vertexCount]; var normals = new Vector3[vertexCount];
                    var uvs = new Vector2[vertexCount]; var weights = new BoneWeight[vertexCount];
                    for (int i = 0; i < vertexCount; i++) {
                        vertices[i] = Vec(reader) * scale; normals[i] = Vec(reader);
                        if (mirrored) { vertices[i].x = -vertices[i].x; normals[i].x = -normals[i].x; }
                        uvs[i] = new Vector2(reader.ReadSingle(), reader.ReadSingle());
                        BoneWeight w = new BoneWeight();
                        w.boneIndex0 = reader.ReadInt32(); w.boneIndex1 = reader.ReadInt32(); w.boneIndex2 = reader.ReadInt32(); w.boneIndex3 = reader.ReadInt32();
                        w.weight0 = reader.ReadSingle(); w.weight1 = reader.ReadSingle(); w.weight2 = reader.ReadSingle(); w.weight3 = reader.ReadSingle();
                        weights[i] = w;
                        // Adding the weight-blended bone offsets makes the skin follow its bones'
                        // relocation. For example, weights 0.75 on an offset of (0, 0.1, 0) and
                        // 0.25 on (0, 0.2, 0) shift the vertex by (0, 0.125, 0).
                        vertices[i] += (worldOffset[w.boneIndex0] * w.weight0 + worldOffset[w.boneIndex1] * w.weight1 + worldOffset[w.boneIndex2] * w.weight2 + worldOffset[w.boneIndex3] * w.weight3);
                    }
                    Mesh mesh = new Mesh();
                    mesh.name = "TdaVkTeto";
                    // 32-bit indices are needed because up to 100000 vertices exceed the 16-bit
                    // limit of 65535.
                    mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
                    mesh.vertices = vertices; mesh.normals = normals; mesh.uv = uvs; mesh.boneWeights = weights;
                    var poses = new Matrix4x4[boneCount];
                    // Each bind pose is the inverse of its bone's current placement relative to
                    // the root, taken after the bones were moved. The current arrangement
                    // therefore is the bind pose, and vertices stored in root space render where
                    // they were written. This holds only because the Body transform is reset to
                    // identity further down.
                    for (int i = 0; i < boneCount; i++) poses[i] = bones[i].worldToLocalMatrix * root.transform.localToWorldMatrix;
                    mesh.bindposes = poses;
                    // Each material entry holds a slot name, a texture file name, an RGBA tint, an
                    // outline flag and a triangle index list, which becomes submesh number
                    // material.
                    int materialCount = Count(reader, 128); mesh.subMeshCount = materialCount;
                    var materials = new Material[materialCount]; var textures = new Dictionary<string, Texture2D>();
                    for (int material = 0; material < materialCount; material++) {
                        string slot = Text(reader), textureName = Text(reader);
                        Color color = new Color(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
                        bool outline = reader.ReadByte() != 0;
                        Texture2D texture = null;
                        if (textureName.Length > 0) {
                            // Only a bare file name is accepted, so textures load from the model
                            // directory and nowhere else. Repeated names share one loaded texture,
                            // and an empty name leaves the material without a texture.
                            if (Path.GetFileName(textureName) != textureName) throw new InvalidDataException("Invalid texture filename.");
                            if (!textures.TryGetValue(textureName, out texture)) { texture = Texture(Path.Combine(directory, textureName)); textures.Add(textureName, texture); }
                        }
                        // The reference material used as a template is chosen by slot name: a neck
                        // or face prefix selects index 2, "hair" anywhere selects 4, anything else
                        // selects 0, clamped to the last material. For example, "Hair_Back" picks
                        // 4, or 2 when the reference has three materials.
                        var surfaces = reference.transform.Find("Body").GetComponent<SkinnedMeshRenderer>().sharedMaterials;
                        int surfaceIndex = slot.StartsWith("neck", StringComparison.OrdinalIgnoreCase) || slot.StartsWith("face", StringComparison.OrdinalIgnoreCase)
                            ? 2 : slot.IndexOf("hair", StringComparison.OrdinalIgnoreCase) >= 0 ? 4 : 0;
                        materials[material] = ReferenceSurface(surfaces[Mathf.Min(surfaceIndex, surfaces.Length - 1)], texture, color, slot);
                        int indexCount = Count(reader, 1000000);
                        if (indexCount % 3 != 0) throw new InvalidDataException("Invalid triangles.");
                        // When the outline flag is set but the template has no outline property,
                        // the index array is doubled. The second half repeats each triangle with
                        // reversed winding so the surface also shows from behind.
                        bool addBackface = outline && !materials[material].HasProperty("_OutlineWidth");
                        int[] indexes = new int[addBackface ? indexCount * 2 : indexCount];
                        for (int i = 0; i < indexCount; i++) {
                            indexes[i] = reader.ReadInt32();
                            if (indexes[i] < 0 || indexes[i] >= vertexCount) throw new InvalidDataException("Invalid vertex index.");
                        }
                        // Mirroring reverses the winding order, so the second and third index of
                        // each triangle are swapped back. For example, (0, 1, 2) becomes (0, 2,
                        // 1).
                        if (mirrored) for (int i = 0; i < indexCount; i += 3) { int tmp = indexes[i + 1]; indexes[i + 1] = indexes[i + 2]; indexes[i + 2] = tmp; }
                        if (addBackface) for (int i = 0; i < indexCount; i += 3) {
                            indexes[indexCount + i] = indexes[i];
                            indexes[indexCount + i + 1] = indexes[i + 2];
                            indexes[indexCount + i + 2] = indexes[i + 1];
                        }
                        mesh.SetTriangles(indexes, material);
                    }
                    // Each blend shape holds a name, a count of affected vertices no larger than
                    // vertexCount, then index and delta pairs; unlisted vertices keep a zero
                    // delta. Deltas are scaled and mirrored but not offset, since bone offsets
                    // cancel out in a difference. One frame at weight 100 is added, with the zero
                    // array used for both normal and tangent deltas.
                    int shapeCount = Count(reader, 256);
                    var zeroNormals = new Vector3[vertexCount];
                    for (int shape = 0; shape < shapeCount; shape++) {
                        string name = Text(reader); int affected = Count(reader, vertexCount);
                        var positions = new Vector3[vertexCount];
                        for (int i = 0; i < affected; i++) {
                            int index = reader.ReadInt32();
                            if (index < 0 || index >= vertexCount) throw new InvalidDataException("Invalid shape vertex.");
                            positions[index] = Vec(reader) * scale;
                            if (mirrored) positions[index].x = -positions[index].x;
                        }
                        mesh.AddBlendShapeFrame(name, 100f, positions, zeroNormals, zeroNormals);
                    }
                    // The whole file must be consumed, so a count that disagrees with the data is
                    // caught here.
                    if (reader.BaseStream.Position != reader.BaseStream.Length) throw new InvalidDataException("Trailing model data.");
                    mesh.RecalculateBounds();

                    Transform bodyTransform = root.transform.Find("Body");
                    SkinnedMeshRenderer renderer = bodyTransform == null ? null : bodyTransform.GetComponent<SkinnedMeshRenderer>();
                    if (renderer == null) throw new InvalidDataException("Reference Body renderer is missing.");
                    // The Body transform is reset so that Body space equals root space, which the
                    // bind poses above assume.
                    bodyTransform.localPosition = Vector3.zero;
                    bodyTransform.localRotation = Quaternion.identity;
                    bodyTransform.localScale = Vector3.one;
                    renderer.sharedMesh = mesh;
                    renderer.sharedMaterials = materials;
                    renderer.bones = bones;
                    // The root bone and the hair bones are picked by fixed positions in the file's
                    // bone list, so a file with fewer bones than the highest position used throws
                    // IndexOutOfRangeException here.
                    renderer.rootBone = bones[4];
                    renderer.quality = SkinQuality.Bone4;
                    // Called after rootBone is set, because SetMeshBounds measures the bounds in
                    // that bone's frame.
                    SetMeshBounds(renderer, mesh);
                    var hairMotion = root.AddComponent<TetoHairMotion>();
                    hairMotion.Head = bones[9];
                    hairMotion.Roots = new[] { bones[154], bones[160], bones[19], bones[21], bones[23], bones[15], bones[17] };
                    Debug.Log("[TetoAddon] Teto geometry: vertices=" + vertexCount + ", materials=" + materialCount + ", shapes=" + shapeCount);
                    return root;
                } catch {
                    // A rejected file leaves no copy of the reference, and none of its new bones, behind.
                    UnityEngine.Object.Destroy(root);
                    // Rethrowing after the cleanup lets Create's own catch remove the storage
                    // object as well.
                    throw;
                }
            }
        }
        /// <summary>
        /// Poses a copy of the template and of the reference side by side under storage and
        /// requires the same idle pose. The first pass, with both meshes hidden, checks that the
        /// eye heights agree within 0.001 and are at least 1. The second pass compares every human
        /// bone present on both rigs in root space, requiring at least 20 bones, position errors of
        /// at most 0.001 and angle errors of at most 0.1 degrees. The finally block destroys both
        /// copies and hides storage again.
        /// </summary>
        private static void ValidateReferenceAnimation(GameObject root, GameObject reference, GameObject storage) {
            GameObject copy = UnityEngine.Object.Instantiate(root, storage.transform);
            GameObject source = UnityEngine.Object.Instantiate(reference, storage.transform);
            try {
                copy.SetActive(true); source.SetActive(true); storage.SetActive(true);
                copy.transform.localPosition = source.transform.localPosition = Vector3.zero;
                copy.transform.localRotation = source.transform.localRotation = Quaternion.identity;
                var copyAnimator = copy.GetComponent<Animator>(); var sourceAnimator = source.GetComponent<Animator>();
                copy.transform.Find("Body").gameObject.SetActive(false);
                source.transform.Find("Body").gameObject.SetActive(false);
                copy.transform.Find("Smol").gameObject.SetActive(false);
                source.transform.Find("Smol").gameObject.SetActive(false);
                copyAnimator.enabled = sourceAnimator.enabled = true;
                // Rebind resets each animator, and Update(0) evaluates the controller's default
                // state at time zero, so both rigs are posed identically without advancing time.
                copyAnimator.Rebind(); sourceAnimator.Rebind(); copyAnimator.Update(0f); sourceAnimator.Update(0f);
                float modelEye = (copy.transform.InverseTransformPoint(copyAnimator.GetBoneTransform(HumanBodyBones.LeftEye).position).y +
                                  copy.transform.InverseTransformPoint(copyAnimator.GetBoneTransform(HumanBodyBones.RightEye).position).y) * 0.5f;
                float sourceEye = (source.transform.InverseTransformPoint(sourceAnimator.GetBoneTransform(HumanBodyBones.LeftEye).position).y +
                                   source.transform.InverseTransformPoint(sourceAnimator.GetBoneTransform(HumanBodyBones.RightEye).position).y) * 0.5f;
                Debug.Log("[TetoAddon] Hidden-renderer camera sample: modelEye=" + modelEye + ", referenceEye=" + sourceEye + ", error=" + Mathf.Abs(modelEye - sourceEye));
                if (Mathf.Abs(modelEye - sourceEye) > 0.001f || modelEye < 1f) throw new InvalidDataException("Standing camera sample differs from the reference.");
                copy.transform.Find("Body").gameObject.SetActive(true);
                source.transform.Find("Body").gameObject.SetActive(true);
                copyAnimator.cullingMode = sourceAnimator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
                copyAnimator.enabled = sourceAnimator.enabled = true;
                copyAnimator.Rebind();
                sourceAnimator.Rebind();
                copyAnimator.Update(0f); sourceAnimator.Update(0f);
                Debug.Log("[TetoAddon] Idle controllers identical=" + (copyAnimator.runtimeAnimatorController == sourceAnimator.runtimeAnimatorController) +
                    ", avatars identical=" + (copyAnimator.avatar == sourceAnimator.avatar) +
                    ", states=" + copyAnimator.GetCurrentAnimatorStateInfo(0).fullPathHash + "/" + sourceAnimator.GetCurrentAnimatorStateInfo(0).fullPathHash +
                    ", root scales=" + copy.transform.localScale + "/" + source.transform.localScale);
                float maxPositionError = 0f;
                float maxAngleError = 0f;
                int comparedBones = 0;
                for (int bone = 0; bone < (int)HumanBodyBones.LastBone; bone++) {
                    Transform copied = copyAnimator.GetBoneTransform((HumanBodyBones)bone);
                    Transform original = sourceAnimator.GetBoneTransform((HumanBodyBones)bone);
                    if (copied == null || original == null) continue;
                    // Only the bones with enum values below 23 are logged, but every bone is
                    // compared.
                    if (bone < 23)
                        Debug.Log("[TetoAddon] Idle bone " + (HumanBodyBones)bone + ": model=" + copied.name + "@" + copy.transform.InverseTransformPoint(copied.position) + ", reference=" + original.name + "@" + source.transform.InverseTransformPoint(original.position));
                    maxPositionError = Mathf.Max(maxPositionError, Vector3.Distance(copy.transform.InverseTransformPoint(copied.position), source.transform.InverseTransformPoint(original.position)));
                    // Rotations are compared relative to each copy's own root rotation, so a
                    // difference in root placement does not count as error.
                    maxAngleError = Mathf.Max(maxAngleError, Quaternion.Angle(Quaternion.Inverse(copy.transform.rotation) * copied.rotation, Quaternion.Inverse(source.transform.rotation) * original.rotation));
                    comparedBones++;
                }
                Debug.Log("[TetoAddon] Reference idle animation comparison: bones=" + comparedBones + ", maxPositionError=" + maxPositionError + ", maxAngleError=" + maxAngleError);
                if (comparedBones < 20 || maxPositionError > 0.001f || maxAngleError > 0.1f) throw new InvalidDataException("Original-rig idle comparison failed.");
            } finally {
                UnityEngine.Object.Destroy(copy);
                UnityEngine.Object.Destroy(source);
                storage.SetActive(false);
            }
        }
        /// <summary>
        /// Runs only in self-test mode. For both the template and the reference it poses Bind,
        /// which is a Rebind with no state played, and then three named states; a missing state
        /// throws. Each pose writes a side-view PNG and a vertex dump, and Bind and Stand also
        /// write a feet close-up.
        /// </summary>
        private static void ValidateBodyPoses(GameObject root, GameObject reference, GameObject storage, string directory) {
            storage.SetActive(true);
            try {
                foreach (var template in new[] { root, reference }) {
                    GameObject body = UnityEngine.Object.Instantiate(template, storage.transform);
                    try {
                        body.SetActive(true);
                        body.transform.localPosition = Vector3.zero;
                        body.transform.localRotation = Quaternion.identity;
                        body.transform.Find("Smol").gameObject.SetActive(false);
                        var animator = body.GetComponent<Animator>();
                        animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
                        var mesh = body.transform.Find("Body").GetComponent<SkinnedMeshRenderer>();
                        foreach (string state in new[] { "Bind", "Stand", "SpecialIdle", "Crouch" }) {
                            animator.enabled = true;
                            animator.Rebind();
                            if (state != "Bind") {
                                int hash = Animator.StringToHash("Base Layer." + state);
                                if (!animator.HasState(0, hash)) throw new InvalidDataException("Body state missing: " + state);
                                animator.Play(hash, 0, 0f); animator.Update(0f);
                            }
                            // The animator is disabled after posing so the pose stays frozen while
                            // it is baked and rendered.
                            animator.enabled = false;
                            Bounds bounds = SkinnedWorldBounds(mesh);
                            bool modelBody = template == root;
                            string baseName = "test-body-" + (modelBody ? "teto" : "reference") + "-" + state;
                            File.WriteAllBytes(Path.Combine(directory, baseName + "-side.png"), Portrait(body, bounds.center, bounds.size.y * 0.56f, false, false, true).EncodeToPNG());
                            if (state == "Bind" || state == "Stand") {
                                var baked = new Mesh();
                                mesh.BakeMesh(baked);
                                // The feet centre is the average of the baked world vertices
                                // within 0.2 of the bounds' bottom. For example, samples at y =
                                // 0.01 and 0.05 average to 0.03 in y, and the close-up uses a
                                // half-height of 0.19, raised 0.8 above the centre.
                                Vector3 feet = Vector3.zero;
                                int feetSamples = 0;
                                foreach (Vector3 vertex in baked.vertices) {
                                    Vector3 worldVertex = mesh.transform.TransformPoint(vertex);
                                    if (worldVertex.y < bounds.min.y + 0.2f) { feet += worldVertex; feetSamples++; }
                                }
                                UnityEngine.Object.Destroy(baked);
                                if (feetSamples == 0) throw new InvalidDataException("Feet sample is empty.");
                                feet /= feetSamples;
                                Debug.Log("[TetoAddon] Feet framing: " + (modelBody ? "teto" : "reference") + " " + state + ", centre=" + feet + ", samples=" + feetSamples);
                                File.WriteAllBytes(Path.Combine(directory, baseName + "-feet.png"), Portrait(body, feet, 0.19f, false, false, true, 0.8f).EncodeToPNG());
                            }
                            var testMesh = new Mesh();
                            mesh.BakeMesh(testMesh);
                            try {
                                Vector3[] poseVertices = testMesh.vertices;
                                // The dump is an int vertex count followed by x, y, z floats for
                                // each vertex in the instance's local space, so template and
                                // reference dumps of the same state can be compared directly.
                                using (var poseWriter = new BinaryWriter(File.Create(Path.Combine(directory, baseName + ".vertices")))) {
                                    poseWriter.Write(poseVertices.Length);
                                    foreach (Vector3 vertex in poseVertices) {
                                        Vector3 worldPoint = mesh.transform.TransformPoint(vertex);
                                        Vector3 instancePoint = body.transform.InverseTransformPoint(worldPoint);
                                        poseWriter.Write(instancePoint.x); poseWriter.Write(instancePoint.y); poseWriter.Write(instancePoint.z);
                                    }
                                }
                            } finally {
                                UnityEngine.Object.Destroy(testMesh);
                            }
                            Debug.Log("[TetoAddon] Body surface sampled: " + (modelBody ? "teto" : "reference") + " " + state + ", bounds=" + bounds);
                        }
                    } finally {
                        UnityEngine.Object.Destroy(body);
                    }
                }
            } finally {
                storage.SetActive(false);
            }
        }

        /// <summary>
        /// Replaces the small form's mesh while keeping its Avatar, bones and bone order. The root
        /// is a copy of the reference, so its Smol child normally exists already; a copy of the
        /// reference's is instantiated only when it is missing. Every pear vertex is weighted fully
        /// to the hips bone.
        /// </summary>
        private static void CreatePear(string directory, Shader shader, GameObject reference, GameObject root) {
            Transform smallRoot = reference.transform.Find("Smol");
            if (smallRoot == null) throw new InvalidDataException("Base model has no Smol form.");
            Transform existingSmall = root.transform.Find("Smol");
            GameObject rig = existingSmall != null ? existingSmall.gameObject : UnityEngine.Object.Instantiate(smallRoot.gameObject, root.transform);
            rig.name = "Smol";
            rig.SetActive(true);

            var smallAnimator = rig.GetComponent<Animator>();
            if (smallAnimator == null || smallAnimator.avatar == null || !smallAnimator.avatar.isHuman) throw new InvalidDataException("Base small rig is unavailable.");
            var smallMesh = rig.GetComponentInChildren<SkinnedMeshRenderer>(true);
            if (smallMesh == null) throw new InvalidDataException("Base small mesh is unavailable.");

            Transform[] originalBones = smallMesh.bones;
            Transform hips = smallAnimator.GetBoneTransform(HumanBodyBones.Hips);
            Transform head = smallAnimator.GetBoneTransform(HumanBodyBones.Head);
            int hipsIndex = Array.IndexOf(originalBones, hips);
            int headIndex = Array.IndexOf(originalBones, head);
            if (hipsIndex < 0 || headIndex < 0) throw new InvalidDataException("Base small weighted bones do not match its Avatar.");
            var small = new Mesh();
            smallMesh.BakeMesh(small);
            // The small form's current pose is baked and measured in rig space. The pear height is
            // 92% of that height, but at least 0.5; for example, a height of 0.8 gives 0.736.
            Matrix4x4 smallBakedToRig = rig.transform.worldToLocalMatrix * smallMesh.transform.localToWorldMatrix;
            Vector3[] smallPoint = small.vertices;
            if (smallPoint.Length == 0) throw new InvalidDataException("Small reference pose is empty.");
            Bounds smallBounds = new Bounds(smallBakedToRig.MultiplyPoint3x4(smallPoint[0]), Vector3.zero);
            for (int i = 1; i < smallPoint.Length; i++) smallBounds.Encapsulate(smallBakedToRig.MultiplyPoint3x4(smallPoint[i]));
            UnityEngine.Object.Destroy(small);
            Matrix4x4 rigToSmallMesh = smallMesh.transform.worldToLocalMatrix * rig.transform.localToWorldMatrix;
            float pearHeight = Mathf.Max(smallBounds.size.y * 0.92f, 0.5f);
            Debug.Log("[TetoAddon] Small renderer frame=" + smallMesh.transform.localEulerAngles + "; root-space bounds=" + smallBounds + "; pear height=" + pearHeight);
            var mesh = new Mesh(); mesh.name = "Pearto";
            using (var reader = new BinaryReader(File.OpenRead(Path.Combine(directory, "pearto.rpm")))) {
                if (Encoding.ASCII.GetString(reader.ReadBytes(8)) != "PEAR0001") throw new InvalidDataException("Unknown pear format.");
                int n = Count(reader, 10000);
                Vector3[] p = new Vector3[n]; Vector3[] nrm = new Vector3[n]; Vector2[] uv = new Vector2[n]; BoneWeight[] w = new BoneWeight[n];
                for (int i = 0; i < n; i++) {
                    Vector3 local = Vec(reader);
                    // The source axes are remapped from (x, y, z) to (-z, y, x), a quarter turn
                    // about y; for example, (1, 0, 0) becomes (0, 0, 1). The point is scaled by
                    // the pear height, set on the bottom-centre of the small bounds and converted
                    // into the small mesh's local space. Normals get the same remap and only the
                    // rotation part of the conversion, then are normalized.
                    Vector3 neutral = new Vector3(-local.z, local.y, local.x);
                    p[i] = rigToSmallMesh.MultiplyPoint3x4(neutral * pearHeight + new Vector3(smallBounds.center.x, smallBounds.min.y, smallBounds.center.z)); local = Vec(reader); nrm[i] = rigToSmallMesh.MultiplyVector(new Vector3(-local.z, local.y, local.x)).normalized; uv[i] = new Vector2(reader.ReadSingle(), reader.ReadSingle());
                    w[i] = new BoneWeight { boneIndex0 = hipsIndex, weight0 = 1f };
                }
                int indexCount = Count(reader, 100000); int[] indices = new int[indexCount];
                for (int i = 0; i < indexCount; i++) {
                    indices[i] = reader.ReadInt32();
                    if (indices[i] < 0 || indices[i] >= n) throw new InvalidDataException("Invalid pear indices.");
                }
                mesh.vertices = p; mesh.normals = nrm; mesh.uv = uv; mesh.boneWeights = w;
                // Bind poses are taken for every original bone from its current placement, so the
                // bone list and any indices other code keeps into it remain valid.
                var binds = new Matrix4x4[originalBones.Length];
                for (int i = 0; i < originalBones.Length; i++) binds[i] = originalBones[i].worldToLocalMatrix * smallMesh.transform.localToWorldMatrix;
                mesh.bindposes = binds;

                // All triangles go into submesh 0 and the other submeshes stay empty, so the
                // material count does not change. sharedMaterials returns an array that is edited
                // and then assigned back; only material 0 is replaced, built with its own shader
                // or the fallback.
                var materials = smallMesh.sharedMaterials;
                mesh.subMeshCount = materials.Length;
                mesh.SetTriangles(indices, 0);
                for (int i = 1; i < materials.Length; i++) mesh.SetTriangles(new int[0], i);
                Shader pearShader = materials[0].shader;
                materials[0] = Surface(pearShader != null ? pearShader : shader, Texture(Path.Combine(directory, "pearto.png")), Color.white, "Pearto");
                smallMesh.sharedMaterials = materials;
                mesh.RecalculateBounds();
                smallMesh.sharedMesh = mesh;
                SetMeshBounds(smallMesh, mesh);
                Debug.Log("[TetoAddon] Pearto geometry: triangles=" + (indexCount / 3) + "; existing small Avatar and ragdoll bones retained.");
            }
            // The small animator stays disabled here; Create re-enables it after the pear preview.
            smallAnimator.enabled = false;

            // The rig's up direction, converted into mesh space, is handed to ValidatePear so it
            // can test whether the pear stands upright after animation.
            if (Array.IndexOf(Environment.GetCommandLineArgs(), "--teto-self-test") >= 0)
                ValidatePear(rig, root.GetComponent<Animator>().runtimeAnimatorController, rigToSmallMesh.MultiplyVector(Vector3.up), directory);
        }
        /// <summary>
        /// Renderer bounds are used for visibility culling. They start from the renderer's existing
        /// local bounds, taken over from the reference, grow to include every vertex converted into
        /// the root bone's frame and then grow by 0.3 in size on each axis for animated motion.
        /// </summary>
        private static void SetMeshBounds(SkinnedMeshRenderer renderer, Mesh mesh) {
            Transform frustumBone = renderer.rootBone != null ? renderer.rootBone : renderer.transform;
            Matrix4x4 vertexLocalToBoneLocal = frustumBone.worldToLocalMatrix * renderer.transform.localToWorldMatrix;
            Bounds local = renderer.localBounds;
            foreach (Vector3 vertex in mesh.vertices) local.Encapsulate(vertexLocalToBoneLocal.MultiplyPoint3x4(vertex));
            local.Expand(0.3f);
            renderer.localBounds = local;
            Debug.Log("[TetoAddon] Mesh visibility bounds preserve reference and use root frame: " + frustumBone.name + ", bounds=" + local);
        }
        /// <summary>
        /// Bakes the current skinned pose and returns its world-space axis-aligned box. An empty
        /// bake throws, and the temporary mesh is destroyed in every case.
        /// </summary>
        private static Bounds SkinnedWorldBounds(SkinnedMeshRenderer renderer) {
            var baked = new Mesh();
            renderer.BakeMesh(baked);
            try {
                Vector3[] points = baked.vertices;
                if (points.Length == 0) throw new InvalidDataException("Skinned pose is empty.");
                Bounds result = new Bounds(renderer.transform.TransformPoint(points[0]), Vector3.zero);
                for (int i = 1; i < points.Length; i++) result.Encapsulate(renderer.transform.TransformPoint(points[i]));
                return result;
            } finally {
                UnityEngine.Object.Destroy(baked);
            }
        }
        /// <summary>
        /// Runs only in self-test mode. A copy of the small form is driven by the main controller
        /// through a series of states; states the controller lacks are logged and skipped rather
        /// than treated as failures. Each pose writes a PNG, and Stand and SpecialIdle must be
        /// upright.
        /// </summary>
        private static void ValidatePear(GameObject small, RuntimeAnimatorController controller, Vector3 meshUp, string directory) {
            GameObject copy = UnityEngine.Object.Instantiate(small);
            try {
                copy.SetActive(true); copy.transform.position = Vector3.zero; copy.transform.rotation = Quaternion.identity;
                Animator animator = copy.GetComponent<Animator>();
                SkinnedMeshRenderer mesh = copy.GetComponentInChildren<SkinnedMeshRenderer>(true);
                animator.runtimeAnimatorController = controller;
                Debug.Log("[TetoAddon] Pear validation controller=" + (controller == null ? "null" : controller.name));
                animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
                animator.enabled = true;
                foreach (string state in new[] { "Bind", "Stand", "SpecialIdle", "Stand to Crouch", "Crouch" }) {
                    animator.Rebind();
                    if (state != "Bind") {
                        int hash = Animator.StringToHash("Base Layer." + state);
                        if (!animator.HasState(0, hash)) { Debug.Log("[TetoAddon] Pear state unavailable: " + state); continue; }
                        animator.Play(hash, 0, 0f); animator.Update(0f);
                    } else animator.enabled = false;
                    animator.enabled = false;
                    Bounds bounds = SkinnedWorldBounds(mesh);
                    // The first vertex's bone identifies the hips, since CreatePear weights every
                    // pear vertex to that one bone.
                    int rootIndex = mesh.sharedMesh.boneWeights[0].boneIndex0;
                    Matrix4x4 rootWorld = mesh.bones[rootIndex].localToWorldMatrix;
                    // The bind pose maps the mesh-space up direction into bone space, and the
                    // bone's world matrix maps it into world space. The dot product with the
                    // copy's up must reach 0.9, which is roughly within 26 degrees of vertical.
                    Vector3 meshWorldUp = rootWorld.MultiplyVector(mesh.sharedMesh.bindposes[rootIndex].MultiplyVector(meshUp));
                    Vector3 up = meshWorldUp.normalized;
                    float upright = Vector3.Dot(up, copy.transform.up);
                    Debug.Log("[TetoAddon] Pear pose " + state + ": world bounds=" + bounds + ", uprightDot=" + upright + ", hips=" + animator.GetBoneTransform(HumanBodyBones.Hips).eulerAngles);
                    if ((state == "Stand" || state == "SpecialIdle") && upright < 0.9f) throw new InvalidDataException("Pear is not upright in " + state);
                    float size = Mathf.Max(bounds.size.y, Mathf.Max(bounds.size.x, bounds.size.z)) * 0.58f;
                    File.WriteAllBytes(Path.Combine(directory, "test-pear-" + state + ".png"), Portrait(copy, bounds.center, Mathf.Max(size, 0.2f)).EncodeToPNG());
                    animator.enabled = true;
                }
            } finally {
                UnityEngine.Object.Destroy(copy);
            }
        }
        /// <summary>
        /// Renders the selection and lobby images from a copy of the template posed in SpecialIdle
        /// when that state exists. The full body becomes Thumbnail, the small form becomes Chibi,
        /// and ChibiTalk is Chibi flipped horizontally. Cached PNGs are loaded instead unless the
        /// rebuild flag is present.
        /// </summary>
        private static void CreateUiPortraits(string directory, GameObject root, RuntimeModelAssets result) {
            GameObject copy = UnityEngine.Object.Instantiate(root);
            try {
                copy.SetActive(true);
                copy.transform.position = Vector3.zero; copy.transform.rotation = Quaternion.identity;
                copy.transform.Find("Body").gameObject.SetActive(true);
                copy.transform.Find("Smol").gameObject.SetActive(false);
                Animator animator = copy.GetComponent<Animator>();
                animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
                animator.enabled = true; animator.Rebind();
                int hash = Animator.StringToHash("Base Layer.SpecialIdle");
                if (animator.HasState(0, hash)) { animator.Play(hash, 0, 0f); animator.Update(0f); }
                animator.enabled = false;
                SkinnedMeshRenderer normal = copy.transform.Find("Body").GetComponent<SkinnedMeshRenderer>();
                result.Thumbnail = LoadOrRenderSkinPortrait(directory, "teto-thumbnail.png", copy, normal, 0.56f);
                copy.transform.Find("Body").gameObject.SetActive(false);
                GameObject small = copy.transform.Find("Smol").gameObject; small.SetActive(true);
                // The small animator gets the main controller so the same SpecialIdle hash can be
                // played on it.
                Animator smallAnimator = small.GetComponent<Animator>(); smallAnimator.runtimeAnimatorController = animator.runtimeAnimatorController;
                smallAnimator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
                smallAnimator.enabled = true; smallAnimator.Rebind();
                if (smallAnimator.HasState(0, hash)) { smallAnimator.Play(hash, 0, 0f); smallAnimator.Update(0f); }
                smallAnimator.enabled = false;
                result.Chibi = LoadOrRenderSkinPortrait(directory, "teto-lobby.png", copy, small.GetComponentInChildren<SkinnedMeshRenderer>(true), 0.58f);
                string talkPath = Path.Combine(directory, "teto-lobby-talk.png");
                if (File.Exists(talkPath) && Array.IndexOf(Environment.GetCommandLineArgs(), "--teto-rebuild-icons") < 0) {
                    result.ChibiTalk = Texture(talkPath);
                } else {
                    result.ChibiTalk = MirrorPortrait(result.Chibi);
                    File.WriteAllBytes(talkPath, result.ChibiTalk.EncodeToPNG());
                }
                Debug.Log("[TetoAddon] UI PNGs loaded/generated: full-body Teto selection + Pearto lobby + exact mirrored speaking Pearto.");
            } finally {
                UnityEngine.Object.Destroy(copy);
            }
        }
        /// <summary>
        /// Flips an image horizontally into a new texture. For a width of 256, output x = 0 reads
        /// input x = 255. The source must be readable.
        /// </summary>
        private static Texture2D MirrorPortrait(Texture2D source) {
            Texture2D result = new Texture2D(source.width, source.height, TextureFormat.RGBA32, false);
            Color32[] input = source.GetPixels32();
            Color32[] output = new Color32[input.Length];
            for (int y = 0; y < source.height; y++)
                for (int x = 0; x < source.width; x++)
                    output[y * source.width + x] = input[y * source.width + source.width - 1 - x];
            result.SetPixels32(output);
            result.Apply();
            return result;
        }

        /// <summary>
        /// A cached PNG wins unless the rebuild flag is given. Otherwise the current skinned pose
        /// is baked into a static MeshRenderer placed as a child of the skin with identity local
        /// transform, so the baked vertices land where the skin drew them. The skin is hidden while
        /// the snapshot renders and restored afterwards.
        /// </summary>
        private static Texture2D LoadOrRenderSkinPortrait(string directory, string filename, GameObject root, SkinnedMeshRenderer skin, float padding) {
            string path = Path.Combine(directory, filename);
            if (File.Exists(path) && Array.IndexOf(Environment.GetCommandLineArgs(), "--teto-rebuild-icons") < 0)
                return Texture(path);
            Mesh baked = new Mesh();
            skin.BakeMesh(baked);
            baked.RecalculateBounds();
            GameObject snapshot = new GameObject("TetoPortraitSnapshot");
            snapshot.transform.SetParent(skin.transform, false);
            snapshot.AddComponent<MeshFilter>().sharedMesh = baked;
            snapshot.AddComponent<MeshRenderer>().sharedMaterials = skin.sharedMaterials;
            bool wasEnabled = skin.enabled;
            try {
                skin.enabled = false;
                Vector3[] vertices = baked.vertices;
                Bounds source = new Bounds(skin.transform.TransformPoint(vertices[0]), Vector3.zero);
                foreach (Vector3 v in vertices) source.Encapsulate(skin.transform.TransformPoint(v));
                // The orthographic half-height is the larger of the world height and width times
                // padding. For example, 1.6 by 0.7 with padding 0.56 gives 0.896.
                float size = Mathf.Max(source.size.y, source.size.x) * padding;
                Texture2D image = Portrait(root, source.center, size, true);
                File.WriteAllBytes(path, image.EncodeToPNG());
                Debug.Log("[TetoAddon] Baked portrait framing: " + filename + ", bounds=" + source + ", size=" + size);
                return image;
            } finally {
                skin.enabled = wasEnabled;
                // The snapshot is deactivated at once because Destroy only takes effect at the end
                // of the frame.
                snapshot.SetActive(false);
                UnityEngine.Object.Destroy(snapshot);
                UnityEngine.Object.Destroy(baked);
            }
        }
        /// <summary>
        /// Renders root alone into a 256x256 image. Every object under root is moved to layer 31,
        /// and int.MinValue as a mask has only bit 31 set, so the camera sees only root and only
        /// root is lit by this light. The orthographic camera sits 3 units along +z, or along -x
        /// for a side view, raised by elevation, and looks at centre, with size as the half-height.
        /// The finally block restores the previous active render texture and every layer, and
        /// destroys the camera, light and render texture.
        /// </summary>
        private static Texture2D Portrait(GameObject root, Vector3 centre, float size, bool transparent = false, bool mirrored = false, bool side = false, float elevation = 0f) {
            Transform[] transforms = root.GetComponentsInChildren<Transform>(true);
            int[] layers = new int[transforms.Length];
            for (int i = 0; i < transforms.Length; i++) { layers[i] = transforms[i].gameObject.layer; transforms[i].gameObject.layer = 31; }
            GameObject cameraObject = new GameObject("TetoPortraitCamera");
            var camera = cameraObject.AddComponent<Camera>();
            // The camera is disabled so it renders only through the explicit Render call below,
            // not every frame.
            camera.enabled = false;
            camera.orthographic = true;
            camera.orthographicSize = size;
            camera.clearFlags = CameraClearFlags.SolidColor;
            camera.backgroundColor = transparent ? Color.clear : new Color(0.06f, 0.09f, 0.13f, 1f);
            camera.cullingMask = int.MinValue;
            camera.nearClipPlane = 0.01f; camera.farClipPlane = 10f;
            camera.useOcclusionCulling = false;
            camera.transform.position = centre + (side ? new Vector3(-3f, 0f, 0f) : new Vector3(0f, 0f, 3f)) + Vector3.up * elevation;
            camera.transform.LookAt(centre);

            GameObject lightObject = new GameObject("TetoPortraitLight");
            var light = lightObject.AddComponent<Light>();
            light.type = LightType.Directional;
            light.intensity = 0.8f;
            light.color = Color.white;
            light.cullingMask = int.MinValue;
            // The light's yaw is chosen per view direction, 170 degrees for the front view and 250
            // for the side view, with a 25-degree downward tilt.
            light.transform.rotation = Quaternion.Euler(25f, side ? 250f : 170f, 0f);
            var texture = new RenderTexture(256, 256, 24, RenderTextureFormat.ARGB32);
            camera.targetTexture = texture;
            RenderTexture previousActive = RenderTexture.active;
            try {
                camera.Render();
                // ReadPixels reads from the active render texture, so it is switched here and
                // switched back in finally.
                RenderTexture.active = texture;
                var image = new Texture2D(256, 256, TextureFormat.RGBA32, false);
                image.ReadPixels(new Rect(0, 0, 256, 256), 0, 0);
                image.Apply();
                if (mirrored) {
                    Color32[] pixels = image.GetPixels32();
                    for (int y = 0; y < image.height; y++)
                        for (int x = 0; x < image.width / 2; x++) {
                            int left = y * image.width + x, right = y * image.width + image.width - 1 - x;
                            Color32 tmp = pixels[left]; pixels[left] = pixels[right]; pixels[right] = tmp;
                        }
                    image.SetPixels32(pixels); image.Apply();
                }
                return image;
            } finally {
                RenderTexture.active = previousActive; camera.targetTexture = null; texture.Release();
                UnityEngine.Object.Destroy(texture); UnityEngine.Object.Destroy(cameraObject); UnityEngine.Object.Destroy(lightObject);
                for (int i = 0; i < transforms.Length; i++) transforms[i].gameObject.layer = layers[i];
            }
        }
    }
}
