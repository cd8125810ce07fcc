// Stand-in for the BepInEx plug-in loader: plug-in attributes, a logger and the chainloader that
// creates each plug-in after those it depends on.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin(string GUID, string Name, string Version) : Attribute
    {
        public string GUID { get; } = GUID;
        public string Name { get; } = Name;
        public Version Version { get; } = new(Version);
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency(string DependencyGUID, BepInDependency.DependencyFlags Flags = BepInDependency.DependencyFlags.HardDependency) : Attribute
    {
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }

        public string DependencyGUID { get; } = DependencyGUID;
        public DependencyFlags Flags { get; } = Flags;
    }

    public sealed class PluginInfo
    {
        public BepInPlugin Metadata { get; set; } = null!;
        public BaseUnityPlugin Instance { get; set; } = null!;
    }

    public sealed class ManualLogSource(string sourceName)
    {
        /// <summary>
        /// Messages go straight to the console with a level and source prefix; in BepInEx they pass
        /// through the registered log listeners instead.
        /// </summary>
        public void LogInfo(object data) => Console.WriteLine($"[Info   :{sourceName}] {data}");

        public void LogWarning(object data) => Console.WriteLine($"[Warning:{sourceName}] {data}");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        /// <summary>
        /// Only the logger is set up here; in BepInEx the base constructor also gives the plug-in
        /// its Info and its Config file.
        /// </summary>
        protected BaseUnityPlugin() => Logger = new ManualLogSource(GetType().GetCustomAttribute<BepInPlugin>()!.Name);

        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new();

        /// <summary>
        /// The host hands in plug-in assemblies. Each plug-in waits for the plug-ins it depends
        /// on, hard or soft, that are among them; one whose hard dependency is missing is skipped.
        /// Each lives on a GameObject kept across scenes.
        /// </summary>
        public static void Load(params Assembly[] assemblies)
        {
            var pending = assemblies.SelectMany(a => a.GetTypes()).Where(t => t.IsSubclassOf(typeof(BaseUnityPlugin)) && !t.IsAbstract).ToList();
            var manager = new GameObject("BepInEx_Manager");
            UnityEngine.Object.DontDestroyOnLoad(manager);
            for (bool progress = true; progress;)
            {
                progress = false;
                foreach (Type type in pending.ToArray())
                {
                    BepInPlugin metadata = type.GetCustomAttribute<BepInPlugin>()!;
                    var dependencies = type.GetCustomAttributes<BepInDependency>().ToList();
                    if (dependencies.Any(d => pending.Any(p => p.GetCustomAttribute<BepInPlugin>()!.GUID == d.DependencyGUID))) continue;
                    pending.Remove(type);
                    progress = true;
                    if (dependencies.Any(d => d.Flags == BepInDependency.DependencyFlags.HardDependency && !PluginInfos.ContainsKey(d.DependencyGUID)))
                    {
                        Console.WriteLine($"[Error  :   BepInEx] {metadata.Name} is missing a dependency; not loaded.");
                        continue;
                    }
                    var info = new PluginInfo { Metadata = metadata };
                    PluginInfos[metadata.GUID] = info;
                    info.Instance = (BaseUnityPlugin)manager.AddComponent(type);
                }
            }
        }
    }
}
