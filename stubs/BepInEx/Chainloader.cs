// Stand-in for BepInEx's Chainloader: the loader's part of starting the plug-ins installed in a game folder.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using BepInEx.Logging;

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        private static readonly ManualLogSource Log = new("BepInEx");

        public static Dictionary<string, PluginInfo> PluginInfos { get; } = [];

        // Why each plug-in found by the last Start was refused, by its GUID.
        public static Dictionary<string, string> Refused { get; } = [];

        // Finds the plug-ins (types with [BepInPlugin]) in the given assemblies and in every DLL under
        // <gameFolder>/BepInEx/plugins, refuses each one that names an installed plug-in in its
        // [BepInIncompatibility], puts the rest in PluginInfos and creates them, dependencies first, on one
        // GameObject (so Awake runs) with their config files in <gameFolder>/BepInEx/config. Returns them.
        public static List<PluginInfo> Start(string gameFolder, params Assembly[] assemblies)
        {
            Paths.ConfigPath = Path.Combine(gameFolder, "BepInEx", "config");
            var pluginPath = Path.Combine(gameFolder, "BepInEx", "plugins");
            Directory.CreateDirectory(Paths.ConfigPath);
            Directory.CreateDirectory(pluginPath);
            PluginInfos.Clear();
            Refused.Clear();

            var found = assemblies.Concat(Directory.GetFiles(pluginPath, "*.dll", SearchOption.AllDirectories).Select(Load)).Distinct()
                .SelectMany(Types).Where(t => !t.IsAbstract && t.IsSubclassOf(typeof(BaseUnityPlugin)))
                .Select(t => new PluginInfo { Metadata = t.GetCustomAttribute<BepInPlugin>(), Location = t.Assembly.Location, Type = t })
                .Where(info => info.Metadata != null).ToList();
            foreach (var info in found)
            {
                var clash = info.Type.GetCustomAttributes<BepInIncompatibility>().Select(a => a.IncompatibilityGUID)
                    .FirstOrDefault(guid => found.Any(other => other.Metadata.GUID == guid));
                if (clash != null)
                {
                    Refused[info.Metadata.GUID] = $"incompatible with the installed plug-in {clash}";
                    Log.LogError($"Could not load [{info.Metadata.Name} {info.Metadata.Version}]: {Refused[info.Metadata.GUID]}");
                }
                else PluginInfos[info.Metadata.GUID] = info;
            }

            var ordered = new List<PluginInfo>();
            var seen = new HashSet<PluginInfo>();
            void Visit(PluginInfo info)
            {
                if (!seen.Add(info)) return;
                foreach (var dependency in info.Type.GetCustomAttributes<BepInDependency>())
                    if (PluginInfos.TryGetValue(dependency.DependencyGUID, out var first)) Visit(first);
                ordered.Add(info);
            }
            foreach (var info in PluginInfos.Values) Visit(info);

            var manager = new UnityEngine.GameObject("BepInEx_Manager");
            var addComponent = typeof(UnityEngine.GameObject).GetMethod("AddComponent", Type.EmptyTypes);
            foreach (var info in ordered)
            {
                Log.LogInfo($"Loading [{info.Metadata.Name} {info.Metadata.Version}]");
                try { info.Instance = (BaseUnityPlugin)addComponent.MakeGenericMethod(info.Type).Invoke(manager, null); }
                catch (TargetInvocationException e) { ExceptionDispatchInfo.Throw(e.InnerException); }
            }
            return ordered;
        }

        // An assembly already loaded under the same name is used as it is.
        private static Assembly Load(string path)
        {
            var name = AssemblyName.GetAssemblyName(path).Name;
            return AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == name) ?? Assembly.LoadFrom(path);
        }

        private static IEnumerable<Type> Types(Assembly assembly)
        {
            try { return assembly.GetTypes(); }
            catch (ReflectionTypeLoadException e) { return e.Types.Where(t => t != null); }
        }
    }
}
