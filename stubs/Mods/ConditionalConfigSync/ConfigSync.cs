// Stand-in for the ConditionalConfigSync library (server-synced settings): it records what a mod registers with it.
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;

namespace ConditionalConfigSync
{
    [BepInPlugin("_shudnal.ConditionalConfigSync", "ConditionalConfigSync", "1.0.0")]
    public class ConditionalConfigSyncPlugin : BaseUnityPlugin { }

    public class ConfigSync
    {
        // Every ConfigSync made, in order.
        public static readonly List<ConfigSync> Instances = new List<ConfigSync>();

        public ConfigSync(string id)
        {
            Id = id;
            Instances.Add(this);
        }

        public string Id { get; }
        public string DisplayName { get; set; }
        public string CurrentVersion { get; set; }
        public string MinimumRequiredVersion { get; set; }
        public bool ModRequired { get; set; }
        public ConfigEntry<bool> LockingConfigEntry { get; private set; }
        public List<ConfigEntryBase> ConfigEntries { get; } = new List<ConfigEntryBase>();

        public void AddLockingConfigEntry(ConfigEntry<bool> lockingConfig) => LockingConfigEntry = lockingConfig;
        /// <summary>
        /// Only appends the entry to the list; unlike the library, no value is sent to clients or
        /// kept in step with a server.
        /// </summary>
        public void AddConfigEntry<T>(ConfigEntry<T> configEntry) => ConfigEntries.Add(configEntry);
    }
}
