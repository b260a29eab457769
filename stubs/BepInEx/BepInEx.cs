// Stand-in for BepInEx's plugin base: BepInPlugin metadata, BaseUnityPlugin (a MonoBehaviour with its own ConfigFile and ManualLogSource) and Paths (settable folders, a temp dir by default).
using System;
using System.IO;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; protected set; }
        public string Name { get; protected set; }
        public Version Version { get; protected set; }
        public BepInPlugin(string GUID, string Name, string Version)
        { this.GUID = GUID; this.Name = Name; this.Version = System.Version.TryParse(Version, out var v) ? v : null; }
    }

    public class PluginInfo { public string Location; }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public ConfigFile Config { get; }
        public PluginInfo Info { get; }
        protected ManualLogSource Logger { get; }
        protected BaseUnityPlugin()
        {
            var meta = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            if (meta == null) throw new InvalidOperationException("Can't create an instance of " + GetType().FullName + " because it has no BepInPlugin attribute");
            Logger = new ManualLogSource(meta.Name);
            Info = new PluginInfo { Location = GetType().Assembly.Location };
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), false, meta);
        }
    }

    public static class Paths
    {
        private static readonly string Root = Path.Combine(Path.GetTempPath(), "bepinex_stub_" + Environment.ProcessId);
        /// <summary>
        /// ConfigPath is settable here and defaults to a folder under the temp directory; in
        /// BepInEx it has no public setter and lies in the game's BepInEx folder.
        /// </summary>
        public static string ConfigPath { get; set; } = Path.Combine(Root, "BepInEx", "config");
    }
}
