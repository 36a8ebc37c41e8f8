// Stand-in for BepInEx 6 (IL2CPP), the host that loads the plug-in: plugin attribute and base
// class, paths, console logging and a .cfg config file. Not BepInEx itself.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        /// <summary>
        /// Version is dropped here; BepInEx's attribute parses it and keeps it as Version.
        /// </summary>
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
        }

        public string GUID { get; }
        public string Name { get; }
    }

    public static class Paths
    {
        public static string ConfigPath { get; set; } = Path.Combine("BepInEx", "config");
    }
}

namespace BepInEx.Unity.IL2CPP
{
    public abstract class BasePlugin
    {
        protected BasePlugin()
        {
            var info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Log = Logger.CreateLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"), true);
        }

        public ManualLogSource Log { get; }
        public ConfigFile Config { get; }

        public abstract void Load();
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        private readonly string _name;

        public ManualLogSource(string name) => _name = name;

        public void LogInfo(object data) => Console.WriteLine($"[Info   :{_name}] {data}");
        public void LogWarning(object data) => Console.WriteLine($"[Warning:{_name}] {data}");
        public void LogError(object data) => Console.WriteLine($"[Error  :{_name}] {data}");
    }

    public static class Logger
    {
        public static ManualLogSource CreateLogSource(string name) => new(name);
    }
}

namespace BepInEx.Configuration
{
    public class ConfigEntry<T>
    {
        /// <summary>
        /// Setting Value only changes this field, and the file is rewritten at the next Bind;
        /// BepInEx's ConfigEntry raises SettingChanged and, by default, saves the file on each set.
        /// </summary>
        public T Value { get; set; }
    }

    /// <summary>
    /// A .cfg file: "[Section]" lines, "Key = value" lines, "#" comments. Values the user set are
    /// read when the file is opened; every Bind writes the file back with every bound entry.
    /// </summary>
    public class ConfigFile
    {
        private readonly string _path;
        private readonly Dictionary<(string, string), string> _read = new();
        private readonly List<(string Section, string Key, string Description, Func<string> Value)> _bound = new();

        public ConfigFile(string configPath, bool saveOnInit)
        {
            _path = configPath;
            var section = "";
            foreach (var line in File.Exists(_path) ? File.ReadAllLines(_path) : Array.Empty<string>())
            {
                var text = line.Trim();
                var equals = text.IndexOf('=');
                if (text.StartsWith('[') && text.EndsWith(']'))
                    section = text[1..^1].Trim();
                else if (!text.StartsWith('#') && equals > 0)
                    _read[(section, text[..equals].Trim())] = text[(equals + 1)..].Trim();
            }
            if (saveOnInit)
                Save();
        }

        /// <summary>
        /// Binding the same section and key twice adds a second entry here; BepInEx gives back the
        /// entry already bound.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var entry = new ConfigEntry<T> { Value = defaultValue };
            if (_read.TryGetValue((section, key), out var text))
                entry.Value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
            _bound.Add((section, key, description, () => Convert.ToString(entry.Value, CultureInfo.InvariantCulture)));
            Save();
            return entry;
        }

        private void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path)));
            using var file = new StreamWriter(_path);
            foreach (var section in _bound.GroupBy(e => e.Section))
            {
                file.WriteLine($"[{section.Key}]");
                foreach (var entry in section)
                    file.WriteLine($"\n## {entry.Description}\n{entry.Key} = {entry.Value()}");
                file.WriteLine();
            }
        }
    }
}
