// Stand-in for the BepInEx plug-in loader: BaseUnityPlugin with its Logger and Config, the plug-in
// attributes, a ConfigFile that reads and writes a real .cfg file, and a console log source.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace BepInEx
{
    public static class Paths
    {
        /// <summary>The folder of the .cfg files; the host or a test may point it elsewhere.</summary>
        public static string ConfigPath = Path.Combine(Environment.CurrentDirectory, "BepInEx", "config");
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
        public BepInPlugin(string guid, string name, string version) { GUID = guid; Name = name; Version = version; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        [Flags]
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        public BepInDependency(string guid, DependencyFlags flags = DependencyFlags.HardDependency) { }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInProcess : Attribute
    {
        public BepInProcess(string processName) { }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new Logging.ManualLogSource(info.Name);
            Config = new Configuration.ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"), info);
        }

        public Logging.ManualLogSource Logger { get; }
        public Configuration.ConfigFile Config { get; }
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        /// <summary>
        /// Writes straight to the console, unlike BepInEx, which hands each message to its log
        /// listeners.
        /// </summary>
        public void LogInfo(object data) => Console.WriteLine("[Info   :" + SourceName + "] " + data);
        public void LogWarning(object data) => Console.WriteLine("[Warning:" + SourceName + "] " + data);
        public void LogError(object data) => Console.WriteLine("[Error  :" + SourceName + "] " + data);
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigEntry<T>
    {
        /// <summary>
        /// Setting Value here neither saves nor raises an event, unlike BepInEx, which saves the
        /// file on each change by default.
        /// </summary>
        public T Value { get; set; }
    }

    /// <summary>Sections of "Key = value" lines; Bind reads a stored value, Save writes every bound entry.</summary>
    public sealed class ConfigFile
    {
        private readonly BepInPlugin _owner;
        private readonly Dictionary<(string, string), string> _stored = new Dictionary<(string, string), string>();
        private readonly List<(string Section, string Key, Func<string> Text, string Description, string Default)> _entries =
            new List<(string, string, Func<string>, string, string)>();

        public string ConfigFilePath { get; }

        public ConfigFile(string path, BepInPlugin owner)
        {
            ConfigFilePath = path;
            _owner = owner;
            if (!File.Exists(path)) return;
            string section = string.Empty;
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && line.Contains('='))
                {
                    int split = line.IndexOf('=');
                    _stored[(section, line.Substring(0, split).Trim())] = line.Substring(split + 1).Trim();
                }
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var entry = new ConfigEntry<T> { Value = defaultValue };
            if (_stored.TryGetValue((section, key), out string text))
            {
                // Only FormatException is caught here, so other conversion errors escape Bind;
                // BepInEx logs a warning for any stored value it cannot parse.
                try { entry.Value = (T)Convert.ChangeType(text, typeof(T), System.Globalization.CultureInfo.InvariantCulture); }
                catch (FormatException) { }
            }
            // A second Bind of the same section and key adds another entry here; BepInEx returns
            // the entry already bound.
            _entries.Add((section, key, () => Convert.ToString(entry.Value, System.Globalization.CultureInfo.InvariantCulture), description, Convert.ToString(defaultValue, System.Globalization.CultureInfo.InvariantCulture)));
            Save();
            return entry;
        }

        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            var lines = new List<string>
            {
                "## Settings file was created by plugin " + _owner.Name + " v" + _owner.Version,
                "## Plugin GUID: " + _owner.GUID
            };
            // Stored keys that were never bound are dropped on save here, unlike BepInEx, which
            // writes them back.
            foreach (var section in _entries.GroupBy(e => e.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                lines.Add(string.Empty);
                lines.Add("[" + section.Key + "]");
                foreach (var entry in section)
                {
                    lines.Add(string.Empty);
                    lines.Add("## " + entry.Description);
                    lines.Add("# Default value: " + entry.Default);
                    lines.Add(entry.Key + " = " + entry.Text());
                }
            }
            File.WriteAllLines(ConfigFilePath, lines);
        }
    }
}
