/*
 * Stand-in for the BepInEx mod loader, which can't be had here: the plugin attribute, the plugin
 * base class with its log and config file, and a config file that keeps its entries in
 * <guid>.cfg under the loader's config folder, so what one start saves the next one reads.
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
    public sealed class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }

        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
        }
    }

    public static class Paths
    {
        /// <summary>The loader's config folder, under the working directory.</summary>
        public static string ConfigPath = Path.Combine(Environment.CurrentDirectory, "BepInEx", "config");
    }

    /// <summary>Gets its log and config file from the loader before Awake runs.</summary>
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected ManualLogSource Logger { get; }
        protected ConfigFile Config { get; }

        protected BaseUnityPlugin()
        {
            BepInPlugin info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"));
        }
    }
}

namespace BepInEx.Configuration
{
    /// <summary>
    /// Lines "[Section]", "## description" and "Key = value"; the values are read when the file is
    /// opened, and every bound entry is written back whenever one is bound or set.
    /// </summary>
    public class ConfigFile
    {
        readonly string path;
        readonly Dictionary<(string, string), string> saved = new Dictionary<(string, string), string>();
        readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();

        public ConfigFile(string path)
        {
            this.path = path;
            string section = "";
            foreach (string line in File.Exists(path) ? File.ReadAllLines(path) : new string[0])
            {
                int equals = line.IndexOf('=');
                if (line.StartsWith("["))
                {
                    section = line.Trim('[', ']', ' ');
                }
                else if (!line.StartsWith("#") && equals > 0)
                {
                    saved[(section, line.Substring(0, equals).Trim())] = line.Substring(equals + 1).Trim();
                }
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            ConfigEntry<T> entry = new ConfigEntry<T>(this, section, key, description, defaultValue);
            if (saved.TryGetValue((section, key), out string text))
            {
                entry.value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
            }
            entries.Add(entry);
            Save();
            return entry;
        }

        internal void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllLines(path, entries.GroupBy(e => e.section).SelectMany(group =>
                new[] { "[" + group.Key + "]" }.Concat(group.SelectMany(e =>
                    new[] { "", "## " + e.description, e.key + " = " + e.Text }))));
        }
    }

    public abstract class ConfigEntryBase
    {
        internal string section, key, description;

        internal abstract string Text { get; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        readonly ConfigFile file;
        internal T value;

        internal ConfigEntry(ConfigFile file, string section, string key, string description, T value)
        {
            this.file = file;
            this.section = section;
            this.key = key;
            this.description = description;
            this.value = value;
        }

        /// <summary>A set is saved to the file at once.</summary>
        public T Value
        {
            get => value;
            set
            {
                this.value = value;
                file.Save();
            }
        }

        internal override string Text => Convert.ToString(value, CultureInfo.InvariantCulture);
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        readonly string sourceName;

        public ManualLogSource(string sourceName) => this.sourceName = sourceName;

        public void LogInfo(object data) => Log("Info", data);

        public void LogError(object data) => Log("Error", data);

        void Log(string level, object data) => Console.WriteLine("[" + level + ": " + sourceName + "] " + data);
    }
}
