// Stand-in for BepInEx (not the real library): a .cfg file of [Section] / Key = Value settings.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx.Logging;

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        static readonly ManualLogSource Log = new ManualLogSource("BepInEx");
        readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();
        Dictionary<ConfigDefinition, string> _fileValues = new Dictionary<ConfigDefinition, string>();
        bool _reloading;

        public ConfigFile(string path, bool saveOnInit)
        {
            ConfigFilePath = Path.GetFullPath(path);
            _fileValues = ReadFile() ?? _fileValues;
            if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }

        public event EventHandler<SettingChangedEventArgs> SettingChanged;
        public event EventHandler ConfigReloaded;

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
            => Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            var definition = new ConfigDefinition(section, key);
            var existing = _entries.FirstOrDefault(e => e.Definition.Equals(definition));
            if (existing != null)
                return existing as ConfigEntry<T> ?? throw new ArgumentException(definition + " is already bound with type " + existing.SettingType.Name);
            T value = defaultValue;
            string text;
            object parsed;
            if (_fileValues.TryGetValue(definition, out text) && ValueText.TryRead(text, typeof(T), out parsed))
                value = (T)parsed;
            var entry = new ConfigEntry<T>(this, definition, defaultValue, value, configDescription ?? new ConfigDescription(""));
            _entries.Add(entry);
            Save();
            return entry;
        }

        /// <summary>Writes every bound entry, grouped by section in bind order.</summary>
        public void Save()
        {
            // Values read from the file for keys that were never bound are not written back, so a
            // save drops them; real BepInEx keeps such orphaned entries in the file.
            var sb = new StringBuilder();
            foreach (string section in _entries.Select(e => e.Definition.Section).Distinct().ToList())
            {
                sb.AppendLine("[" + section + "]");
                foreach (var entry in _entries.Where(e => e.Definition.Section == section))
                    entry.WriteTo(sb);
            }
            string dir = Path.GetDirectoryName(ConfigFilePath);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            File.WriteAllText(ConfigFilePath, sb.ToString(), new UTF8Encoding(false));
        }

        /// <summary>Re-reads the file; changed values raise SettingChanged, then ConfigReloaded is raised.</summary>
        public void Reload()
        {
            _fileValues = ReadFile() ?? _fileValues;
            _reloading = true;
            try
            {
                foreach (var entry in _entries.ToList())
                {
                    string text;
                    if (_fileValues.TryGetValue(entry.Definition, out text) && text != entry.GetSerializedValue())
                        entry.SetSerializedValue(text);
                }
            }
            finally { _reloading = false; }
            Safe(() => ConfigReloaded?.Invoke(this, EventArgs.Empty));
        }

        internal void OnSettingChanged(ConfigEntryBase entry)
        {
            Safe(() => SettingChanged?.Invoke(this, new SettingChangedEventArgs(entry)));
            // Always saves outside a reload; this stub has no SaveOnConfigSet switch, which real
            // BepInEx uses to turn that off.
            if (!_reloading) Save();
        }

        static void Safe(Action action)
        {
            try { action(); }
            catch (Exception e) { Log.LogError("Config event handler failed: " + e); }
        }

        Dictionary<ConfigDefinition, string> ReadFile()
        {
            var values = new Dictionary<ConfigDefinition, string>();
            try
            {
                if (!File.Exists(ConfigFilePath)) return values;
                string section = "";
                foreach (string raw in File.ReadAllLines(ConfigFilePath))
                {
                    string line = raw.Trim();
                    if (line.Length == 0 || line[0] == '#' || line[0] == ';') continue;
                    if (line[0] == '[' && line[line.Length - 1] == ']')
                        section = line.Substring(1, line.Length - 2).Trim();
                    else if (line.IndexOf('=') > 0 && section.Length > 0)
                    {
                        int eq = line.IndexOf('=');
                        values[new ConfigDefinition(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
                    }
                }
                return values;
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                Log.LogWarning("Could not read " + ConfigFilePath + ": " + e.Message);
                return null;
            }
        }
    }
}
