// Stand-in for the BepInEx mod loader's config file: an INI file ("[Section]", "## description",
// "Key = value") read when opened; Bind returns the value already in the file, or writes the new
// entry with its default and description.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    /// <summary>A setting's description, written above it as a "##" comment.</summary>
    public class ConfigDescription
    {
        public string Description { get; }

        public ConfigDescription(string description)
        {
            Description = description;
        }
    }

    /// <summary>One bound setting; setting <see cref="Value"/> saves the file.</summary>
    public class ConfigEntry<T>
    {
        private readonly ConfigFile _file;
        private T _value;

        internal ConfigEntry(ConfigFile file, T defaultValue, string description)
        {
            _file = file;
            Description = description;
            _value = defaultValue;
        }

        public string Description { get; }

        public T Value
        {
            get => _value;
            set { _value = value; _file.Save(); }
        }

        internal void Load(string text) => _value = (T)ConfigFile.Parse(text, typeof(T));
        internal string Text => ConfigFile.Format(_value);
    }

    /// <summary>A plug-in's .cfg file.</summary>
    public class ConfigFile
    {
        private readonly Dictionary<(string, string), string> _read = new Dictionary<(string, string), string>();
        private readonly List<(string Section, string Key, string Description, Func<string> Text)> _bound =
            new List<(string, string, string, Func<string>)>();

        public string ConfigFilePath { get; }

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            if (File.Exists(configPath))
            {
                string section = "";
                foreach (var raw in File.ReadAllLines(configPath))
                {
                    var line = raw.Trim();
                    if (line.Length == 0 || line.StartsWith("#")) continue;
                    if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2).Trim(); continue; }
                    int eq = line.IndexOf('=');
                    if (eq > 0) _read[(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
                }
            }
            if (saveOnInit) Save();
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            // Binding a section and key that is already bound makes a second, separate entry in
            // this stub, and the entry bound later wins when saving; BepInEx instead returns the
            // entry it already bound for that section and key.
            var entry = new ConfigEntry<T>(this, defaultValue, configDescription?.Description);
            bool known = _read.TryGetValue((section, key), out var text);
            if (known) entry.Load(text);
            _bound.Add((section, key, entry.Description, () => entry.Text));
            if (!known) Save();
            return entry;
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
            => Bind(section, key, defaultValue, new ConfigDescription(description));

        /// <summary>Writes every bound entry, and the entries read from the file that nothing bound yet.</summary>
        public void Save()
        {
            var values = new Dictionary<(string, string), (string Description, string Text)>();
            foreach (var r in _read) values[r.Key] = (null, r.Value);
            foreach (var b in _bound) values[(b.Section, b.Key)] = (b.Description, b.Text());
            var sb = new StringBuilder();
            foreach (var section in values.GroupBy(v => v.Key.Item1).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                sb.Append('[').Append(section.Key).Append("]\n\n");
                foreach (var v in section)
                {
                    // This stub writes only the description above each setting; BepInEx also
                    // writes the setting's type and default value as "#" lines, and a header
                    // naming the plug-in.
                    if (!string.IsNullOrEmpty(v.Value.Description)) sb.Append("## ").Append(v.Value.Description).Append('\n');
                    sb.Append(v.Key.Item2).Append(" = ").Append(v.Value.Text).Append("\n\n");
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(ConfigFilePath)));
            File.WriteAllText(ConfigFilePath, sb.ToString());
        }

        internal static object Parse(string text, Type type)
        {
            if (type == typeof(string)) return text;
            if (type.IsEnum) return Enum.Parse(type, text, true);
            return TypeDescriptor.GetConverter(type).ConvertFromString(null, CultureInfo.InvariantCulture, text);
        }

        internal static string Format(object value)
        {
            if (value is bool b) return b ? "true" : "false";
            return Convert.ToString(value, CultureInfo.InvariantCulture) ?? "";
        }
    }
}
