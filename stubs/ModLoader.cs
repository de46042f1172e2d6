// Stand-in for the mod loader: only the members that the plug-in and the host call
// (plug-in attribute and base class, config file, log source).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    /// <summary>Names a plug-in class.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin(string GUID, string Name, string Version) : Attribute
    {
        public string GUID { get; } = GUID;
        public string Name { get; } = Name;
        public string Version { get; } = Version;
    }

    /// <summary>Base of a plug-in: a behaviour with a log source and a config file named from its attribute.</summary>
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.GetFullPath(Path.Combine("BepInEx", "config", info.GUID + ".cfg")));
        }

        protected ManualLogSource Logger { get; }

        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Configuration
{
    /// <summary>Settings kept in a text file of [Section] headers and "Key = value" lines.</summary>
    public class ConfigFile
    {
        private readonly string path;
        private readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();

        /// <summary>Values read from the file, by section and key, in file order.</summary>
        private readonly List<(string Section, string Key, string Value)> fileValues = new List<(string, string, string)>();

        /// <summary>Reads the file if it exists.</summary>
        public ConfigFile(string path)
        {
            this.path = path;
            if (!File.Exists(path))
            {
                return;
            }
            string section = "";
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                int equals = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                }
                else if (line.Length > 0 && !line.StartsWith("#") && equals > 0)
                {
                    fileValues.Add((section, line.Substring(0, equals).Trim(), line.Substring(equals + 1).Trim()));
                }
            }
        }

        /// <summary>Bound entries, in bind order.</summary>
        public ICollection<ConfigEntryBase> Values => entries.AsReadOnly();

        /// <summary>
        /// The entry for section/key (the same one on every call): value from the file when present
        /// and readable, else the default. The file is saved afterwards.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            ConfigEntryBase existing = entries.FirstOrDefault(e => e.Section == section && e.Key == key);
            if (existing != null)
            {
                return (ConfigEntry<T>)existing;
            }
            T value = defaultValue;
            int index = fileValues.FindIndex(v => v.Section == section && v.Key == key);
            if (index >= 0)
            {
                try
                {
                    value = (T)Parse(fileValues[index].Value, typeof(T));
                }
                catch (Exception)
                {
                    // Unreadable: the default stays.
                }
                fileValues.RemoveAt(index);
            }
            ConfigEntry<T> entry = new ConfigEntry<T>(this, section, key, value, configDescription ?? new ConfigDescription(""));
            entries.Add(entry);
            Save();
            return entry;
        }

        /// <summary>Writes every bound entry, and the file values nobody bound, grouped by section.</summary>
        public void Save()
        {
            List<string> sections = entries.Select(e => e.Section).Concat(fileValues.Select(v => v.Section)).Distinct().ToList();
            List<string> lines = new List<string>();
            foreach (string section in sections)
            {
                lines.Add("[" + section + "]");
                lines.Add("");
                foreach (ConfigEntryBase entry in entries.Where(e => e.Section == section))
                {
                    if (!string.IsNullOrEmpty(entry.Description.Description))
                    {
                        lines.Add("## " + entry.Description.Description.Replace("\n", "\n## "));
                    }
                    lines.Add(entry.Key + " = " + Convert.ToString(entry.BoxedValue, CultureInfo.InvariantCulture));
                    lines.Add("");
                }
                foreach ((string _, string key, string value) in fileValues.Where(v => v.Section == section))
                {
                    lines.Add(key + " = " + value);
                    lines.Add("");
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            File.WriteAllLines(path, lines);
        }

        private static object Parse(string text, Type type)
        {
            return type == typeof(string) ? text
                : type.IsEnum ? Enum.Parse(type, text, true)
                : type == typeof(KeyboardShortcut) ? KeyboardShortcut.Deserialize(text)
                : Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }
    }

    /// <summary>One bound setting, without its type.</summary>
    public abstract class ConfigEntryBase(ConfigFile configFile, string section, string key, ConfigDescription description)
    {
        public ConfigFile ConfigFile { get; } = configFile;
        public string Section { get; } = section;
        public string Key { get; } = key;
        public ConfigDescription Description { get; } = description;

        public abstract object BoxedValue { get; set; }
    }

    /// <summary>One bound setting of type T.</summary>
    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T value;

        internal ConfigEntry(ConfigFile configFile, string section, string key, T value, ConfigDescription description)
            : base(configFile, section, key, description)
        {
            this.value = Clamp(value);
        }

        /// <summary>Setting clamps to the acceptable values, if any, and saves the file.</summary>
        public T Value
        {
            get => value;
            set
            {
                this.value = Clamp(value);
                ConfigFile.Save();
            }
        }

        public override object BoxedValue
        {
            get => Value;
            set => Value = (T)value;
        }

        private T Clamp(T v) => Description.AcceptableValues == null ? v : (T)Description.AcceptableValues.Clamp(v);
    }

    /// <summary>Text, allowed values and free-form tags of a setting.</summary>
    public class ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
    {
        public string Description { get; } = description;
        public AcceptableValueBase AcceptableValues { get; } = acceptableValues;
        public object[] Tags { get; } = tags;
    }

    /// <summary>Limits the values of a setting.</summary>
    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    /// <summary>Values from MinValue to MaxValue.</summary>
    public class AcceptableValueRange<T>(T minValue, T maxValue) : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; } = minValue;
        public T MaxValue { get; } = maxValue;

        public override object Clamp(object value)
        {
            T v = (T)value;
            return MinValue.CompareTo(v) > 0 ? MinValue : MaxValue.CompareTo(v) < 0 ? MaxValue : v;
        }
    }

    /// <summary>A main key with modifier keys held, written "LeftControl + N".</summary>
    public struct KeyboardShortcut
    {
        private readonly KeyCode[] modifiers;

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        {
            MainKey = mainKey;
            this.modifiers = (KeyCode[])modifiers.Clone();
        }

        public KeyCode MainKey { get; }

        public IEnumerable<KeyCode> Modifiers => modifiers ?? Array.Empty<KeyCode>();

        public override string ToString() => MainKey == KeyCode.None ? "None" : string.Join(" + ", Modifiers.Append(MainKey));

        /// <summary>Reads "LeftControl + N"; "None" or empty gives no key. Unknown key names throw.</summary>
        public static KeyboardShortcut Deserialize(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return new KeyboardShortcut(KeyCode.None);
            }
            KeyCode[] keys = text.Split('+').Select(k => Enum.Parse<KeyCode>(k.Trim(), true)).ToArray();
            return new KeyboardShortcut(keys[keys.Length - 1], keys.Take(keys.Length - 1).ToArray());
        }
    }
}

namespace BepInEx.Logging
{
    /// <summary>Prints "[Level  :Source] text" lines to the console.</summary>
    public class ManualLogSource(string sourceName)
    {
        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogDebug(object data) => Log("Debug", data);

        private void Log(string level, object data) => Console.WriteLine($"[{level,-7}:{sourceName}] {data}");
    }
}
