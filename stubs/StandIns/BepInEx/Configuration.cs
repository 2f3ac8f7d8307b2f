// Stand-in for BepInEx's config files: Bind entries, read and write the plain .cfg text format.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    public sealed class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public ConfigDefinition(string section, string key)
        {
            Section = section;
            Key = key;
        }

        public string Section { get; }
        public string Key { get; }

        public bool Equals(ConfigDefinition other) =>
            other != null && Section == other.Section && Key == other.Key;

        public override bool Equals(object obj) => Equals(obj as ConfigDefinition);
        public override int GetHashCode() => ((Section?.GetHashCode() ?? 0) * 397) ^ (Key?.GetHashCode() ?? 0);
        public override string ToString() => $"{Section}.{Key}";
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description)
        {
            Description = description ?? string.Empty;
        }

        public string Description { get; }
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType,
            object defaultValue, ConfigDescription description)
        {
            ConfigFile = configFile;
            Definition = definition;
            SettingType = settingType;
            DefaultValue = defaultValue;
            Description = description;
        }

        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        public string GetSerializedValue() => ConfigValueText.ToText(BoxedValue, SettingType);
        public void SetSerializedValue(string value) => BoxedValue = ConfigValueText.FromText(value, SettingType);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(configFile, definition, typeof(T), defaultValue, description)
        {
            _value = defaultValue;
        }

        public event EventHandler SettingChanged;

        public T Value
        {
            get => _value;
            set
            {
                if (EqualityComparer<T>.Default.Equals(_value, value)) return;
                _value = value;
                SettingChanged?.Invoke(this, EventArgs.Empty);
                ConfigFile.OnEntryChanged();
            }
        }

        public override object BoxedValue
        {
            get => Value;
            set => Value = (T)value;
        }
    }

    /// <summary>
    /// One .cfg file. An existing file is read at construction; values in it that are bound later
    /// replace the defaults. Every Bind and every value change writes the file back.
    /// </summary>
    public class ConfigFile
    {
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();
        // Values read from the file whose entries are not bound (yet); they are written back too.
        private readonly Dictionary<ConfigDefinition, string> _orphaned = new Dictionary<ConfigDefinition, string>();
        private readonly BepInPlugin _owner;
        private bool _reloading;

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            _owner = ownerMetadata;
            if (File.Exists(ConfigFilePath))
                Reload();
            else if (saveOnInit)
                Save();
        }

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var definition = new ConfigDefinition(section, key);
            var existing = _entries.FirstOrDefault(e => e.Definition.Equals(definition));
            if (existing != null)
            {
                if (existing is ConfigEntry<T> typed) return typed;
                throw new ArgumentException($"{definition} is already bound as {existing.SettingType.Name}.");
            }

            var entry = new ConfigEntry<T>(this, definition, defaultValue, new ConfigDescription(description));
            _entries.Add(entry);

            if (_orphaned.TryGetValue(definition, out var text))
            {
                _orphaned.Remove(definition);
                _reloading = true;
                try
                {
                    entry.SetSerializedValue(text);
                }
                catch (Exception)
                {
                    // A value that does not parse as T leaves the default in place, like BepInEx.
                }
                finally
                {
                    _reloading = false;
                }
            }

            if (SaveOnConfigSet) Save();
            return entry;
        }

        /// <summary>Reads the file again; bound entries take the file's values.</summary>
        public void Reload()
        {
            _reloading = true;
            try
            {
                _orphaned.Clear();
                string section = string.Empty;
                foreach (var rawLine in File.ReadAllLines(ConfigFilePath))
                {
                    var line = rawLine.Trim();
                    if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal)) continue;
                    if (line.StartsWith("[", StringComparison.Ordinal) && line.EndsWith("]", StringComparison.Ordinal))
                    {
                        section = line.Substring(1, line.Length - 2).Trim();
                        continue;
                    }

                    int eq = line.IndexOf('=');
                    if (eq < 0) continue;
                    var definition = new ConfigDefinition(section, line.Substring(0, eq).Trim());
                    var value = line.Substring(eq + 1).Trim();
                    var entry = _entries.FirstOrDefault(e => e.Definition.Equals(definition));
                    if (entry == null)
                    {
                        _orphaned[definition] = value;
                        continue;
                    }

                    try
                    {
                        entry.SetSerializedValue(value);
                    }
                    catch (Exception)
                    {
                        // Unparsable text keeps the current value.
                    }
                }
            }
            finally
            {
                _reloading = false;
            }
        }

        /// <summary>Writes every entry (and unbound values read from the file) in BepInEx's format.</summary>
        public void Save()
        {
            var text = new StringBuilder();
            if (_owner != null)
            {
                text.AppendLine($"## Settings file was created by plugin {_owner.Name} v{_owner.Version}");
                text.AppendLine($"## Plugin GUID: {_owner.GUID}");
                text.AppendLine();
            }

            var sections = _entries.Select(e => e.Definition.Section)
                .Concat(_orphaned.Keys.Select(d => d.Section))
                .Distinct()
                .OrderBy(s => s, StringComparer.Ordinal);
            foreach (var section in sections)
            {
                text.AppendLine($"[{section}]");
                text.AppendLine();
                foreach (var entry in _entries.Where(e => e.Definition.Section == section))
                {
                    if (!string.IsNullOrEmpty(entry.Description.Description))
                    {
                        foreach (var descriptionLine in entry.Description.Description.Split('\n'))
                            text.AppendLine("## " + descriptionLine.TrimEnd('\r'));
                    }

                    text.AppendLine($"# Setting type: {entry.SettingType.Name}");
                    text.AppendLine($"# Default value: {ConfigValueText.ToText(entry.DefaultValue, entry.SettingType)}");
                    text.AppendLine($"{entry.Definition.Key} = {entry.GetSerializedValue()}");
                    text.AppendLine();
                }

                foreach (var orphan in _orphaned.Where(o => o.Key.Section == section))
                {
                    text.AppendLine($"{orphan.Key.Key} = {orphan.Value}");
                    text.AppendLine();
                }
            }

            var directory = Path.GetDirectoryName(ConfigFilePath);
            if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
            File.WriteAllText(ConfigFilePath, text.ToString());
        }

        internal void OnEntryChanged()
        {
            if (!_reloading && SaveOnConfigSet) Save();
        }
    }

    /// <summary>Value text as BepInEx writes it: invariant numbers, lower-case booleans, enum names.</summary>
    internal static class ConfigValueText
    {
        internal static string ToText(object value, Type type)
        {
            if (value == null) return string.Empty;
            if (type == typeof(bool)) return (bool)value ? "true" : "false";
            if (value is IFormattable formattable) return formattable.ToString(null, CultureInfo.InvariantCulture);
            return value.ToString();
        }

        internal static object FromText(string text, Type type)
        {
            if (type == typeof(string)) return text;
            if (type == typeof(bool)) return bool.Parse(text);
            if (type.IsEnum) return Enum.Parse(type, text, true);
            return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }
    }
}
