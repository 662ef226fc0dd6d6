/*
 * Stand-in for the BepInEx 5 mod loader (BepInEx, BepInEx.Configuration, BepInEx.Logging): a plain
 * replacement holding only the members the plug-in calls. The plug-in's attribute sets up its
 * metadata, logger and cfg file when the component is created; the cfg file is read as
 * "[Section]" and "Key = Value" lines, and values no Bind claims are kept and written back.
 */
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
        public BepInPlugin(string guid, string name, string version)
        {
            GUID = guid;
            Name = name;
            Version = new Version(version);
        }

        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInProcess : Attribute
    {
        public BepInProcess(string processName) { ProcessName = processName; }
        public string ProcessName { get; }
    }

    public sealed class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
    }

    /// <summary>
    /// ConfigPath has a public setter in this stub, unlike BepInEx, where only the loader sets it.
    /// </summary>
    public static class Paths
    {
        /// <summary>
        /// BepInEx/config under the game's folder, the working directory; tests point it elsewhere.
        /// </summary>
        public static string ConfigPath { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            // A class without the BepInPlugin attribute fails on the next line with a
            // NullReferenceException in this stub, whereas BepInEx throws an
            // InvalidOperationException saying the attribute is missing.
            var metadata = GetType().GetCustomAttribute<BepInPlugin>();
            Info = new PluginInfo { Metadata = metadata };
            Logger = new ManualLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"));
        }

        public PluginInfo Info { get; }
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        private readonly string sourceName;
        public ManualLogSource(string sourceName) { this.sourceName = sourceName; }
        public void LogInfo(object data) => Engine.Print($"[Info: {sourceName}] {data}");
        public void LogError(object data) => Engine.Print($"[Error: {sourceName}] {data}");
    }
}

namespace BepInEx.Configuration
{
    public sealed record ConfigDefinition(string Section, string Key);

    public sealed class ConfigDescription
    {
        /// <summary>
        /// The tags are ignored in this stub, while BepInEx keeps them in the description's Tags
        /// property.
        /// </summary>
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description;
            AcceptableValues = acceptableValues;
        }

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
    }

    public abstract class AcceptableValueBase
    {
        /// <summary>
        /// Returns the value when it is acceptable, else the nearest acceptable one.
        /// </summary>
        internal abstract object Clamp(object value);
    }

    public sealed class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        private readonly T min, max;
        public AcceptableValueRange(T minValue, T maxValue) { min = minValue; max = maxValue; }
        internal override object Clamp(object value) => min.CompareTo(value) > 0 ? min : max.CompareTo(value) < 0 ? max : value;
    }

    public sealed class AcceptableValueList<T> : AcceptableValueBase
    {
        private readonly T[] values;
        public AcceptableValueList(params T[] acceptableValues) { values = acceptableValues; }
        internal override object Clamp(object value) => values.Contains((T)value) ? value : values[0];
    }

    public struct KeyboardShortcut
    {
        /// <summary>
        /// Only a main key exists in this stub; BepInEx's shortcut also takes modifier keys, which
        /// its IsDown and ToString then include.
        /// </summary>
        public KeyboardShortcut(KeyCode mainKey) { MainKey = mainKey; }
        public KeyCode MainKey { get; }
        public bool IsDown() => Input.GetKeyDown(MainKey);
        /// <summary>
        /// The key's name, as the cfg file holds it.
        /// </summary>
        public override string ToString() => MainKey.ToString();
    }

    public abstract class ConfigEntryBase
    {
        internal ConfigEntryBase(ConfigFile file, ConfigDefinition definition, ConfigDescription description)
        {
            File = file;
            Definition = definition;
            Description = description;
        }

        internal ConfigFile File { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        /// <summary>
        /// The value as the cfg file holds it.
        /// </summary>
        internal abstract string Text { get; set; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T value;

        internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(file, definition, description)
        {
            Set(defaultValue);
        }

        public T Value
        {
            get => value;
            set
            {
                Set(value);
                if (File.SaveOnConfigSet) File.Save();
            }
        }

        internal override string Text
        {
            get => value is bool flag ? (flag ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture);
            set => Set(typeof(T) == typeof(KeyboardShortcut)
                ? (T)(object)new KeyboardShortcut(Enum.Parse<KeyCode>(value))
                : (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture));
        }

        private void Set(T newValue) =>
            value = Description.AcceptableValues == null ? newValue : (T)Description.AcceptableValues.Clamp(newValue);
    }

    public sealed class ConfigFile
    {
        private readonly string path;
        private readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();
        /// <summary>
        /// Values read from the file that no Bind has claimed yet; Save writes them back.
        /// </summary>
        private readonly Dictionary<ConfigDefinition, string> orphaned = new Dictionary<ConfigDefinition, string>();

        public ConfigFile(string configPath)
        {
            path = configPath;
            if (!File.Exists(path)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                int equals = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && equals > 0)
                    orphaned[new ConfigDefinition(section, line.Substring(0, equals).Trim())] = line.Substring(equals + 1).Trim();
            }
        }

        public bool SaveOnConfigSet { get; set; } = true;

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            var definition = new ConfigDefinition(section, key);
            var existing = entries.Find(e => e.Definition == definition);
            if (existing != null) return (ConfigEntry<T>)existing;
            var entry = new ConfigEntry<T>(this, definition, defaultValue, configDescription);
            if (orphaned.Remove(definition, out string stored)) entry.Text = stored;
            entries.Add(entry);
            return entry;
        }

        public bool Remove(ConfigDefinition key) => entries.RemoveAll(e => e.Definition == key) > 0;

        public void Save()
        {
            var lines = entries.Select(e => (e.Definition, e.Text, Comment: "# " + e.Description.Description))
                .Concat(orphaned.Select(o => (Definition: o.Key, Text: o.Value, Comment: (string)null)));
            var text = new StringBuilder();
            foreach (var section in lines.GroupBy(l => l.Definition.Section))
            {
                text.AppendLine($"[{section.Key}]");
                foreach (var line in section)
                {
                    if (line.Comment != null) text.AppendLine(line.Comment);
                    text.AppendLine($"{line.Definition.Key} = {line.Text}");
                }
                text.AppendLine();
            }
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text.ToString());
        }
    }
}
