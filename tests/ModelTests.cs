/*
 * Tests RuntimeModelFactory.Create against a fresh copy of the shipped asset folder, with the base
 * mod's first flat prefab as the reference. The checks cover the structure of the built prefab,
 * including meshes, materials, shaders, bone weights and hair roots. They also check the portraits
 * Create writes beside the assets and reloads on a later call. Finally, damaged .rpm files must
 * fail with exact InvalidDataException messages. Each test works in its own temporary directory
 * and deletes it at the end.
 */
using System;
using System.IO;
using System.Linq;
using UmamusumeSemiBots;
using UnityEngine;
using Xunit;

namespace RepoTeto.Tests
{
    public class ModelTests
    {
        /// <summary>A temporary copy of the shipped assets, as the plug-in finds them beside its DLL.</summary>
        internal static string CopyAssets()
        {
            // The "N" format gives 32 hex digits with no hyphens, so each test gets a directory no
            // other test shares.
            string directory = Path.Combine(Path.GetTempPath(), "teto-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(directory);
            // Only top-level files are copied; any subdirectories under assets are not.
            foreach (string file in Directory.GetFiles(Path.Combine(AppContext.BaseDirectory, "assets")))
                File.Copy(file, Path.Combine(directory, Path.GetFileName(file)));
            return directory;
        }
        internal static RuntimeModelAssets Create(string directory)
        {
            return RuntimeModelFactory.Create(directory, SemiBotsPlugin.GetPrefabFlat(0));
        }
        private static Texture2D Image(int width, params byte[] reds)
        {
            // The height is derived from the byte count, so width 3 with six values gives a 3×2
            // image. Each value becomes a red channel, with green and blue at zero and alpha at
            // 255.
            var image = new Texture2D(width, reds.Length / width, TextureFormat.RGBA32, false);
            image.SetPixels32(reds.Select(r => new Color32(r, 0, 0, 255)).ToArray());
            return image;
        }
        private static byte[] Mirrored(Texture2D image)
        {
            Color32[] pixels = image.GetPixels32();
            // For index i the column is i % width, and the row starts at i - column. The pixel is
            // read from column width-1-column of the same row. With width 3, a row of 1,2,3
            // becomes 3,2,1.
            return pixels.Select((p, i) => pixels[i - i % image.width + image.width - 1 - i % image.width].r).ToArray();
        }

        [Fact]
        public void CreateBuildsTetoPeartoAndTheirPortraits()
        {
            string directory = CopyAssets();
            GameObject reference = SemiBotsPlugin.GetPrefabFlat(0);
            RuntimeModelAssets result = RuntimeModelFactory.Create(directory, reference);

            GameObject prefab = result.Prefab;
            Assert.Equal("KasaneTeto", prefab.name);
            var body = prefab.transform.Find("Body").GetComponent<SkinnedMeshRenderer>();
            Assert.Equal(644, body.sharedMesh.vertices.Length);
            Material[] materials = body.sharedMaterials;
            Assert.Equal(new[] { "Teto_body", "Teto_face", "Teto_hair", "Teto_accessory" }, materials.Select(m => m.name));
            Assert.Equal(materials.Length, body.sharedMesh.subMeshCount);
            Assert.All(materials, m => Assert.Equal(2450, m.renderQueue));
            Material[] surfaces = reference.transform.Find("Body").GetComponent<SkinnedMeshRenderer>().sharedMaterials;
            // Body and accessory take the shader of reference slot 0, the face takes slot 2 and
            // hair takes slot 4.
            Assert.Equal(new[] { surfaces[0].shader, surfaces[2].shader, surfaces[4].shader, surfaces[0].shader }, materials.Select(m => m.shader));
            // The two shaders must differ, or the slot check above could not tell body from face.
            Assert.NotEqual(surfaces[0].shader, surfaces[2].shader);
            // body: 10 bones of 4 faces with outline, face: 3 bones without.
            int[] outlined = body.sharedMesh.GetTriangles(0);
            // 10 bones × 4 faces × 3 indices gives 120 indices, and the outline doubles that to
            // 240.
            Assert.Equal(2 * 10 * 12, outlined.Length);
            // Each triangle in the second half repeats the first-half triangle with its last two
            // indices swapped, which reverses its winding.
            for (int i = 0; i < 120; i += 3) Assert.Equal(new[] { outlined[i], outlined[i + 2], outlined[i + 1] }, outlined.Skip(120 + i).Take(3));
            // 3 bones × 4 faces × 3 indices gives 36 indices, with no outline copy.
            Assert.Equal(3 * 12, body.sharedMesh.GetTriangles(1).Length);

            Transform small = prefab.transform.Find("Smol");
            var pear = small.GetComponentInChildren<SkinnedMeshRenderer>(true);
            Assert.Equal("Pearto", pear.sharedMesh.name);
            int hips = Array.IndexOf(pear.bones, small.GetComponent<Animator>().GetBoneTransform(HumanBodyBones.Hips));
            // Every Pearto vertex is bound fully to the hips bone of the Smol animator.
            Assert.All(pear.sharedMesh.boneWeights, w => { Assert.Equal(hips, w.boneIndex0); Assert.Equal(1f, w.weight0); });

            var hair = prefab.GetComponent<TetoHairMotion>();
            Assert.Same(prefab.GetComponent<Animator>().GetBoneTransform(HumanBodyBones.Head), hair.Head);
            Assert.Equal(7, hair.Roots.Length);
            Assert.All(hair.Roots, root => Assert.Same(hair.Head, root.parent));

            foreach (Texture2D portrait in new[] { result.Thumbnail, result.Chibi, result.ChibiTalk }) { Assert.Equal(256, portrait.width); Assert.Equal(256, portrait.height); }
            Assert.Equal(Mirrored(result.Chibi), result.ChibiTalk.GetPixels32().Select(p => p.r));
            // Create writes these previews and portraits into the asset directory as a side
            // effect.
            foreach (string file in new[] { "preview-teto.png", "preview-pearto.png", "preview-upperbody.png", "teto-thumbnail.png", "teto-lobby.png", "teto-lobby-talk.png" })
                Assert.True(File.Exists(Path.Combine(directory, file)), file);
            Directory.Delete(directory, true);
        }

        [Fact]
        public void SecondCreateLoadsTheWrittenPortraitsAndMirrorsAMissingTalkPortrait()
        {
            string directory = CopyAssets();
            // The first call writes the portraits, which the lines below then overwrite or delete.
            Create(directory);
            File.WriteAllBytes(Path.Combine(directory, "teto-thumbnail.png"), Image(2, 9, 8, 7, 6).EncodeToPNG());
            File.WriteAllBytes(Path.Combine(directory, "teto-lobby.png"), Image(3, 1, 2, 3, 4, 5, 6).EncodeToPNG());
            File.Delete(Path.Combine(directory, "teto-lobby-talk.png"));

            RuntimeModelAssets second = Create(directory);
            // The written files are loaded as they are, even though they are much smaller than the
            // generated 256×256 portraits.
            Assert.Equal(new byte[] { 9, 8, 7, 6 }, second.Thumbnail.GetPixels32().Select(p => p.r));
            Assert.Equal(new byte[] { 1, 2, 3, 4, 5, 6 }, second.Chibi.GetPixels32().Select(p => p.r));
            // With the talk file missing, the lobby image is mirrored row by row, so 1,2,3 / 4,5,6
            // becomes 3,2,1 / 6,5,4.
            Assert.Equal(new byte[] { 3, 2, 1, 6, 5, 4 }, second.ChibiTalk.GetPixels32().Select(p => p.r));
            // The mirrored talk portrait is also saved back to disk.
            Assert.True(File.Exists(Path.Combine(directory, "teto-lobby-talk.png")));
            Directory.Delete(directory, true);
        }

        [Fact]
        public void DamagedPreparedFilesAreRejected()
        {
            string directory = CopyAssets();
            string teto = Path.Combine(directory, "teto.rpm"), pear = Path.Combine(directory, "pearto.rpm");
            byte[] model = File.ReadAllBytes(teto), pearModel = File.ReadAllBytes(pear);
            // Each case writes damaged bytes, expects the exact message, then restores both model
            // files so the next case starts from intact data.
            Action<string, byte[], string> rejects = (path, bytes, message) =>
            {
                File.WriteAllBytes(path, bytes);
                Assert.Equal(message, Assert.Throws<System.IO.InvalidDataException>(() => Create(directory)).Message);
                File.WriteAllBytes(teto, model); File.WriteAllBytes(pear, pearModel);
            };
            // Only the first 8 bytes, the format header, are replaced; the rest of the model is
            // kept.
            rejects(teto, System.Text.Encoding.ASCII.GetBytes("TETO0002").Concat(model.Skip(8)).ToArray(), "Unknown Teto model format.");
            // One extra zero byte after a valid model must be refused.
            rejects(teto, model.Concat(new byte[] { 0 }).ToArray(), "Trailing model data.");
            // Latin-1 maps each byte to one character and back, so the swap changes only the name.
            // Both names are 8 characters long, which keeps every offset, and the new name holds a
            // slash.
            rejects(teto, System.Text.Encoding.Latin1.GetBytes(System.Text.Encoding.Latin1.GetString(model).Replace("teto.png", "x/to.png")), "Invalid texture filename.");
            rejects(pear, System.Text.Encoding.ASCII.GetBytes("PEAR0002").Concat(pearModel.Skip(8)).ToArray(), "Unknown pear format.");
            Directory.Delete(directory, true);
        }
    }
}
