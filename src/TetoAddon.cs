/*
 * Registers one extra character model with a base BepInEx mod once the first scene has loaded, by
 * editing that mod's static lists and dictionaries through reflection. Before changing anything,
 * it checks the SHA-256 of the base assembly against a fixed hash, checks that the lists are
 * aligned, and loads the prefab and portraits from an asset bundle or builds them at runtime.
 * Every base collection is then appended to in a single statement. Other plugins queue callbacks
 * through AfterTetoRegistered: they run at once if the model id is already set, or are flushed at
 * the end of RegisterModel. A "--teto-self-test" argument also checks the base upgrade multipliers
 * and then quits.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;

using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;

using UnityEngine;

using UnityEngine.Rendering;
using UnityEngine.SceneManagement;

namespace RepoTeto
{
    [BepInPlugin("local.repo.tetoaddon", "R.E.P.O. Teto Addon", "0.2.10")]
    [BepInDependency("UmamusumeSemiBots", BepInDependency.DependencyFlags.HardDependency)]
    public sealed class TetoAddon : BaseUnityPlugin
    {
        /// <summary>
        /// Callbacks that arrive before registration wait here and are drained once by
        /// RegisterModel. If registration throws, they stay queued and never run.
        /// </summary>
        private static readonly List<Action> pendingRegistrations = new List<Action>();
        /// <summary>
        /// A value of -1 means not registered. It is set to the appended model index only after
        /// every base collection has been updated.
        /// </summary>
        private static int registeredModelId = -1;
        private static int registeredSlotId = -1;
        /// <summary>
        /// This is compared with the uppercase hex SHA-256 of the base assembly file, with the
        /// dashes removed. Any other build is rejected.
        /// </summary>
        private const string ExpectedBaseHash = "C5C0DAF063A670313CA7DAD45DF7257DF916F7AA0E2B7D9AE8129E53244F68B5";
        private const string ModelName = "KasaneTeto";
        /// <summary>
        /// The same key serves both as the prefab cache key and as the model's asset path entry.
        /// </summary>
        private const string CacheKey = "repo-teto/kasaneteto.prefab";
        /// <summary>
        /// Passed positionally as the first and third growth-packet constructor arguments. The log
        /// reports them as +30% speed and power.
        /// </summary>
        private const int SpeedGrowth = 30;
        private const int PowerGrowth = 30;

        private AssetBundle bundle;
        private RuntimeModelAssets runtimeAssets;
        private static TetoAddon activeInstance;
        public static int RegisteredModelId { get { return registeredModelId; } }
        public static int RegisteredSlotId { get { return registeredSlotId; } }

        // Runs the supplied method in the base-selection context after Teto is ready.
        public static void AfterTetoRegistered(Action registerCharacter)
        {
            if (registerCharacter == null) throw new ArgumentNullException("registerCharacter");
            // Until a model id exists, the callback is only queued. RegisterModel later runs the
            // queue in insertion order.
            if (RegisteredModelId < 0) { pendingRegistrations.Add(registerCharacter); return; }
            RunRegistration(registerCharacter);
        }
        /// <summary>
        /// Exceptions are logged and not rethrown, so one failing dependent does not stop the other
        /// callbacks in the drain loop.
        /// </summary>
        private static void RunRegistration(Action callback)
        {
            try { callback(); }
            catch (Exception exception)
            {
                // Falls back to Unity's logger when no plugin instance has been created yet.
                if (activeInstance != null) activeInstance.Logger.LogError("Dependent character registration failed: " + exception);
                else Debug.LogError("[TetoAddon] Dependent character registration failed: " + exception);
            }
        }

        private void Awake()
        {
            activeInstance = this;
            // Work is deferred to the first sceneLoaded event. The handler unsubscribes itself, so
            // it runs once.
            SceneManager.sceneLoaded += RegisterAfterSceneLoad;
            Logger.LogInfo("Teto initialization queued for the first loaded scene.");
        }

        private void RegisterAfterSceneLoad(Scene scene, LoadSceneMode mode)
        {
            // Unsubscribing first means later scene loads never retry, even when RegisterModel
            // throws.
            SceneManager.sceneLoaded -= RegisterAfterSceneLoad;
            Logger.LogInfo("Preparing Teto after scene load: " + scene.name);
            try { RegisterModel(); }
            catch (Exception exception) { Logger.LogError("Teto was not registered: " + exception); }
            // In self-test mode the game quits after the attempt, whether or not registration
            // succeeded.
            if (Array.IndexOf(Environment.GetCommandLineArgs(), "--teto-self-test") >= 0) Application.Quit();
        }

        private void OnDestroy()
        {
            // Removes the handler from the static event in case no scene loaded before the plugin
            // was destroyed.
            SceneManager.sceneLoaded -= RegisterAfterSceneLoad;
        }

        private void RegisterModel()
        {
            PluginInfo semibots;
            // The base plugin is found by its GUID. Its instance type is the target of all the
            // reflection below.
            if (!Chainloader.PluginInfos.TryGetValue("UmamusumeSemiBots", out semibots)) throw new InvalidOperationException("UmamusumeSemibots is required.");
            var plugin = semibots.Instance.GetType();
            // A hash mismatch stops registration before any reflected field is read or changed.
            using (var sha256 = System.Security.Cryptography.SHA256.Create())
            using (var stream = File.OpenRead(plugin.Assembly.Location))
                if (!string.Equals(BitConverter.ToString(sha256.ComputeHash(stream)).Replace("-", ""), ExpectedBaseHash, StringComparison.Ordinal))
                    throw new InvalidOperationException("This addon supports the inspected UmamusumeSemibots 2.1.0 DLL only.");

            var pluginFolder = Path.GetDirectoryName(Info.Location);
            var bundlePath = Path.Combine(pluginFolder, "tetoassets");
            // ReadField throws on a missing or differently typed field, so these reads fail before
            // any mutation happens.
            var modelNames = ReadField<List<string>>(plugin, "ModelNames");
            var modelAssetPaths = ReadField<List<string>>(plugin, "ModelAssetPaths");
            var thumbnails = ReadField<List<Texture2D>>(plugin, "Thumbnails");
            var chibis = ReadField<List<Texture2D>>(plugin, "Chibis");
            var chibisTalking = ReadField<List<Texture2D>>(plugin, "ChibisTalking");
            var modelGroups = ReadField<List<List<int>>>(plugin, "ModelOutfitGroups");
            var slotSelection = ReadField<Dictionary<int, int>>(plugin, "SlotOutfitSelection");
            var colorToModel = ReadField<Dictionary<int, int>>(plugin, "ColorToModel");
            var prefabs = ReadField<Dictionary<string, GameObject>>(plugin, "_loadedPrefabs");
            if (modelNames.Contains(ModelName)) throw new InvalidOperationException("KasaneTeto is already registered.");
            // The new model id is the current list length, which is the index the model takes
            // after the append. For example, 5 names give model id 5.
            var modelId = modelNames.Count;
            // All four per-model lists must share this length, so that one append keeps index
            // modelId pointing at matching entries.
            if (modelAssetPaths.Count != modelId || thumbnails.Count != modelId || chibis.Count != modelId || chibisTalking.Count != modelId) throw new InvalidOperationException("Base model lists are not aligned; refusing registration.");
            // The slot id comes from the outfit group count and can differ from the model id. For
            // example, 5 models in 4 groups give slot 4.
            var slotId = modelGroups.Count;
            // Dictionary.Add throws on a duplicate key. Checking first prevents a throw halfway
            // through the append statement, which would leave the collections partly updated.
            if (slotSelection.ContainsKey(slotId) || colorToModel.ContainsKey(slotId) || prefabs.ContainsKey(CacheKey)) throw new InvalidOperationException("Model slot/cache collision; refusing registration.");

            // Passing true makes GetType throw if the type is absent, instead of returning null.
            var growthType = plugin.Assembly.GetType("UmamusumeSemiBots.UmaGrowthRateData", true);
            var packetType = plugin.Assembly.GetType("UmamusumeSemiBots.UmaGrowthRates", true);
            var growthTable = ReadField<IDictionary>(growthType, "UmaGrowthRateTable");
            if (growthTable.Contains(ModelName)) throw new InvalidOperationException("Teto growth rates already exist; refusing registration.");
            // Keep the base mod's single upgrade-rate switch authoritative: its
            // original gameplay patch uses multiplier 1.3 only when this flag is
            // true. Do not maintain a second enable flag in the addon.
            var growth = Activator.CreateInstance(packetType, new object[] { SpeedGrowth, 0, PowerGrowth, 0, 0 });

            var loader = plugin.GetMethod("GetPrefabFlat", BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public);
            // modelId == 0 means the base list has no model 0 to borrow the animator and crouch
            // offset from.
            if (loader == null || modelId == 0) throw new InvalidOperationException("Reference prefab loader is unavailable.");
            var reference = loader.Invoke(null, new object[] { 0 }) as GameObject;
            var referenceAnimator = reference == null ? null : reference.GetComponent<Animator>();
            if (referenceAnimator == null || referenceAnimator.runtimeAnimatorController == null) throw new InvalidOperationException("Reference animation controller is unavailable.");
            GameObject prefab = null;
            Texture2D thumbnail = null, chibi = null, chibiTalk = null;
            // A "tetoassets" bundle next to the plugin takes precedence. Otherwise the model is
            // built from two .rpm files under "assets".
            if (File.Exists(bundlePath))
            {
                // The bundle is held in a field and is not unloaded here.
                bundle = AssetBundle.LoadFromFile(bundlePath);
                if (bundle == null) throw new InvalidOperationException("Could not read tetoassets.");
                // Assets are looked up by fixed names. Any missing asset comes back null and is
                // caught by the shared check below.
                prefab = bundle.LoadAsset<GameObject>(ModelName); thumbnail = bundle.LoadAsset<Texture2D>("KasaneTetoThumbnail"); chibi = bundle.LoadAsset<Texture2D>("KasaneTetoChibi"); chibiTalk = bundle.LoadAsset<Texture2D>("KasaneTetoChibiTalk");
            }
            else
            {
                var assets = Path.Combine(pluginFolder, "assets");
                if (!File.Exists(Path.Combine(assets, "teto.rpm")) || !File.Exists(Path.Combine(assets, "pearto.rpm"))) throw new FileNotFoundException("Prepared Teto and Pearto data is missing.");
                runtimeAssets = RuntimeModelFactory.Create(assets, reference);
                prefab = runtimeAssets.Prefab; thumbnail = runtimeAssets.Thumbnail; chibi = runtimeAssets.Chibi; chibiTalk = runtimeAssets.ChibiTalk;
            }
            // This check covers both sources, the bundle and the factory.
            if (prefab == null || thumbnail == null || chibi == null || chibiTalk == null) throw new InvalidOperationException("The prefab and portrait textures are required.");
            ValidatePrefab(prefab);
            // The base model's controller is borrowed. ValidatePrefab has already guaranteed the
            // root Animator this line dereferences.
            prefab.GetComponent<Animator>().runtimeAnimatorController = referenceAnimator.runtimeAnimatorController;
            // The prefab name is set to ModelName, the same key used in the growth and crouch
            // tables.
            prefab.name = ModelName;

            var crouchType = plugin.Assembly.GetType("UmamusumeSemiBots.UmaModelCrouchData");
            var crouchOffsets = ReadField<Dictionary<string, float>>(crouchType, "CrouchOffsets");
            float originalCrouchOffset;
            // The crouch table is keyed by file name without extension. For example, "Foo.prefab"
            // looks up "Foo".
            if (!crouchOffsets.TryGetValue(Path.GetFileNameWithoutExtension(modelNames[0]), out originalCrouchOffset)) throw new InvalidOperationException("Reference model has no calibrated crouch camera distance.");
            // Assignment through the indexer overwrites an existing entry instead of throwing.
            crouchOffsets[ModelName] = originalCrouchOffset;
            Logger.LogInfo("Teto crouch camera uses reference " + modelNames[0] + ": " + originalCrouchOffset);

            // Every mutation happens here, after all checks. Each per-model list grows by one, so
            // index modelId is valid in every one of them, and the new slot maps to outfit 0 and
            // to modelId.
            growthTable.Add(ModelName, growth); prefabs.Add(CacheKey, prefab); modelNames.Add(ModelName); modelAssetPaths.Add(CacheKey); thumbnails.Add(thumbnail); chibis.Add(chibi); chibisTalking.Add(chibiTalk); modelGroups.Add(new List<int> { modelId }); slotSelection.Add(slotId, 0); colorToModel.Add(slotId, modelId);
            Logger.LogInfo("Kasane Teto registered: slot=" + slotId + ", model=" + modelId + ". Both players need identical base mod and addon assets.");
            Logger.LogInfo("Teto growth rates: Speed=+30%, Power=+30%; Stamina/Guts/Wit=0%. Uses the base mod's upgrade multipliers and EnableGrowthRates setting.");
            // If this self-test throws, the collections are already changed but the id fields stay
            // -1 and queued callbacks do not run.
            if (Array.IndexOf(Environment.GetCommandLineArgs(), "--teto-self-test") >= 0) ValidateGrowthMultipliers(plugin);
            // The id is set before the queue is drained. A callback that calls AfterTetoRegistered
            // therefore runs directly instead of being queued again.
            registeredModelId = modelId;
            registeredSlotId = slotId;
            // Taking a snapshot and then clearing avoids modifying the list while it is being
            // iterated.
            var pending = pendingRegistrations.ToArray();
            pendingRegistrations.Clear();
            foreach (var callback in pending) RunRegistration(callback);
            Logger.LogInfo("Character registration callback ready; pending callbacks processed=" + pending.Length);

            // This call is optional. A missing method is skipped, and a failure only logs the
            // message of the wrapping invocation exception.
            MethodInfo loadSavedModel = plugin.GetMethod("LoadSavedModel", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
            if (loadSavedModel != null)
            {
                try { loadSavedModel.Invoke(semibots.Instance, null); }
                catch (Exception exception) { Logger.LogWarning("Could not restore saved selection: " + exception.Message); }
            }
        }

        /// <summary>
        /// Reads a static field of any visibility. A missing field, a null value, or a type that
        /// fails the "as T" cast all throw with the field name.
        /// </summary>
        private static T ReadField<T>(Type type, string name) where T : class
        {
            var field = type.GetField(name, BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public);
            var value = field == null ? null : field.GetValue(null) as T;
            if (value == null) throw new InvalidOperationException("Missing/incompatible base mod field: " + name);
            return value;
        }
        /// <summary>
        /// Expects 1.3 for speed and strength and 1.0 for the other three stats, compared with
        /// Mathf.Approximately to absorb float rounding. The (float) unboxing cast requires the
        /// getter to return exactly a float.
        /// </summary>
        private static void ValidateGrowthMultipliers(Type modType)
        {
            var patch = modType.GetNestedType("PunManagerUpgradePatch", BindingFlags.NonPublic | BindingFlags.Public);
            var getter = patch == null ? null : patch.GetMethod("GetGrowthMultiplier", BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public);
            if (getter == null) throw new InvalidOperationException("Original growth multiplier method is unavailable.");
            foreach (var stat in new[] { "speed", "strength", "stamina", "health", "range" })
            {
                var multiplier = (float)getter.Invoke(null, new object[] { ModelName, stat });
                var expected = stat == "speed" || stat == "strength" ? 1.3f : 1.0f;
                if (!Mathf.Approximately(multiplier, expected)) throw new InvalidOperationException("Original growth multiplier differs for " + stat + ": " + multiplier);
                Debug.Log("[TetoAddon] Original upgrade multiplier verified: " + stat + "=" + multiplier);
            }
        }
        /// <summary>
        /// Enforces the structure the base mod relies on: a humanoid root Animator, a Body child
        /// with a skinned mesh, the neck bone path, and a Smol child with its own humanoid rig and
        /// eye anchor.
        /// </summary>
        private static void ValidatePrefab(GameObject prefab)
        {
            var animator = prefab.GetComponent<Animator>();
            // Transform.Find searches only direct children unless it is given a slash path, so
            // these must sit directly under the root.
            var body = prefab.transform.Find("Body");
            var pear = prefab.transform.Find("Smol");
            if (animator == null || animator.avatar == null || !animator.avatar.isValid || !animator.avatar.isHuman) throw new InvalidOperationException("KasaneTeto needs a valid Humanoid Animator on its root.");
            if (body == null || body.GetComponent<SkinnedMeshRenderer>() == null) throw new InvalidOperationException("KasaneTeto needs a direct Body child with a SkinnedMeshRenderer.");
            if (prefab.transform.Find("Armature/Hips/Spine/Chest/Neck") == null) throw new InvalidOperationException("Expected Armature/Hips/Spine/Chest/Neck hierarchy is missing.");
            var pearAnimator = pear == null ? null : pear.GetComponent<Animator>();
            if (pearAnimator == null || pearAnimator.avatar == null || !pearAnimator.avatar.isValid || !pearAnimator.avatar.isHuman) throw new InvalidOperationException("Smol needs its own valid Humanoid Animator; a static pear alone does not provide the original chibi IK.");
            // pear cannot be null here because the previous check already required its Animator.
            // Passing true also searches inactive children.
            if (pear.GetComponentInChildren<SkinnedMeshRenderer>(true) == null) throw new InvalidOperationException("Smol needs a SkinnedMeshRenderer.");
            // The anchor must be a direct child of Smol.
            if (pear.Find("SmolEyePosition") == null) throw new InvalidOperationException("Smol/SmolEyePosition anchor is missing.");
        }

    }
}
