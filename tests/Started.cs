using System;
using System.Globalization;
using System.IO;
using BepInEx.Bootstrap;
using CoreOverhaul;
using Xunit;

// Harmony patches and the plug-in's statics are process-wide: tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CoreOverhaul.Tests
{
    // Starts the plug-in once per test run, as the example does: Chainloader.Start on a temporary game folder.
    // Under the invariant culture, since the plug-in's format strings use the current one.
    public static class Started
    {
        private static readonly Lazy<CoreOverhaulPlugin> plugin = new(() =>
        {
            CultureInfo.DefaultThreadCurrentCulture = CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
            Folder = Path.Combine(Path.GetTempPath(), "coreoverhaul-tests-" + Guid.NewGuid().ToString("N"));
            var plugins = Directory.CreateDirectory(Path.Combine(Folder, "BepInEx", "plugins")).FullName;
            foreach (var mod in Mods) File.Copy(Path.Combine(AppContext.BaseDirectory, mod + ".dll"), Path.Combine(plugins, mod + ".dll"));
            // A config file saved by an older version: values under sections since renamed (CombatTests).
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath));
            File.WriteAllText(ConfigPath, "[01 - Combat]\nFasterKickRecovery = false\nParryWindow = 0.3\nEnemyRange = 50\n[14 - Sneak]\nBonusAtSkillZero = 0.2\n"
                + "[22 - Terrain Tools]\nRadiusGrowthPerLevel = 0.5\n[08 - Early Magic]\nStaffOfEmbersLevel1EitrCost = 5\n");
            Chainloader.Start(Folder, typeof(CoreOverhaulPlugin).Assembly);
            // Elrivia UI is installed (some patches apply only then) but off, as if disabled; its tests turn it on.
            Chainloader.PluginInfos["elrivia.ui"].Instance.enabled = false;
            return (CoreOverhaulPlugin)Chainloader.PluginInfos[CoreOverhaulPlugin.Guid].Instance;
        });

        // The optional mods' stand-ins, installed in the game folder's BepInEx/plugins before the start.
        public static readonly string[] Mods =
        [
            "ConditionalConfigSync",
            "Jewelcrafting",
            "ImpactfulSkills",
            "ZenUI",
            "TreasureMaps",
            "RepairEnemyStructures",
            "DvergerAutomation",
            "ElriviaUI",
        ];

        public static CoreOverhaulPlugin Plugin => plugin.Value;
        public static string Folder { get; private set; }
        public static string ConfigPath => Path.Combine(Folder, "BepInEx", "config", CoreOverhaulPlugin.Guid + ".cfg");
    }
}
