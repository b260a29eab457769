// Stand-in for BepInEx.Configuration: ConfigFile binds typed entries, saves them as an INI-like file
// ("[Section]" / "Key = value"), reads saved values back on creation/Reload, and keeps unclaimed keys as orphans.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx.Logging;

namespace BepInEx.Configuration
{
    public class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public string Section { get; }
        public string Key { get; }
        public ConfigDefinition(string section, string key) { Check(section, nameof(section)); Check(key, nameof(key)); Section = section; Key = key; }
        private static void Check(string s, string name)
        {
            if (s == null) throw new ArgumentNullException(name);
            if (s.Trim() != s) throw new ArgumentException("Cannot use whitespace characters at start or end of section and key names", name);
            if (s.IndexOfAny(new[] { '=', '\n', '\t', '\\', '"', '\'', '[', ']' }) >= 0) throw new ArgumentException("Cannot use any of the following characters in section and key names: = \\n \\t \\ \" ' [ ]", name);
        }
        public bool Equals(ConfigDefinition o) => !(o is null) && Section == o.Section && Key == o.Key;
        public override bool Equals(object o) => Equals(o as ConfigDefinition);
        public override int GetHashCode() => (Section, Key).GetHashCode();
        public override string ToString() => Section + "." + Key;
    }

    public class ConfigDescription
    {
        public string Description { get; }
        /// <summary>
        /// acceptableValues and tags are dropped, so no entry ever clamps or range-checks its value
        /// and Save writes no range line; BepInEx keeps an AcceptableValueBase and clamps every set
        /// value through it.
        /// </summary>
        public ConfigDescription(string description, object acceptableValues = null, params object[] tags) { Description = description ?? ""; }
        public static ConfigDescription Empty { get; } = new ConfigDescription("");
    }

    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }
        protected internal ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription configDescription)
        { ConfigFile = configFile; Definition = definition; SettingType = settingType; DefaultValue = defaultValue; Description = configDescription ?? ConfigDescription.Empty; }
        public string GetSerializedValue() => Conv.ToText(BoxedValue, SettingType);
        public void SetSerializedValue(string value)
        {
            try { BoxedValue = Conv.FromText(value, SettingType); }
            catch (Exception e) { ConfigFile.Log.LogWarning($"Config value of setting \"{Definition}\" could not be parsed and will be ignored. Reason: {e.Message}; Value: {value}"); }
        }
        protected void OnSettingChanged(object sender) => ConfigFile.OnSettingChanged(sender, this);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;
        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription configDescription)
            : base(configFile, definition, typeof(T), defaultValue, configDescription) { _value = defaultValue; }
        public T Value
        {
            get => _value;
            set { if (Equals(_value, value)) return; _value = value; OnSettingChanged(this); }
        }
        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }

    internal static class Conv
    {
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        public static string ToText(object v, Type t)
        {
            if (v == null) return "";
            if (t == typeof(string)) return ((string)v).Replace("\\", "\\\\").Replace("\n", "\\n").Replace("\r", "\\r").Replace("\t", "\\t").Replace("\"", "\\\"");
            if (t == typeof(bool)) return (bool)v ? "true" : "false";
            if (t.IsEnum) return v.ToString();
            return v is IFormattable f ? f.ToString(null, Inv) : Convert.ToString(v, Inv);
        }
        public static object FromText(string s, Type t)
        {
            if (t == typeof(string))
            {
                var sb = new StringBuilder();
                for (int i = 0; i < s.Length; i++)
                {
                    char c = s[i];
                    if (c == '\\' && i + 1 < s.Length) { c = s[++i]; c = c == 'n' ? '\n' : c == 'r' ? '\r' : c == 't' ? '\t' : c; }
                    sb.Append(c);
                }
                return sb.ToString();
            }
            if (t == typeof(bool)) return bool.Parse(s);
            if (t.IsEnum) return Enum.Parse(t, s, true);
            return Convert.ChangeType(s, t, Inv);
        }
    }

    public class ConfigFile : IEnumerable<KeyValuePair<ConfigDefinition, ConfigEntryBase>>
    {
        internal static readonly ManualLogSource Log = new ManualLogSource("BepInEx");
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> _entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        private readonly object _lock = new object();
        private readonly BepInPlugin _owner;
        private bool _loading;
        private Dictionary<ConfigDefinition, string> OrphanedEntries { get; } = new Dictionary<ConfigDefinition, string>();
        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;

        public ConfigFile(string configPath, bool saveOnInit) : this(configPath, saveOnInit, null) { }
        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
        {
            if (configPath == null) throw new ArgumentNullException(nameof(configPath));
            ConfigFilePath = Path.GetFullPath(configPath);
            _owner = ownerMetadata;
            if (File.Exists(ConfigFilePath)) Reload();
            else if (saveOnInit) Save();
        }

        public bool ContainsKey(ConfigDefinition key) => _entries.ContainsKey(key);
        public ConfigEntryBase this[ConfigDefinition key] => _entries[key];
        public IEnumerator<KeyValuePair<ConfigDefinition, ConfigEntryBase>> GetEnumerator() => _entries.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(new ConfigDefinition(section, key), defaultValue, new ConfigDescription(description));
        /// <summary>
        /// Bind takes any T here: a type without its own case in Conv goes through IFormattable or
        /// Convert.ChangeType, while BepInEx's Bind throws an ArgumentException for a type its
        /// TomlTypeConverter can't convert.
        /// </summary>
        public ConfigEntry<T> Bind<T>(ConfigDefinition configDefinition, T defaultValue, ConfigDescription configDescription = null)
        {
            lock (_lock)
            {
                if (_entries.TryGetValue(configDefinition, out var old)) return (ConfigEntry<T>)old;
                var entry = new ConfigEntry<T>(this, configDefinition, defaultValue, configDescription);
                _entries[configDefinition] = entry;
                if (OrphanedEntries.TryGetValue(configDefinition, out string stored)) { entry.SetSerializedValue(stored); OrphanedEntries.Remove(configDefinition); }
                if (SaveOnConfigSet) Save();
                return entry;
            }
        }

        /// <summary>
        /// No ConfigReloaded event is raised after the file is read, unlike BepInEx.
        /// </summary>
        public void Reload()
        {
            lock (_lock)
            {
                OrphanedEntries.Clear();
                _loading = true;
                try
                {
                    string section = "";
                    foreach (string raw in File.ReadAllLines(ConfigFilePath))
                    {
                        string line = raw.Trim();
                        if (line.Length == 0 || line.StartsWith("#")) continue;
                        if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2); continue; }
                        int eq = line.IndexOf('=');
                        if (eq < 0) continue;
                        var def = new ConfigDefinition(section, line.Substring(0, eq).Trim());
                        string value = line.Substring(eq + 1).Trim();
                        if (_entries.TryGetValue(def, out var e)) e.SetSerializedValue(value);
                        else OrphanedEntries[def] = value;
                    }
                }
                finally { _loading = false; }
            }
        }

        public void Save()
        {
            lock (_lock)
            {
                string dir = Path.GetDirectoryName(ConfigFilePath);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                var sb = new StringBuilder();
                if (_owner != null) sb.Append("## Settings file was created by plugin " + _owner.Name + " v" + _owner.Version + "\n## Plugin GUID: " + _owner.GUID + "\n\n");
                var all = _entries.Select(p => (def: p.Key, entry: p.Value, value: p.Value.GetSerializedValue()))
                    .Concat(OrphanedEntries.Select(p => (def: p.Key, entry: (ConfigEntryBase)null, value: p.Value)));
                foreach (var sec in all.GroupBy(x => x.def.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
                {
                    sb.Append("[" + sec.Key + "]\n\n");
                    foreach (var x in sec)
                    {
                        if (x.entry != null)
                        {
                            if (x.entry.Description.Description.Length > 0) sb.Append("## " + x.entry.Description.Description.Replace("\n", "\n## ") + "\n");
                            sb.Append("# Setting type: " + x.entry.SettingType.Name + "\n# Default value: " + Conv.ToText(x.entry.DefaultValue, x.entry.SettingType) + "\n");
                            if (x.entry.SettingType.IsEnum) sb.Append("# Acceptable values: " + string.Join(", ", Enum.GetNames(x.entry.SettingType)) + "\n");
                        }
                        sb.Append(x.def.Key + " = " + x.value + "\n\n");
                    }
                }
                File.WriteAllText(ConfigFilePath, sb.ToString(), new UTF8Encoding(true));
            }
        }

        /// <summary>
        /// Only saves; the SettingChanged events that BepInEx raises on the file and on the entry
        /// don't exist here, so nothing can listen for a change.
        /// </summary>
        internal void OnSettingChanged(object sender, ConfigEntryBase changedEntry)
        {
            if (SaveOnConfigSet && !_loading) Save();
        }
    }
}
