// Stand-in for BepInEx: the per-plugin .cfg file of sections and Key = Value settings.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        private readonly string _path;
        // Values read back from the file, applied when their setting is bound.
        private readonly Dictionary<(string, string), string> _saved = new Dictionary<(string, string), string>();
        private readonly Dictionary<(string, string), ConfigEntryBase> _entries = new Dictionary<(string, string), ConfigEntryBase>();
        private readonly List<ConfigEntryBase> _order = new List<ConfigEntryBase>();

        public ConfigFile(string path, bool saveOnInit)
        {
            _path = Path.GetFullPath(path);
            if (File.Exists(_path)) Read();
            else if (saveOnInit) Save();
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(section, key, defaultValue, new ConfigDescription(description));
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            // Section and key are not checked here, while BepInEx rejects names containing
            // characters such as =, [ or ] with ArgumentException.
            if (_entries.TryGetValue((section, key), out ConfigEntryBase old)) return (ConfigEntry<T>)old;
            var entry = new ConfigEntry<T>(this, section, key, defaultValue, configDescription);
            if (_saved.TryGetValue((section, key), out string text))
            {
                // A saved value that fails to parse is dropped silently, where BepInEx logs a
                // warning before ignoring it.
                try { entry.Load((T)Parse(text, typeof(T))); } catch (Exception) { }
            }
            _entries[(section, key)] = entry;
            _order.Add(entry);
            Save();
            return entry;
        }

        public ConfigEntryBase this[string section, string key]
        {
            get
            {
                if (_entries.TryGetValue((section, key), out ConfigEntryBase e)) return e;
                throw new KeyNotFoundException("No setting [" + section + "] " + key + ".");
            }
        }

        public void Save()
        {
            var sb = new StringBuilder();
            var sections = new List<string>();
            // Sections are written in the order first bound, where BepInEx sorts them by name.
            // Values read from the file but never bound are not written back, while BepInEx keeps
            // them.
            foreach (ConfigEntryBase e in _order) if (!sections.Contains(e.Section)) sections.Add(e.Section);
            foreach (string section in sections)
            {
                sb.Append('[').Append(section).Append("]\n\n");
                foreach (ConfigEntryBase e in _order)
                {
                    if (e.Section != section) continue;
                    string desc = e.Description.Description;
                    if (desc.Length > 0)
                        foreach (string line in desc.Replace("\r\n", "\n").Split('\n')) sb.Append("## ").Append(line).Append('\n');
                    sb.Append("# Setting type: ").Append(e.SettingType.Name).Append('\n');
                    sb.Append("# Default value: ").Append(ToText(e.BoxedDefault)).Append('\n');
                    if (e.Description.AcceptableValues != null) sb.Append(e.Description.AcceptableValues.ToDescriptionString()).Append('\n');
                    sb.Append(e.Key).Append(" = ").Append(ToText(e.BoxedValue)).Append("\n\n");
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(_path));
            File.WriteAllText(_path, sb.ToString());
        }

        private void Read()
        {
            string section = "";
            foreach (string raw in File.ReadAllLines(_path))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2).Trim(); continue; }
                int eq = line.IndexOf('=');
                if (eq > 0) _saved[(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
            }
        }

        internal static object Parse(string text, Type type)
        {
            if (type == typeof(string)) return text;
            text = text.Trim();
            if (type == typeof(bool)) return bool.Parse(text);
            if (type.IsEnum) return Enum.Parse(type, text, true);
            return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }

        internal static string ToText(object value)
        {
            if (value == null) return "";
            if (value is bool b) return b ? "true" : "false";
            if (value is IFormattable f) return f.ToString(null, CultureInfo.InvariantCulture);
            return value.ToString();
        }
    }
}
