// Stand-in for the mod loader's plug-in side (BepInEx): the plug-in attributes, the base class a
// plug-in derives from (logger, config file, plug-in info), the loader's folder paths and the list
// of loaded plug-ins.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    /// <summary>Marks a class as a plug-in: unique id, display name and version.</summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            System.Version v;
            this.Version = System.Version.TryParse(Version ?? "", out v) ? v : new System.Version(0, 0, 0);
        }

        public string GUID { get; protected set; }

        public string Name { get; protected set; }

        public Version Version { get; protected set; }
    }

    /// <summary>Declares another plug-in this one needs (or can use).</summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        [Flags]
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

        public string DependencyGUID { get; protected set; }

        public DependencyFlags Flags { get; protected set; }
    }

    /// <summary>Restricts a plug-in to a game executable name.</summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInProcess : Attribute
    {
        public BepInProcess(string ProcessName)
        {
            this.ProcessName = ProcessName;
        }

        public string ProcessName { get; protected set; }
    }

    /// <summary>What the loader knows about one loaded plug-in.</summary>
    public class PluginInfo
    {
        public BepInPlugin Metadata { get; set; }

        /// <summary>Full path of the plug-in's DLL.</summary>
        public string Location { get; set; }

        public BaseUnityPlugin Instance { get; set; }

        public override string ToString() => Metadata != null ? Metadata.Name + " " + Metadata.Version : base.ToString();
    }

    /// <summary>
    /// The loader's folders. Host-settable; unset ones follow from GameRootPath (default: the current
    /// directory): BepInExRootPath = GameRoot/BepInEx, ConfigPath = root/config, PluginPath = root/plugins.
    /// </summary>
    public static class Paths
    {
        private static string _gameRoot, _root, _config, _plugins;

        public static string GameRootPath
        {
            get => _gameRoot ?? Environment.CurrentDirectory;
            set => _gameRoot = value;
        }

        public static string BepInExRootPath
        {
            get => _root ?? Path.Combine(GameRootPath, "BepInEx");
            set => _root = value;
        }

        public static string ConfigPath
        {
            get => _config ?? Path.Combine(BepInExRootPath, "config");
            set => _config = value;
        }

        public static string PluginPath
        {
            get => _plugins ?? Path.Combine(BepInExRootPath, "plugins");
            set => _plugins = value;
        }

        /// <summary>Full path of the main settings file of the loader itself.</summary>
        public static string BepInExConfigPath => Path.Combine(ConfigPath, "BepInEx.cfg");
    }

    namespace Bootstrap
    {
        /// <summary>The loader's table of loaded plug-ins, keyed by GUID.</summary>
        public static class Chainloader
        {
            public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
        }
    }

    /// <summary>
    /// Base class of every plug-in. On construction (which AddComponent does) it reads its own
    /// BepInPlugin attribute and DLL location, makes a log source named after the plug-in and opens
    /// its config file at Paths.ConfigPath/GUID.cfg, then registers in Chainloader.PluginInfos.
    /// </summary>
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var type = GetType();
            var meta = type.GetCustomAttribute<BepInPlugin>(false);
            if (meta == null)
            {
                throw new InvalidOperationException("Plug-in type " + type.FullName + " has no BepInPlugin attribute");
            }
            string location = type.Assembly.Location;
            Info = new PluginInfo { Metadata = meta, Location = location, Instance = this };
            Logger = new ManualLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), false, meta);
            if (!string.IsNullOrEmpty(meta.GUID))
            {
                Bootstrap.Chainloader.PluginInfos[meta.GUID] = Info;
            }
        }

        public PluginInfo Info { get; }

        protected ManualLogSource Logger { get; }

        public ConfigFile Config { get; }
    }
}
