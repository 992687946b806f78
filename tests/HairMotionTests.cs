using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

namespace RepoTeto.Tests
{
    public class HairMotionTests
    {
        private readonly GameObject prefab;

        public HairMotionTests()
        {
            string directory = ModelTests.CopyAssets();
            prefab = ModelTests.Create(directory).Prefab;
            Directory.Delete(directory, true);
        }

        /// <summary>
        /// Moves the whole character by step every frame of frameTime; returns the roots' pitch, yaw
        /// and roll from their rest rotations (the prefab's), in degrees, the same for every assigned root.
        /// </summary>
        private Vector3 Tilt(GameObject teto, Vector3 step, float frameTime, int frames)
        {
            for (int i = 0; i < frames; i++)
            {
                teto.transform.position += step;
                Time.Step(teto, frameTime);
            }
            Transform[] roots = teto.GetComponent<TetoHairMotion>().Roots, rest = prefab.GetComponent<TetoHairMotion>().Roots;
            Quaternion[] tilts = Enumerable.Range(0, roots.Length).Where(i => roots[i]).Select(i => Quaternion.Inverse(rest[i].localRotation) * roots[i].localRotation).ToArray();
            Assert.All(tilts, t => Assert.True(Quaternion.Angle(tilts[0], t) < 0.01f));
            Vector3 euler = tilts[0].eulerAngles;
            return new Vector3(Signed(euler.x), Signed(euler.y), Signed(euler.z));
        }
        private static float Signed(float degrees) { return degrees > 180f ? degrees - 360f : degrees; }

        [Fact]
        public void WalkingForwardTiltsTheHairBack()
        {
            Vector3 tilt = Tilt(UnityEngine.Object.Instantiate(prefab), new Vector3(0f, 0f, 0.02f), 0.02f, 100);
            Assert.Equal(-4f, tilt.x, 1);
            Assert.Equal(0f, tilt.z, 3);
        }

        [Fact]
        public void HairMotionRules()
        {
            // Sideways motion rolls.
            Vector3 sideways = Tilt(UnityEngine.Object.Instantiate(prefab), new Vector3(0.02f, 0f, 0f), 0.02f, 100);
            Assert.Equal(4f, sideways.z, 1);
            Assert.Equal(0f, sideways.x, 3);
            // Fast motion is capped at 12 degrees.
            GameObject running = UnityEngine.Object.Instantiate(prefab);
            Assert.Equal(-12f, Tilt(running, new Vector3(0f, 0f, 0.2f), 0.02f, 100).x, 1);
            // A jump (over 20 units/s) resets the tilt, so the still frame after it is at rest.
            Tilt(running, new Vector3(0f, 0f, 1f), 0.02f, 1);
            Assert.Equal(Vector3.zero, Tilt(running, Vector3.zero, 0.02f, 1));
            // Frame time is clamped to 0.05 s (0.5 units a frame reads as 10 units/s, capped)...
            Assert.Equal(-12f, Tilt(UnityEngine.Object.Instantiate(prefab), new Vector3(0f, 0f, 0.5f), 1f, 40).x, 1);
            // ...and to 0.001 s (0.001 units a frame reads as 1 unit/s, not as a jump).
            Assert.Equal(-4f, Tilt(UnityEngine.Object.Instantiate(prefab), new Vector3(0f, 0f, 0.001f), 0f, 600).x, 1);
            // Switched off while tilted and on again, the hair keeps its true rest: a still frame is at rest.
            GameObject cycled = UnityEngine.Object.Instantiate(prefab);
            var motion = cycled.GetComponent<TetoHairMotion>();
            Tilt(cycled, new Vector3(0f, 0f, 0.02f), 0.02f, 100);
            motion.enabled = false; motion.enabled = true;
            Assert.Equal(Vector3.zero, Tilt(cycled, Vector3.zero, 0.02f, 1));
            // An unassigned root is skipped when the motion starts again; the others still sway.
            motion.Roots[0] = null;
            motion.enabled = false; motion.enabled = true;
            Assert.Equal(-4f, Tilt(cycled, new Vector3(0f, 0f, 0.02f), 0.02f, 100).x, 1);
        }
    }
}
