/*
 * Stand-in for the BepInEx mod loader: the plugin base class with its settings file and log, the
 * attributes a plugin declares itself with, and the loader's table of loaded plugins. Settings live
 * in memory only; the log writes its lines to the console.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        public ConfigFile Config { get; } = new ConfigFile();
        public ManualLogSource Logger { get; }
        /// <summary>
        /// The log source is named after the class here, whereas BepInEx names it after the Name
        /// given in BepInPlugin.
        /// </summary>
        protected BaseUnityPlugin() { Logger = new ManualLogSource(GetType().Name); }
    }
    public class PluginInfo { public BaseUnityPlugin Instance; }
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        /// <summary>
        /// The name and version are dropped here, unlike BepInEx, whose attribute keeps them.
        /// </summary>
        public BepInPlugin(string guid, string name, string version) { GUID = guid; }
    }
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        public BepInDependency(string guid, DependencyFlags flags = DependencyFlags.HardDependency) { }
    }
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInIncompatibility : Attribute
    {
        public BepInIncompatibility(string guid) { }
    }
}
namespace BepInEx.Bootstrap
{
    /// <summary>
    /// Nothing in the stub fills this table, so the host part adds entries itself; BepInEx fills it
    /// as it loads plugins.
    /// </summary>
    public static class Chainloader { public static readonly Dictionary<string, PluginInfo> PluginInfos = new Dictionary<string, PluginInfo>(); }
}
namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        readonly string sourceName;
        public ManualLogSource(string sourceName) { this.sourceName = sourceName; }
        public void LogInfo(object data) { Console.WriteLine("[Info   :" + sourceName + "] " + data); }
        public void LogError(object data) { Console.WriteLine("[Error  :" + sourceName + "] " + data); }
    }
}
namespace BepInEx.Configuration
{
    public abstract class AcceptableValueBase { public abstract object Clamp(object value); }
    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        readonly T minValue, maxValue;
        public AcceptableValueRange(T minValue, T maxValue) { this.minValue = minValue; this.maxValue = maxValue; }
        public override object Clamp(object value)
        {
            T item = (T)value;
            return item.CompareTo(minValue) < 0 ? minValue : item.CompareTo(maxValue) > 0 ? maxValue : item;
        }
    }
    public class ConfigDescription
    {
        public AcceptableValueBase AcceptableValues { get; }
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null) { AcceptableValues = acceptableValues; }
    }
    public class ConfigEntry<T>
    {
        T value;
        public ConfigDescription Description { get; }
        public ConfigEntry(T defaultValue, ConfigDescription description) { Description = description; Value = defaultValue; }
        public T Value
        {
            get { return value; }
            // Setting a value raises no change event here, unlike BepInEx, whose entry raises
            // SettingChanged.
            set { this.value = Description == null || Description.AcceptableValues == null ? value : (T)Description.AcceptableValues.Clamp(value); }
        }
    }
    public class ConfigFile
    {
        readonly Dictionary<string, object> entries = new Dictionary<string, object>();
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) { return Bind(section, key, defaultValue, new ConfigDescription(description)); }
        /// <summary>
        /// Binding a key again returns the entry bound first, with its current value.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription description)
        {
            if (TryGetEntry(section, key, out ConfigEntry<T> entry)) return entry;
            entry = new ConfigEntry<T>(defaultValue, description);
            entries.Add(section + "\n" + key, entry);
            return entry;
        }
        public bool TryGetEntry<T>(string section, string key, out ConfigEntry<T> entry)
        {
            entry = entries.TryGetValue(section + "\n" + key, out object value) ? value as ConfigEntry<T> : null;
            return entry != null;
        }
    }
}
