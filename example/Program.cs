// The host's part, standing in for the game and its plug-in loader: a manager object, the base
// mod's stand-in and the add-on joined to it as the loader does, then the first scene. The
// command-line arguments (--teto-self-test, --teto-rebuild-icons) reach the plug-in as they are.
using System;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using RepoTeto;
using UmamusumeSemiBots;
using UnityEngine;
using UnityEngine.SceneManagement;

public static class Host
{
    public static void Main()
    {
        Application.quitting += () => Console.WriteLine("Host: Application.Quit, the run ends.");
        Start(typeof(SemiBotsPlugin), typeof(TetoAddon));
        SceneManager.LoadScene("Main");
    }

    /// <summary>Joins each plug-in to a new manager object as the loader does: its PluginInfo first, then the component.</summary>
    public static GameObject Start(params Type[] plugins)
    {
        var manager = new GameObject("BepInEx_Manager");
        UnityEngine.Object.DontDestroyOnLoad(manager);
        foreach (Type plugin in plugins)
        {
            var metadata = plugin.GetCustomAttribute<BepInPlugin>();
            Chainloader.PluginInfos[metadata.GUID] = new PluginInfo { Location = plugin.Assembly.Location, Metadata = metadata };
            manager.AddComponent(plugin);
        }
        return manager;
    }
}
