/*
 * Tests the addon by starting plug-ins through Host.Start, loading scenes with
 * SceneManager.LoadScene, and comparing the log text the run writes to the console. Capture swaps
 * Console.Out for a buffer around each run. Several things are process-wide: the console writer,
 * Chainloader.PluginInfos and TetoAddon's static fields. For that reason parallel test runs are
 * switched off for the assembly, and every test starts from an emptied plug-in registry.
 */
using System;
using System.Diagnostics;
using System.IO;
using BepInEx.Bootstrap;
using RepoTeto;
using UmamusumeSemiBots;
using UnityEngine.SceneManagement;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RepoTeto.Tests
{
    public class AddonTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so this clears plug-ins registered by an
        /// earlier test before the next one starts any.
        /// </summary>
        public AddonTests() { Chainloader.PluginInfos.Clear(); }

        internal static string Capture(Action action)
        {
            TextWriter console = Console.Out;
            var output = new StringWriter();
            Console.SetOut(output);
            // The finally block puts the original writer back even when the action throws, so
            // later tests do not log into a buffer nobody reads.
            try { action(); } finally { Console.SetOut(console); }
            return output.ToString();
        }

        [Fact]
        public void FirstSceneLoadTriesOnceAndTheBaseBuildCheckRefusesTheStandIn()
        {
            string output = Capture(() =>
            {
                Host.Start(typeof(SemiBotsPlugin), typeof(TetoAddon));
                SceneManager.LoadScene("Main");
                SceneManager.LoadScene("Second");
            });
            Assert.StartsWith("[Info   :R.E.P.O. Teto Addon] Teto initialization queued for the first loaded scene." + Environment.NewLine +
                "[Info   :R.E.P.O. Teto Addon] Preparing Teto after scene load: Main" + Environment.NewLine +
                "[Error  :R.E.P.O. Teto Addon] Teto was not registered: System.InvalidOperationException: This addon supports the inspected UmamusumeSemibots 2.1.0 DLL only.", output);
            // Splitting on "Preparing Teto" gives one part per preparation message plus the text
            // before it. Exactly one of those parts must hold the failure, so the failure follows
            // a single attempt.
            Assert.Single(output.Split("Preparing Teto"), part => part.Contains("Teto was not registered"));
            Assert.DoesNotContain("Second", output);
            // After the refused registration both ids are expected to stay at -1.
            Assert.Equal(-1, TetoAddon.RegisteredModelId);
            Assert.Equal(-1, TetoAddon.RegisteredSlotId);
        }

        [Fact]
        public void WithoutTheBaseModTheAttemptSaysItIsRequired()
        {
            // Only the addon is started here, so the base plug-in is absent when the scene loads.
            string output = Capture(() => { Host.Start(typeof(TetoAddon)); SceneManager.LoadScene("Main"); });
            Assert.Contains("[Error  :R.E.P.O. Teto Addon] Teto was not registered: System.InvalidOperationException: UmamusumeSemibots is required.", output);
        }

        [Fact]
        public void SelfTestRunQuitsAfterItsOneAttempt()
        {
            // The self-test runs in its own dotnet process because Application.Quit ends the run
            // and would end this test host too.
            var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true };
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Example.dll"));
            start.ArgumentList.Add("--teto-self-test");
            using (var host = Process.Start(start))
            {
                string output = host.StandardOutput.ReadToEnd();
                host.WaitForExit();
                Assert.Equal(0, host.ExitCode);
                // Carriage returns are removed so the pattern also matches Windows line endings.
                // It accepts optional stack-trace lines, which start with three spaces and "at",
                // between the error and the final Quit line.
                Assert.Matches(@"Teto was not registered: [^\n]*DLL only\.(\n   at [^\n]*)*\nHost: Application\.Quit, the run ends\.\n$", output.Replace("\r", ""));
            }
        }

        [Fact]
        public void PluginDestroyedBeforeAnySceneMakesNoAttempt()
        {
            string output = Capture(() =>
            {
                // The object Host.Start returns is destroyed before any scene loads.
                UnityEngine.Object.Destroy(Host.Start(typeof(SemiBotsPlugin), typeof(TetoAddon)));
                SceneManager.LoadScene("Main");
            });
            Assert.DoesNotContain("Preparing Teto", output);
        }

        [Fact]
        public void AfterTetoRegisteredRejectsNullAndQueuesCallbacksUntilTetoIsRegistered()
        {
            // A null callback fails at once rather than being queued.
            Assert.Throws<ArgumentNullException>(() => TetoAddon.AfterTetoRegistered(null));
            bool ran = false;
            TetoAddon.AfterTetoRegistered(() => ran = true);
            Assert.False(ran);
        }
    }
}
