// Stand-in for BepInEx's plug-in base class, plug-in attributes, paths and chainloader.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = System.Version.TryParse(Version, out var parsed) ? parsed : null;
        }

        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public enum DependencyFlags
        {
            HardDependency = 1,
            SoftDependency = 2
        }

        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
            this.DependencyGUID = DependencyGUID;
            this.Flags = Flags;
        }

        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
    }

    /// <summary>Folders BepInEx works in; the host sets them before loading plug-ins.</summary>
    public static class Paths
    {
        public static string PluginPath { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "plugins");
        public static string ConfigPath { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
        public string Location { get; internal set; }
    }

    /// <summary>
    /// Base of every plug-in. Logger and Config are made on first use, so they are ready
    /// inside the plug-in's Awake.
    /// </summary>
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        private ManualLogSource _logger;
        private ConfigFile _config;

        private BepInPlugin Metadata =>
            GetType().GetCustomAttribute<BepInPlugin>()
            ?? throw new InvalidOperationException($"{GetType().FullName} has no BepInPlugin attribute.");

        protected ManualLogSource Logger => _logger ??= new ManualLogSource(Metadata.Name);

        public ConfigFile Config
        {
            get
            {
                if (_config != null) return _config;
                var metadata = Metadata;
                return _config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), false, metadata);
            }
        }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        /// <summary>The object every plug-in component lives on.</summary>
        public static GameObject ManagerObject { get; private set; }

        /// <summary>
        /// Loads one plug-in the way BepInEx does: records its PluginInfo, then adds the plug-in
        /// component to the manager object (its Awake runs there). Dependencies are not checked.
        /// </summary>
        public static BaseUnityPlugin LoadPlugin(Type pluginType, string location)
        {
            if (pluginType == null) throw new ArgumentNullException(nameof(pluginType));
            if (!typeof(BaseUnityPlugin).IsAssignableFrom(pluginType))
                throw new ArgumentException($"{pluginType.FullName} is not a BaseUnityPlugin.", nameof(pluginType));
            var metadata = pluginType.GetCustomAttribute<BepInPlugin>()
                ?? throw new ArgumentException($"{pluginType.FullName} has no BepInPlugin attribute.", nameof(pluginType));

            var info = new PluginInfo { Metadata = metadata, Location = location };
            PluginInfos[metadata.GUID] = info;

            if (ManagerObject == null)
            {
                ManagerObject = new GameObject("BepInEx_Manager");
                UnityEngine.Object.DontDestroyOnLoad(ManagerObject);
            }

            info.Instance = (BaseUnityPlugin)ManagerObject.AddComponent(pluginType);
            return info.Instance;
        }
    }
}
