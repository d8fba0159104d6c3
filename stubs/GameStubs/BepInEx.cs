// Stand-in for the BepInEx mod loader (IL2CPP flavour): the plugin attributes, BasePlugin, the log
// source, the cfg file and the loader itself, only as far as the plugin and the example host use them.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin(string GUID, string Name, string Version) : Attribute
    {
        public string GUID { get; } = GUID;
        public string Name { get; } = Name;
        public string Version { get; } = Version;
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency(string DependencyGUID, BepInDependency.DependencyFlags Flags) : Attribute
    {
        public enum DependencyFlags { HardDependency = 1 }

        public string DependencyGUID { get; } = DependencyGUID;
        public DependencyFlags Flags { get; } = Flags;
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource(string sourceName)
    {
        public void LogInfo(object data) => Log("Info", data);
        public void LogMessage(object data) => Log("Message", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);

        void Log(string level, object data) => Console.WriteLine($"[{level,-7}:{sourceName,15}] {data}");
    }
}

namespace BepInEx.Configuration
{
    /// <summary>Reads `[Section]` and `Key = Value` lines; a key missing from the file keeps its default.</summary>
    public class ConfigFile
    {
        readonly Dictionary<(string, string), string> values = new();

        public ConfigFile(string path)
        {
            string section = "";
            foreach (var line in File.Exists(path) ? File.ReadAllLines(path).Select(l => l.Trim()) : [])
            {
                if (line.StartsWith('[') && line.EndsWith(']'))
                    section = line[1..^1].Trim();
                else if (!line.StartsWith('#') && line.IndexOf('=') is int equals and > 0)
                    values[(section, line[..equals].Trim())] = line[(equals + 1)..].Trim();
            }
        }

        /// <summary>
        /// The description is ignored and nothing is written back to the file, whereas BepInEx adds
        /// the bound entry with its default and description to the cfg file and saves it.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var entry = new ConfigEntry<T> { Value = defaultValue };
            if (values.TryGetValue((section, key), out var text))
                entry.Value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
            return entry;
        }
    }

    public class ConfigEntry<T>
    {
        public T Value { get; set; }
    }
}

namespace BepInEx.Unity.IL2CPP
{
    public abstract class BasePlugin
    {
        public ManualLogSource Log { get; internal set; }
        public ConfigFile Config { get; internal set; }

        public abstract void Load();
    }
}

namespace BepInEx.Bootstrap
{
    public static class PluginLoader
    {
        /// <summary>Creates the plugin class of the assembly, hands it its log and cfg file, and calls Load.</summary>
        public static BasePlugin Load(string assemblyPath, string configPath)
        {
            var type = Assembly.LoadFrom(Path.GetFullPath(assemblyPath)).GetTypes()
                .Single(t => t.IsSubclassOf(typeof(BasePlugin)) && t.GetCustomAttribute<BepInPlugin>() != null);
            var info = type.GetCustomAttribute<BepInPlugin>();
            new ManualLogSource("BepInEx").LogMessage($"Loading [{info.Name} {info.Version}]");

            var plugin = (BasePlugin)Activator.CreateInstance(type);
            plugin.Log = new ManualLogSource(info.Name);
            plugin.Config = new ConfigFile(configPath);
            plugin.Load();
            return plugin;
        }
    }
}

namespace System.Runtime.CompilerServices
{
    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public class IgnoresAccessChecksToAttribute(string assemblyName) : Attribute
    {
        public string AssemblyName { get; } = assemblyName;
    }
}
