// Stand-in for the BepInEx loader's plugin base class, attributes and config file, which can't be
// had here. The config file does real work: it is read from and written to
// BepInEx/config/<GUID>.cfg under the working directory.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = Version;
        }

        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        public BepInDependency(string DependencyGUID) { this.DependencyGUID = DependencyGUID; }
        public string DependencyGUID { get; }
    }

    public class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>();
            // The file goes to BepInEx/config under the working directory. BepInEx itself puts it
            // under its own config path inside the game folder.
            Config = new ConfigFile(Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config", info.GUID + ".cfg"));
        }

        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Configuration
{
    public abstract class AcceptableValueBase
    {
        internal abstract object Clamp(object value);
        internal abstract string Describe();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        /// <summary>
        /// There is no check that the minimum is below the maximum, which the BepInEx constructor
        /// enforces by throwing.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue)
        {
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public T MinValue { get; }
        public T MaxValue { get; }

        internal override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0) return MinValue;
            if (MaxValue.CompareTo(value) < 0) return MaxValue;
            return value;
        }

        internal override string Describe()
        {
            return "# Acceptable range: " + ConfigFile.Write(MinValue) + " to " + ConfigFile.Write(MaxValue);
        }
    }

    public class ConfigDescription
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
        internal string Section, Key;
        internal ConfigDescription Description;
        internal abstract string DefaultText { get; }
        internal abstract string ValueText { get; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;
        internal T DefaultValue;

        /// Setting the value clamps it to the acceptable range.
        public T Value
        {
            get { return _value; }
            // Setting Value here only clamps. Unlike BepInEx, it neither raises SettingChanged nor
            // saves the file, so a change made after Bind reaches disk only at the next Save or
            // Bind.
            set { _value = Description.AcceptableValues == null ? value : (T)Description.AcceptableValues.Clamp(value); }
        }

        internal override string DefaultText => ConfigFile.Write(DefaultValue);
        internal override string ValueText => ConfigFile.Write(_value);
    }

    /// A settings file of [Section] lines, "Key = Value" lines and # comments.
    public class ConfigFile
    {
        private readonly string _path;
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();

        public ConfigFile(string path)
        {
            _path = path;
            if (!File.Exists(path)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2).Trim(); continue; }
                int eq = line.IndexOf('=');
                if (eq > 0) OrphanedEntries[(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
            }
        }

        /// Values the file holds that no Bind has claimed; Save writes them back.
        protected Dictionary<(string Section, string Key), string> OrphanedEntries { get; } = new Dictionary<(string Section, string Key), string>();

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(section, key, defaultValue, new ConfigDescription(description));
        }

        /// The file's value for the key when it has one that parses, else the default; the file is
        /// written afterwards so that it holds every bound setting.
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            var entry = new ConfigEntry<T> { Section = section, Key = key, Description = configDescription, DefaultValue = defaultValue };
            entry.Value = defaultValue;
            if (OrphanedEntries.TryGetValue((section, key), out string text))
            {
                OrphanedEntries.Remove((section, key));
                if (TryRead(text, out T read)) entry.Value = read;
            }
            // Binding a key again replaces its entry with a new one that holds the default.
            // BepInEx instead returns the entry already bound.
            _entries.RemoveAll(e => e.Section == section && e.Key == key);
            _entries.Add(entry);
            Save();
            return entry;
        }

        public void Save()
        {
            var lines = new List<string>();
            var sections = _entries.Select(e => e.Section).Concat(OrphanedEntries.Keys.Select(k => k.Section)).Distinct();
            foreach (string section in sections)
            {
                lines.Add("[" + section + "]");
                lines.Add("");
                foreach (ConfigEntryBase e in _entries.Where(e => e.Section == section))
                {
                    lines.Add("## " + e.Description.Description);
                    lines.Add("# Default value: " + e.DefaultText);
                    if (e.Description.AcceptableValues != null) lines.Add(e.Description.AcceptableValues.Describe());
                    lines.Add(e.Key + " = " + e.ValueText);
                    lines.Add("");
                }
                foreach (var orphan in OrphanedEntries.Where(o => o.Key.Section == section))
                {
                    lines.Add(orphan.Key.Key + " = " + orphan.Value);
                    lines.Add("");
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(_path));
            File.WriteAllLines(_path, lines);
        }

        private static bool TryRead<T>(string text, out T value)
        {
            value = default;
            try
            {
                if (typeof(T).IsEnum)
                {
                    if (!Enum.TryParse(typeof(T), text, true, out object e)) return false;
                    value = (T)e;
                }
                else value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
                return true;
            }
            catch (Exception) { return false; }
        }

        internal static string Write(object value)
        {
            return value is bool b ? (b ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture);
        }
    }
}
