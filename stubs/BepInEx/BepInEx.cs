// Stand-in for BepInEx: plugin base class, attributes, the plugin registry and console logging.
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx {
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute {
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = new Version(Version); }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute {
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
        public BepInDependency(string DependencyGUID, DependencyFlags Flags) { this.DependencyGUID = DependencyGUID; this.Flags = Flags; }
    }

    public class PluginInfo {
        public BepInPlugin Metadata;
        public BaseUnityPlugin Instance;
    }

    public abstract class BaseUnityPlugin : MonoBehaviour {
        protected ManualLogSource Logger { get; }
        /// <summary>
        /// Sets only Logger; BepInEx's constructor also sets up Info and Config.
        /// </summary>
        protected BaseUnityPlugin() {
            var meta = (BepInPlugin)GetType().GetCustomAttributes(typeof(BepInPlugin), true)[0];
            Logger = new ManualLogSource(meta.Name);
        }
    }
}

namespace BepInEx.Bootstrap {
    public static class Chainloader {
        /// <summary>
        /// Empty unless code adds to it; BepInEx's chainloader fills it with each loaded plugin.
        /// </summary>
        public static Dictionary<string, PluginInfo> PluginInfos = new Dictionary<string, PluginInfo>();
    }
}

namespace BepInEx.Logging {
    public class ManualLogSource {
        public string SourceName { get; }
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        /// <summary>
        /// Prints to the console; BepInEx passes messages to its registered log listeners.
        /// </summary>
        void Log(string level, object data) { Console.WriteLine("[" + level + ": " + SourceName + "] " + data); }
        public void LogInfo(object data) { Log("Info", data); }
        public void LogWarning(object data) { Log("Warning", data); }
        public void LogError(object data) { Log("Error", data); }
    }
}

namespace HarmonyLib {
    public static class BepInExHarmonyExtensions {
        // BepInEx's Harmony build has these two: patch the annotated methods of one class, and undo
        // this instance's patches.
        public static void PatchAll(this Harmony harmony, Type type) { harmony.CreateClassProcessor(type).Patch(); }
        public static void UnpatchSelf(this Harmony harmony) { harmony.UnpatchAll(harmony.Id); }
    }
}
