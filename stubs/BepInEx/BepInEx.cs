// Stand-in for the BepInEx loader: the plugin base class, its attributes, log and the loaded-plugin table, so the plugin runs here.
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx.Configuration;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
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

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }

        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
            this.DependencyGUID = DependencyGUID;
            this.Flags = Flags;
        }

        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
    }

    public static class Paths
    {
        // The config folder; the host points it at a folder of its own.
        public static string ConfigPath { get; set; } = Path.Combine(Environment.CurrentDirectory, "BepInEx", "config");
    }

    public class ManualLogSource
    {
        readonly string _source;

        public ManualLogSource(string sourceName) { _source = sourceName; }

        public void LogInfo(object data) => Write("Info", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error", data);

        void Write(string level, object data) => Console.WriteLine("[" + level.PadRight(7) + ":" + _source + "] " + data);
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        // Made here, not in Awake: the engine runs the plugin's Awake right after construction.
        protected BaseUnityPlugin()
        {
            var meta = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Logger = new ManualLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), false, meta);
        }

        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }

    public class PluginInfo
    {
        public BaseUnityPlugin Instance { get; set; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        // GUID to loaded plugin; the host fills it as it loads plugins.
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
    }
}
