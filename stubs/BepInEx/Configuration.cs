// Stand-in for the BepInEx config system: entries bound to a text .cfg file that is read, kept and written for real.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        readonly string _path;
        readonly BepInPlugin _owner;
        // Keys read from the file and not bound (yet), with their text values.
        readonly Dictionary<ConfigDefinition, string> _orphans = new Dictionary<ConfigDefinition, string>();

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
        {
            _path = configPath;
            _owner = ownerMetadata;
            if (File.Exists(_path))
            {
                string section = "";
                foreach (string raw in File.ReadAllLines(_path))
                {
                    string line = raw.Trim();
                    int eq = line.IndexOf('=');
                    if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2).Trim();
                    else if (!line.StartsWith("#") && eq > 0)
                        _orphans[new ConfigDefinition(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
                }
            }
            else if (saveOnInit) Save();
        }

        // Save writes sections in the order they first appear here; the plugin reorders it by reflection.
        Dictionary<ConfigDefinition, ConfigEntryBase> Entries { get; } = new Dictionary<ConfigDefinition, ConfigEntryBase>();

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
            => Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            var definition = new ConfigDefinition(section, key);
            if (Entries.TryGetValue(definition, out ConfigEntryBase existing)) return (ConfigEntry<T>)existing;
            var entry = new ConfigEntry<T>(this, definition, defaultValue, configDescription ?? new ConfigDescription(""));
            if (_orphans.TryGetValue(definition, out string text))
            {
                entry.Load(text);
                _orphans.Remove(definition);
            }
            Entries.Add(definition, entry);
            return entry;
        }

        public bool Remove(ConfigDefinition key) => Entries.Remove(key);

        public void Save()
        {
            var sections = Entries.Keys.Concat(_orphans.Keys).Select(d => d.Section).Distinct().ToList();
            var text = new StringBuilder();
            // Only the name and version line is written as the header; BepInEx's header also has a
            // line with the plugin GUID.
            if (_owner != null) text.Append("## Settings file was created by plugin " + _owner.Name + " v" + _owner.Version + "\n\n");
            foreach (string section in sections)
            {
                text.Append("[" + section + "]\n\n");
                foreach (ConfigEntryBase e in Entries.Values.Where(e => e.Definition.Section == section))
                {
                    if (!string.IsNullOrEmpty(e.Description.Description))
                        foreach (string line in e.Description.Description.Split('\n')) text.Append("## " + line.TrimEnd('\r') + "\n");
                    text.Append("# Setting type: " + e.SettingType.Name + "\n");
                    text.Append("# Default value: " + ConfigText.Write(e.DefaultValue) + "\n");
                    if (e.Description.AcceptableValues != null) text.Append(e.Description.AcceptableValues.Describe() + "\n");
                    text.Append(e.Definition.Key + " = " + ConfigText.Write(e.BoxedValue) + "\n\n");
                }
                foreach (KeyValuePair<ConfigDefinition, string> o in _orphans.Where(o => o.Key.Section == section))
                    text.Append(o.Key.Key + " = " + o.Value + "\n\n");
            }
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path)));
            File.WriteAllText(_path, text.ToString());
        }
    }

    public sealed class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        /// <summary>
        /// Section and key are not checked here. BepInEx throws for a null name, for one with
        /// spaces at its start or end, or for one holding characters such as = or [.
        /// </summary>
        public ConfigDefinition(string section, string key)
        {
            Section = section;
            Key = key;
        }

        public string Section { get; }
        public string Key { get; }

        public bool Equals(ConfigDefinition other) => other != null && Section == other.Section && Key == other.Key;
        public override bool Equals(object obj) => Equals(obj as ConfigDefinition);
        public override int GetHashCode() => HashCode.Combine(Section, Key);
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description;
            AcceptableValues = acceptableValues;
            Tags = tags ?? new object[0];
        }

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }
    }

    public abstract class AcceptableValueBase
    {
        internal abstract object Clamp(object value);
        internal abstract string Describe();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        readonly T _min, _max;

        /// <summary>
        /// The bounds are not checked here, unlike BepInEx, which throws ArgumentException when
        /// minValue is above maxValue.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue)
        {
            _min = minValue;
            _max = maxValue;
        }

        internal override object Clamp(object value)
            => _min.CompareTo(value) > 0 ? _min : _max.CompareTo(value) < 0 ? _max : value;
        internal override string Describe() => "# Acceptable value range: From " + ConfigText.Write(_min) + " to " + ConfigText.Write(_max);
    }

    public class AcceptableValueList<T> : AcceptableValueBase where T : IEquatable<T>
    {
        readonly T[] _values;

        /// <summary>
        /// An empty or null list is accepted here, unlike BepInEx, which throws because at least
        /// one acceptable value is needed.
        /// </summary>
        public AcceptableValueList(params T[] acceptableValues) { _values = acceptableValues; }

        internal override object Clamp(object value) => _values.Contains((T)value) ? value : _values[0];
        internal override string Describe() => "# Acceptable values: " + string.Join(", ", _values.Select(v => ConfigText.Write(v)));
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription description)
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
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T _value;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(configFile, definition, typeof(T), defaultValue, description)
        {
            _value = Clamp(defaultValue);
        }

        public event EventHandler SettingChanged;

        public T Value
        {
            get => _value;
            set
            {
                value = Clamp(value);
                if (EqualityComparer<T>.Default.Equals(value, _value)) return;
                _value = value;
                SettingChanged?.Invoke(this, EventArgs.Empty);
                // This stub saves on every real change. BepInEx saves only while the file's
                // SaveOnConfigSet is true, which is its default.
                ConfigFile.Save();
            }
        }

        public override object BoxedValue { get => Value; set => Value = (T)value; }

        T Clamp(T value) => Description.AcceptableValues == null ? value : (T)Description.AcceptableValues.Clamp(value);

        // Takes the file's text; a value that does not parse keeps the default.
        internal void Load(string text)
        {
            if (ConfigText.TryRead(text, typeof(T), out object value)) _value = Clamp((T)value);
        }
    }

    public struct KeyboardShortcut : IEquatable<KeyboardShortcut>
    {
        public static readonly KeyboardShortcut Empty = new KeyboardShortcut(KeyCode.None);

        readonly KeyCode[] _modifiers;

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        {
            MainKey = mainKey;
            _modifiers = modifiers ?? new KeyCode[0];
        }

        public KeyCode MainKey { get; }
        public IEnumerable<KeyCode> Modifiers => _modifiers ?? new KeyCode[0];

        public bool Equals(KeyboardShortcut other) => MainKey == other.MainKey && Modifiers.SequenceEqual(other.Modifiers);
        public override bool Equals(object obj) => obj is KeyboardShortcut other && Equals(other);
        public override int GetHashCode() => MainKey.GetHashCode();

        // Key names joined by " + ", main key first; "None" for no key.
        public override string ToString()
            => MainKey == KeyCode.None ? "None" : string.Join(" + ", new[] { MainKey }.Concat(Modifiers));

        /// <summary>
        /// A name that is not a KeyCode throws here, so TryRead keeps the entry's default.
        /// BepInEx's own parse logs the error and yields Empty instead.
        /// </summary>
        internal static KeyboardShortcut Parse(string text)
        {
            KeyCode[] keys = text.Split('+').Select(k => (KeyCode)Enum.Parse(typeof(KeyCode), k.Trim(), true)).ToArray();
            return new KeyboardShortcut(keys[0], keys.Skip(1).ToArray());
        }
    }

    // Value text in the file: invariant culture numbers, lower-case bools, enum names, shortcuts.
    static class ConfigText
    {
        internal static string Write(object value)
        {
            if (value is bool b) return b ? "true" : "false";
            if (value is IConvertible && !(value is Enum)) return Convert.ToString(value, CultureInfo.InvariantCulture);
            return value?.ToString() ?? "";
        }

        internal static bool TryRead(string text, Type type, out object value)
        {
            value = null;
            try
            {
                if (type == typeof(KeyboardShortcut)) value = KeyboardShortcut.Parse(text);
                else if (type.IsEnum) value = Enum.Parse(type, text, true);
                else value = Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
