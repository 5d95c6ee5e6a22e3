// Stand-in for BepInEx's plug-in surface: BaseUnityPlugin, the plug-in attributes, PluginInfo and Paths.
using System;
using System.IO;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var metadata = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            // BepInEx throws when a plug-in class lacks the BepInPlugin attribute; this stub
            // carries on with the type's full name as the GUID and null metadata.
            string guid = metadata?.GUID ?? GetType().FullName;
            // The chainloader lists the plug-in before creating it; a plug-in made any other way gets its own info.
            Info = Bootstrap.Chainloader.PluginInfos.TryGetValue(guid, out var listed) && listed.Instance == null ? listed
                : new PluginInfo { Metadata = metadata };
            Info.Instance = this;
            Logger = new ManualLogSource(metadata?.Name ?? guid);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, guid + ".cfg"), false);
        }

        public PluginInfo Info { get; }
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = new Version(Version);
        }

        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        [Flags]
        public enum DependencyFlags
        {
            HardDependency = 1
        }

        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
            this.DependencyGUID = DependencyGUID;
            this.Flags = Flags;
        }

        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
    }

    public static class Paths
    {
        /// <summary>Where plug-in .cfg files go; the host sets it before loading plug-ins.</summary>
        public static string ConfigPath { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
    }
}
