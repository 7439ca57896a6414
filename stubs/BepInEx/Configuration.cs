// Stand-in for BepInEx.Configuration: a config file that binds, reads and writes its .cfg, entries, descriptions, value ranges, keyboard shortcuts and the TOML value converter.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;

namespace BepInEx.Configuration
{
    public class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public ConfigDefinition(string section, string key)
        {
            Section = section;
            Key = key;
        }

        public string Section { get; }

        public string Key { get; }

        public bool Equals(ConfigDefinition other) => other != null && Section == other.Section && Key == other.Key;

        public override bool Equals(object obj) => Equals(obj as ConfigDefinition);

        public override int GetHashCode() => (Section + "\n" + Key).GetHashCode();

        public override string ToString() => Section + "." + Key;
    }

    public class ConfigDescription
    {
        // The tags are for config managers; none reads them here.
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description ?? "";
            AcceptableValues = acceptableValues;
        }

        public string Description { get; }

        public AcceptableValueBase AcceptableValues { get; }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);

        public abstract bool IsValid(object value);

        public abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public AcceptableValueRange(T minValue, T maxValue)
        {
            if (maxValue.CompareTo(minValue) < 0) throw new ArgumentException("minValue has to be lower than maxValue");
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public T MinValue { get; }

        public T MaxValue { get; }

        public override object Clamp(object value) => MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;

        public override bool IsValid(object value) => MinValue.CompareTo(value) <= 0 && MaxValue.CompareTo(value) >= 0;

        public override string ToDescriptionString() => "# Acceptable value range: From " +
            TomlTypeConverter.ConvertToString(MinValue, typeof(T)) + " to " + TomlTypeConverter.ConvertToString(MaxValue, typeof(T));
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription description)
        {
            ConfigFile = configFile;
            Definition = definition;
            SettingType = settingType;
            DefaultValue = defaultValue;
            Description = description ?? new ConfigDescription("");
        }

        public ConfigFile ConfigFile { get; }

        public ConfigDefinition Definition { get; }

        public ConfigDescription Description { get; }

        public Type SettingType { get; }

        public object DefaultValue { get; }

        public abstract object BoxedValue { get; set; }

        public string GetSerializedValue() => TomlTypeConverter.ConvertToString(BoxedValue, SettingType);

        // A text that does not convert leaves the value as it is.
        public void SetSerializedValue(string value)
        {
            // BepInEx logs a warning when the text fails to convert; this stub drops the failure
            // silently.
            try { BoxedValue = TomlTypeConverter.ConvertToValue(value, SettingType); }
            catch (Exception e) when (e is FormatException || e is ArgumentException || e is OverflowException || e is InvalidCastException) { }
        }

        protected object ClampValue(object value) => Description.AcceptableValues == null ? value : Description.AcceptableValues.Clamp(value);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T typedValue;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(configFile, definition, typeof(T), defaultValue, description)
        {
            typedValue = (T)ClampValue(defaultValue);
        }

        public T Value
        {
            get => typedValue;
            set
            {
                value = (T)ClampValue(value);
                if (Equals(typedValue, value)) return;
                typedValue = value;
                // No SettingChanged event is raised here; BepInEx raises one on both the entry and
                // its ConfigFile.
                ConfigFile.OnChanged();
            }
        }

        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }

    // Values read from the file wait for their Bind; entries and unbound values are written back grouped by section.
    public class ConfigFile
    {
        private readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();
        private readonly Dictionary<ConfigDefinition, string> orphans = new Dictionary<ConfigDefinition, string>();
        private bool loading;

        public ConfigFile(string configPath)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            if (File.Exists(ConfigFilePath)) Reload();
        }

        public string ConfigFilePath { get; }

        public bool SaveOnConfigSet { get; set; } = true;

        public ICollection<ConfigDefinition> Keys => entries.Select(entry => entry.Definition).ToList();

        public ConfigEntryBase this[ConfigDefinition key] =>
            entries.FirstOrDefault(entry => entry.Definition.Equals(key)) ?? throw new KeyNotFoundException(key.ToString());

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            var definition = new ConfigDefinition(section, key);
            ConfigEntryBase existing = entries.FirstOrDefault(entry => entry.Definition.Equals(definition));
            if (existing != null) return (ConfigEntry<T>)existing;
            var created = new ConfigEntry<T>(this, definition, defaultValue, configDescription);
            entries.Add(created);
            if (orphans.TryGetValue(definition, out string text))
            {
                loading = true;
                try { created.SetSerializedValue(text); }
                finally { loading = false; }
                orphans.Remove(definition);
            }
            if (SaveOnConfigSet) Save();
            return created;
        }

        public void Reload()
        {
            orphans.Clear();
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                    continue;
                }
                int split = line.IndexOf('=');
                if (split > 0) orphans[new ConfigDefinition(section, line.Substring(0, split).Trim())] = line.Substring(split + 1).Trim();
            }
            loading = true;
            try
            {
                foreach (ConfigEntryBase entry in entries)
                    if (orphans.TryGetValue(entry.Definition, out string text))
                    {
                        entry.SetSerializedValue(text);
                        orphans.Remove(entry.Definition);
                    }
            }
            finally { loading = false; }
        }

        // Writes a temporary file, then puts it in place of the old one.
        public void Save()
        {
            var text = new StringBuilder();
            foreach (string section in entries.Select(entry => entry.Definition.Section).Concat(orphans.Keys.Select(key => key.Section)).Distinct())
            {
                text.Append('[').Append(section).AppendLine("]").AppendLine();
                foreach (ConfigEntryBase entry in entries.Where(entry => entry.Definition.Section == section))
                {
                    foreach (string line in entry.Description.Description.Split('\n').Where(line => line.Length > 0)) text.Append("## ").AppendLine(line);
                    text.Append("# Setting type: ").AppendLine(entry.SettingType.Name);
                    text.Append("# Default value: ").AppendLine(TomlTypeConverter.ConvertToString(entry.DefaultValue, entry.SettingType));
                    if (entry.Description.AcceptableValues != null) text.AppendLine(entry.Description.AcceptableValues.ToDescriptionString());
                    else if (entry.SettingType.IsEnum) text.Append("# Acceptable values: ").AppendLine(string.Join(", ", Enum.GetNames(entry.SettingType)));
                    text.Append(entry.Definition.Key).Append(" = ").AppendLine(entry.GetSerializedValue()).AppendLine();
                }
                foreach (KeyValuePair<ConfigDefinition, string> orphan in orphans.Where(pair => pair.Key.Section == section))
                    text.Append(orphan.Key.Key).Append(" = ").AppendLine(orphan.Value).AppendLine();
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            string temporary = ConfigFilePath + ".tmp";
            File.WriteAllText(temporary, text.ToString());
            if (File.Exists(ConfigFilePath)) File.Replace(temporary, ConfigFilePath, null);
            else File.Move(temporary, ConfigFilePath);
        }

        internal void OnChanged()
        {
            if (SaveOnConfigSet && !loading) Save();
        }
    }

    public struct KeyboardShortcut
    {
        public static readonly KeyboardShortcut Empty = new KeyboardShortcut(KeyCode.None);
        private readonly KeyCode[] keys;

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        {
            keys = new[] { mainKey }.Concat(modifiers ?? new KeyCode[0]).ToArray();
        }

        public KeyCode MainKey => keys == null ? KeyCode.None : keys[0];

        public IEnumerable<KeyCode> Modifiers => keys == null ? Enumerable.Empty<KeyCode>() : keys.Skip(1);

        public string Serialize() => string.Join(" + ", keys ?? new[] { KeyCode.None });

        // The main key first, then the modifiers, joined by '+'; a text that does not parse gives Empty.
        public static KeyboardShortcut Deserialize(string str)
        {
            try
            {
                KeyCode[] parts = (str ?? "").Split(new[] { '+' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(part => (KeyCode)Enum.Parse(typeof(KeyCode), part.Trim(), true)).ToArray();
                return parts.Length == 0 ? Empty : new KeyboardShortcut(parts[0], parts.Skip(1).ToArray());
            }
            catch (ArgumentException) { return Empty; }
        }

        public override bool Equals(object obj) => obj is KeyboardShortcut other && Serialize() == other.Serialize();

        public override int GetHashCode() => Serialize().GetHashCode();

        public override string ToString() => Serialize();
    }

    /// <summary>
    /// Handles only strings, bools, keyboard shortcuts, enums and primitive types, and throws for
    /// any other type. BepInEx also ships converters for other types, such as Unity colours and
    /// vectors, and lets more be registered.
    /// </summary>
    public static class TomlTypeConverter
    {
        public static string ConvertToString(object value, Type valueType)
        {
            if (valueType == typeof(string)) return Escape((string)value ?? "");
            if (valueType == typeof(bool)) return (bool)value ? "true" : "false";
            if (valueType == typeof(KeyboardShortcut)) return ((KeyboardShortcut)value).Serialize();
            if (valueType.IsEnum) return value.ToString();
            if (valueType.IsPrimitive) return ((IFormattable)value).ToString(null, CultureInfo.InvariantCulture);
            throw new InvalidOperationException("Cannot convert from type " + valueType.Name);
        }

        public static object ConvertToValue(string value, Type valueType)
        {
            if (valueType == typeof(string)) return Unescape(value);
            if (valueType == typeof(KeyboardShortcut)) return KeyboardShortcut.Deserialize(value);
            if (valueType.IsEnum) return Enum.Parse(valueType, value, true);
            if (valueType.IsPrimitive) return Convert.ChangeType(value, valueType, CultureInfo.InvariantCulture);
            throw new InvalidOperationException("Cannot convert to type " + valueType.Name);
        }

        private static string Escape(string text) => text.Replace("\\", "\\\\").Replace("\n", "\\n").Replace("\r", "\\r").Replace("\t", "\\t");

        private static string Unescape(string text)
        {
            var result = new StringBuilder();
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (c == '\\' && i + 1 < text.Length)
                {
                    c = text[++i];
                    c = c == 'n' ? '\n' : c == 'r' ? '\r' : c == 't' ? '\t' : c;
                }
                result.Append(c);
            }
            return result.ToString();
        }
    }
}
