/*
 * Entry point of the BepInEx plugin. It declares soft dependencies and incompatible plugins, binds
 * every feature's config in Awake, and then applies all Harmony patches in the assembly. Config
 * entries go through BindShared or BindLocal, and shared ones are registered with the optional
 * config sync library when it is loaded. Every call into that library is isolated in
 * ConfigSyncCompat. Other mods are detected through the chainloader's plugin table, or for types
 * by scanning loaded assemblies with ModTypes, and one UI mod's enabled state is read by
 * reflection on demand.
 */
using System;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace CoreOverhaul
{
    /// <summary>
    /// Soft dependencies are not required, but when they are present BepInEx loads them first, so
    /// their entries are already in Chainloader.PluginInfos when Awake runs.
    /// </summary>
    [BepInPlugin(Guid, Name, Version)]
    [BepInDependency(ConfigSyncGuid, BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency(TreasureMapsGuid, BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("org.bepinex.plugins.jewelcrafting", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("MidngightsFX.DvergerAutomation", BepInDependency.DependencyFlags.SoftDependency)]

    // Replaced by this mod.
    [BepInIncompatibility(ParryReworkGuid)]
    [BepInIncompatibility(GrappleHookSkillGuid)]
    [BepInIncompatibility(KeepLoadedGuid)]
    [BepInIncompatibility(HammerRepairRadiusGuid)]
    [BepInIncompatibility(WisplightUpgradesGuid)]
    [BepInIncompatibility(LinkedStationsGuid)]
    [BepInIncompatibility(NoMapCartographyTableGuid)]
    public class CoreOverhaulPlugin : BaseUnityPlugin
    {
        public const string Guid = "com.drabevex.coreoverhaul";
        public const string Name = "Core Overhaul";
        public const string Version = "1.0.5";

        internal static ManualLogSource Log;
        /// <summary>
        /// Set once in Awake; BindShared and the lock entry both depend on it.
        /// </summary>
        internal static bool ConfigSyncAvailable;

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

        /// <summary>
        /// Nullable, so that "not checked yet" differs from false. The first read of the property
        /// fills it, and later reads reuse the stored answer.
        /// </summary>
        private static bool? treasureMaps;
        private static bool? impactfulSkills;

        internal static bool TreasureMapsAvailable
        {
            get { return (treasureMaps ?? (treasureMaps = Chainloader.PluginInfos.ContainsKey(TreasureMapsGuid))).Value; }
        }

        internal static bool ImpactfulSkillsAvailable
        {
            get { return (impactfulSkills ?? (impactfulSkills = Chainloader.PluginInfos.ContainsKey(ImpactfulSkillsGuid))).Value; }
        }

        private static ConfigEntry<bool> configLocked;

        private void Awake()
        {
            Log = Logger;

            // This flag must be set, and the sync object created, before any BindShared call,
            // because ConfigSyncCompat.AddConfigEntry casts the object that Initialize stores.
            ConfigSyncAvailable = Chainloader.PluginInfos.ContainsKey(ConfigSyncGuid);
            if (ConfigSyncAvailable)
            {
                ConfigSyncCompat.Initialize(Guid, Name, Version);
            }

            // Bound with plain Config.Bind rather than BindShared; it is registered as the locking
            // entry separately.
            configLocked = Config.Bind("00 - General", "Lock Configuration", true,
                "If on, the configuration is locked and can be changed by server admins only. Requires ConditionalConfigSync.");
            if (ConfigSyncAvailable)
            {
                ConfigSyncCompat.AddLockingConfigEntry(configLocked);
            }

            // Every feature binds before PatchAll, so the config entries its patches read already
            // exist when those patches go live.
            ParryConfig.Bind(this);
            Shields.Bind(this);
            AutoShield.Bind(this);
            Combat.Bind(this);
            FreeStamina.Bind(this);
            Bows.Bind(this);
            Crossbows.Bind(this);
            Sneak.Bind(this);
            Building.Bind(this);
            WeightInventory.Bind(this);
            FallDamage.Bind(this);
            Respawn.Bind(this);
            GrapplingHook.Bind(this);
            HammerRepair.Bind(this);
            Specialization.Bind(this);
            Food.Bind(this);
            TerrainTools.Bind(this);
            Progression.Bind(this);
            Armor.Bind(this);
            WeaponDamage.Bind(this);
            TwoHandedWeapons.Bind(this);
            EquipLoad.Bind(this);
            Wisplight.Bind(this);
            LinkedStations.Bind(this);
            EarlyMagic.Bind(this);
            DeadRaiser.Bind(this);
            EmberStaff.Bind(this);
            Ballista.Bind(this);
            Paths.Bind(this);
            CartographyTable.Bind(this);
            UpgradeChanges.Bind(this);

            // The Harmony id is the plugin GUID. The same instance is passed to
            // Wisplight.PatchMods after the assembly's own patches are applied.
            var harmony = new Harmony(Guid);
            harmony.PatchAll();
            Wisplight.PatchMods(harmony);
        }

        internal ConfigEntry<T> BindShared<T>(string section, string key, T defaultValue, string description)
        {
            return BindShared(section, key, defaultValue, new ConfigDescription(description));
        }

        /// <summary>
        /// Binds the entry in this plugin's config file and, when sync is available, registers it
        /// in strict mode. Without the library the entry is a plain local setting.
        /// </summary>
        internal ConfigEntry<T> BindShared<T>(string section, string key, T defaultValue, ConfigDescription description)
        {
            ConfigEntry<T> entry = Config.Bind(section, key, defaultValue, description);
            if (ConfigSyncAvailable)
            {
                ConfigSyncCompat.AddConfigEntry(entry);
            }
            return entry;
        }

        /// <summary>
        /// Never registered with sync, so each client keeps its own value even when the library is
        /// loaded.
        /// </summary>
        internal ConfigEntry<T> BindLocal<T>(string section, string key, T defaultValue, string description)
        {
            return Config.Bind(section, key, defaultValue, description);
        }
    }

    // ConfigSync is only loaded into this assembly when found, so every call that
    // touches it is kept in this class and is only reached when it is available.
    internal static class ConfigSyncCompat
    {
        /// <summary>
        /// Typed as object so that this field's declaration names no library type; only the
        /// NoInlining methods cast it.
        /// </summary>
        private static object configSync;

        /// <summary>
        /// NoInlining keeps the library's types out of callers' compiled code, because the JIT only
        /// resolves them when one of these methods is itself compiled. That happens only when the
        /// library is present. Initialize must run first, since the other two methods cast the
        /// field it sets.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void Initialize(string guid, string name, string version)
        {
            ConditionalConfigSync.ConfigSync sync = new ConditionalConfigSync.ConfigSync(guid);
            sync.DisplayName = name;
            sync.CurrentVersion = version;
            // The minimum required version is set to the current one, and the mod is marked as
            // required.
            sync.MinimumRequiredVersion = version;
            sync.ModRequired = true;
            configSync = sync;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void AddLockingConfigEntry(ConfigEntry<bool> entry)
        {
            ((ConditionalConfigSync.ConfigSync)configSync).AddLockingConfigEntry(entry);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void AddConfigEntry<T>(ConfigEntry<T> entry)
        {
            ((ConditionalConfigSync.ConfigSync)configSync).AddConfigEntry(
                entry, ConditionalConfigSync.ConfigSyncMode.Strict);
        }
    }

    // Looks a type up by the assembly it ships in, so no other mod has to be
    // referenced at build time. Returns null when that mod is not loaded.
    internal static class ModTypes
    {
        /// <summary>
        /// The first assembly whose simple name matches wins. GetType also returns null when that
        /// assembly lacks the named type.
        /// </summary>
        internal static Type Find(string assemblyName, string typeName)
        {
            foreach (System.Reflection.Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                if (assembly.GetName().Name == assemblyName)
                {
                    return assembly.GetType(typeName);
                }
            }
            return null;
        }
    }

    // Whether the Elrivia UI mod is loaded and its plugin is enabled. The lookup is done once.
    internal static class ElriviaState
    {
        private const string Assembly = "ElriviaUI";
        private const string PluginType = "Elrivia.UI.Plugin";
        private const string InstanceField = "Instance";

        private static bool looked;
        private static System.Reflection.FieldInfo instanceFieldInfo;

        internal static bool Running
        {
            get
            {
                if (!looked)
                {
                    // Set before the lookup, so a lookup that fails is not retried on later reads.
                    looked = true;
                    Type type = ModTypes.Find(Assembly, PluginType);
                    instanceFieldInfo = type != null ? AccessTools.Field(type, InstanceField) : null;
                }
                // The field is read on every call, so an instance assigned later, or a plugin that
                // gets toggled, is still seen. A null or destroyed instance, or one that is not a
                // Behaviour, reads as not running.
                Behaviour plugin = instanceFieldInfo?.GetValue(null) as Behaviour;
                return plugin != null && plugin.enabled;
            }
        }
    }
}
