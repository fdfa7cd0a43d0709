// Stand-in for BepInEx, the loader that hosts the plug-in: BaseUnityPlugin with a console Logger and an
// in-memory Config. Paths lie under BEPINEX_ROOT, or ./BepInEx when that is not set.
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    public class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        ManualLogSource logger; ConfigFile config;
        BepInPlugin Info => (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
        protected ManualLogSource Logger => logger ??= Logging.Logger.CreateLogSource(Info?.Name ?? GetType().Name);
        /// <summary>
        /// Made on first use and tied to no file here; BepInEx creates it in the plug-in's
        /// constructor from a .cfg file named after the GUID in the config folder.
        /// </summary>
        public ConfigFile Config => config ??= new ConfigFile();
    }
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; } public string Name { get; } public string Version { get; }
        public BepInPlugin(string guid, string name, string version) { GUID = guid; Name = name; Version = version; }
    }
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute { public BepInDependency(string guid, string version) { } }
    public static class Paths
    {
        public static string BepInExRootPath => Environment.GetEnvironmentVariable("BEPINEX_ROOT") is { Length: > 0 } root ? root : Path.Combine(Directory.GetCurrentDirectory(), "BepInEx");
        public static string ConfigPath => Path.Combine(BepInExRootPath, "config");
    }
}
namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string sourceName) => SourceName = sourceName;
        /// <summary>
        /// Prints straight to the console here, whereas BepInEx passes each message to its log
        /// listeners.
        /// </summary>
        void Log(string level, object data) => Console.WriteLine($"[{level,-7}:{SourceName,10}] {data}");
        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);
    }
    public static class Logger { public static ManualLogSource CreateLogSource(string sourceName) => new(sourceName); }
}
namespace BepInEx.Configuration
{
    // Entries live in memory only; a new entry holds its default value.
    public class ConfigFile
    {
        readonly Dictionary<(string, string), object> entries = new();
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description = null)
        {
            if (entries.TryGetValue((section, key), out var entry)) return (ConfigEntry<T>)entry;
            var created = new ConfigEntry<T>(defaultValue); entries[(section, key)] = created; return created;
        }
    }
    public class ConfigEntry<T>
    {
        public ConfigEntry(T defaultValue) => Value = defaultValue;
        public T Value { get; set; }
    }
}
