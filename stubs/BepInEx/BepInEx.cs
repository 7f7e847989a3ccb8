// Stand-in for the BepInEx 5 plug-in loader, written for this project: plug-in attribute and base
// class, a plain .cfg config file, console logging and the loader that adds plug-ins to a manager
// GameObject. See README.md.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;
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

    public sealed class PluginInfo
    {
        internal PluginInfo(BepInPlugin metadata, string location)
        {
            Metadata = metadata;
            Location = location;
        }

        /// <summary>
        /// BepInEx makes PluginInfo.Metadata public; here only this assembly can read it.
        /// </summary>
        internal BepInPlugin Metadata { get; }
        public string Location { get; }
    }

    public static class Paths
    {
        public static string ConfigPath { get; private set; } = "";
        internal static string PluginPath { get; private set; } = "";

        internal static void SetRoot(string gameRoot)
        {
            string root = Path.Combine(Path.GetFullPath(gameRoot), "BepInEx");
            ConfigPath = Path.Combine(root, "config");
            PluginPath = Path.Combine(root, "plugins");
        }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        // Set by the loader just before it adds the plug-in, as BepInEx hands a plug-in its metadata.
        internal static PluginInfo Loading;

        protected BaseUnityPlugin()
        {
            Info = Loading ?? throw new InvalidOperationException("Plug-ins are created by the loader.");
            Logger = new ManualLogSource(Info.Metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, Info.Metadata.GUID + ".cfg"));
        }

        public PluginInfo Info { get; }
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }

    /// <summary>The loader: each DLL under BepInEx/plugins, each plug-in type in it, on one manager object.</summary>
    public static class Chainloader
    {
        public static GameObject ManagerObject { get; private set; }

        public static void Start(string gameRoot)
        {
            Paths.SetRoot(gameRoot);
            Directory.CreateDirectory(Paths.ConfigPath);
            Directory.CreateDirectory(Paths.PluginPath);
            var log = new ManualLogSource("BepInEx");
            ManagerObject = new GameObject("BepInEx_Manager");
            UnityEngine.Object.DontDestroyOnLoad(ManagerObject);
            // BepInEx orders plug-ins by their BepInDependency attributes. This stub only sorts
            // DLL paths ordinally and knows no dependencies.
            foreach (string dll in Directory.GetFiles(Paths.PluginPath, "*.dll", SearchOption.AllDirectories).OrderBy(p => p, StringComparer.Ordinal))
            {
                Type[] types;
                try
                {
                    // One load context a file; the engine, loader and Harmony come from the host.
                    types = new AssemblyLoadContext(dll).LoadFromAssemblyPath(dll).GetTypes();
                }
                catch (Exception e) when (e is BadImageFormatException or ReflectionTypeLoadException or FileLoadException)
                {
                    log.LogWarning($"Skipping {dll}: {e.Message}");
                    continue;
                }
                foreach (Type type in types.Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && !t.IsAbstract))
                {
                    BepInPlugin metadata = type.GetCustomAttribute<BepInPlugin>();
                    if (metadata == null)
                        continue;
                    log.LogInfo($"Loading [{metadata.Name} {metadata.Version}]");
                    BaseUnityPlugin.Loading = new PluginInfo(metadata, dll);
                    try
                    {
                        typeof(GameObject).GetMethod(nameof(GameObject.AddComponent))!.MakeGenericMethod(type).Invoke(ManagerObject, null);
                    }
                    finally
                    {
                        BaseUnityPlugin.Loading = null;
                    }
                }
            }
            log.LogInfo("Chainloader startup complete");
        }
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        private readonly string sourceName;

        public ManualLogSource(string sourceName) => this.sourceName = sourceName;

        /// <summary>
        /// BepInEx's ManualLogSource hands messages to its log listeners and also offers levels
        /// such as LogError and LogDebug. This stub has only two levels and prints straight to the
        /// console.
        /// </summary>
        public void LogInfo(object data) => Console.WriteLine($"[Info   :{sourceName,10}] {data}");
        public void LogWarning(object data) => Console.WriteLine($"[Warning:{sourceName,10}] {data}");
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigEntry<T>
    {
        internal ConfigEntry(T value) => Value = value;

        /// <summary>
        /// In BepInEx, ConfigEntry&lt;T&gt;.Value can be set and raises SettingChanged; here it is
        /// fixed once bound.
        /// </summary>
        public T Value { get; }
    }

    /// <summary>
    /// Plain `[Section]` and `Key = Value` text. A value the user wrote is used; a missing or unreadable
    /// one gets its default, and the file is written again with every entry.
    /// </summary>
    public sealed class ConfigFile
    {
        private readonly Dictionary<(string Section, string Key), string> values = new();
        private readonly List<(string Section, string Key, string Description, string Default)> bound = new();

        public ConfigFile(string path)
        {
            ConfigFilePath = path;
            if (!File.Exists(path))
                return;
            string section = "";
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.StartsWith('[') && line.EndsWith(']'))
                    section = line[1..^1].Trim();
                else if (!line.StartsWith('#') && line.Contains('='))
                    values[(section, line[..line.IndexOf('=')].Trim())] = line[(line.IndexOf('=') + 1)..].Trim();
            }
        }

        public string ConfigFilePath { get; }

        /// <summary>
        /// BepInEx returns the entry already bound when the same section and key are bound again.
        /// This stub makes a new entry each time and rewrites the whole file on every Bind.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            string defaultText = Format(defaultValue);
            T value = defaultValue;
            if (values.TryGetValue((section, key), out string text))
            {
                try { value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture); }
                catch (Exception e) when (e is FormatException or InvalidCastException or OverflowException) { }
            }
            values[(section, key)] = Format(value);
            bound.RemoveAll(b => b.Section == section && b.Key == key);
            bound.Add((section, key, description, defaultText));
            Save();
            return new ConfigEntry<T>(value);
        }

        private void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath)!);
            using var writer = new StreamWriter(ConfigFilePath);
            foreach (var group in values.Keys.GroupBy(k => k.Section))
            {
                writer.WriteLine($"[{group.Key}]");
                foreach (var key in group)
                {
                    writer.WriteLine();
                    foreach (var entry in bound.Where(b => b.Section == key.Section && b.Key == key.Key))
                        writer.WriteLine($"## {entry.Description}\n# Default value: {entry.Default}");
                    writer.WriteLine($"{key.Key} = {values[key]}");
                }
                writer.WriteLine();
            }
        }

        private static string Format<T>(T value) =>
            value is bool flag ? (flag ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture);
    }
}
