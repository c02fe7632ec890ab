// Stand-in for BepInEx, the plug-in loader: the plug-in attributes, the config folder, a plug-in's
// logger and its config file (<ConfigPath>/<GUID>.cfg, "[Section]" and "Key = value" lines), and
// the loader that puts each plug-in class on a GameObject.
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
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        /// <summary>
        /// The version argument is dropped here, while BepInEx keeps it as the plug-in's Version.
        /// </summary>
        public BepInPlugin(string guid, string name, string version)
        {
            GUID = guid;
            Name = name;
        }

        public string GUID { get; }
        public string Name { get; }
    }

    /// <summary>There is one plug-in here, so the load order needs no dependencies.</summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        /// <summary>
        /// The GUID is not kept here, unlike BepInEx, which stores it as DependencyGUID.
        /// </summary>
        public BepInDependency(string dependencyGUID)
        {
        }
    }

    public static class Paths
    {
        /// <summary>Set by the host before any plug-in loads.</summary>
        public static string ConfigPath { get; set; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"));
        }

        protected ManualLogSource Logger { get; }

        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        /// <summary>Puts each [BepInPlugin] class of the assembly on a GameObject of its own, which wakes it.</summary>
        public static void Load(Assembly assembly)
        {
            foreach (Type type in assembly.GetTypes().Where(t => t.IsDefined(typeof(BepInPlugin), false)))
            {
                // Each plug-in gets a GameObject of its own here, while BepInEx's chainloader adds
                // every plug-in to one shared manager object.
                var holder = new GameObject(type.Name);
                UnityEngine.Object.DontDestroyOnLoad(holder);
                holder.AddComponent(type);
            }
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        private readonly string _source;

        public ManualLogSource(string source)
        {
            _source = source;
        }

        public void LogInfo(object data) => Write("Info", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error", data);

        private void Write(string level, object data) => System.Console.WriteLine($"[{level,-7}:{_source}] {data}");
    }
}

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        private readonly string _path;
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();
        /// <summary>What the file held when last read.</summary>
        private Dictionary<string, string> _saved;

        public ConfigFile(string path)
        {
            _path = path;
            _saved = Read();
        }

        /// <summary>Takes the value saved in the file, else the default, and writes the file.</summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            // Binding the same section and key twice adds a second entry here, while BepInEx
            // returns the entry already bound.
            var entry = new ConfigEntry<T>(this, section, key, defaultValue, description);
            _entries.Add(entry);
            if (_saved.TryGetValue(entry.Section + "." + entry.Key, out string saved)) { entry.Text = saved; }
            Save();
            return entry;
        }

        /// <summary>Re-reads the file into the bound entries.</summary>
        public void Reload()
        {
            _saved = Read();
            foreach (ConfigEntryBase entry in _entries)
            {
                if (_saved.TryGetValue(entry.Section + "." + entry.Key, out string text)) { entry.Text = text; }
            }
        }

        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path));
            var lines = new List<string>();
            foreach (var section in _entries.GroupBy(e => e.Section))
            {
                lines.Add($"[{section.Key}]");
                foreach (ConfigEntryBase e in section) { lines.AddRange(new[] { "", "## " + e.Description, $"{e.Key} = {e.Text}" }); }
                lines.Add("");
            }
            File.WriteAllLines(_path, lines);
        }

        private Dictionary<string, string> Read()
        {
            var values = new Dictionary<string, string>();
            if (!File.Exists(_path))
            {
                return values;
            }

            string section = "";
            foreach (string raw in File.ReadAllLines(_path))
            {
                string line = raw.Trim();
                int eq = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2).Trim(); }
                else if (!line.StartsWith("#") && eq > 0) { values[section + "." + line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim(); }
            }
            return values;
        }
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(string section, string key, string description)
        {
            Section = section;
            Key = key;
            Description = description;
        }

        public string Section { get; }
        public string Key { get; }
        public string Description { get; }

        /// <summary>The value as the file holds it, numbers in the invariant culture.</summary>
        internal abstract string Text { get; set; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private readonly ConfigFile _file;
        private T _value;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, string description)
            : base(section, key, description)
        {
            _file = file;
            _value = defaultValue;
        }

        /// <summary>Setting it saves the file.</summary>
        public T Value
        {
            get => _value;
            // Every set saves the file, even one that leaves the value unchanged, while BepInEx
            // ignores such a set and otherwise raises SettingChanged.
            set
            {
                _value = value;
                _file.Save();
            }
        }

        internal override string Text
        {
            get => Convert.ToString(_value, CultureInfo.InvariantCulture);
            set => _value = (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture);
        }
    }
}
