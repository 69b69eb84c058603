// Stand-in for BepInEx's plug-in API: the plug-in attributes, BaseUnityPlugin, PluginInfo and Paths.
using System;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin(string GUID, string Name, string Version) : Attribute
    {
        public string GUID { get; } = GUID;
        public string Name { get; } = Name;
        public string Version { get; } = Version;
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency(string DependencyGUID, BepInDependency.DependencyFlags Flags = BepInDependency.DependencyFlags.HardDependency) : Attribute
    {
        [Flags] public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        public string DependencyGUID { get; } = DependencyGUID;
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInIncompatibility(string IncompatibilityGUID) : Attribute
    {
        public string IncompatibilityGUID { get; } = IncompatibilityGUID;
    }

    // The config folder; the loader (Chainloader.Start) sets it to <game folder>/BepInEx/config.
    public static class Paths
    {
        public static string ConfigPath { get; set; } = Path.Combine("BepInEx", "config");
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; init; }
        public BaseUnityPlugin Instance { get; set; }
        public string Location { get; init; }
        internal Type Type { get; init; }
    }

    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        // As the loader creates it: the config file <ConfigPath>/<GUID>.cfg and a log named after the plug-in.
        protected BaseUnityPlugin()
        {
            var metadata = GetType().GetCustomAttribute<BepInPlugin>();
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), true);
            Logger = new ManualLogSource(metadata.Name);
        }

        public ConfigFile Config { get; }
        public ManualLogSource Logger { get; }
    }
}
