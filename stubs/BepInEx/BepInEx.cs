// Stand-in for the BepInEx mod loader: BaseUnityPlugin and its attribute, ManualLogSource, the
// Chainloader that loads plug-ins onto one manager object, and ConfigFile, which reads and writes
// a real .cfg file (setting BRC_CONFIG_PATH: the config folder).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }

        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = new Version(Version);
        }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
        public string Location { get; internal set; }
    }

    public static class Paths
    {
        public static string ConfigPath => Environment.GetEnvironmentVariable("BRC_CONFIG_PATH") is string path && path.Length > 0
            ? path
            : Path.Combine(AppContext.BaseDirectory, "BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin meta = GetType().GetCustomAttribute<BepInPlugin>();
            Info = new PluginInfo { Metadata = meta, Instance = this, Location = GetType().Assembly.Location };
            Logger = new ManualLogSource(meta?.Name ?? GetType().Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, (meta?.GUID ?? GetType().Name) + ".cfg"), true);
        }

        public PluginInfo Info { get; }
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        private static GameObject manager;

        /// <summary>
        /// Loads the plug-ins in the given order as BepInEx does: each one a component of the
        /// manager object (its Awake runs then), listed in PluginInfos by GUID.
        /// </summary>
        public static void LoadPlugins(params Type[] pluginTypes)
        {
            if (manager == null)
            {
                manager = new GameObject("BepInEx_Manager");
                PluginInfos.Clear();
            }
            foreach (Type type in pluginTypes)
            {
                BepInPlugin meta = type.GetCustomAttribute<BepInPlugin>();
                PluginInfo info = new PluginInfo { Metadata = meta, Location = type.Assembly.Location };
                // Listed before Awake, as BepInEx lists every plug-in before starting them.
                PluginInfos[meta.GUID] = info;
                info.Instance = (BaseUnityPlugin)manager.AddComponent(type);
            }
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public string SourceName { get; }

        public ManualLogSource(string sourceName) => SourceName = sourceName;

        public void LogInfo(object data) => Write("Info   ", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error  ", data);

        /// <summary>
        /// This stub writes straight to standard error. BepInEx's own ManualLogSource passes each
        /// message to its registered log listeners, such as the console and the log file. It also
        /// has levels such as Debug, Message and Fatal, which this stub lacks.
        /// </summary>
        private void Write(string level, object data) => Console.Error.WriteLine($"[{level}:{SourceName,10}] {data}");
    }
}

namespace BepInEx.Configuration
{
    public class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public string Section { get; }
        public string Key { get; }

        /// <summary>
        /// This stub doesn't check the characters. BepInEx throws ArgumentException when a section
        /// or key holds characters such as brackets, quotes, tabs or line breaks, or has spaces
        /// around it.
        /// </summary>
        public ConfigDefinition(string section, string key)
        {
            Section = section;
            Key = key;
        }

