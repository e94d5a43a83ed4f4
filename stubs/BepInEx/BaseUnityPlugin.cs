// Stand-in for BepInEx's BaseUnityPlugin, BepInPlugin, BepInDependency, PluginInfo and Paths (BepInEx.dll):
// a plug-in is a MonoBehaviour that gets a log source named after its [BepInPlugin] name; the host sets
// the game folder through Paths.SetGameRoot.
using System;
using System.IO;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }

        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = System.Version.TryParse(Version, out var v) ? v : new Version(0, 0);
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

        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }

        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
            this.DependencyGUID = DependencyGUID;
            this.Flags = Flags;
        }
    }

    /// <summary>What the chainloader knows about one loaded plug-in.</summary>
    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
        public string Location { get; internal set; }

        public PluginInfo(BepInPlugin metadata, BaseUnityPlugin instance, string location = null)
        {
            Metadata = metadata;
            Instance = instance;
            Location = location;
        }

        public override string ToString() => Metadata == null ? "?" : $"{Metadata.Name} {Metadata.Version}";
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        /// <summary>This plug-in's metadata and instance (also what Chainloader.Register stores).</summary>
        public PluginInfo Info { get; }

        /// <summary>The plug-in's log source, named after its [BepInPlugin] name.</summary>
        protected ManualLogSource Logger { get; }

        protected BaseUnityPlugin()
        {
            var meta = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Info = new PluginInfo(meta, this, GetType().Assembly.Location);
            Logger = new ManualLogSource(meta?.Name ?? GetType().Name);
        }
    }

    /// <summary>The folders BepInEx works in. The host sets the game folder before creating plug-ins.</summary>
    public static class Paths
    {
        private static string _gameRoot;

        public static string GameRootPath => _gameRoot ?? Directory.GetCurrentDirectory();
        public static string BepInExRootPath => Path.Combine(GameRootPath, "BepInEx");
        public static string ConfigPath => Path.Combine(BepInExRootPath, "config");
        public static string PluginPath => Path.Combine(BepInExRootPath, "plugins");

        /// <summary>Makes <paramref name="dir"/> the game folder and creates BepInEx/config and BepInEx/plugins under it.</summary>
        public static void SetGameRoot(string dir)
        {
            _gameRoot = Path.GetFullPath(dir);
            Directory.CreateDirectory(ConfigPath);
            Directory.CreateDirectory(PluginPath);
        }
    }
}
