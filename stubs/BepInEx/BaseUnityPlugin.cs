// Stand-in for the BepInEx mod loader's plug-in base, its attributes and its paths: the members the
// plug-in calls, not the loader itself. The host sets Paths.ConfigPath and adds the plug-in to a GameObject.
using System;
using System.IO;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    /// <summary>The loader's folders; the host sets <see cref="ConfigPath"/> before any plug-in is created.</summary>
    public static class Paths
    {
        public static string ConfigPath { get; set; } = Path.Combine("BepInEx", "config");
    }

    /// <summary>A plug-in's identity: GUID, name and version.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }

        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
        }
    }

    /// <summary>Another plug-in this one needs (the stand-in neither checks nor loads it).</summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public enum DependencyFlags
        {
            HardDependency = 1
        }

        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
        }
    }

    /// <summary>
    /// The plug-in base: a MonoBehaviour with a <see cref="Logger"/> named after the plug-in and a
    /// <see cref="Config"/> file at <c>&lt;Paths.ConfigPath&gt;/&lt;GUID&gt;.cfg</c>, both made when it is created.
    /// </summary>
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }

        protected BaseUnityPlugin()
        {
            var meta = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Logger = new ManualLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), false);
        }
    }
}
