// Stand-in for the BepInEx plugin loader: the plugin attributes, PluginInfo, BaseUnityPlugin and Paths.
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx.Bootstrap;
using BepInEx.Logging;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; protected set; }
        public string Name { get; protected set; }
        public Version Version { get; protected set; }

        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = System.Version.TryParse(Version, out Version v) ? v : null;
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        [Flags]
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }

        public string DependencyGUID { get; protected set; }
        public DependencyFlags Flags { get; protected set; }

        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
            this.DependencyGUID = DependencyGUID;
            this.Flags = Flags;
        }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
        public IEnumerable<BepInDependency> Dependencies { get; internal set; }
        public string TypeName { get; internal set; }
    }

    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        protected ManualLogSource Logger { get; }
        public PluginInfo Info { get; }

        // The loader registers the info before adding the component, so both are set before Awake;
        // a plugin added by hand gets its info from its own attributes.
        protected BaseUnityPlugin()
        {
            Info = Chainloader.Pending.TryGetValue(GetType(), out PluginInfo info) ? info : Chainloader.ToPluginInfo(GetType());
            Info.Instance = this;
            Logger = new ManualLogSource(Info.Metadata?.Name ?? GetType().Name);
        }
    }

    public static class Paths
    {
        /// <summary>
        /// In this stub the path is rooted at the process's working directory, whereas BepInEx
        /// roots it at its own install folder inside the game directory.
        /// </summary>
        public static string ConfigPath => Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
    }
}
