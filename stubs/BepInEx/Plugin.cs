// Stand-in for the BepInEx 6 (.NET) mod loader: the plug-in base class, its attributes and the
// host's loader that creates each plug-in, hands it its config file and log, and calls Load().
using BepInEx.Configuration;
using BepInEx.Logging;
using BepInEx.NET.Common;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin(string guid, string name, string version) : Attribute
    {
        public string GUID { get; } = guid;
        public string Name { get; } = name;
        public string Version { get; } = version;
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency(string dependencyGuid, BepInDependency.DependencyFlags flags) : Attribute
    {
        public enum DependencyFlags
        {
            HardDependency = 1,
            SoftDependency = 2
        }

        public string DependencyGUID { get; } = dependencyGuid;
        public DependencyFlags Flags { get; } = flags;
    }

    public static class PluginLoader
    {
        /// <summary>
        /// Loads every [BepInPlugin] BasePlugin type of the assembly, with its config at
        /// &lt;configFolder&gt;/&lt;GUID&gt;.cfg.
        /// </summary>
        public static List<BasePlugin> LoadPlugins(Assembly assembly, string configFolder)
        {
            var plugins = new List<BasePlugin>();
            // Dependencies are ignored here. BepInEx's chainloader orders plug-ins by them and
            // skips any plug-in that lacks a hard dependency.
            foreach (var type in assembly.GetTypes())
            {
                if (type.IsAbstract || !typeof(BasePlugin).IsAssignableFrom(type)
                    || type.GetCustomAttribute<BepInPlugin>() is not { } info)
                    continue;

                // Log and Config are set after construction, so they are null in a plug-in's
                // constructor. BepInEx 6's BasePlugin constructor creates both.
                var plugin = (BasePlugin)Activator.CreateInstance(type)!;
                plugin.Log = new ManualLogSource(info.Name);
                plugin.Config = new ConfigFile(Path.Combine(configFolder, info.GUID + ".cfg"));
                plugin.Load();
                plugins.Add(plugin);
            }

            return plugins;
        }
    }
}

namespace BepInEx.NET.Common
{
    public abstract class BasePlugin
    {
        public ManualLogSource Log { get; internal set; } = null!;
        public ConfigFile Config { get; internal set; } = null!;

        public abstract void Load();
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource(string sourceName)
    {
        public void LogInfo(object data) => Console.WriteLine($"[Info   :{sourceName}] {data}");
        public void LogError(object data) => Console.WriteLine($"[Error  :{sourceName}] {data}");
    }
}
