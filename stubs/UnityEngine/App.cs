// Stand-in for the Unity engine's application, scenes, log and frame clock. The host program
// drives it: it loads scenes and steps frames itself.
using System;
using System.Linq;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }

    public struct Scene
    {
        public string name { get; internal set; }
    }

    public static class SceneManager
    {
        public static event Action<Scene, LoadSceneMode> sceneLoaded;
        /// <summary>Replaces the scene: destroys every root object not kept by DontDestroyOnLoad, then raises sceneLoaded.</summary>
        public static void LoadScene(string sceneName)
        {
            foreach (var root in GameObject.roots.Where(o => !o.persistent).ToArray()) Object.Destroy(root);
            var loaded = sceneLoaded;
            if (loaded != null) loaded(new Scene { name = sceneName }, LoadSceneMode.Single);
        }
    }
}

namespace UnityEngine
{
    public static class Debug
    {
        public static void Log(object message) { Console.WriteLine(message); }
        public static void LogError(object message) { Console.WriteLine(message); }
    }

    public static class Application
    {
        public static event Action quitting;
        /// <summary>Raises quitting, then ends the host's process.</summary>
        public static void Quit()
        {
            if (quitting != null) quitting();
            Environment.Exit(0);
        }
    }

    public static class Time
    {
        public static float deltaTime { get; private set; }
        /// <summary>
        /// One frame of the host's loop: sets deltaTime, then calls LateUpdate on every enabled
        /// behaviour of the tree that is active.
        /// </summary>
        public static void Step(GameObject root, float frameTime)
        {
            deltaTime = frameTime;
            if (!root.activeInHierarchy) return;
            foreach (var behaviour in root.GetComponentsInChildren<MonoBehaviour>(false))
                if (behaviour.enabled) behaviour.Send("LateUpdate");
        }
    }
}
