// Stand-in for the mod loader's plug-in side (BepInEx): the plug-in attribute, the base class a
// plug-in derives from (logger, config file, plug-in info) and the loader's folder paths.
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

    /// <summary>What the loader knows about one loaded plug-in.</summary>
    public class PluginInfo
    {
        public BepInPlugin Metadata { get; set; }

        /// <summary>Full path of the plug-in's DLL.</summary>
        public string Location { get; set; }

        public override string ToString() => Metadata != null ? Metadata.Name + " " + Metadata.Version : base.ToString();
    }

    /// <summary>
    /// The loader's folders. Host-settable; unset ones follow from GameRootPath (default: the current
    /// directory): BepInExRootPath = GameRoot/BepInEx, ConfigPath = root/config.
    /// </summary>
    public static class Paths
    {
        private static string _gameRoot, _root, _config;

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
    }

    /// <summary>
    /// Base class of every plug-in. On construction (which AddComponent does) it reads its own
    /// BepInPlugin attribute and DLL location, makes a log source named after the plug-in and opens
    /// its config file at Paths.ConfigPath/GUID.cfg.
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
            Info = new PluginInfo { Metadata = meta, Location = location };
            Logger = new ManualLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), false, meta);
        }

        public PluginInfo Info { get; }

        protected ManualLogSource Logger { get; }

        public ConfigFile Config { get; }
    }
}
