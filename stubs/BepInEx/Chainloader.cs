// Stand-in for the BepInEx plug-in loader: the chainloader that starts every plug-in of the given assemblies.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
        public static GameObject ManagerObject { get; private set; }

        /// <summary>
        /// Stand-in only: the loader's start. Every [BepInPlugin] class of the assemblies gets its own
        /// component on the manager object, dependencies first, and is listed in PluginInfos.
        /// </summary>
        public static void Start(string gameDir, params Assembly[] assemblies)
        {
            Paths.GameRootPath = gameDir;
            System.IO.Directory.CreateDirectory(Paths.ConfigPath);
            Logger.OpenLogFile(System.IO.Path.Combine(Paths.BepInExRootPath, "LogOutput.log"));
            PluginInfos.Clear();
            ManagerObject = new GameObject("BepInEx_Manager");
            UnityEngine.Object.DontDestroyOnLoad(ManagerObject);

            // Takes the plug-in types from the given assemblies, where BepInEx instead scans the
            // DLLs in its plugins folder.
            List<Type> pending = assemblies.SelectMany(a => a.GetTypes())
                .Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && !t.IsAbstract && t.GetCustomAttribute<BepInPlugin>() != null)
                .ToList();
            HashSet<string> known = new HashSet<string>(pending.Select(t => t.GetCustomAttribute<BepInPlugin>().GUID));
            while (pending.Count > 0)
            {
                // Every dependency is treated as required and no version is checked, where BepInEx
                // lets soft dependencies be absent and checks minimum versions.
                Type next = pending.FirstOrDefault(t => t.GetCustomAttributes<BepInDependency>().All(d => PluginInfos.ContainsKey(d.DependencyGUID)));
                if (next == null)
                {
                    foreach (Type t in pending)
                        Logger.Log(LogLevel.Error, "BepInEx", "Could not load [" + t.GetCustomAttribute<BepInPlugin>().Name + "] because a dependency is missing: "
                            + string.Join(", ", t.GetCustomAttributes<BepInDependency>().Select(d => d.DependencyGUID).Where(g => !known.Contains(g))));
                    break;
                }
                pending.Remove(next);
                BepInPlugin meta = next.GetCustomAttribute<BepInPlugin>();
                Logger.Log(LogLevel.Info, "BepInEx", "Loading [" + meta.Name + " " + meta.Version + "]");
                BaseUnityPlugin plugin = (BaseUnityPlugin)ManagerObject.AddComponent(next);
                PluginInfos[meta.GUID] = plugin.Info;
            }
            Logger.Log(LogLevel.Info, "BepInEx", "Chainloader startup complete");
        }
    }
}
