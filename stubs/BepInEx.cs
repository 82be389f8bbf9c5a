// Stand-in for the BepInEx 5 mod loader: plug-in base class, attributes, configuration and logging.
using System;
using System.Collections.Generic;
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
        public string Version { get; }

        public BepInPlugin(string guid, string name, string version)
        {
            GUID = guid;
            Name = name;
            Version = version;
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public enum DependencyFlags
        {
            HardDependency = 1,
            SoftDependency = 2
        }

        /// <summary>
        /// Both arguments are ignored here. The real BepInEx records them, and its chainloader uses
        /// them to order loading and to skip plug-ins whose hard dependencies are missing.
        /// </summary>
        public BepInDependency(string dependencyGUID, DependencyFlags flags = DependencyFlags.HardDependency)
        {
        }
    }

    public class PluginInfo
    {
        public string Location { get; set; }
    }

    /// <summary>
    /// As the loader does, the plug-in's info comes from the entry registered under the GUID of its
    /// BepInPlugin attribute, and its logger and config are named after it.
    /// </summary>
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public PluginInfo Info { get; }
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }

        protected BaseUnityPlugin()
        {
            var metadata = GetType().GetCustomAttribute<BepInPlugin>();
            Bootstrap.Chainloader.PluginInfos.TryGetValue(metadata.GUID, out var info);
            Info = info;
            Logger = new ManualLogSource(metadata.Name);
            Config = new ConfigFile();
        }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
    }
}

namespace BepInEx.Configuration
{
    /// <summary>Settings held in memory for the running session.</summary>
    public class ConfigFile
    {
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            // Section and description are ignored and nothing is saved or read back, unlike real
            // BepInEx, which keeps entries in a .cfg file.
            return new ConfigEntry<T>(key, defaultValue);
        }
    }

    public class ConfigEntry<T>
    {
        private T _value;

        /// <summary>The name that the options menu shows.</summary>
        public string Key { get; }
        public event EventHandler SettingChanged;

        internal ConfigEntry(string key, T defaultValue)
        {
            Key = key;
            _value = defaultValue;
        }

        public T Value
        {
            get { return _value; }
            set
            {
                if (EqualityComparer<T>.Default.Equals(_value, value)) return;
                _value = value;
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        private readonly string _sourceName;

        public ManualLogSource(string sourceName)
        {
            _sourceName = sourceName;
        }

        public void LogInfo(object data)
        {
            Console.WriteLine($"[Info   :{_sourceName}] {data}");
        }

        public void LogError(object data)
        {
            Console.WriteLine($"[Error  :{_sourceName}] {data}");
        }
    }
}