        public bool Equals(ConfigDefinition other) => other != null && Section == other.Section && Key == other.Key;
        public override bool Equals(object obj) => Equals(obj as ConfigDefinition);
        public override int GetHashCode() => (Section + "\n" + Key).GetHashCode();
    }

    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; internal set; }
        public ConfigDefinition Definition { get; internal set; }
        public string Description { get; internal set; }
        public abstract object BoxedValue { get; set; }
        public abstract Type SettingType { get; }

        public string GetSerializedValue() => Serialize(BoxedValue);

        /// <summary>Sets the value from its text, as a config manager does; text that doesn't parse is ignored.</summary>
        public void SetSerializedValue(string value)
        {
            try
            {
                BoxedValue = Deserialize(value, SettingType);
            }
            catch (Exception e) when (e is FormatException || e is ArgumentException || e is OverflowException)
            {
                Debug.LogWarning($"Config value of setting \"{Definition.Key}\" could not be parsed: {value}");
            }
        }

        internal static string Serialize(object value) => value switch
        {
            bool b => b ? "true" : "false",
            float f => f.ToString(CultureInfo.InvariantCulture),
            IFormattable n => n.ToString(null, CultureInfo.InvariantCulture),
            _ => value?.ToString() ?? ""
        };

        internal static object Deserialize(string text, Type type)
        {
            text = text.Trim();
            if (type == typeof(string)) return text;
            if (type.IsEnum) return Enum.Parse(type, text, true);
            return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T value;

        public event EventHandler SettingChanged;

        public override Type SettingType => typeof(T);

        public T Value
        {
            get => value;
            set
            {
                if (Equals(this.value, value)) return;
                this.value = value;
                // This stub only saves here. BepInEx's ConfigFile also raises its own file-wide
                // SettingChanged event, which this stub's ConfigFile doesn't have.
                ConfigFile.OnSettingChanged();
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public override object BoxedValue
        {
            get => Value;
            set => Value = (T)value;
        }

        internal void Load(T loaded) => value = loaded;
    }

    public class ConfigFile
    {
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        /// <summary>Values read from the file for settings nobody has bound yet.</summary>
        private readonly Dictionary<ConfigDefinition, string> orphans = new Dictionary<ConfigDefinition, string>();

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            Reload();
            if (saveOnInit) Save();
        }

        public ConfigEntryBase this[string section, string key] => entries.TryGetValue(new ConfigDefinition(section, key), out ConfigEntryBase e) ? e : null;

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description = null)
        {
            ConfigDefinition definition = new ConfigDefinition(section, key);
            if (entries.TryGetValue(definition, out ConfigEntryBase existing)) return (ConfigEntry<T>)existing;

            ConfigEntry<T> entry = new ConfigEntry<T> { ConfigFile = this, Definition = definition, Description = description };
            entry.Load(defaultValue);
            if (orphans.TryGetValue(definition, out string text))
            {
                try
                {
                    entry.Load((T)ConfigEntryBase.Deserialize(text, typeof(T)));
                }
                catch (Exception e) when (e is FormatException || e is ArgumentException || e is OverflowException || e is InvalidCastException)
                {
                    Debug.LogWarning($"Config value of setting \"{key}\" could not be parsed and will be ignored: {text}");
                }
                orphans.Remove(definition);
            }
            entries[definition] = entry;
            if (SaveOnConfigSet) Save();
            return entry;
        }

        public bool Remove(ConfigDefinition key)
        {
            bool removed = entries.Remove(key) | orphans.Remove(key);
            if (removed && SaveOnConfigSet) Save();
            return removed;
        }

        internal void OnSettingChanged()
        {
            if (SaveOnConfigSet) Save();
        }

        public void Reload()
        {
            orphans.Clear();
            if (!File.Exists(ConfigFilePath)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.StartsWith("#") || line.Length == 0) continue;
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2);
                    continue;
                }
                int eq = line.IndexOf('=');
                if (eq <= 0) continue;
                ConfigDefinition definition = new ConfigDefinition(section, line.Substring(0, eq).Trim());
                string value = line.Substring(eq + 1).Trim();
                if (entries.TryGetValue(definition, out ConfigEntryBase entry)) entry.SetSerializedValue(value);
                else orphans[definition] = value;
            }
        }

        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            StringBuilder sb = new StringBuilder();
            IEnumerable<(ConfigDefinition def, string value, ConfigEntryBase entry)> all = entries.Select(e => (e.Key, e.Value.GetSerializedValue(), e.Value))
                .Concat(orphans.Select(o => (o.Key, o.Value, (ConfigEntryBase)null)));
            foreach (IGrouping<string, (ConfigDefinition def, string value, ConfigEntryBase entry)> group in all.GroupBy(e => e.def.Section).OrderBy(g => g.Key))
            {
                sb.Append('[').Append(group.Key).Append("]\n\n");
                foreach ((ConfigDefinition def, string value, ConfigEntryBase entry) in group.OrderBy(e => e.def.Key))
                {
                    if (!string.IsNullOrEmpty(entry?.Description)) sb.Append("## ").Append(entry.Description).Append('\n');
                    // Unlike BepInEx, this stub writes no plug-in header at the top of the file
                    // and no "# Default value:" line for each setting.
                    if (entry != null) sb.Append("# Setting type: ").Append(entry.SettingType.Name).Append('\n');
                    sb.Append(def.Key).Append(" = ").Append(value).Append("\n\n");
                }
            }
            File.WriteAllText(ConfigFilePath, sb.ToString());
        }
    }
}
