/*
 * Stand-in for the BepInEx 5 loader's API (BepInEx, BepInEx.Configuration, BepInEx.Logging):
 * the plugin attributes, BaseUnityPlugin with its Logger and Config, a config file read from
 * BepInEx/config/<guid>.cfg under the working directory, and a log that writes to the console.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        /// <summary>
        /// The Version argument is dropped in this stub, unlike BepInEx, which parses it and keeps
        /// it as the attribute's Version property.
        /// </summary>
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
        }

        public string GUID { get; }
        public string Name { get; }
    }

    /// <summary>The loader skips a plugin when the named one is loaded.</summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInIncompatibility : Attribute
    {
        /// <summary>
        /// The GUID is dropped here and nothing reads this attribute, so no plugin is ever skipped,
        /// unlike BepInEx, which keeps it as IncompatibilityGUID.
        /// </summary>
        public BepInIncompatibility(string IncompatibilityGUID) { }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config", info.GUID + ".cfg"));
        }

        protected ManualLogSource Logger { get; }
        protected ConfigFile Config { get; }
    }
}

namespace BepInEx.Configuration
{
    /// <summary>Values come from the file's [Section] and Key = Value lines, else the default.</summary>
    public class ConfigFile
    {
        private readonly Dictionary<string, string> lines = new Dictionary<string, string>();

        public ConfigFile(string path)
        {
            // A missing file leaves every entry at its default and is never created, because this
            // stub writes nothing; BepInEx's ConfigFile saves the file, defaults and descriptions
            // included, as entries are bound.
            if (!File.Exists(path)) return;
            string section = "";
            foreach (var raw in File.ReadAllLines(path))
            {
                var line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && line.Contains("="))
                    lines[section + "\n" + line.Substring(0, line.IndexOf('=')).Trim()] = line.Substring(line.IndexOf('=') + 1).Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            var entry = new ConfigEntry<T>(configDescription?.AcceptableValues) { Value = defaultValue };
            if (lines.TryGetValue(section + "\n" + key, out var text))
            {
                try { entry.Value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture); }
                catch (Exception) { /* an unreadable value keeps the default, as BepInEx does */ }
            }
            return entry;
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));
    }

    public class ConfigDescription
    {
        /// <summary>
        /// The description text is dropped in this stub; BepInEx keeps it and writes it into the
        /// config file above its key.
        /// </summary>
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            AcceptableValues = acceptableValues;
        }

        public AcceptableValueBase AcceptableValues { get; }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public AcceptableValueRange(T minValue, T maxValue)
        {
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public T MinValue { get; }
        public T MaxValue { get; }

        public override object Clamp(object value) =>
            MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;
    }

    /// <summary>Every value set, from the file or later, is clamped by the entry's range.</summary>
    public class ConfigEntry<T>
    {
        private readonly AcceptableValueBase range;
        private T value;

        internal ConfigEntry(AcceptableValueBase range) { this.range = range; }

        public T Value
        {
            get => value;
            set => this.value = range == null ? value : (T)range.Clamp(value);
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public string SourceName { get; }

        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);
        public void LogDebug(object data) => Log("Debug", data);

        private void Log(string level, object data) => Console.WriteLine($"[{level,-7}:{SourceName,10}] {data}");
    }
}
