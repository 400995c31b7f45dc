// Stand-in for the mod loader's settings (BepInEx.Configuration): a settings file per plug-in,
// read when the plug-in starts and written again on each change.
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
        public ConfigDefinition(string section, string key) { Section = section; Key = key; }
        public string Section { get; }
        public string Key { get; }
        public bool Equals(ConfigDefinition other) => other != null && other.Section == Section && other.Key == Key;
        public override bool Equals(object obj) => Equals(obj as ConfigDefinition);
        public override int GetHashCode() => (Section + "\n" + Key).GetHashCode();
    }

    public abstract class ConfigEntryBase
    {
        internal ConfigEntryBase(ConfigFile file, ConfigDefinition definition, object defaultValue, string description)
        {
            ConfigFile = file; Definition = definition; DefaultValue = defaultValue; Description = description;
        }
        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public object DefaultValue { get; }
        public string Description { get; }
        public abstract Type SettingType { get; }
        public abstract object BoxedValue { get; set; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T _value;
        internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T defaultValue, string description)
            : base(file, definition, defaultValue, description) { _value = defaultValue; }

        public override Type SettingType => typeof(T);
        public override object BoxedValue { get => Value; set => Value = (T)value; }

        /// <summary>A change is written to the settings file at once.</summary>
        public T Value
        {
            get => _value;
            set
            {
                // Unlike BepInEx, this stub raises no SettingChanged event and applies no
                // acceptable-value clamp. It saves the file on every change, which BepInEx does
                // only while SaveOnConfigSet is true.
                if (EqualityComparer<T>.Default.Equals(value, _value)) return;
                _value = value;
                ConfigFile.Save();
            }
        }
    }

    public sealed class ConfigFile
    {
        readonly Dictionary<ConfigDefinition, ConfigEntryBase> _entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        readonly Dictionary<ConfigDefinition, string> _stored = new Dictionary<ConfigDefinition, string>();
        readonly BepInPlugin _owner;

        public ConfigFile(string configPath, BepInPlugin owner)
        {
            ConfigFilePath = configPath;
            _owner = owner;
            if (!File.Exists(configPath)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(configPath))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && line.Contains("="))
                {
                    int eq = line.IndexOf('=');
                    _stored[new ConfigDefinition(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
                }
            }
        }

        public string ConfigFilePath { get; }
        public ICollection<ConfigDefinition> Keys => _entries.Keys;
        public ConfigEntryBase this[ConfigDefinition key] => _entries[key];

        /// <summary>The stored value when the file has a readable one, else the default; the file is written.</summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var def = new ConfigDefinition(section, key);
            // Binding the same section and key a second time makes a new entry that replaces the
            // first here; BepInEx instead returns the entry already bound.
            var entry = new ConfigEntry<T>(this, def, defaultValue, description);
            _entries[def] = entry;
            if (_stored.TryGetValue(def, out string text))
            {
                try { entry.BoxedValue = FromText(text, typeof(T)); }
                catch (Exception) { }
            }
            Save();
            return entry;
        }

        static string ToText(object value) => value is bool b ? (b ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture);
        static object FromText(string text, Type type) =>
            type == typeof(string) ? text : type.IsEnum ? Enum.Parse(type, text, true) : Convert.ChangeType(text, type, CultureInfo.InvariantCulture);

        public void Save()
        {
            var text = new StringBuilder();
            text.AppendLine($"## Settings file was created by plugin {_owner.Name} v{_owner.Version}");
            text.AppendLine($"## Plugin GUID: {_owner.GUID}");
            // Only bound entries are written, so a key that was read from the file but never bound
            // is dropped at the next save; BepInEx writes such orphaned entries back.
            foreach (var section in _entries.Values.GroupBy(e => e.Definition.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                text.AppendLine().AppendLine($"[{section.Key}]");
                foreach (ConfigEntryBase e in section)
                {
                    text.AppendLine();
                    foreach (string line in e.Description.Split('\n')) text.AppendLine("## " + line);
                    text.AppendLine($"# Setting type: {e.SettingType.Name}");
                    text.AppendLine($"# Default value: {ToText(e.DefaultValue)}");
                    if (e.SettingType.IsEnum) text.AppendLine("# Acceptable values: " + string.Join(", ", Enum.GetNames(e.SettingType)));
                    text.AppendLine($"{e.Definition.Key} = {ToText(e.BoxedValue)}");
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, text.ToString());
        }
    }
}
