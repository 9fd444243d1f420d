/*
 * Stand-in for BepInEx, the plug-in loader, which can't be had here: the plug-in attribute and base
 * class, a console log and a cfg file under BepInEx/config in the working directory.
 */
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
    public class BepInPlugin : Attribute
    {
        public string GUID, Name;
        /// <summary>
        /// Version is accepted and dropped in this stub, whereas BepInEx keeps it as the plug-in's
        /// version.
        /// </summary>
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; }
    }

    // Logger and Config come from the plug-in's BepInPlugin attribute.
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }

        protected BaseUnityPlugin()
        {
            var info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine("BepInEx", "config", info.GUID + ".cfg"));
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        readonly string sourceName;
        public ManualLogSource(string sourceName) { this.sourceName = sourceName; }
        public void LogInfo(object data) => Console.WriteLine("[Info   :" + sourceName + "] " + data);
    }
}

namespace BepInEx.Configuration
{
    // Reads "[Section]" and "Key = Value" lines when the file exists, and writes every bound entry
    // back with its description so that a player can edit it.
    public class ConfigFile
    {
        readonly string path;
        readonly Dictionary<string, string> read = new Dictionary<string, string>();
        readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();

        public ConfigFile(string path)
        {
            this.path = path;
            if (!File.Exists(path)) return;
            string section = "";
            foreach (var line in File.ReadAllLines(path).Select(l => l.Trim()))
            {
                int eq = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (eq > 0) read[section + "." + line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        // The file's value when it reads as a T, else the default.
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            var entry = new ConfigEntry<T> { Section = section, Key = key, Description = configDescription, Value = defaultValue };
            if (read.TryGetValue(section + "." + key, out var text))
                try { entry.Value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture); } catch { }
            // Binding the same section and key twice adds a second entry in this stub, whereas
            // BepInEx hands back the entry already bound.
            entries.Add(entry);
            Save();
            return entry;
        }

        void Save()
        {
            var lines = new List<string>();
            foreach (var section in entries.GroupBy(e => e.Section))
            {
                lines.Add("[" + section.Key + "]");
                foreach (var e in section)
                    lines.AddRange(new[] { "", "## " + e.Description.Description, e.Key + " = " + Convert.ToString(e.BoxedValue, CultureInfo.InvariantCulture) });
                lines.Add("");
            }
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllLines(path, lines);
        }
    }

    public class ConfigDescription
    {
        public readonly string Description;
        public readonly AcceptableValueBase AcceptableValues;
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            Description = description;
            AcceptableValues = acceptableValues;
        }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        readonly T min, max;
        public AcceptableValueRange(T minValue, T maxValue) { min = minValue; max = maxValue; }
        public override object Clamp(object value)
        {
            var v = (T)value;
            return v.CompareTo(min) < 0 ? min : v.CompareTo(max) > 0 ? max : v;
        }
    }

    public abstract class ConfigEntryBase
    {
        public string Section, Key;
        public ConfigDescription Description;
        public abstract object BoxedValue { get; }
    }

    // The value stays inside the description's acceptable range, also when it is set later.
    public class ConfigEntry<T> : ConfigEntryBase
    {
        T value;
        public override object BoxedValue => value;
        public T Value
        {
            get => value;
            // Setting a value raises no change event and writes nothing in this stub, unlike
            // BepInEx, which raises SettingChanged and can save the file.
            set => this.value = Description.AcceptableValues == null ? value : (T)Description.AcceptableValues.Clamp(value);
        }
    }
}
