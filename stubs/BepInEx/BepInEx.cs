// Stand-in for the BepInEx plug-in loader: the plug-in attribute, the plug-in base class with its logger and
// config file, and the loader's paths. The config file is really written and read back.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = Version; }
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    public static class Paths
    {
        // Set by the loader (here the example) before any plug-in loads.
        public static string BepInExRootPath { get; set; } = "BepInEx";
        public static string ConfigPath => Path.Combine(BepInExRootPath, "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"), info);
        }

        public ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        public string SourceName { get; }
        /// <summary>
        /// These write straight to standard output, while a BepInEx log source only raises a log
        /// event, which its listeners, such as the console and the log file, turn into lines.
        /// </summary>
        public void LogInfo(object data) => Console.WriteLine($"[Info   :{SourceName}] {data}");
        public void LogWarning(object data) => Console.WriteLine($"[Warning:{SourceName}] {data}");
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigDefinition
    {
        public ConfigDefinition(string section, string key) { Section = section; Key = key; }
        public string Section { get; }
        public string Key { get; }
    }

    public sealed class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null) { Description = description; AcceptableValues = acceptableValues; }
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
        public abstract string ToDescriptionString();
    }

    public sealed class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        /// <summary>
        /// A minimum that is not below the maximum is accepted here, while BepInEx throws an
        /// ArgumentException for it.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue) { MinValue = minValue; MaxValue = maxValue; }
        public T MinValue { get; }
        public T MaxValue { get; }
        public override object Clamp(object value) => MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;
        public override string ToDescriptionString() => $"# Acceptable value range: From {Write(MinValue)} to {Write(MaxValue)}";
        static string Write(object v) => Convert.ToString(v, CultureInfo.InvariantCulture);
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile file, ConfigDefinition definition, Type type, object defaultValue, ConfigDescription description)
        {
            ConfigFile = file;
            Definition = definition;
            SettingType = type;
            DefaultValue = defaultValue;
            Description = description;
        }

        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public ConfigDescription Description { get; }
        public abstract object BoxedValue { get; set; }

        public string GetSerializedValue() => Write(BoxedValue);
        public void SetSerializedValue(string value)
        {
            // A value that fails to parse is dropped without a word, and only a FormatException is
            // caught, so a number too large for the type or an unconvertible type throws. BepInEx
            // catches any failure and logs a warning instead.
            try { BoxedValue = SettingType == typeof(bool) ? bool.Parse(value) : Convert.ChangeType(value, SettingType, CultureInfo.InvariantCulture); }
            catch (FormatException) { }
        }

        internal static string Write(object v) => v is bool b ? (b ? "true" : "false") : Convert.ToString(v, CultureInfo.InvariantCulture);
        protected object Clamp(object v) => Description.AcceptableValues != null ? Description.AcceptableValues.Clamp(v) : v;
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T _value;

        internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(file, definition, typeof(T), defaultValue, description) { _value = (T)Clamp(defaultValue); }

        public T Value
        {
            get => _value;
            set
            {
                // Every set stores and saves, even when the value is unchanged, and no
                // SettingChanged event is raised. BepInEx returns early on an equal value and
                // raises the event before saving.
                _value = (T)Clamp(value);
                if (ConfigFile.SaveOnConfigSet) ConfigFile.Save();
            }
        }

        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }

    // A plug-in's .cfg file: "[Section]" headers, "## description" comments and "Key = value" lines.
    public sealed class ConfigFile
    {
        readonly string _path;
        readonly BepInPlugin _owner;
        readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();
        // Values read from the file that no entry has claimed yet.
        readonly Dictionary<(string, string), string> _read = new Dictionary<(string, string), string>();

        public ConfigFile(string configPath, BepInPlugin owner)
        {
            _path = configPath;
            _owner = owner;
            if (!File.Exists(_path)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(_path))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && line.Contains('='))
                {
                    int eq = line.IndexOf('=');
                    _read[(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
                }
            }
        }

        public bool SaveOnConfigSet { get; set; } = true;

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription description)
        {
            // Only an entry of the same type counts as bound, so binding a section and key again
            // with another type adds a second entry under the same name, where BepInEx throws.
            var found = _entries.OfType<ConfigEntry<T>>().FirstOrDefault(e => e.Definition.Section == section && e.Definition.Key == key);
            if (found != null) return found;
            var entry = new ConfigEntry<T>(this, new ConfigDefinition(section, key), defaultValue, description);
            _entries.Add(entry);
            if (_read.Remove((section, key), out string value))
            {
                bool save = SaveOnConfigSet;
                SaveOnConfigSet = false;
                entry.SetSerializedValue(value);
                SaveOnConfigSet = save;
            }
            if (SaveOnConfigSet) Save();
            return entry;
        }

        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path)));
            using var w = new StreamWriter(_path);
            w.WriteLine($"## Settings file was created by plugin {_owner?.Name} v{_owner?.Version}");
            w.WriteLine($"## Plugin GUID: {_owner?.GUID}");
            // Values read from the file that no entry has claimed are not written back, so a save
            // drops them. BepInEx writes such orphaned entries along with the bound ones.
            foreach (var section in _entries.GroupBy(e => e.Definition.Section).OrderBy(g => g.Key))
            {
                w.WriteLine();
                w.WriteLine($"[{section.Key}]");
                foreach (ConfigEntryBase e in section)
                {
                    w.WriteLine();
                    w.WriteLine($"## {e.Description.Description}");
                    w.WriteLine($"# Setting type: {e.SettingType.Name}");
                    w.WriteLine($"# Default value: {ConfigEntryBase.Write(e.DefaultValue)}");
                    if (e.Description.AcceptableValues != null) w.WriteLine(e.Description.AcceptableValues.ToDescriptionString());
                    w.WriteLine($"{e.Definition.Key} = {e.GetSerializedValue()}");
                }
            }
        }
    }
}
