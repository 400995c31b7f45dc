// Stand-in for the mod loader (BepInEx): the plug-in attribute and base class, the loaded
// plug-in list, and the start that adds each marked class to one object as the loader does.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = Version; }
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    public sealed class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
    }

    public static class Paths
    {
        /// <summary>Where settings files go: BepInEx/config under the working directory unless the host says.</summary>
        public static string ConfigPath { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var meta = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), meta);
        }

        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        /// <summary>
        /// Registers every class marked with <see cref="BepInPlugin"/> in the assemblies, then adds it to
        /// the loader's object (kept across scenes), which runs its Awake.
        /// </summary>
        public static void Start(params Assembly[] assemblies)
        {
            PluginInfos.Clear();
            var manager = new GameObject("BepInEx_Manager");
            UnityEngine.Object.DontDestroyOnLoad(manager);
            foreach (Assembly assembly in assemblies)
                foreach (Type type in assembly.GetTypes())
                {
                    var meta = type.GetCustomAttribute<BepInPlugin>();
                    if (meta == null || !typeof(BaseUnityPlugin).IsAssignableFrom(type)) continue;
                    var info = new PluginInfo { Metadata = meta };
                    PluginInfos[meta.GUID] = info;
                    info.Instance = (BaseUnityPlugin)manager.AddComponent(type);
                }
        }
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        public string SourceName { get; }

        void Log(string level, object data) => Console.WriteLine($"[{level,-7}:{SourceName,10}] {data}");
        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);
    }
}
