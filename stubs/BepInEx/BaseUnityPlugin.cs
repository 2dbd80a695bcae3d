// Stand-in for the BepInEx plug-in loader: the plug-in base class, its attributes and the plug-in list.
using System;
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
        public Version Version { get; }

        public BepInPlugin(string guid, string name, string version)
        {
            GUID = guid;
            Name = name;
            Version = System.Version.Parse(version);
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public string DependencyGUID { get; }
        public BepInDependency(string guid) { DependencyGUID = guid; }
    }

    /// <summary>
    /// Only the instance here; BepInEx's PluginInfo also gives metadata, dependencies and location.
    /// </summary>
    public class PluginInfo
    {
        public BaseUnityPlugin Instance { get; internal set; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public PluginInfo Info { get; }
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }

        protected BaseUnityPlugin()
        {
            BepInPlugin meta = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            if (meta == null) throw new InvalidOperationException(GetType().FullName + " has no BepInPlugin attribute");
            Info = new PluginInfo { Instance = this };
            Config = new ConfigFile(System.IO.Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), true, meta);
            Logger = BepInEx.Logging.Logger.CreateLogSource(meta.Name);
        }
    }

    public static class Paths
    {
        /// <summary>
        /// The working folder until Chainloader.Start sets it; BepInEx sets it to the game's
        /// folder.
        /// </summary>
        public static string GameRootPath { get; internal set; } = ".";
        public static string BepInExRootPath { get { return System.IO.Path.Combine(GameRootPath, "BepInEx"); } }
        public static string ConfigPath { get { return System.IO.Path.Combine(BepInExRootPath, "config"); } }
    }
}
