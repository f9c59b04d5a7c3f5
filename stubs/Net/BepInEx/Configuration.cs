// Stand-in for BepInEx 5's BepInEx.Configuration (ConfigFile, ConfigEntry<T>, descriptions, acceptable values); the mod loader cannot be had here.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx.Logging;

namespace BepInEx.Configuration
{
    public sealed class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public ConfigDefinition(string section, string key)
        {
            if (string.IsNullOrWhiteSpace(section)) throw new ArgumentException("Section cannot be empty", nameof(section));
            if (string.IsNullOrWhiteSpace(key)) throw new ArgumentException("Key cannot be empty", nameof(key));
            if (key.IndexOfAny(new[] { '=', '\n', '\r', '[', ']' }) >= 0 || section.IndexOfAny(new[] { '\n', '\r', '[', ']' }) >= 0)
            {
                throw new ArgumentException($"Invalid characters in config section/key '{section}/{key}'");
            }
            // Names are trimmed here, while BepInEx 5 throws ArgumentException when a section or
            // key starts or ends with whitespace.
            Section = section.Trim();
            Key = key.Trim();
        }

        public string Section { get; }

        public string Key { get; }

        public bool Equals(ConfigDefinition other) => other != null && Section == other.Section && Key == other.Key;

        public override bool Equals(object obj) => Equals(obj as ConfigDefinition);

        public override int GetHashCode() => HashCode.Combine(Section, Key);

