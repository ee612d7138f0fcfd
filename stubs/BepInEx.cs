// Stand-in for the BepInEx mod loader, which can't be had here: the plug-in attribute, the base class that
// gives a plug-in its settings and log, the config folder, and a log that writes to the console. Settings
// are kept in memory.
using System;
using System.IO;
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

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Logger = new ManualLogSource(info.Name);
        }

        public ConfigFile Config { get; } = new ConfigFile();
        protected ManualLogSource Logger { get; }
    }

    public static class Paths
    {
        /// <summary>The loader's config folder, below the folder the game runs in.</summary>
        public static string ConfigPath { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigFile
    {
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            new ConfigEntry<T> { Value = defaultValue };
    }

    public sealed class ConfigEntry<T>
    {
        public T Value { get; set; }
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        private readonly string _source;

        public ManualLogSource(string source) { _source = source; }

        public void LogInfo(object data) => Console.WriteLine("[Info   :" + _source + "] " + data);
        public void LogWarning(object data) => Console.WriteLine("[Warning:" + _source + "] " + data);
    }
}
