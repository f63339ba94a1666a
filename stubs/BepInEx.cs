/*
 * Stand-in for the BepInEx mod loader, which runs only inside the game: the plug-in attribute, the
 * plug-in base class with its log source and config file, config entries read from
 * BepInEx/config/<guid>.cfg under the working folder, and a log source that writes to the console.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using BepInEx.Configuration;
using BepInEx.Logging;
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

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config", info.GUID + ".cfg"));
        }

        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigFile
    {
        // The file's "Key = Value" lines, by "Section.Key".
        readonly Dictionary<string, string> _saved = new Dictionary<string, string>();
        readonly Dictionary<string, object> _entries = new Dictionary<string, object>();

        /// <summary>
        /// This stub only reads the file and never writes it, so a missing file stays missing;
        /// BepInEx's ConfigFile saves bound entries with their defaults back to the file.
        /// </summary>
        public ConfigFile(string path)
        {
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
                else if (!line.StartsWith("#") && equals > 0)
                {
                    _saved[section + "." + line.Substring(0, equals).Trim()] = line.Substring(equals + 1).Trim();
                }
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            string id = section + "." + key;
            if (_entries.TryGetValue(id, out object bound))
            {
                return (ConfigEntry<T>)bound;
            }
            T value = _saved.TryGetValue(id, out string saved)
                ? (T)Convert.ChangeType(saved, typeof(T), CultureInfo.InvariantCulture)
                : defaultValue;
            var entry = new ConfigEntry<T> { Value = value };
            _entries[id] = entry;
            return entry;
        }
    }

    public sealed class ConfigEntry<T>
    {
        /// <summary>
        /// This is a plain property here, while BepInEx's ConfigEntry also raises SettingChanged
        /// when the value changes.
        /// </summary>
        public T Value { get; set; }
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        readonly string _sourceName;

        public ManualLogSource(string sourceName)
        {
            _sourceName = sourceName;
        }

        public void LogInfo(object data)
        {
            Write("Info", data);
        }

        public void LogWarning(object data)
        {
            Write("Warning", data);
        }

        public void LogError(object data)
        {
            Write("Error", data);
        }

        /// <summary>
        /// This writes straight to the console, whereas BepInEx hands each entry to its registered
        /// log listeners.
        /// </summary>
        void Write(string level, object data)
        {
            Console.WriteLine("[" + level + ":" + _sourceName + "] " + data);
        }
    }
}
