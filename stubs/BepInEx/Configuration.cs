// Stand-in for BepInEx's configuration: a small working .cfg file with bound entries, orphaned values and range clamping.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace BepInEx.Configuration
{
    /// <summary>
    /// Any section and key are accepted here, while BepInEx rejects names with characters that
    /// would break the file, such as '=' or brackets, and names with surrounding spaces.
    /// </summary>
    public sealed record ConfigDefinition(string Section, string Key);

    public class ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
    {
        public string Description { get; } = description;
        public AcceptableValueBase AcceptableValues { get; } = acceptableValues;
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public class AcceptableValueRange<T>(T minValue, T maxValue) : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; } = minValue;
        public T MaxValue { get; } = maxValue;
        public override object Clamp(object value)
            => MaxValue.CompareTo(value) < 0 ? MaxValue : MinValue.CompareTo(value) > 0 ? MinValue : value;
    }

    public abstract class ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType, ConfigDescription description)
    {
        public ConfigFile ConfigFile { get; } = configFile;
        public ConfigDefinition Definition { get; } = definition;
        public ConfigDescription Description { get; } = description;
        public Type SettingType { get; } = settingType;
        public abstract object BoxedValue { get; set; }

        // Values are written invariantly: true/false, 0.5, enum names, strings as they are.
        public string GetSerializedValue()
            => BoxedValue switch { bool b => b ? "true" : "false", IFormattable f => f.ToString(null, CultureInfo.InvariantCulture), var v => v?.ToString() ?? "" };

        // A value that does not parse leaves the entry as it was.
        public void SetSerializedValue(string value)
        {
            // A value that fails to parse is dropped silently here, while BepInEx logs a warning
            // naming the setting and the value.
            try { BoxedValue = SettingType.IsEnum ? Enum.Parse(SettingType, value.Trim(), true) : Convert.ChangeType(value.Trim(), SettingType, CultureInfo.InvariantCulture); }
            catch (Exception e) when (e is FormatException or ArgumentException or OverflowException) { }
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T value;

        internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(file, definition, typeof(T), description ?? new ConfigDescription(""))
            => value = Clamped(defaultValue);

        public event EventHandler SettingChanged;

        public T Value
        {
            get => value;
            set
            {
                value = Clamped(value);
                if (Equals(this.value, value)) return;
                this.value = value;
                // Only the entry's own event is raised here, while BepInEx also raises the
                // SettingChanged event of the whole ConfigFile.
                SettingChanged?.Invoke(this, EventArgs.Empty);
                if (ConfigFile.SaveOnConfigSet) ConfigFile.Save();
            }
        }

        public override object BoxedValue { get => Value; set => Value = (T)value; }

        private T Clamped(T value) => Description.AcceptableValues is { } acceptable ? (T)acceptable.Clamp(value) : value;
    }

    public class ConfigFile : IEnumerable<KeyValuePair<ConfigDefinition, ConfigEntryBase>>
    {
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> entries = [];

        // Reads the file when it exists; otherwise writes it (empty) when saveOnInit is set.
        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            if (File.Exists(configPath)) Reload();
            else if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;

        // Values read from the file that no bound entry has claimed; Save writes them back.
        private Dictionary<ConfigDefinition, string> OrphanedEntries { get; } = [];

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
            => Bind(section, key, defaultValue, new ConfigDescription(description));

        // A known definition gives back its entry; a new entry takes its value from the file.
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            var definition = new ConfigDefinition(section, key);
            if (entries.TryGetValue(definition, out var existing)) return (ConfigEntry<T>)existing;
            var entry = new ConfigEntry<T>(this, definition, defaultValue, configDescription);
            entries[definition] = entry;
            if (OrphanedEntries.Remove(definition, out var saved)) entry.SetSerializedValue(saved);
            if (SaveOnConfigSet) Save();
            return entry;
        }

        // Lines are "[Section]", "Key = Value", and comments starting with '#'.
        public void Reload()
        {
            var values = new Dictionary<ConfigDefinition, string>();
            var section = "";
            foreach (var line in File.ReadAllLines(ConfigFilePath).Select(l => l.Trim()))
            {
                if (line.StartsWith('[') && line.EndsWith(']')) section = line[1..^1].Trim();
                else if (!line.StartsWith('#') && line.IndexOf('=') is var at and > 0)
                    values[new ConfigDefinition(section, line[..at].Trim())] = line[(at + 1)..].Trim();
            }
            OrphanedEntries.Clear();
            foreach (var pair in values.Where(pair => !entries.ContainsKey(pair.Key))) OrphanedEntries[pair.Key] = pair.Value;
            foreach (var pair in values.Where(pair => entries.ContainsKey(pair.Key))) entries[pair.Key].SetSerializedValue(pair.Value);
        }

        // Sections in name order; each bound entry with its description as "## " lines, then the orphaned values.
        public void Save()
        {
            var lines = new List<string>();
            foreach (var section in entries.Keys.Concat(OrphanedEntries.Keys).Select(d => d.Section).Distinct().OrderBy(s => s, StringComparer.Ordinal))
            {
                lines.Add($"[{section}]");
                foreach (var entry in entries.Values.Where(e => e.Definition.Section == section))
                {
                    lines.Add("");
                    // Only the description is written above each key here, while BepInEx also
                    // writes the setting type, the default value and any acceptable range as
                    // comment lines.
                    lines.AddRange((entry.Description.Description ?? "").Split('\n').Where(l => l.Trim() != "").Select(l => "## " + l.Trim()));
                    lines.Add($"{entry.Definition.Key} = {entry.GetSerializedValue()}");
                }
                foreach (var orphan in OrphanedEntries.Where(o => o.Key.Section == section))
                    lines.AddRange(["", $"{orphan.Key.Key} = {orphan.Value}"]);
                lines.Add("");
            }
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(ConfigFilePath)));
            File.WriteAllLines(ConfigFilePath, lines);
        }

        public IEnumerator<KeyValuePair<ConfigDefinition, ConfigEntryBase>> GetEnumerator() => entries.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
