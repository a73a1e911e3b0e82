// Stand-in for the mod loader BepInEx 6 (IL2CPP): the plug-in base, settings kept in memory, and a log that
// prints to the console.
using System.Reflection;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin(string GUID, string Name, string Version) : Attribute
    {
        public string GUID { get; } = GUID;
        public string Name { get; } = Name;
        public string Version { get; } = Version;
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource(string sourceName)
    {
        void Write(string level, object data) => Engine.Print($"[{level,-7}:{sourceName}] {data}");
        public void LogInfo(object data) => Write("Info", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error", data);
    }
}

namespace BepInEx.Configuration
{
    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public sealed class AcceptableValueRange<T>(T minValue, T maxValue) : AcceptableValueBase where T : IComparable
    {
        public override object Clamp(object value) =>
            minValue.CompareTo(value) > 0 ? minValue : maxValue.CompareTo(value) < 0 ? maxValue : value;
    }

    public sealed class ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
    {
        public string Description { get; } = description;
        public AcceptableValueBase AcceptableValues { get; } = acceptableValues;
    }

    public sealed class ConfigEntry<T>
    {
        T value;
        internal ConfigEntry(T defaultValue, ConfigDescription description) { Description = description; Value = defaultValue; }
        public ConfigDescription Description { get; }
        public T Value
        {
            get => value;
            set => this.value = Description.AcceptableValues == null ? value : (T)Description.AcceptableValues.Clamp(value);
        }
    }

    public sealed class ConfigFile
    {
        readonly Dictionary<(string, string), object> entries = new();
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription description)
        {
            // Nothing is read from or written to disk here, so a new entry always starts at its
            // default; BepInEx's ConfigFile also takes saved values from its .cfg file and saves
            // changes to it.
            if (!entries.TryGetValue((section, key), out object entry)) entries[(section, key)] = entry = new ConfigEntry<T>(defaultValue, description);
            return (ConfigEntry<T>)entry;
        }
    }
}

namespace BepInEx.Unity.IL2CPP
{
    using BepInEx.Configuration;
    using BepInEx.Logging;

    public abstract class BasePlugin
    {
        protected BasePlugin() => Log = new ManualLogSource(GetType().GetCustomAttribute<BepInPlugin>()?.Name ?? GetType().Name);
        public ManualLogSource Log { get; }
        public ConfigFile Config { get; } = new();
        public abstract void Load();
        public virtual bool Unload() => false;

        /// <summary>Adds the component to a manager object that survives scene loads, as the loader does.</summary>
        public T AddComponent<T>() where T : Component
        {
            var manager = new GameObject("BepInEx_Manager");
            UnityEngine.Object.DontDestroyOnLoad(manager);
            return manager.AddComponent<T>();
        }
    }
}
