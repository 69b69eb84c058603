/*
 * Checks the plug-in's start through BepInEx's Chainloader: the config file it writes, the Harmony
 * patches it applies, and its refusal to start beside an incompatible plug-in. Each test first
 * reads Started.Plugin, so the one shared start has run before anything is inspected. The refusal
 * test starts a second time in its own folder and restores the Chainloader's shared state
 * afterwards.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using Xunit;

namespace CoreOverhaul.Tests
{
    // Installed beside the plug-in in StartTests.RefusedBesideAnIncompatiblePlugin; one of its BepInIncompatibility ids.
    [BepInPlugin("com.drabevex.keeploaded", "Keep Loaded", "1.0.0")]
    public class KeepLoadedPlugin : BaseUnityPlugin { }

    public class StartTests
    {
        [Fact]
        public void WritesConfigWithEveryFeatureSection()
        {
            // Reading Plugin triggers the single shared start; the config must be written to the
            // path Started chose.
            var plugin = Started.Plugin;
            Assert.Equal(Started.ConfigPath, plugin.Config.ConfigFilePath);
            var text = File.ReadAllText(Started.ConfigPath);
            // Every feature's section, one number each from 00 to 32, and the debug section; no other.
            string[] sections =
            [
                "00 - General", "01 - Parrying", "02 - Kicking", "03 - Armor", "04 - Shields", "05 - Weapon Damage",
                "06 - Two-Handed Weapons", "07 - Equip Load", "08 - Bows", "09 - Crossbows", "10 - Early Magic",
                "11 - Skill Specialization", "12 - Stamina", "13 - Food", "14 - Inventory", "15 - Sneak", "16 - Fall Damage",
                "17 - Respawn", "18 - World Progression", "19 - Ashlands", "20 - Resting", "21 - Paths", "22 - Grappling Hook",
                "23 - Building", "24 - Ballista", "25 - Terrain Tools", "26 - Hammer Repair", "27 - Wisplight",
                "28 - Linked Stations", "29 - Cartography Table", "30 - Deep North Gems", "31 - Frostfire Weapons",
                "32 - Partial Set Bonuses", "Debug",
            ];
            // Section lines are stripped of brackets and sorted before the comparison, so their
            // order in the file does not matter but any extra section does: the old sections
            // Started wrote beforehand, such as 14 - Sneak, must be gone.
            Assert.Equal(sections, text.Split('\n').Where(line => line.StartsWith('[')).Select(line => line.Trim().Trim('[', ']')).Order());
            Assert.Contains("Lock Configuration = true", text);
        }

        // Each [HarmonyPatch] class that PatchAll applies (Prepare true) has its patch on its target, by Harmony's patch info.
        [Fact]
        public void PatchesEveryPatchClassTarget()
        {
            _ = Started.Plugin;
            var missing = new List<string>();
            var classes = 0;
            foreach (var type in AccessTools.GetTypesFromAssembly(typeof(CoreOverhaulPlugin).Assembly))
            {
                var attributes = HarmonyMethodExtensions.GetFromType(type);
                if (attributes.Count == 0) continue;
                // A class whose Prepare returns false is not applied by PatchAll, so it is skipped
                // and not counted.
                if (AccessTools.Method(type, "Prepare") is { } prepare && !(bool)prepare.Invoke(null, null)) continue;
                classes++;
                var info = HarmonyMethod.Merge(attributes);
                // Targets come from TargetMethods, otherwise from TargetMethod, otherwise from the
                // method named by the merged attributes; a null target is reported as missing.
                List<MethodBase> targets = AccessTools.Method(type, "TargetMethods") is { } many ? [.. (IEnumerable<MethodBase>)many.Invoke(null, null)]
                    : AccessTools.Method(type, "TargetMethod") is { } one ? [(MethodBase)one.Invoke(null, null)]
                    : [AccessTools.Method(info.declaringType, info.methodName, info.argumentTypes)];
                foreach (var target in targets)
                {
                    var patches = target == null ? null : Harmony.GetPatchInfo(target);
                    // A target counts only if one of its prefixes, postfixes, transpilers or
                    // finalizers has this plug-in's id as owner and was declared in this class.
                    if (patches == null || !patches.Prefixes.Concat(patches.Postfixes).Concat(patches.Transpilers).Concat(patches.Finalizers)
                        .Any(patch => patch.owner == CoreOverhaulPlugin.Guid && patch.PatchMethod.DeclaringType == type))
                        missing.Add($"{type.FullName} -> {info.declaringType?.Name}.{target?.Name ?? info.methodName}");
                }
            }
            // Guards against a scan that finds no classes, which would leave missing empty and let
            // the test pass.
            Assert.True(classes > 100, $"only {classes} patch classes found");
            Assert.Empty(missing);
        }

        // A second start into another folder with KeepLoadedPlugin installed: refused before it is created, so nothing
        // is patched again; the first start's plug-in list and config folder are put back afterwards.
        [Fact]
        public void RefusedBesideAnIncompatiblePlugin()
        {
            _ = Started.Plugin;
            // Counted before the second start, so any patching it did would change the total.
            var patched = Harmony.GetAllPatchedMethods().Count();
            var infos = Chainloader.PluginInfos.ToList();
            var configPath = BepInEx.Paths.ConfigPath;
            var folder = Path.Combine(Started.Folder, "refused");
            var plugins = Path.Combine(folder, "BepInEx", "plugins");
            Directory.CreateDirectory(plugins);
            // The test assembly, which holds KeepLoadedPlugin, is copied into the new plugins
            // folder so the second start finds it.
            var installed = typeof(KeepLoadedPlugin).Assembly.Location;
            File.Copy(installed, Path.Combine(plugins, Path.GetFileName(installed)));
            try
            {
                var loaded = Chainloader.Start(folder, typeof(CoreOverhaulPlugin).Assembly);
                // The refusal is recorded under the plug-in's id. The plug-in is absent from the
                // loaded list while the other plug-in loads, no config file is written, and the
                // count of patched methods is unchanged.
                Assert.Contains("com.drabevex.keeploaded", Chainloader.Refused[CoreOverhaulPlugin.Guid]);
                Assert.DoesNotContain(loaded, info => info.Metadata.GUID == CoreOverhaulPlugin.Guid);
                Assert.Contains(loaded, info => info.Instance is KeepLoadedPlugin);
                Assert.False(File.Exists(Path.Combine(folder, "BepInEx", "config", CoreOverhaulPlugin.Guid + ".cfg")));
                Assert.Equal(patched, Harmony.GetAllPatchedMethods().Count());
            }
            finally
            {
                // PluginInfos and ConfigPath are shared state that the second start changed; they
                // are restored even when an assert fails.
                Chainloader.PluginInfos.Clear();
                foreach (var pair in infos) Chainloader.PluginInfos.Add(pair.Key, pair.Value);
                BepInEx.Paths.ConfigPath = configPath;
            }
        }
    }
}
