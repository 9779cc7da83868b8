// Stand-in for BepInEx (the plug-in loader): the attribute, base class, logging, config and paths
// that the plug-in uses. The real loader finds the plug-in, builds it and calls Load(); here the
// example program does that.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }

        public BepInPlugin(string guid, string name, string version) { GUID = guid; Name = name; }
    }

    public static class Paths
    {
        /// <summary>The BepInEx folder inside the game folder; the host sets it before loading.</summary>
        public static string BepInExRootPath { get; set; } = Path.Combine(Environment.CurrentDirectory, "BepInEx");
    }
}

namespace BepInEx.Unity.IL2CPP
{
    public abstract class BasePlugin
    {
        public ManualLogSource Log { get; }
        public ConfigFile Config { get; }

        /// <summary>Names the log after the plug-in and binds its config file, as the loader does.</summary>
        protected BasePlugin()
        {
            var meta = GetType().GetCustomAttribute<BepInPlugin>();
            Log = new ManualLogSource(meta?.Name ?? GetType().Name);
            Config = new ConfigFile(Path.Combine(Paths.BepInExRootPath, "config", (meta?.GUID ?? GetType().Name) + ".cfg"));
        }

        public abstract void Load();
    }
}

namespace BepInEx.Unity.IL2CPP.Utils
{
    /// <summary>Holds a place for the namespace the plug-in imports.</summary>
    internal static class Namespace { }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        private readonly string sourceName;

        public ManualLogSource(string sourceName) { this.sourceName = sourceName; }

        public void LogInfo(object data) => Write("Info   ", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error  ", data);

        private void Write(string level, object data)
        {
            lock (Console.Out) Console.Out.WriteLine("[" + level + ":" + sourceName + "] " + data);
        }
    }
}

namespace BepInEx.Configuration
{
    /// <summary>A .cfg file of "[Section]" headers and "Key = value" lines; "#" starts a comment.</summary>
    public class ConfigFile
    {
        private readonly Dictionary<string, string> values = new();

        public ConfigFile(string path)
        {
            if (!File.Exists(path)) return;
            string section = "";
            foreach (var raw in File.ReadAllLines(path))
            {
                var line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line[1..^1].Trim();
                else if (!line.StartsWith("#") && line.IndexOf('=') is var eq and > 0)
                    values[section + "." + line[..eq].Trim()] = line[(eq + 1)..].Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            T value = defaultValue;
            if (values.TryGetValue(section + "." + key, out var text))
            {
                try { value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture); }
                catch (FormatException) { }
            }
            return new ConfigEntry<T> { Value = value };
        }
    }

    public class ConfigEntry<T>
    {
        public T Value { get; set; } = default!;
    }
}
