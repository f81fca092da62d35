// Stand-in: a plug-in's .cfg file - a plain stand-in of the BepInEx 5 plug-in loader, not the real one.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx.Logging;

namespace BepInEx.Configuration
{
    /// <summary>
    /// The settings of one plug-in, kept in a .cfg file: read when made, at each Bind and by
    /// Reload; written at a new Bind, when a value changes (SaveOnConfigSet) and by Save.
    /// Values in the file that nothing has bound yet are kept and written back as they are.
    /// </summary>
    public class ConfigFile
    {
        internal static readonly ManualLogSource Log = new ManualLogSource("BepInEx");

        readonly Dictionary<ConfigDefinition, ConfigEntryBase> _entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        readonly Dictionary<ConfigDefinition, string> _orphans = new Dictionary<ConfigDefinition, string>();
        readonly BepInPlugin _owner;
        bool _quiet, _reloading;

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; } = true;
        public event EventHandler<SettingChangedEventArgs> SettingChanged;

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
        {
            ConfigFilePath = Path.GetFullPath(configPath ?? throw new ArgumentNullException(nameof(configPath)));
            _owner = ownerMetadata;
            if (File.Exists(ConfigFilePath)) Reload();
            else if (saveOnInit) Save();
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(new ConfigDefinition(section, key), defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null) =>
            Bind(new ConfigDefinition(section, key), defaultValue, configDescription);

        public ConfigEntry<T> Bind<T>(ConfigDefinition configDefinition, T defaultValue, ConfigDescription configDescription = null)
        {
            if (_entries.TryGetValue(configDefinition, out var had))
            {
                if (had is ConfigEntry<T> same) return same;
                throw new ArgumentException("The setting " + configDefinition + " is already bound as " + had.SettingType.Name + ".");
            }
            foreach (var kv in ReadFile())
                if (!_entries.ContainsKey(kv.Key)) _orphans[kv.Key] = kv.Value;
            var entry = new ConfigEntry<T>(this, configDefinition, defaultValue, configDescription);
            _entries.Add(configDefinition, entry);
            if (_orphans.Remove(configDefinition, out string text))
            {
                // the file's value, held in range; a new entry has no listeners to tell yet
                _quiet = true;
                try { entry.SetSerializedValue(text); }
                finally { _quiet = false; }
            }
            if (SaveOnConfigSet) Save();
            return entry;
        }

        /// <summary>
        /// Reads the file again: bound settings take its values (firing SettingChanged where they
        /// change), the rest are kept. When a value had to be held in range, or did not parse, the
        /// file is written again with the value held.
        /// </summary>
        public void Reload()
        {
            var read = ReadFile();
            bool rewrite = false;
            _orphans.Clear();
            _reloading = true;
            try
            {
                foreach (var kv in read)
                {
                    if (!_entries.TryGetValue(kv.Key, out var entry)) { _orphans[kv.Key] = kv.Value; continue; }
                    entry.SetSerializedValue(kv.Value);
                    if (entry.GetSerializedValue() != kv.Value) rewrite = true;
                }
            }
            finally { _reloading = false; }
            if (rewrite && SaveOnConfigSet) Save();
        }

        public void Save()
        {
            string dir = Path.GetDirectoryName(ConfigFilePath);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            var w = new StringWriter { NewLine = "\n" };
            if (_owner != null)
            {
                w.WriteLine("## Settings file was created by plugin " + _owner.Name + " v" + _owner.Version);
                w.WriteLine("## Plugin GUID: " + _owner.GUID);
                w.WriteLine();
            }
            var all = _entries.Select(kv => (def: kv.Key, entry: kv.Value, text: kv.Value.GetSerializedValue()))
                .Concat(_orphans.Select(kv => (def: kv.Key, entry: (ConfigEntryBase)null, text: kv.Value)));
            foreach (var section in all.GroupBy(x => x.def.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                w.WriteLine("[" + section.Key + "]");
                foreach (var x in section)
                {
                    w.WriteLine();
                    x.entry?.WriteDescription(w);
                    w.WriteLine(x.def.Key + " = " + x.text);
                }
                w.WriteLine();
            }
            File.WriteAllText(ConfigFilePath, w.ToString(), new UTF8Encoding(false));
        }

        /// <summary>A bound value changed: the file is written, then the file's event fires.</summary>
        internal void OnSettingChanged(ConfigEntryBase entry)
        {
            if (_quiet) return;
            if (SaveOnConfigSet && !_reloading) Save();
            SettingChanged?.Invoke(this, new SettingChangedEventArgs(entry));
        }

        /// <summary>The file's values by section and key; empty when there is no file.</summary>
        Dictionary<ConfigDefinition, string> ReadFile()
        {
            var values = new Dictionary<ConfigDefinition, string>();
            if (!File.Exists(ConfigFilePath)) return values;
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2); continue; }
                int eq = line.IndexOf('=');
                if (eq < 0) continue;
                values[new ConfigDefinition(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
            }
            return values;
        }
    }

    /// <summary>A value as text in the file: invariant numbers (floats round-trip), lower-case bools, escaped strings.</summary>
    internal static class ValueText
    {
        public static string Write(object value, Type type)
        {
            switch (value)
            {
                case null: return "";
                case bool b: return b ? "true" : "false";
                case float f: return f.ToString("R", CultureInfo.InvariantCulture);
                case double d: return d.ToString("R", CultureInfo.InvariantCulture);
                case string s: return s.Replace("\\", "\\\\").Replace("\n", "\\n").Replace("\r", "\\r").Replace("\t", "\\t");
                case Enum e: return e.ToString();
            }
            return TypeDescriptor.GetConverter(type).ConvertToInvariantString(value);
        }

        public static object Read(string text, Type type)
        {
            if (type == typeof(string)) return Unescape(text);
            if (type == typeof(bool)) return bool.Parse(text.Trim());
            if (type == typeof(float)) return float.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture);
            if (type == typeof(double)) return double.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture);
            if (type.IsEnum) return Enum.Parse(type, text, true);
            return TypeDescriptor.GetConverter(type).ConvertFromInvariantString(text);
        }

        static string Unescape(string s)
        {
            var sb = new StringBuilder(s.Length);
            for (int i = 0; i < s.Length; i++)
            {
                if (s[i] != '\\' || i + 1 == s.Length) { sb.Append(s[i]); continue; }
                char c = s[++i];
                sb.Append(c == 'n' ? '\n' : c == 'r' ? '\r' : c == 't' ? '\t' : c);
            }
            return sb.ToString();
        }
    }
}
