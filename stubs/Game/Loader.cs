// Stand-in for the BepInEx loader: plugin base class and attribute, paths, the chainloader that loads
// every DLL in <root>/BepInEx/plugins, the config file with its entries, and the log source. Also
// HarmonyX's Harmony.UnpatchSelf(), over the real Lib.Harmony.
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
    public sealed class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = Version; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
        protected BaseUnityPlugin()
        {
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"), info);
        }
    }

    public static class Paths
    {
        public static string ConfigPath { get; set; }
    }

    public sealed class PluginInfo
    {
        public BaseUnityPlugin Instance { get; internal set; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        // Loads each assembly of the folder (one already loaded by name is taken as it is) and adds
        // each plugin class to the manager object, as the loader does.
        public static void LoadPlugins(string folder, GameObject manager)
        {
            Directory.CreateDirectory(folder);
            // Files load in path order here, not sorted by BepInDependency as BepInEx does.
            foreach (string path in Directory.GetFiles(folder, "*.dll", SearchOption.AllDirectories).OrderBy(p => p, StringComparer.Ordinal))
            {
                string name = AssemblyName.GetAssemblyName(path).Name;
                Assembly assembly = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == name) ?? Assembly.LoadFrom(path);
                foreach (Type type in assembly.GetTypes())
                {
                    BepInPlugin plugin = type.GetCustomAttribute<BepInPlugin>();
                    if (plugin == null || !typeof(BaseUnityPlugin).IsAssignableFrom(type)) continue;
                    PluginInfo info = new PluginInfo();
                    // A second plugin with the same GUID replaces this entry and is loaded as
                    // well, whereas BepInEx loads only one of them.
                    PluginInfos[plugin.GUID] = info;
                    info.Instance = (BaseUnityPlugin)manager.AddComponent(type);
                }
            }
        }
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        readonly string _source;
        public ManualLogSource(string source) { _source = source; }
        public void LogInfo(object data) { Write("Info", data); }
        public void LogWarning(object data) { Write("Warning", data); }
        public void LogError(object data) { Write("Error", data); }
        void Write(string level, object data) { Console.WriteLine("[" + level.PadRight(7) + ":" + _source + "] " + data); }
    }
}

namespace BepInEx.Configuration
{
    public abstract class AcceptableValueBase
    {
        internal abstract object Clamp(object value);
        internal abstract string Describe();
    }