        public override string ToString() => Section + "." + Key;
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            // A null description becomes empty here; BepInEx 5 throws ArgumentNullException for
            // it. This stub also takes no tags argument.
            Description = description ?? "";
            AcceptableValues = acceptableValues;
        }

        public string Description { get; }

        public AcceptableValueBase AcceptableValues { get; }

        public static ConfigDescription Empty { get; } = new ConfigDescription("");
    }

    public abstract class AcceptableValueBase
    {
        protected AcceptableValueBase(Type valueType)
        {
            ValueType = valueType;
        }

        public Type ValueType { get; }

        /// <summary>
        /// BepInEx 5 also declares an abstract IsValid(object) that each acceptable-value class
        /// implements; this stub has only Clamp and the description text.
        /// </summary>
        public abstract object Clamp(object value);

        public abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public AcceptableValueRange(T minValue, T maxValue) : base(typeof(T))
        {
            if (maxValue == null) throw new ArgumentNullException(nameof(maxValue));
            if (minValue == null) throw new ArgumentNullException(nameof(minValue));
            if (minValue.CompareTo(maxValue) >= 0) throw new ArgumentException("minValue has to be lower than maxValue");
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public T MinValue { get; }

        public T MaxValue { get; }

        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0) return MinValue;
            if (MaxValue.CompareTo(value) < 0) return MaxValue;
            return value;
        }

        public override string ToDescriptionString() =>
            "# Acceptable value range: From " + TomlTypeConverter.ConvertToString(MinValue, typeof(T)) +
            " to " + TomlTypeConverter.ConvertToString(MaxValue, typeof(T));
    }

    public abstract class ConfigEntryBase
    {
        protected internal ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType, object defaultValue,
                                           ConfigDescription configDescription)
        {
            ConfigFile = configFile;
            Definition = definition;
            SettingType = settingType;
            Description = configDescription ?? ConfigDescription.Empty;
            if (Description.AcceptableValues != null && !settingType.IsAssignableFrom(Description.AcceptableValues.ValueType))
            {
                throw new ArgumentException("configDescription.AcceptableValues is for a different type than the setting");
            }
            DefaultValue = defaultValue;
        }

        public ConfigFile ConfigFile { get; }

        public ConfigDefinition Definition { get; }

        public ConfigDescription Description { get; }

        public Type SettingType { get; }

        public object DefaultValue { get; }

        public abstract object BoxedValue { get; set; }

        public string GetSerializedValue() => TomlTypeConverter.ConvertToString(BoxedValue, SettingType);

        public void SetSerializedValue(string value)
        {
            try
            {
                BoxedValue = TomlTypeConverter.ConvertToValue(value, SettingType);
            }
            catch (Exception e)
            {
                ConfigFile.Log.LogWarning($"Config value of setting \"{Definition}\" could not be parsed and will be ignored. " +
                                          $"Reason: {e.Message}; Value: {value}");
            }
        }

        protected T ClampValue<T>(T value)
        {
            return Description.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(value) : value;
        }

        protected void OnSettingChanged()
        {
            // Only saving follows here; BepInEx 5's ConfigFile also raises its own SettingChanged
            // event, with SettingChangedEventArgs naming the changed entry.
            ConfigFile.OnSettingChanged();
        }

        // The block written to the file for this entry, description first.
        internal void WriteDescription(StreamWriter writer)
        {
            if (!string.IsNullOrEmpty(Description.Description))
            {
                writer.WriteLine("## " + Description.Description.Replace("\n", "\n## "));
            }
            writer.WriteLine("# Setting type: " + SettingType.Name);
            writer.WriteLine("# Default value: " + TomlTypeConverter.ConvertToString(DefaultValue, SettingType));
            if (Description.AcceptableValues != null)
            {
                writer.WriteLine(Description.AcceptableValues.ToDescriptionString());
            }
            else if (SettingType.IsEnum)
            {
                writer.WriteLine("# Acceptable values: " + string.Join(", ", Enum.GetNames(SettingType)));
                if (SettingType.IsDefined(typeof(FlagsAttribute), false))
                {
                    writer.WriteLine("# Multiple values can be set at the same time by separating them with , (e.g. Debug, Warning)");
                }
            }
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _typedValue;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription configDescription)
            : base(configFile, definition, typeof(T), defaultValue, configDescription)
        {
            // Read straight into the field: binding raises no change.
            _typedValue = ClampValue(defaultValue);
        }

        public event EventHandler SettingChanged;

        public T Value
        {
            get => _typedValue;
            set
            {
                value = ClampValue(value);
                if (Equals(_typedValue, value))
                {
                    return;
                }
                _typedValue = value;
                // Handlers get EventArgs.Empty here; in BepInEx 5 this event is relayed from the
                // file's SettingChanged and its arguments are SettingChangedEventArgs.
                SettingChanged?.Invoke(this, EventArgs.Empty);
                OnSettingChanged();
            }
        }

        public override object BoxedValue
        {
            get => Value;
            set => Value = (T)value;
        }

        internal void SetInitial(T value)
        {
            _typedValue = ClampValue(value);
        }
    }

    // The section/key = value text file a user can edit, as BepInEx keeps it.
    public class ConfigFile
    {
        internal static readonly ManualLogSource Log = new ManualLogSource("BepInEx");

        private readonly object _ioLock = new object();
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> _entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        // Values read from the file for keys that nothing has bound yet; kept and written back.
        private readonly Dictionary<ConfigDefinition, string> _orphans = new Dictionary<ConfigDefinition, string>();
        private readonly BepInPlugin _owner;
        private bool _reloading;

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata = null)
        {
            if (configPath == null) throw new ArgumentNullException(nameof(configPath));
            ConfigFilePath = Path.GetFullPath(configPath);
            _owner = ownerMetadata;
            if (File.Exists(ConfigFilePath))
            {
                Reload();
            }
            else if (saveOnInit)
            {
                Save();
            }
        }

        public string ConfigFilePath { get; }

        public bool SaveOnConfigSet { get; set; } = true;

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(new ConfigDefinition(section, key), defaultValue, new ConfigDescription(description));
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            return Bind(new ConfigDefinition(section, key), defaultValue, configDescription);
        }

        public ConfigEntry<T> Bind<T>(ConfigDefinition configDefinition, T defaultValue, ConfigDescription configDescription = null)
        {
            if (!TomlTypeConverter.CanConvert(typeof(T)))
            {
                throw new ArgumentException($"Type {typeof(T)} is not supported by the config system.");
            }
            lock (_ioLock)
            {
                if (_entries.TryGetValue(configDefinition, out ConfigEntryBase existing))
                {
                    // A binding of another type throws InvalidOperationException here; BepInEx 5
                    // casts the existing entry directly, which throws InvalidCastException.
                    return existing as ConfigEntry<T>
                        ?? throw new InvalidOperationException($"Setting {configDefinition} is already bound with type {existing.SettingType}");
                }
                var entry = new ConfigEntry<T>(this, configDefinition, defaultValue, configDescription);
                _entries[configDefinition] = entry;
                if (_orphans.TryGetValue(configDefinition, out string text))
                {
                    _orphans.Remove(configDefinition);
                    try
                    {
                        // The stored text is applied with SetInitial, which raises no change and
                        // saves nothing; BepInEx 5 applies it through SetSerializedValue, a normal
                        // set that does raise SettingChanged.
                        entry.SetInitial((T)TomlTypeConverter.ConvertToValue(text, typeof(T)));
                    }
                    catch (Exception e)
                    {
                        Log.LogWarning($"Config value of setting \"{configDefinition}\" could not be parsed and will be ignored. " +
                                       $"Reason: {e.Message}; Value: {text}");
                    }
                }
                if (SaveOnConfigSet)
                {
                    Save();
                }
                return entry;
            }
        }

        // Reads the file again: bound entries take the file's values, unknown keys are kept.
        public void Reload()
        {
            // BepInEx 5 raises the file's ConfigReloaded event after reading; this stub has no
            // such event.
            lock (_ioLock)
            {
                _orphans.Clear();
                string section = "";
                foreach (string raw in File.ReadAllLines(ConfigFilePath))
                {
                    string line = raw.Trim();
                    if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal))
                    {
                        continue;
                    }
                    if (line.StartsWith("[", StringComparison.Ordinal) && line.EndsWith("]", StringComparison.Ordinal))
                    {
                        section = line.Substring(1, line.Length - 2).Trim();
                        continue;
                    }
                    int split = line.IndexOf('=');
                    if (split <= 0 || section.Length == 0)
                    {
                        continue;
                    }
                    var definition = new ConfigDefinition(section, line.Substring(0, split).Trim());
                    string value = line.Substring(split + 1).Trim();
                    if (_entries.TryGetValue(definition, out ConfigEntryBase entry))
                    {
                        _reloading = true;
                        try
                        {
                            entry.SetSerializedValue(value);
                        }
                        finally
                        {
                            _reloading = false;
                        }
                    }
                    else
                    {
                        _orphans[definition] = value;
                    }
                }
            }
        }

        public void Save()
        {
            lock (_ioLock)
            {
                string directory = Path.GetDirectoryName(ConfigFilePath);
                if (!string.IsNullOrEmpty(directory))
                {
                    Directory.CreateDirectory(directory);
                }
                using var writer = new StreamWriter(ConfigFilePath, false, new UTF8Encoding(false));
                if (_owner != null)
                {
                    writer.WriteLine($"## Settings file was created by plugin {_owner.Name} v{_owner.Version}");
                    writer.WriteLine($"## Plugin GUID: {_owner.GUID}");
                    writer.WriteLine();
                }
                var all = _entries.Select(kv => (kv.Key, Entry: kv.Value, Text: kv.Value.GetSerializedValue()))
                                  .Concat(_orphans.Select(kv => (kv.Key, Entry: (ConfigEntryBase)null, Text: kv.Value)));
                // Sections are sorted by ordinal comparison; BepInEx 5 sorts them with the
                // default, culture-aware string comparer, which can give a different order.
                foreach (var group in all.GroupBy(x => x.Key.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
                {
                    writer.WriteLine("[" + group.Key + "]");
                    foreach (var (definition, entry, text) in group)
                    {
                        writer.WriteLine();
                        entry?.WriteDescription(writer);
                        writer.WriteLine(definition.Key + " = " + text);
                    }
                    writer.WriteLine();
                }
            }
        }

        internal void OnSettingChanged()
        {
            if (SaveOnConfigSet && !_reloading)
            {
                Save();
            }
        }
    }

    // Text form of the supported setting types (strings, booleans, numbers, enums), invariant culture.
    public static class TomlTypeConverter
    {
        public static bool CanConvert(Type type)
        {
            // BepInEx 5 also lets further types be registered with TomlTypeConverter.AddConverter;
            // this stub has no such method, so only these types bind.
            return type == typeof(string) || type == typeof(bool) || type.IsEnum || IsNumber(type);
        }

        public static string ConvertToString(object value, Type valueType)
        {
            if (valueType == typeof(string))
            {
                return Escape((string)value ?? "");
            }
            if (valueType == typeof(bool))
            {
                return (bool)value ? "true" : "false";
            }
            if (valueType.IsEnum)
            {
                return value.ToString();
            }
            if (IsNumber(valueType))
            {
                return ((IFormattable)value).ToString(null, CultureInfo.InvariantCulture);
            }
            throw new InvalidOperationException($"Cannot convert from type {valueType}");
        }

        public static object ConvertToValue(string value, Type valueType)
        {
            if (valueType == typeof(string))
            {
                return Unescape(value);
            }
            if (valueType == typeof(bool))
            {
                return bool.Parse(value.Trim());
            }
            if (valueType.IsEnum)
            {
                return Enum.Parse(valueType, value.Trim(), true);
            }
            if (IsNumber(valueType))
            {
                return Convert.ChangeType(value.Trim(), valueType, CultureInfo.InvariantCulture);
            }
            throw new InvalidOperationException($"Cannot convert to type {valueType}");
        }

        private static bool IsNumber(Type type)
        {
            return type == typeof(int) || type == typeof(float) || type == typeof(double) || type == typeof(long)
                || type == typeof(byte) || type == typeof(sbyte) || type == typeof(short) || type == typeof(ushort)
                || type == typeof(uint) || type == typeof(ulong) || type == typeof(decimal);
        }

        private static string Escape(string text)
        {
            var sb = new StringBuilder(text.Length);
            foreach (char c in text)
            {
                sb.Append(c switch
                {
                    '\\' => "\\\\",
                    '\n' => "\\n",
                    '\r' => "\\r",
                    '\t' => "\\t",
                    '"' => "\\\"",
                    _ => c.ToString(),
                });
            }
            return sb.ToString();
        }

        private static string Unescape(string text)
        {
            if (text.IndexOf('\\') < 0)
            {
                return text;
            }
            var sb = new StringBuilder(text.Length);
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (c != '\\' || i + 1 == text.Length)
                {
                    sb.Append(c);
                    continue;
                }
                char next = text[++i];
                sb.Append(next switch
                {
                    'n' => '\n',
                    'r' => '\r',
                    't' => '\t',
                    _ => next,
                });
            }
            return sb.ToString();
        }
    }
}
