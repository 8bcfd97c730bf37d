// Replacement for the BepInEx mod loader's plug-in API: the plug-in attributes, the base class
// that hands a plug-in its config file and log, the .cfg file itself and the log source.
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
        public string Version { get; }

        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = Version;
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public string DependencyGUID { get; }

        public BepInDependency(string DependencyGUID)
        {
            this.DependencyGUID = DependencyGUID;
        }
    }

    public static class Paths
    {
        /// <summary>The folder of the .cfg files; the host may point it elsewhere.</summary>
        public static string ConfigPath { get; set; } = Path.Combine(Environment.CurrentDirectory, "BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }

        protected BaseUnityPlugin()
        {
            BepInPlugin info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"));
            Logger = new ManualLogSource(info.Name);
        }
    }
}

namespace BepInEx.Configuration
{
    /// <summary>
    /// A .cfg file: values come from the file where it has them, and every bind or change writes
    /// the file back, each key under its description, so that a user can edit it.
    /// </summary>
    public class ConfigFile
    {
        private readonly string path;
        private readonly Dictionary<string, string> fileValues = new Dictionary<string, string>();
        private readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();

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
                int split = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                }
                else if (!line.StartsWith("#") && split > 0)
                {
                    fileValues[section + "." + line.Substring(0, split).Trim()] = line.Substring(split + 1).Trim();
                }
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            // Binding the same section and key twice adds a second entry, and the key is written
            // twice. BepInEx instead returns the entry already bound, or throws if the type
            // differs.
            ConfigEntry<T> entry = new ConfigEntry<T>(this, section, key, configDescription);
            entries.Add(entry);
            // A value the file lacks, or cannot be read as T, falls back to the default.
            entry.Value = fileValues.TryGetValue(section + "." + key, out string text) && TryRead(text, typeof(T), out object read)
                ? (T)read
                : defaultValue;
            return entry;
        }

        /// <summary>
        /// Writes only the bound entries, without the setting-type and default-value lines. BepInEx
        /// also writes those lines and keeps any values read from the file whose keys no plug-in
        /// has bound.
        /// </summary>
        internal void Save()
        {
            StringBuilder text = new StringBuilder();
            foreach (IGrouping<string, ConfigEntryBase> section in entries.GroupBy(entry => entry.Section))
            {
                text.Append('[').Append(section.Key).Append("]\n\n");
                foreach (ConfigEntryBase entry in section)
                {
                    text.Append("## ").Append(entry.Description.Description).Append('\n');
                    if (entry.Description.AcceptableValues != null)
                    {
                        text.Append("# Acceptable value range: ").Append(entry.Description.AcceptableValues).Append('\n');
                    }
                    text.Append(entry.Key).Append(" = ").Append(Write(entry.BoxedValue)).Append("\n\n");
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text.ToString());
        }

        /// <summary>Colours as hex RRGGBBAA, bools and numbers invariant.</summary>
        private static string Write(object value)
        {
            if (value is Color color)
            {
                return string.Concat(new[] { color.r, color.g, color.b, color.a }.Select(channel => ((byte)Math.Round(channel * 255f)).ToString("X2")));
            }
            if (value is bool flag)
            {
                return flag ? "true" : "false";
            }
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        private static bool TryRead(string text, Type type, out object value)
        {
            value = null;
            try
            {
                if (type == typeof(Color))
                {
                    if (text.Length != 8)
                    {
                        return false;
                    }
                    uint rgba = uint.Parse(text, NumberStyles.HexNumber);
                    value = new Color((rgba >> 24) / 255f, (rgba >> 16 & 255) / 255f, (rgba >> 8 & 255) / 255f, (rgba & 255) / 255f);
                }
                else if (type == typeof(KeyboardShortcut))
                {
                    value = KeyboardShortcut.Parse(text);
                }
                else
                {
                    value = Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
                }
                return true;
            }
            catch (Exception exception) when (exception is FormatException || exception is ArgumentException || exception is OverflowException)
            {
                return false;
            }
        }
    }

    public abstract class ConfigEntryBase
    {
        protected readonly ConfigFile file;

        public string Section { get; }
        public string Key { get; }
        public ConfigDescription Description { get; }
        internal abstract object BoxedValue { get; }

        protected ConfigEntryBase(ConfigFile file, string section, string key, ConfigDescription description)
        {
            this.file = file;
            Section = section;
            Key = key;
            Description = description;
        }
    }

    public class ConfigEntry<T> : ConfigEntryBase
    {
        private T value;

        internal ConfigEntry(ConfigFile file, string section, string key, ConfigDescription description)
            : base(file, section, key, description)
        {
        }

        /// <summary>A set clamps into the acceptable range and saves the file.</summary>
        public T Value
        {
            get { return value; }
            set
            {
                AcceptableValueBase range = Description.AcceptableValues;
                this.value = range == null ? value : (T)range.Clamp(value);
                // Saves on every set, even when the value is unchanged. BepInEx skips an equal
                // value and saves only when its save-on-set switch is on.
                file.Save();
            }
        }

        internal override object BoxedValue
        {
            get { return value; }
        }
    }

    public class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }

        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            Description = description;
            AcceptableValues = acceptableValues;
        }
    }

    public abstract class AcceptableValueBase
    {
        internal abstract object Clamp(object value);
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }

        public AcceptableValueRange(T minValue, T maxValue)
        {
            // Nothing checks that MinValue lies below MaxValue. BepInEx throws an
            // ArgumentException for such a range.
            MinValue = minValue;
            MaxValue = maxValue;
        }

        internal override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0)
            {
                return MinValue;
            }
            return MaxValue.CompareTo(value) < 0 ? MaxValue : value;
        }

        public override string ToString()
        {
            return string.Format(CultureInfo.InvariantCulture, "From {0} to {1}", MinValue, MaxValue);
        }
    }

    /// <summary>A main key and the modifiers held with it, written "Main + Modifier".</summary>
    public struct KeyboardShortcut
    {
        private readonly KeyCode[] modifiers;

        public KeyCode MainKey { get; }

        public IEnumerable<KeyCode> Modifiers
        {
            get { return modifiers ?? new KeyCode[0]; }
        }

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        {
            MainKey = mainKey;
            this.modifiers = modifiers;
        }

        public override string ToString()
        {
            return MainKey == KeyCode.None ? "None" : string.Join(" + ", new[] { MainKey }.Concat(Modifiers));
        }

        internal static KeyboardShortcut Parse(string text)
        {
            KeyCode[] keys = text.Split('+').Select(part => (KeyCode)Enum.Parse(typeof(KeyCode), part.Trim(), true)).ToArray();
            return new KeyboardShortcut(keys[0], keys.Skip(1).ToArray());
        }
    }
}

namespace BepInEx.Logging
{
    /// <summary>A named log; each line goes to standard output.</summary>
    public class ManualLogSource
    {
        public string SourceName { get; }

        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public void LogInfo(object data)
        {
            // Writes straight to standard output. In BepInEx a log source raises an event, and the
            // registered log listeners write it out.
            System.Console.WriteLine("[Info   :" + SourceName + "] " + data);
        }

        public void LogWarning(object data)
        {
            System.Console.WriteLine("[Warning:" + SourceName + "] " + data);
        }
    }
}