    public sealed class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        readonly T _min, _max;
        /// <summary>
        /// BepInEx throws here when the minimum is above the maximum; this stub takes any pair.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue) { _min = minValue; _max = maxValue; }
        internal override object Clamp(object value)
        {
            T v = (T)value;
            return v.CompareTo(_min) < 0 ? _min : v.CompareTo(_max) > 0 ? _max : v;
        }
        internal override string Describe() { return string.Format(CultureInfo.InvariantCulture, "# Acceptable value range: From {0} to {1}", _min, _max); }
    }

    public sealed class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null) { Description = description; AcceptableValues = acceptableValues; }
    }

    public abstract class ConfigEntryBase
    {
        internal string Section, Key;
        internal ConfigDescription Description;
        internal object DefaultValue;
        internal abstract object BoxedValue { get; set; }
        internal static string Write(object value) { return value is bool b ? (b ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture); }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        readonly ConfigFile _file;
        T _value;
        /// <summary>
        /// This is the only change event here; BepInEx also raises SettingChanged on the
        /// ConfigFile.
        /// </summary>
        public event EventHandler SettingChanged;
        internal ConfigEntry(ConfigFile file) { _file = file; }
        public T Value
        {
            get { return _value; }
            set
            {
                if (Description.AcceptableValues != null) value = (T)Description.AcceptableValues.Clamp(value);
                if (EqualityComparer<T>.Default.Equals(_value, value)) return;
                _value = value;
                SettingChanged?.Invoke(this, EventArgs.Empty);
                if (_file.SaveOnConfigSet) _file.Save();
            }
        }
        internal override object BoxedValue { get { return _value; } set { Value = (T)value; } }
    }

    public sealed class ConfigFile
    {
        readonly BepInPlugin _owner;
        readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();
        Dictionary<string, string> _read = new Dictionary<string, string>();
        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;

        public ConfigFile(string path, BepInPlugin owner)
        {
            ConfigFilePath = path;
            _owner = owner;
            if (File.Exists(path)) _read = ReadFile();
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) { return Bind(section, key, defaultValue, new ConfigDescription(description)); }
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription description)
        {
            // Binding the same section and key again makes a second entry here, whereas BepInEx
            // hands back the entry already bound.
            ConfigEntry<T> entry = new ConfigEntry<T>(this) { Section = section, Key = key, Description = description, DefaultValue = defaultValue };
            _entries.Add(entry);
            bool save = SaveOnConfigSet;
            SaveOnConfigSet = false;
            entry.Value = defaultValue;
            string text;
            if (_read.TryGetValue(section + "\n" + key, out text)) Load(entry, text);
            SaveOnConfigSet = save;
            if (save) Save();
            return entry;
        }

        // Reads the file back into every bound entry; an entry whose value changed raises SettingChanged.
        public void Reload()
        {
            _read = ReadFile();
            foreach (ConfigEntryBase entry in _entries)
            {
                string text;
                if (_read.TryGetValue(entry.Section + "\n" + entry.Key, out text)) Load(entry, text);
            }
        }

        static void Load(ConfigEntryBase entry, string text)
        {
            Type type = entry.DefaultValue.GetType();
            try { entry.BoxedValue = type == typeof(string) ? text : Convert.ChangeType(text, type, CultureInfo.InvariantCulture); }
            catch (FormatException) { Console.WriteLine("[Warning:BepInEx] Config value " + entry.Key + " = " + text + " could not be read; kept " + ConfigEntryBase.Write(entry.BoxedValue)); }
        }

        Dictionary<string, string> ReadFile()
        {
            Dictionary<string, string> values = new Dictionary<string, string>();
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal)) continue;
                if (line.StartsWith("[", StringComparison.Ordinal) && line.EndsWith("]", StringComparison.Ordinal)) { section = line.Substring(1, line.Length - 2).Trim(); continue; }
                int eq = line.IndexOf('=');
                if (eq > 0) values[section + "\n" + line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
            }
            return values;
        }

        /// <summary>
        /// Values read from the file for keys that no entry binds are dropped on save, while
        /// BepInEx writes such orphaned entries back.
        /// </summary>
        public void Save()
        {
            StringBuilder text = new StringBuilder();
            text.Append("## Settings file was created by plugin ").Append(_owner.Name).Append(" v").Append(_owner.Version).Append('\n');
            text.Append("## Plugin GUID: ").Append(_owner.GUID).Append('\n');
            foreach (IGrouping<string, ConfigEntryBase> section in _entries.OrderBy(e => e.Section, StringComparer.Ordinal).ThenBy(e => e.Key, StringComparer.Ordinal).GroupBy(e => e.Section))
            {
                text.Append("\n[").Append(section.Key).Append("]\n");
                foreach (ConfigEntryBase entry in section)
                {
                    text.Append("\n## ").Append(entry.Description.Description).Append('\n');
                    text.Append("# Setting type: ").Append(entry.DefaultValue.GetType().Name).Append('\n');
                    text.Append("# Default value: ").Append(ConfigEntryBase.Write(entry.DefaultValue)).Append('\n');
                    if (entry.Description.AcceptableValues != null) text.Append(entry.Description.AcceptableValues.Describe()).Append('\n');
                    text.Append(entry.Key).Append(" = ").Append(ConfigEntryBase.Write(entry.BoxedValue)).Append('\n');
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, text.ToString(), new UTF8Encoding(false));
        }
    }
}

namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        // HarmonyX's UnpatchSelf: removes every patch that this Harmony instance made.
        public static void UnpatchSelf(this Harmony harmony) { harmony.UnpatchAll(harmony.Id); }
    }
}
