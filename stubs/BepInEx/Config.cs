// Stand-in for BepInEx.Configuration: a ConfigFile that reads and writes its .cfg file
// ("## description", "# Setting type/Default value" comments, [Section] headers, "Key = Value"
// lines). A bound entry takes the file's value when present, else its default; values the plug-in
// has not bound (yet) are kept and written back.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    /// <summary>
    /// Unlike BepInEx, which throws when a section or key contains characters such as '=' or line
    /// breaks, this stub accepts any text.
    /// </summary>
    public sealed record ConfigDefinition(string Section, string Key);

    public class ConfigDescription
    {
        public string Description { get; }
        public ConfigDescription(string description) => Description = description ?? "";
    }

    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public object DefaultValue { get; }
        public Type SettingType { get; }
        public abstract object BoxedValue { get; set; }

        protected ConfigEntryBase(ConfigFile file, ConfigDefinition definition, Type type, object defaultValue, ConfigDescription description)
        {
            ConfigFile = file;
            Definition = definition;
            SettingType = type;
            DefaultValue = defaultValue;
            Description = description;
        }

        internal string GetSerializedValue() => ConfigFile.Format(BoxedValue);

        // a file value that does not parse leaves the current value, with a warning
        internal void SetSerializedValue(string text)
        {
            try { BoxedValue = ConfigFile.Parse(text, SettingType); }
            catch (Exception e) { Console.Out.WriteLine($"[Warning: BepInEx] Config value of setting \"{Definition.Section}.{Definition.Key}\" could not be parsed and will be ignored. Reason: {e.Message}; Value: {text}"); }
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T value;

        internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(file, definition, typeof(T), defaultValue, description) => value = defaultValue;

        public T Value
        {
            get => value;
            set
            {
                if (Equals(this.value, value)) return;
                this.value = value;
                // This stub only saves here, while BepInEx also raises its SettingChanged event on
                // every change of value.
                if (ConfigFile.SaveOnConfigSet) ConfigFile.Save();
            }
        }

        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }

    public class ConfigFile
    {
        readonly BepInPlugin owner;
        readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();
        // values read from the file that no entry is bound to
        readonly Dictionary<ConfigDefinition, string> orphans = new Dictionary<ConfigDefinition, string>();

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata = null)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            owner = ownerMetadata;
            if (File.Exists(ConfigFilePath)) Reload();
            else if (saveOnInit) Save();
        }

        /// <summary>
        /// BepInEx throws when its type converter cannot handle T; this stub binds any type.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description = null)
        {
            var def = new ConfigDefinition(section, key);
            ConfigEntryBase found = entries.FirstOrDefault(e => e.Definition == def);
            if (found != null) return (ConfigEntry<T>)found;
            var entry = new ConfigEntry<T>(this, def, defaultValue, new ConfigDescription(description));
            entries.Add(entry);
            bool save = SaveOnConfigSet;
            SaveOnConfigSet = false;
            if (orphans.Remove(def, out string text)) entry.SetSerializedValue(text);
            SaveOnConfigSet = save;
            if (save) Save();
            return entry;
        }

        // Reads the file again: bound entries take its values, the rest are kept as orphans.
        public void Reload()
        {
            orphans.Clear();
            string section = "";
            bool save = SaveOnConfigSet;
            SaveOnConfigSet = false;
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2).Trim(); continue; }
                int eq = line.IndexOf('=');
                if (eq < 0) continue;
                var def = new ConfigDefinition(section, line.Substring(0, eq).Trim());
                string text = line.Substring(eq + 1).Trim();
                ConfigEntryBase entry = entries.FirstOrDefault(e => e.Definition == def);
                if (entry != null) entry.SetSerializedValue(text);
                else orphans[def] = text;
            }
            SaveOnConfigSet = save;
        }

        public void Save()
        {
            var sb = new StringBuilder();
            if (owner != null)
                sb.Append($"## Settings file was created by plugin {owner.Name} v{owner.Version}\n## Plugin GUID: {owner.GUID}\n\n");
            var all = entries.Select(e => (e.Definition, (ConfigEntryBase)e, e.GetSerializedValue()))
                .Concat(orphans.Select(o => (o.Key, (ConfigEntryBase)null, o.Value)));
            foreach (var group in all.GroupBy(x => x.Item1.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                sb.Append($"[{group.Key}]\n\n");
                foreach ((ConfigDefinition def, ConfigEntryBase e, string text) in group)
                {
                    if (e != null)
                    {
                        if (e.Description.Description.Length > 0)
                            sb.Append("## ").Append(e.Description.Description.Replace("\n", "\n## ")).Append('\n');
                        sb.Append($"# Setting type: {e.SettingType.Name}\n# Default value: {Format(e.DefaultValue)}\n");
                    }
                    sb.Append($"{def.Key} = {text}\n\n");
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, sb.ToString());
        }

        internal static string Format(object value) => value switch
        {
            bool b => b ? "true" : "false",
            IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
            _ => value?.ToString() ?? "",
        };

        internal static object Parse(string text, Type type)
        {
            if (type == typeof(string)) return text;
            if (type.IsEnum) return Enum.Parse(type, text, true);
            if (type == typeof(bool)) return bool.Parse(text);
            return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }
    }
}
