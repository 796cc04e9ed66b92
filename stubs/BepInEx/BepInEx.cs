/*
 * Stand-in for BepInEx, the plug-in loader the game runs (BepInEx, BepInEx.Configuration,
 * BepInEx.Logging): not BepInEx, only what the plug-in uses. A plug-in is loaded the way BepInEx
 * does it, by adding it as a component to a GameObject; its Logger writes to the console and its
 * Config keeps bound settings in memory. Paths.BepInExRootPath is the folder the host sets.
 */
using System;
using System.Collections.Generic;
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
        public string GUID { get; }
        public string Name { get; }
        public System.Version Version { get; }
        public BepInPlugin(string guid, string name, string version) { GUID = guid; Name = name; Version = new System.Version(version); }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public string DependencyGUID { get; }
        public System.Version MinimumVersion { get; }
        public BepInDependency(string guid, string minimumVersion) { DependencyGUID = guid; MinimumVersion = new System.Version(minimumVersion); }
    }

    public static class Paths
    {
        /// <summary>Set by the host; defaults to a BepInEx folder beside the running program.</summary>
        public static string BepInExRootPath { get; set; } = Path.Combine(AppContext.BaseDirectory, "BepInEx");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>();
            Info = info;
            Logger = new ManualLogSource(info?.Name ?? GetType().Name);
            Config = new ConfigFile();
        }

        public BepInPlugin Info { get; }
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        private void Log(string level, object data) { Console.WriteLine($"[{level,-7}:{SourceName,10}] {data}"); }
        public void LogInfo(object data) { Log("Info", data); }
        public void LogWarning(object data) { Log("Warning", data); }
        public void LogError(object data) { Log("Error", data); }
        public void LogDebug(object data) { Log("Debug", data); }
    }
}

namespace BepInEx.Configuration
{
    public abstract class AcceptableValueBase { }

    public class AcceptableValueList<T> : AcceptableValueBase
    {
        public T[] AcceptableValues { get; }
        public AcceptableValueList(params T[] acceptableValues) { AcceptableValues = acceptableValues; }
    }

    public class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            Description = description;
            AcceptableValues = acceptableValues;
        }
    }

    public class ConfigEntry<T>
    {
        public string Section { get; }
        public string Key { get; }
        public T DefaultValue { get; }
        public ConfigDescription Description { get; }
        public T Value { get; set; }

        internal ConfigEntry(string section, string key, T defaultValue, ConfigDescription description)
        {
            Section = section; Key = key; DefaultValue = defaultValue; Description = description; Value = defaultValue;
        }
    }

    public class ConfigFile
    {
        private readonly Dictionary<string, object> _entries = new Dictionary<string, object>();

        /// <summary>Binding the same section and key again gives the entry bound first.</summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription description)
        {
            string id = section + "." + key;
            if (!_entries.TryGetValue(id, out object entry))
                _entries[id] = entry = new ConfigEntry<T>(section, key, defaultValue, description);
            return (ConfigEntry<T>)entry;
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(section, key, defaultValue, new ConfigDescription(description));
        }
    }
}
