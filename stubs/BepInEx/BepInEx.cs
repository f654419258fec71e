// Stand-in for the BepInEx plug-in loader: BaseUnityPlugin, the plug-in attributes, PluginInfo,
// Paths and Chainloader.PluginInfos (filled by the host with the plug-ins it "loaded").
using System;
using System.Collections.Generic;
using System.IO;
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
        public Version Version { get; }

        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = System.Version.Parse(Version);
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        [Flags]
        public enum DependencyFlags
        {
            HardDependency = 1,
            SoftDependency = 2,
        }

        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency) { }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; set; }
        public string Location { get; set; }
    }

    public static class Paths
    {
        public static string ConfigPath { get; set; } = Path.Combine(Environment.CurrentDirectory, "BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public PluginInfo Info { get; }
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }

        // As the loader does: metadata from [BepInPlugin], the loader's PluginInfo when it has
        // one, a log source named after the plug-in and <ConfigPath>/<GUID>.cfg.
        protected BaseUnityPlugin()
        {
            BepInPlugin meta = GetType().GetCustomAttribute<BepInPlugin>()
                ?? throw new InvalidOperationException($"{GetType().FullName} has no BepInPlugin attribute");
            if (!Bootstrap.Chainloader.PluginInfos.TryGetValue(meta.GUID, out PluginInfo info) || info == null)
                info = new PluginInfo();
            info.Metadata ??= meta;
            info.Location ??= GetType().Assembly.Location;
            Info = info;
            Logger = new ManualLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), true, meta);
        }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        // GUID -> the loaded plug-in's info
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
    }
}
