// Stand-in for the BepInEx plugin loader: the plugin base class, its attributes and log, the config
// path, the Unity log source the loader attaches, and the loader's step that creates a plugin.
using System;
using System.IO;
using UnityEngine;

namespace BepInEx
{
    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public string Location { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = Version; }
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        [Flags]
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency) { this.DependencyGUID = DependencyGUID; this.Flags = Flags; }
        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var meta = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Info = new PluginInfo { Metadata = meta, Location = Bootstrap.Chainloader.PendingLocation, Instance = this };
            Logger = new Logging.ManualLogSource(meta?.Name ?? GetType().Name);
        }
        public PluginInfo Info { get; }
        protected Logging.ManualLogSource Logger { get; }
    }

    public static class Paths
    {
        /// <summary>
        /// Here the path is settable and built from the working directory. In BepInEx the loader
        /// sets it from its own root folder, and plugins cannot change it.
        /// </summary>
        public static string ConfigPath { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        internal static string PendingLocation;
        static GameObject _manager;

        /// <summary>Creates a plugin the way the loader does: the Unity log is routed to the BepInEx log,
        /// and the plugin is added to the loader's kept GameObject (Awake runs now, Start on the next frame).</summary>
        public static T LoadPlugin<T>(string location) where T : BaseUnityPlugin
        {
            Logging.UnityLogSource.Attach();
            if (_manager == null)
            {
                _manager = new GameObject("BepInEx_Manager");
                UnityEngine.Object.DontDestroyOnLoad(_manager);
            }
            PendingLocation = location;
            try { return _manager.AddComponent<T>(); }
            finally { PendingLocation = null; }
        }
    }
}

namespace BepInEx.Logging
{
    public enum LogLevel { Fatal = 1, Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32 }

    public static class Logger
    {
        /// <summary>Every line the log writes, as it writes it to standard output.</summary>
        public static event Action<string> LineWritten;
        internal static void Write(LogLevel level, string source, object data)
        {
            var line = $"[{level,-7}:{source,10}] {data}";
            System.Console.WriteLine(line);
            LineWritten?.Invoke(line);
        }
    }

    public class ManualLogSource
    {
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        public string SourceName { get; }
        public void Log(LogLevel level, object data) => Logger.Write(level, SourceName, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogMessage(object data) => Log(LogLevel.Message, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogDebug(object data) => Log(LogLevel.Debug, data);
    }

    /// <summary>Writes Unity's log into the BepInEx log.</summary>
    public class UnityLogSource
    {
        static bool _attached;

        internal static void Attach()
        {
            if (_attached) return;
            _attached = true;
            Application.logMessageReceived += OnUnityLogMessageReceived;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static void OnUnityLogMessageReceived(string message, string stackTrace, LogType type)
        {
            LogLevel level = type switch
            {
                LogType.Error or LogType.Assert or LogType.Exception => LogLevel.Error,
                LogType.Warning => LogLevel.Warning,
                _ => LogLevel.Info,
            };
            if (type == LogType.Exception) message += "\nStack trace:\n" + stackTrace;
            Logger.Write(level, "Unity Log", message);
        }
    }
}
