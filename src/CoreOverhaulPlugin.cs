/*
 * Sets up the mod at load time: it creates the ConfigSync link if that library is installed, binds
 * every feature's settings, and then applies all Harmony patches. Settings go through BindShared,
 * which registers them for server sync, or through BindLocal, which keeps them on the local
 * machine. The order inside Awake matters. ConfigSync has to exist before any shared entry is
 * registered, all entries have to be bound before saved values are carried over from renamed
 * sections, and patching comes last so patch code never reads an entry that is still null.
 */
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using System.Collections.Generic;
using System.Linq;

namespace CoreOverhaul
{
    [BepInPlugin(Guid, Name, Version)]
    [BepInDependency(ConfigSyncGuid, BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency(TreasureMapsGuid, BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("org.bepinex.plugins.jewelcrafting", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("MidngightsFX.DvergerAutomation", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInIncompatibility(ParryReworkGuid)]
    [BepInIncompatibility(GrappleHookSkillGuid)]
    [BepInIncompatibility(KeepLoadedGuid)]
    [BepInIncompatibility(HammerRepairRadiusGuid)]
    [BepInIncompatibility(WisplightUpgradesGuid)]
    [BepInIncompatibility(LinkedStationsGuid)]
    [BepInIncompatibility(NoMapCartographyTableGuid)]
    public class CoreOverhaulPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also used as the Harmony instance id and as the ConfigSync id in Awake.
        /// </summary>
        public const string Guid = "com.drabevex.coreoverhaul";
        public const string Name = "Core Overhaul";
        public const string Version = "1.0.13";
        /// <summary>
        /// Prefix for the names of prefabs the plug-in creates.
        /// </summary>
        public const string PluginNamespace = "CoreOverhaul";

        internal const string ConfigSyncGuid = "_shudnal.ConditionalConfigSync";
        internal const string TreasureMapsGuid = "com.drabevex.treasuremaps";
        internal const string ImpactfulSkillsGuid = "MidnightsFX.ImpactfulSkills";
        private const string ParryReworkGuid = "com.drabevex.parryrework";
        private const string GrappleHookSkillGuid = "com.drabevex.grapplehookskill";
        private const string KeepLoadedGuid = "com.drabevex.keeploaded";
        private const string HammerRepairRadiusGuid = "com.drabevex.hammerrepairradius";
        private const string WisplightUpgradesGuid = "com.drabevex.wisplightupgrades";
        private const string LinkedStationsGuid = "com.drabevex.linkedstations";
        private const string NoMapCartographyTableGuid = "com.drabevex.nomapcartographytable";

        internal static ManualLogSource Log;
        internal static bool ConfigSyncAvailable;
        /// <summary>
        /// The `??=` on a nullable bool caches the first answer, so the plugin table is searched
        /// only once and later installs are not seen.
        /// </summary>
        internal static bool TreasureMapsAvailable => treasureMaps ??= Chainloader.PluginInfos.ContainsKey(TreasureMapsGuid);
        internal static bool ImpactfulSkillsAvailable => impactfulSkills ??= Chainloader.PluginInfos.ContainsKey(ImpactfulSkillsGuid);
        private static bool? treasureMaps, impactfulSkills;
        private static ConfigEntry<bool> configLocked;

        private void Awake()
        {
            Log = Logger;
            // Has to be set before any Bind call, because BindShared checks it to decide whether
            // to register the entry for syncing.
            ConfigSyncAvailable = Chainloader.PluginInfos.ContainsKey(ConfigSyncGuid);
            if (ConfigSyncAvailable) ConfigSyncCompat.Initialize(Guid, Name, Version);

            // Bound directly with Config.Bind rather than BindShared, then registered as the
            // locking entry, the one that decides whether the other synced entries can be changed
            // locally.
            configLocked = Config.Bind("00 - General", "Lock Configuration", true,
                "If on, the configuration is locked and can be changed by server admins only. Requires ConditionalConfigSync.");
            if (ConfigSyncAvailable) ConfigSyncCompat.AddLockingConfigEntry(configLocked);

            // Each feature's Bind stores its ConfigEntry fields in statics; the order of these
            // calls is the order in which entries are created.
            UpgradeChanges.Bind(this);
            ParryConfig.Bind(this);
            Kick.Bind(this);
            Armor.Bind(this);
            ParryConfig.BindShields(this);
            Shields.Bind(this);
            AutoShield.Bind(this);
            WeaponDamage.Bind(this);
            Maulclaws.Bind(this);
            TwoHandedWeapons.Bind(this);
            EquipLoad.Bind(this);
            Bows.Bind(this);
            Crossbows.Bind(this);
            EarlyMagic.Bind(this);
            DeadRaiser.Bind(this);
            EmberStaff.Bind(this);
            Specialization.Bind(this);
            Combat.Bind(this);
            FreeStamina.Bind(this);
            Food.Bind(this);
            WeightInventory.Bind(this);
            Burdened.Bind(this);
            Sneak.Bind(this);
            FallDamage.Bind(this);
            Respawn.Bind(this);
            Progression.Bind(this);
            Ashlands.Bind(this);
            Resting.Bind(this);
            Paths.Bind(this);
            GrapplingHook.Bind(this);
            Building.Bind(this);
            Ballista.Bind(this);
            TerrainTools.Bind(this);
            HammerRepair.Bind(this);
            Wisplight.Bind(this);
            LinkedStations.Bind(this);
            CartographyTable.Bind(this);
            DeepNorthGems.Bind(this);
            Frostfire.Bind(this);
            PartialSets.Bind(this);
            ParryConfig.BindDebug(this);
            WeightInventory.BindDebug(this);
            // Runs after every Bind, because it only fills entries that already exist and leaves
            // orphaned values for unbound keys alone.
            MoveRenamedSettings();

            // Patching comes last because patch bodies read the static ConfigEntry fields, which
            // are null until their Bind has run.
            var harmony = new Harmony(Guid);
            harmony.PatchAll();
            Wisplight.PatchMods(harmony);
        }

        /// <summary>
        /// Key is an old section name and the array lists current sections that may hold its keys.
        /// For example, a saved ("07 - Crossbows", "KeepLoaded") value is moved into the entry
        /// bound as ("09 - Crossbows", "KeepLoaded"). Several old names can point at the same
        /// current section, such as "10" and "13 - Skill Specialization"; if both hold a value, the
        /// one processed later overwrites the other.
        /// </summary>
        private static readonly Dictionary<string, string[]> RenamedSections = new()
        {
            { "01 - Combat", new[] { "01 - Parrying", "02 - Kicking", "12 - Stamina" } },
            { "02 - Armor", new[] { "03 - Armor" } },
            { "03 - Shields", new[] { "04 - Shields" } },
            { "04 - Weapon Damage", new[] { "05 - Weapon Damage" } },
            { "26 - Two-Handed Weapons", new[] { "06 - Two-Handed Weapons" } },
            { "05 - Equip Load", new[] { "07 - Equip Load" } },
            { "06 - Bows", new[] { "08 - Bows" } },
            { "07 - Crossbows", new[] { "09 - Crossbows" } },
            { "08 - Early Magic", new[] { "10 - Early Magic" } },
            { "10 - Skill Specialization", new[] { "11 - Skill Specialization" } },
            { "13 - Skill Specialization", new[] { "11 - Skill Specialization" } },
            { "11 - Stamina", new[] { "12 - Stamina" } },
            { "12 - Food", new[] { "13 - Food" } },
            { "13 - Inventory", new[] { "14 - Inventory" } },
            { "14 - Sneak", new[] { "15 - Sneak" } },
            { "6 - Sneak", new[] { "15 - Sneak" } },
            { "15 - Fall Damage", new[] { "16 - Fall Damage" } },
            { "16 - Respawn", new[] { "17 - Respawn" } },
            { "17 - World Progression", new[] { "18 - World Progression" } },
            { "27 - Ashlands", new[] { "19 - Ashlands" } },
            { "28 - Resting", new[] { "20 - Resting" } },
            { "18 - Paths", new[] { "21 - Paths" } },
            { "19 - Grappling Hook", new[] { "22 - Grappling Hook" } },
            { "20 - Building", new[] { "23 - Building" } },
            { "21 - Ballista", new[] { "24 - Ballista" } },
            { "22 - Terrain Tools", new[] { "25 - Terrain Tools" } },
            { "15 - Terrain Tools", new[] { "25 - Terrain Tools" } },
            { "23 - Hammer Repair", new[] { "26 - Hammer Repair" } },
            { "09 - Wisplight", new[] { "27 - Wisplight" } },
            { "20 - Wisplight", new[] { "27 - Wisplight" } },
            { "24 - Linked Stations", new[] { "28 - Linked Stations" } },
            { "25 - Cartography Table", new[] { "29 - Cartography Table" } },
            { "29 - Deep North Gems", new[] { "30 - Deep North Gems" } },
            { "30 - Frostfire Weapons", new[] { "31 - Frostfire Weapons" } },
            { "31 - Partial Set Bonuses", new[] { "32 - Partial Set Bonuses" } }
        };

        // Values saved under a section's old name are left orphaned in the config file after a rename,
        // so each entry now bound in a renamed section takes its value from the old section here.
        private void MoveRenamedSettings()
        {
            // OrphanedEntries is read by reflection and holds values from the file that no bound
            // entry claimed. If the property or its type is missing, the result is null and
            // nothing is moved.
            var orphaned = HarmonyLib.AccessTools.Property(typeof(BepInEx.Configuration.ConfigFile), "OrphanedEntries")?.GetValue(Config)
                as Dictionary<BepInEx.Configuration.ConfigDefinition, string>;
            if (orphaned == null || orphaned.Count == 0) return;

            var moved = false;
            foreach (var renamed in RenamedSections)
            {
                // ToList takes a snapshot of the bound entries in the target sections before any
                // value is changed.
                foreach (var entry in Config.Select(pair => pair.Value)
                    .Where(entry => renamed.Value.Contains(entry.Definition.Section)).ToList())
                {
                    var key = new BepInEx.Configuration.ConfigDefinition(renamed.Key, entry.Definition.Key);
                    if (!orphaned.TryGetValue(key, out var value)) continue;
                    // The stored string is parsed as if it had been read under the new name, which
                    // also raises the entry's SettingChanged.
                    entry.SetSerializedValue(value);
                    // Removing the old key stops Save from writing the old section back into the
                    // file.
                    orphaned.Remove(key);
                    moved = true;
                }
            }

            // The file is rewritten only when at least one value was moved.
            if (moved) Config.Save();
        }
        internal ConfigEntry<T> BindShared<T>(string section, string key, T defaultValue, string description)
            => BindShared(section, key, defaultValue, new ConfigDescription(description));

        /// <summary>
        /// Always binds locally; with ConfigSync present, the entry is also registered so a server
        /// can push and lock its value.
        /// </summary>
        internal ConfigEntry<T> BindShared<T>(string section, string key, T defaultValue, ConfigDescription description)
        {
            var entry = Config.Bind(section, key, defaultValue, description);
            if (ConfigSyncAvailable) ConfigSyncCompat.AddConfigEntry(entry);
            return entry;
        }

        /// <summary>
        /// Never registered with ConfigSync, so each machine keeps its own value.
        /// </summary>
        internal ConfigEntry<T> BindLocal<T>(string section, string key, T defaultValue, string description)
            => Config.Bind(section, key, defaultValue, description);
    }

    // Kept in its own non-inlined methods so the optional library is only touched when it is installed.
    internal static class ConfigSyncCompat
    {
        /// <summary>
        /// Typed as object so the field itself does not refer to a type from the optional assembly.
        /// </summary>
        private static object configSync;

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static void Initialize(string guid, string name, string version)
        {
            // Minimum and current version are both set to this build's version, and ModRequired is
            // set to true.
            configSync = new ConditionalConfigSync.ConfigSync(guid)
            {
                DisplayName = name,
                CurrentVersion = version,
                MinimumRequiredVersion = version,
                ModRequired = true
            };
        }

        /// <summary>
        /// Initialize must have run first, since the cast of an unset field gives null and the call
        /// then throws.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static void AddLockingConfigEntry(BepInEx.Configuration.ConfigEntry<bool> entry)
            => ((ConditionalConfigSync.ConfigSync)configSync).AddLockingConfigEntry(entry);

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static void AddConfigEntry<T>(BepInEx.Configuration.ConfigEntry<T> entry)
            => ((ConditionalConfigSync.ConfigSync)configSync).AddConfigEntry(entry);
    }
}
