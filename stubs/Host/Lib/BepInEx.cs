// Stand-in for the BepInEx mod loader (BepInEx, BepInEx.Logging, BepInEx.Configuration): the plugin
// base class and attributes, the console log and the .cfg settings file.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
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
            this.GUID = GUID; this.Name = Name;
            this.Version = System.Version.TryParse(Version, out var v) ? v : new Version(0, 0);
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        [Flags] public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        { this.DependencyGUID = DependencyGUID; this.Flags = Flags; }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; set; }
        public string Location { get; set; }
    }

    public static class Paths
    {
        public static string ConfigPath = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
    }

    // What the loader hands to the plugin it is about to add (set by the host before AddComponent).
    public static class Chainloader
    {
        public static class Pending
        {
            public static PluginInfo Info;
            public static ConfigFile Config;
            public static ManualLogSource Logger;
        }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public PluginInfo Info { get; }
        public ManualLogSource Logger { get; }
        public ConfigFile Config { get; }

        protected BaseUnityPlugin()
        {
            var meta = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin))
                ?? throw new InvalidOperationException(GetType().FullName + " has no [BepInPlugin] attribute");
            Info = Chainloader.Pending.Info ?? new PluginInfo { Metadata = meta, Location = GetType().Assembly.Location };
            Logger = Chainloader.Pending.Logger ?? new ManualLogSource(meta.Name);
            Config = Chainloader.Pending.Config ?? new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), false, meta);
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        // level ("Info", "Warning", "Error"), source name, text
        public static event Action<string, string, string> Logged;
        public string SourceName { get; }
        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);

        void Log(string level, object data)
        {
            string text = data?.ToString() ?? "";
            // Each call writes the line straight to standard output and then raises Logged, unlike
            // BepInEx, which passes the event to its registered log listeners (console, disk and
            // others).
            Console.Out.WriteLine("[" + level + ":" + SourceName + "] " + text);
            Logged?.Invoke(level, SourceName, text);
        }
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public string Section { get; }
        public string Key { get; }
        public ConfigDefinition(string section, string key) { Section = section; Key = key; }
        public bool Equals(ConfigDefinition o) => o != null && o.Section == Section && o.Key == Key;
        public override bool Equals(object o) => Equals(o as ConfigDefinition);
        public override int GetHashCode() => (Section + "\n" + Key).GetHashCode();
        public override string ToString() => Section + "." + Key;
    }

    public class ConfigDescription
    {
        public string Description { get; }
        public ConfigDescription(string description) { Description = description ?? ""; }
    }

    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        protected ConfigEntryBase(ConfigFile file, ConfigDefinition def, Type type, object defaultValue, ConfigDescription desc)
        {
            ConfigFile = file; Definition = def; SettingType = type; DefaultValue = defaultValue; Description = desc;
        }

        public string GetSerializedValue() => ConfigFile.ToText(BoxedValue);
        public void SetSerializedValue(string text)
        {
            if (ConfigFile.TryParse(text, SettingType, out object v)) BoxedValue = v;
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T value;
        public event EventHandler SettingChanged;

        internal ConfigEntry(ConfigFile file, ConfigDefinition def, T defaultValue, ConfigDescription desc)
            : base(file, def, typeof(T), defaultValue, desc) { value = defaultValue; }

        // Setting a different value saves the file and raises SettingChanged.
        public T Value
        {
            get => value;
            set
            {
                if (EqualityComparer<T>.Default.Equals(this.value, value)) return;
                this.value = value;
                // Every change here saves the whole file at once, unlike BepInEx, where
                // ConfigFile.SaveOnConfigSet can turn this automatic saving off.
                ConfigFile.Save();
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }

    public class ConfigFile
    {
        public string ConfigFilePath { get; }
        readonly BepInPlugin owner;
        bool reloading;
        readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();
        // values read from the file that no Bind has claimed yet (kept when saving)
        readonly Dictionary<ConfigDefinition, string> orphans = new Dictionary<ConfigDefinition, string>();

        public ConfigFile(string configPath, bool saveOnInit) : this(configPath, saveOnInit, null) { }

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            owner = ownerMetadata;
            if (File.Exists(ConfigFilePath)) Reload();
            else if (saveOnInit) Save();
        }

        public ICollection<ConfigDefinition> Keys => entries.Select(e => e.Definition).ToList();
        public ConfigEntryBase this[ConfigDefinition key] =>
            entries.FirstOrDefault(e => e.Definition.Equals(key)) ?? throw new KeyNotFoundException(key?.ToString());
        public ConfigEntryBase this[string section, string key] => this[new ConfigDefinition(section, key)];

        // Returns the entry, its value taken from the file when the user wrote a valid one there;
        // otherwise the default is written to the file with the description.
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var def = new ConfigDefinition(section, key);
            var old = entries.FirstOrDefault(e => e.Definition.Equals(def));
            if (old != null)
                return old as ConfigEntry<T> ?? throw new ArgumentException("Setting " + def + " is already bound as " + old.SettingType.Name);
            var entry = new ConfigEntry<T>(this, def, defaultValue, new ConfigDescription(description));
            entries.Add(entry);
            if (orphans.TryGetValue(def, out string text))
            {
                orphans.Remove(def);
                if (TryParse(text, typeof(T), out object v)) entry.BoxedValue = v; // saves once
            }
            Save();
            return entry;
        }

        // Re-reads the file: bound entries take the values written there (raising SettingChanged).
        public void Reload()
        {
            orphans.Clear();
            reloading = true;
            try { ReadFile(); }
            finally { reloading = false; }
        }

        void ReadFile()
        {
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2).Trim(); continue; }
                int eq = line.IndexOf('=');
                if (eq < 0) continue;
                var def = new ConfigDefinition(section, line.Substring(0, eq).Trim());
                string text = line.Substring(eq + 1).Trim();
                var entry = entries.FirstOrDefault(e => e.Definition.Equals(def));
                if (entry == null) orphans[def] = text;
                else entry.SetSerializedValue(text);
            }
        }

        public void Save()
        {
            if (reloading) return;
            var sb = new StringBuilder();
            if (owner != null)
                sb.Append("## Settings file was created by plugin ").Append(owner.Name).Append(" v").Append(owner.Version)
                  .Append("\n## Plugin GUID: ").Append(owner.GUID).Append("\n\n");
            var sections = entries.Select(e => e.Definition.Section).Concat(orphans.Keys.Select(k => k.Section))
                .Distinct().OrderBy(s => s, StringComparer.Ordinal);
            foreach (string section in sections)
            {
                sb.Append('[').Append(section).Append("]\n\n");
                foreach (var e in entries.Where(e => e.Definition.Section == section))
                {
                    foreach (string d in (e.Description.Description ?? "").Split('\n'))
                        if (d.Trim().Length > 0) sb.Append("## ").Append(d.TrimEnd()).Append('\n');
                    sb.Append("# Setting type: ").Append(e.SettingType.Name).Append('\n');
                    sb.Append("# Default value: ").Append(ToText(e.DefaultValue)).Append('\n');
                    sb.Append(e.Definition.Key).Append(" = ").Append(e.GetSerializedValue()).Append("\n\n");
                }
                foreach (var o in orphans.Where(o => o.Key.Section == section))
                    sb.Append(o.Key.Key).Append(" = ").Append(o.Value).Append("\n\n");
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, sb.ToString());
        }

        internal static string ToText(object v)
        {
            switch (v)
            {
                case null: return "";
                case bool b: return b ? "true" : "false";
                case float f: return f.ToString("R", CultureInfo.InvariantCulture);
                case double d: return d.ToString("R", CultureInfo.InvariantCulture);
                case IFormattable f: return f.ToString(null, CultureInfo.InvariantCulture);
                default: return v.ToString();
            }
        }

        internal static bool TryParse(string text, Type type, out object value)
        {
            value = null;
            text = text?.Trim() ?? "";
            try
            {
                if (type == typeof(string)) value = text;
                else if (type == typeof(bool)) value = bool.Parse(text);
                else if (type.IsEnum) value = Enum.Parse(type, text, true);
                else value = Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
                return true;
            }
            catch (Exception) { return false; }
        }
    }
}
