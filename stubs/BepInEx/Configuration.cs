// Stand-in for BepInEx's configuration API (BepInEx.Configuration: ConfigFile, ConfigEntry and their descriptions).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using BepInEx.Logging;

namespace BepInEx.Configuration
{
    public class ConfigDefinition
    {
        public string Section { get; }
        public string Key { get; }

        /// <summary>
        /// No check is made on the section or key. BepInEx throws an ArgumentException when either
        /// one holds characters the file format cannot store, such as '=' or a line break.
        /// </summary>
        public ConfigDefinition(string section, string key)
        {
            Section = section;
            Key = key;
        }

        public override string ToString() => Section + "." + Key;
    }

    public class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }

        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            Description = description ?? "";
            AcceptableValues = acceptableValues;
        }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
        public abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }

        /// <summary>
        /// A minimum above the maximum is accepted here, whereas BepInEx's constructor throws an
        /// ArgumentException for it.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue)
        {
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0) return MinValue;
            if (MaxValue.CompareTo(value) < 0) return MaxValue;
            return value;
        }

        public override string ToDescriptionString() =>
            "# Acceptable value range: From " + ConfigFile.ToText(MinValue) + " to " + ConfigFile.ToText(MaxValue);
    }

    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        internal abstract object BoxedValue { get; set; }

        protected ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription description)
        {
            ConfigFile = configFile;
            Definition = definition;
            SettingType = settingType;
            Description = description ?? new ConfigDescription("");
            DefaultValue = defaultValue;
        }

        internal object Clamp(object value) => Description.AcceptableValues != null ? Description.AcceptableValues.Clamp(value) : value;

        internal string GetSerializedValue() => ConfigFile.ToText(BoxedValue);

        /// <summary>Sets the value from its text in the file; an unreadable value is ignored.</summary>
        internal void SetSerializedValue(string value)
        {
            try
            {
                BoxedValue = ConfigFile.FromText(value, SettingType);
            }
            catch (Exception e)
            {
                Logger.Log(LogLevel.Warning, "Config value of setting \"" + Definition + "\" could not be parsed and will be ignored. Reason: " + e.Message + "; Value: " + value);
            }
        }

        internal void WriteDescription(StringBuilder sb)
        {
            if (Description.Description.Length > 0) sb.Append("## ").AppendLine(Description.Description.Replace("\n", "\n## "));
            sb.Append("# Setting type: ").AppendLine(SettingType.Name);
            sb.Append("# Default value: ").AppendLine(ConfigFile.ToText(DefaultValue));
            if (Description.AcceptableValues != null) sb.AppendLine(Description.AcceptableValues.ToDescriptionString());
            else if (SettingType.IsEnum) sb.Append("# Acceptable values: ").AppendLine(string.Join(", ", Enum.GetNames(SettingType)));
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T typedValue;

        public event EventHandler SettingChanged;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(configFile, definition, typeof(T), defaultValue, description)
        {
            typedValue = (T)Clamp(defaultValue);
        }

        /// <summary>Setting a new value raises SettingChanged and saves the file.</summary>
        public T Value
        {
            get => typedValue;
            set
            {
                value = (T)Clamp(value);
                if (Equals(typedValue, value)) return;
                typedValue = value;
                if (ConfigFile.SaveOnConfigSet) ConfigFile.Save();
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        internal override object BoxedValue
        {
            get => Value;
            set => Value = (T)value;
        }
    }

    public class ConfigFile
    {
        private readonly object ioLock = new object();
        private readonly Dictionary<(string, string), ConfigEntryBase> entries = new Dictionary<(string, string), ConfigEntryBase>();
        // Values read from the file whose settings are not bound (yet); kept and written back.
        private readonly Dictionary<(string, string), string> orphans = new Dictionary<(string, string), string>();

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            if (File.Exists(ConfigFilePath)) Reload();
            else if (saveOnInit) Save();
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        /// <summary>
        /// Any setting type is accepted at bind time here and only fails later in FromText. BepInEx
        /// throws an ArgumentException from Bind for a type its converter cannot handle.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            lock (ioLock)
            {
                if (entries.TryGetValue((section, key), out ConfigEntryBase existing)) return (ConfigEntry<T>)existing;
                var entry = new ConfigEntry<T>(this, new ConfigDefinition(section, key), defaultValue, configDescription);
                entries[(section, key)] = entry;
                if (orphans.Remove((section, key), out string text)) entry.SetSerializedValue(text);
                if (SaveOnConfigSet) Save();
                return entry;
            }
        }

        /// <summary>Reads the file: values of bound settings are set, the others kept as orphans.</summary>
        private void Reload()
        {
            lock (ioLock)
            {
                orphans.Clear();
                string section = "";
                foreach (string raw in File.ReadAllLines(ConfigFilePath))
                {
                    string line = raw.Trim();
                    int eq = line.IndexOf('=');
                    if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                    if (line.StartsWith("#") || line.StartsWith("[") || eq < 0) continue;
                    var def = (section, line.Substring(0, eq).Trim());
                    string value = line.Substring(eq + 1).Trim();
                    if (entries.TryGetValue(def, out ConfigEntryBase entry)) entry.SetSerializedValue(value);
                    else orphans[def] = value;
                }
            }
        }

        /// <summary>Writes the whole file: every section with its settings, descriptions and values.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Save()
        {
            lock (ioLock)
            {
                // The text starts straight with the first section. BepInEx first writes header
                // lines naming the owning plugin and its GUID when the file has owner metadata.
                var sb = new StringBuilder();
                var sections = entries.Keys.Concat(orphans.Keys).Select(k => k.Item1).Distinct().OrderBy(s => s, StringComparer.Ordinal);
                foreach (string section in sections)
                {
                    sb.Append('[').Append(section).AppendLine("]");
                    foreach (ConfigEntryBase entry in entries.Values.Where(e => e.Definition.Section == section))
                    {
                        sb.AppendLine();
                        entry.WriteDescription(sb);
                        sb.Append(entry.Definition.Key).Append(" = ").AppendLine(entry.GetSerializedValue());
                    }
                    foreach (var orphan in orphans.Where(o => o.Key.Item1 == section))
                    {
                        sb.AppendLine();
                        sb.Append(orphan.Key.Item2).Append(" = ").AppendLine(orphan.Value);
                    }
                    sb.AppendLine();
                }
                Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
                File.WriteAllText(ConfigFilePath, sb.ToString());
            }
        }

        internal static string ToText(object value)
        {
            if (value is bool b) return b ? "true" : "false";
            if (value is IFormattable f) return f.ToString(null, CultureInfo.InvariantCulture);
            return value?.ToString() ?? "";
        }

        internal static object FromText(string text, Type type)
        {
            if (type == typeof(string)) return text;
            if (type.IsEnum) return Enum.Parse(type, text, true);
            if (type == typeof(KeyboardShortcut)) return KeyboardShortcut.Deserialize(text);
            if (type == typeof(bool)) return bool.Parse(text);
            return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }
    }
}
