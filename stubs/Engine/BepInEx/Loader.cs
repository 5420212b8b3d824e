// Stand-in for the mod loader: the plug-in base class, its attribute, the loader's paths, a log
// that prints to the console, a plain .cfg configuration file, and the one member of the
// loader's Harmony fork that the plug-in calls.
using System;
using System.Collections.Generic;
using System.ComponentModel;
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
            Version = version;
        }

        public string GUID { get; }
        public string Name { get; }
        /// <summary>
        /// Kept as the given string here; the loader's BepInPlugin parses it into a System.Version.
        /// </summary>
        public string Version { get; }
    }

    /// <summary>
    /// ConfigPath can be set here and defaults to a config folder under the working directory; the
    /// loader works it out from its own install folder, and plug-ins cannot set it.
    /// </summary>
    public static class Paths
    {
        /// <summary>Set by the host from its settings.</summary>
        public static string ConfigPath { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        // As the loader does, the configuration file is named after the plug-in's id and the log after its name.
        protected BaseUnityPlugin()
        {
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>();
            Directory.CreateDirectory(Paths.ConfigPath);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"), true);
            Logger = new ManualLogSource(info.Name);
        }

        public ConfigFile Config { get; }

        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        private readonly string m_source;

        public ManualLogSource(string source)
        {
            m_source = source;
        }

        public void LogInfo(object data) => Write("Info   ", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error  ", data);

        private void Write(string level, object data)
        {
            // Prints straight to the console; the loader's ManualLogSource raises a log event
            // instead, and its registered listeners write that event out.
            Console.WriteLine($"[{level}:{m_source}] {data}");
        }
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public ConfigDefinition(string section, string key)
        {
            // Names are not checked here; the loader rejects an empty section or key, and
            // characters such as '=', brackets or line breaks that would break the file.
            Section = section;
            Key = key;
        }

        public string Section { get; }
        public string Key { get; }

        public bool Equals(ConfigDefinition other) => other != null && Section == other.Section && Key == other.Key;
        public override bool Equals(object other) => Equals(other as ConfigDefinition);
        public override int GetHashCode() => HashCode.Combine(Section, Key);
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigDefinition definition, string description)
        {
            Definition = definition;
            Description = description ?? "";
        }

        public ConfigDefinition Definition { get; }
        public string Description { get; }
        public abstract object BoxedValue { get; set; }
        public abstract Type SettingType { get; }

        internal string Serialize() => TypeDescriptor.GetConverter(SettingType).ConvertToInvariantString(BoxedValue);

        internal void Deserialize(string text)
        {
            try
            {
                BoxedValue = TypeDescriptor.GetConverter(SettingType).ConvertFromInvariantString(text);
            }
            catch (Exception)
            {
                // An unreadable value keeps the current one, as the loader does.
            }
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        internal ConfigEntry(ConfigDefinition definition, T defaultValue, string description) : base(definition, description)
        {
            Value = defaultValue;
        }

        /// <summary>
        /// Setting Value only stores it here; the loader's entry also clamps it to any acceptable
        /// values and raises SettingChanged, and with SaveOnConfigSet on, the file is saved.
        /// </summary>
        public T Value { get; set; }

        public override object BoxedValue
        {
            get { return Value; }
            set { Value = (T)value; }
        }

        public override Type SettingType => typeof(T);
    }

    /// <summary>A plain .cfg file: [Section] headers, "## description" lines and "Key = Value" lines.</summary>
    public sealed class ConfigFile
    {
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> m_entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        // Values read from the file that no setting has bound yet; they are kept when the file is saved.
        private readonly Dictionary<ConfigDefinition, string> m_orphans = new Dictionary<ConfigDefinition, string>();

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            if (File.Exists(configPath))
            {
                Reload();
            }
            else if (saveOnInit)
            {
                Save();
            }
        }

        public string ConfigFilePath { get; }

        public bool SaveOnConfigSet { get; set; } = true;

        /// <summary>The number of bound settings.</summary>
        public int Count => m_entries.Count;

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description = null)
        {
            var definition = new ConfigDefinition(section, key);
            if (m_entries.TryGetValue(definition, out ConfigEntryBase existing))
            {
                return (ConfigEntry<T>)existing;
            }

            var entry = new ConfigEntry<T>(definition, defaultValue, description);
            if (m_orphans.TryGetValue(definition, out string text))
            {
                entry.Deserialize(text);
                m_orphans.Remove(definition);
            }

            m_entries[definition] = entry;
            if (SaveOnConfigSet)
            {
                Save();
            }

            return entry;
        }

        public bool Remove(ConfigDefinition key)
        {
            return m_entries.Remove(key);
        }

        public void Reload()
        {
            m_orphans.Clear();
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.StartsWith("[", StringComparison.Ordinal) && line.EndsWith("]", StringComparison.Ordinal))
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                    continue;
                }

                int equals = line.IndexOf('=');
                if (line.StartsWith("#", StringComparison.Ordinal) || equals < 0)
                {
                    continue;
                }

                var definition = new ConfigDefinition(section, line.Substring(0, equals).Trim());
                string value = line.Substring(equals + 1).Trim();
                if (m_entries.TryGetValue(definition, out ConfigEntryBase entry))
                {
                    entry.Deserialize(value);
                }
                else
                {
                    m_orphans[definition] = value;
                }
            }
        }

        /// <summary>
        /// Only each description goes above its key here; the loader's file also opens with a
        /// header naming the plug-in and adds comment lines giving each setting's type and default
        /// value.
        /// </summary>
        public void Save()
        {
            var text = new StringBuilder();
            var lines = m_entries.Values.Select(entry => (entry.Definition, entry.Description, Value: entry.Serialize()))
                .Concat(m_orphans.Select(pair => (Definition: pair.Key, Description: "", pair.Value)));
            foreach (var section in lines.GroupBy(line => line.Definition.Section).OrderBy(group => group.Key, StringComparer.Ordinal))
            {
                text.Append('[').Append(section.Key).AppendLine("]").AppendLine();
                foreach (var line in section.OrderBy(line => line.Definition.Key, StringComparer.Ordinal))
                {
                    if (line.Description.Length > 0)
                    {
                        text.Append("## ").AppendLine(line.Description);
                    }

                    text.Append(line.Definition.Key).Append(" = ").AppendLine(line.Value).AppendLine();
                }
            }

            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, text.ToString());
        }
    }
}

namespace HarmonyLib
{
    /// <summary>The loader's Harmony fork has UnpatchSelf; Lib.Harmony names it UnpatchAll(Id).</summary>
    public static class HarmonyUnpatchSelf
    {
        public static void UnpatchSelf(this Harmony harmony)
        {
            harmony.UnpatchAll(harmony.Id);
        }
    }
}
