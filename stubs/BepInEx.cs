// Stand-in for BepInEx 5: the plug-in base class and attributes, a chainloader that loads a
// plug-in assembly, a log that prints, and the config file under BepInEx/config.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;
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
            Version = version;
        }

        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        public BepInDependency(string dependencyGuid) => DependencyGUID = dependencyGuid;
        public string DependencyGUID { get; }
    }

    public sealed class PluginInfo
    {
        public string Location { get; internal set; }
    }

    public sealed class ManualLogSource
    {
        private readonly string _source;
        public ManualLogSource(string source) => _source = source;
        /// <summary>
        /// Log lines are printed directly here instead of going to BepInEx's log listeners.
        /// </summary>
        public void LogInfo(object data) => Host.Output.Print($"[Info   :{_source}] {data}");
        public void LogWarning(object data) => Host.Output.Print($"[Warning:{_source}] {data}");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var meta = GetType().GetCustomAttribute<BepInPlugin>();
            Info = new PluginInfo { Location = GetType().Assembly.Location };
            Logger = new ManualLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), false);
        }

        public PluginInfo Info { get; }
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }

    public static class Paths
    {
        /// <summary>
        /// Relative here, so the cfg lands under the working directory; in BepInEx, ConfigPath lies
        /// under its root folder.
        /// </summary>
        public static string ConfigPath => Path.Combine("BepInEx", "config");
    }

    public static class Chainloader
    {
        /// <summary>Finds the plug-in classes in the assembly and adds each to the manager object, which runs its Awake.</summary>
        public static List<BaseUnityPlugin> LoadPlugins(Assembly assembly)
        {
            var manager = new GameObject("BepInEx_Manager");
            // BepInDependency is never consulted and no load order is computed, unlike BepInEx,
            // whose chainloader sorts plug-ins by dependency and skips those with missing hard
            // dependencies.
            return assembly.GetTypes()
                .Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && !t.IsAbstract && t.GetCustomAttribute<BepInPlugin>() != null)
                .Select(t => (BaseUnityPlugin)manager.AddComponent(t))
                .ToList();
        }
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public ConfigDefinition(string section, string key)
        {
            Section = section;
            Key = key;
        }

        public string Section { get; }
        public string Key { get; }
        public bool Equals(ConfigDefinition other) => other != null && Section == other.Section && Key == other.Key;
        public override bool Equals(object obj) => Equals(obj as ConfigDefinition);
        public override int GetHashCode() => HashCode.Combine(Section, Key);
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
        public abstract string ToDescriptionString();
    }

    public sealed class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        /// <summary>
        /// This stub does not check that minValue is below maxValue, unlike BepInEx, which throws
        /// ArgumentException for such a range.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue)
        {
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public T MinValue { get; }
        public T MaxValue { get; }

        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0) return MinValue;
            if (MaxValue.CompareTo(value) < 0) return MaxValue;
            return value;
        }

        public override string ToDescriptionString() => $"# Acceptable value range: From {TomlText.Write(MinValue)} to {TomlText.Write(MaxValue)}";
    }

    public sealed class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            Description = description;
            AcceptableValues = acceptableValues;
        }

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
    }

    public abstract class ConfigEntryBase
    {
        public ConfigDefinition Definition { get; internal set; }
        public ConfigDescription Description { get; internal set; }
        public abstract object BoxedValue { get; set; }
        internal abstract object DefaultBoxed { get; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        internal ConfigEntry(ConfigDefinition definition, T defaultValue, ConfigDescription description)
        {
            Definition = definition;
            Description = description ?? new ConfigDescription("");
            DefaultValue = defaultValue;
            Value = defaultValue;
        }

        public T DefaultValue { get; }

        public T Value
        {
            get => _value;
            // Setting Value here only clamps. BepInEx also raises SettingChanged and, with
            // SaveOnConfigSet on by default, saves the file.
            set => _value = Description.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(value) : value;
        }

        public override object BoxedValue
        {
            get => Value;
            set => Value = (T)value;
        }

        internal override object DefaultBoxed => DefaultValue;
    }

    /// <summary>Converts setting values to and from the cfg file's text.</summary>
    internal static class TomlText
    {
        internal static string Write(object value) => value switch
        {
            float f => f.ToString("R", CultureInfo.InvariantCulture),
            bool b => b ? "true" : "false",
            Color c => string.Concat(new[] { c.r, c.g, c.b, c.a }.Select(v => ((int)MathF.Round(v * 255f)).ToString("X2"))),
            IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
            _ => value?.ToString() ?? "",
        };

        internal static object Read(string text, Type type)
        {
            if (type == typeof(string)) return text;
            if (type == typeof(bool)) return bool.Parse(text);
            if (type.IsEnum) return Enum.Parse(type, text, true);
            if (type == typeof(Color))
            {
                float Channel(int i) => i * 2 + 2 <= text.Length ? int.Parse(text.Substring(i * 2, 2), NumberStyles.HexNumber) / 255f : 1f;
                return new Color(Channel(0), Channel(1), Channel(2), Channel(3));
            }
            return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }
    }

    public class ConfigFile
    {
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> _entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            if (File.Exists(configPath))
            {
                string section = "";
                foreach (string raw in File.ReadAllLines(configPath))
                {
                    string line = raw.Trim();
                    if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                    else if (line.Length > 0 && !line.StartsWith("#") && line.Contains('='))
                    {
                        int eq = line.IndexOf('=');
                        OrphanedEntries[new ConfigDefinition(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
                    }
                }
            }
            if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }

        /// <summary>Entries read from the file that no Bind has claimed; they are written back on Save.</summary>
        private Dictionary<ConfigDefinition, string> OrphanedEntries { get; } = new Dictionary<ConfigDefinition, string>();

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            var def = new ConfigDefinition(section, key);
            if (_entries.TryGetValue(def, out ConfigEntryBase existing)) return (ConfigEntry<T>)existing;
            var entry = new ConfigEntry<T>(def, defaultValue, configDescription);
            if (OrphanedEntries.TryGetValue(def, out string text))
            {
                try
                {
                    entry.Value = (T)TomlText.Read(text, typeof(T));
                }
                catch (FormatException)
                {
                    // An unreadable value keeps the default, as the loader does.
                }
                OrphanedEntries.Remove(def);
            }
            _entries[def] = entry;
            return entry;
        }

        public void Save()
        {
            var sb = new StringBuilder();
            var rows = _entries.Values.Select(e => (e.Definition, Entry: e, Text: TomlText.Write(e.BoxedValue)))
                .Concat(OrphanedEntries.Select(o => (Definition: o.Key, Entry: (ConfigEntryBase)null, Text: o.Value)));
            foreach (var group in rows.GroupBy(r => r.Definition.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                sb.Append('[').Append(group.Key).AppendLine("]").AppendLine();
                foreach (var row in group)
                {
                    if (row.Entry != null)
                    {
                        sb.Append("## ").AppendLine(row.Entry.Description.Description);
                        sb.Append("# Setting type: ").AppendLine(row.Entry.BoxedValue.GetType().Name);
                        sb.Append("# Default value: ").AppendLine(TomlText.Write(row.Entry.DefaultBoxed));
                        if (row.Entry.Description.AcceptableValues != null) sb.AppendLine(row.Entry.Description.AcceptableValues.ToDescriptionString());
                    }
                    sb.Append(row.Definition.Key).Append(" = ").AppendLine(row.Text).AppendLine();
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(ConfigFilePath)));
            File.WriteAllText(ConfigFilePath, sb.ToString());
        }
    }
}
