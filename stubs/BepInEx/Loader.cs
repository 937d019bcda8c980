// Stand-in for the mod loader: plugin metadata, the plugin base class, the chainloader that finds
// and starts plugins from their DLLs, and the logger that writes to standard output and
// <game folder>/BepInEx/LogOutput.log.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = new Version(Version); }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
        public string Location { get; internal set; }
    }

    public static class Paths
    {
        public static string GameRootPath { get; internal set; }
        public static string BepInExRootPath => Path.Combine(GameRootPath, "BepInEx");
        public static string ConfigPath => Path.Combine(BepInExRootPath, "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public PluginInfo Info { get; }
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
        protected BaseUnityPlugin()
        {
            BepInPlugin metadata = GetType().GetCustomAttribute<BepInPlugin>() ?? throw new InvalidOperationException("Plugin type has no BepInPlugin attribute");
            Info = Bootstrap.Chainloader.PluginInfos.TryGetValue(metadata.GUID, out PluginInfo info) ? info : new PluginInfo { Metadata = metadata, Location = GetType().Assembly.Location };
            Info.Instance = this;
            Logger = BepInEx.Logging.Logger.CreateLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), true, metadata);
        }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new();
        private static GameObject ManagerObject;

        /// <summary>
        /// Starts logging into the game folder, then finds every BaseUnityPlugin type with
        /// BepInPlugin in the given DLLs and adds it to the manager object, so its Awake runs.
        /// </summary>
        public static void Start(string gameFolder, params string[] pluginPaths)
        {
            Paths.GameRootPath = Path.GetFullPath(gameFolder);
            Directory.CreateDirectory(Paths.ConfigPath);
            Logging.Logger.Open(Path.Combine(Paths.BepInExRootPath, "LogOutput.log"));
            ManualLogSource log = Logging.Logger.CreateLogSource("BepInEx");
            ManagerObject = new GameObject("BepInEx_Manager");
            foreach (string path in pluginPaths)
            {
                Assembly assembly = Assembly.LoadFrom(Path.GetFullPath(path));
                // Types start in the order the assembly lists them, with none of BepInEx's
                // dependency sorting or BepInDependency and BepInProcess checks.
                foreach (Type type in assembly.GetTypes().Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && !t.IsAbstract))
                {
                    BepInPlugin metadata = type.GetCustomAttribute<BepInPlugin>();
                    if (metadata == null) continue;
                    // A second plugin with the same GUID replaces this entry and is added too,
                    // whereas BepInEx loads just one plugin per GUID.
                    PluginInfos[metadata.GUID] = new PluginInfo { Metadata = metadata, Location = assembly.Location };
                    log.LogInfo($"Loading [{metadata.Name} {metadata.Version}]");
                    ManagerObject.AddComponent(type);
                }
            }
            log.LogMessage("Chainloader startup complete");
        }

        /// <summary>Destroys the plugins and closes the log, so a test can start anew.</summary>
        public static void Stop()
        {
            if (ManagerObject) { UnityEngine.Object.Destroy(ManagerObject); EngineLoop.FlushDestroyed(); }
            ManagerObject = null; PluginInfos.Clear(); Logging.Logger.Close();
        }
    }
}

namespace BepInEx.Logging
{
    /// <summary>
    /// Four levels only, while BepInEx's LogLevel is a flags enum that also has None, Fatal, Debug
    /// and All, with LogFatal and LogDebug on its log sources.
    /// </summary>
    public enum LogLevel { Error, Warning, Message, Info }

    public static class Logger
    {
        private static StreamWriter _file;
        /// <summary>Every line written, also kept in memory for the tests.</summary>
        public static readonly List<string> Lines = new();
        public static ManualLogSource CreateLogSource(string sourceName) => new(sourceName);
        internal static void Open(string path)
        {
            Close();
            _file = new StreamWriter(path, false) { AutoFlush = true };
            Application.logMessageReceived += Unity;
        }
        internal static void Close() { Application.logMessageReceived -= Unity; _file?.Dispose(); _file = null; Lines.Clear(); }
        private static void Unity(string condition, string stackTrace, LogType type)
            => Write(type == LogType.Log ? LogLevel.Info : type == LogType.Warning ? LogLevel.Warning : LogLevel.Error, "Unity Log", condition);
        internal static void Write(LogLevel level, string source, object data)
        {
            string line = $"[{level,-7}:{source,10}] {data}";
            Lines.Add(line);
            Console.WriteLine(line);
            _file?.WriteLine(line);
        }
    }

    public class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        public void LogInfo(object data) => Logger.Write(LogLevel.Info, SourceName, data);
        public void LogMessage(object data) => Logger.Write(LogLevel.Message, SourceName, data);
        public void LogWarning(object data) => Logger.Write(LogLevel.Warning, SourceName, data);
        public void LogError(object data) => Logger.Write(LogLevel.Error, SourceName, data);
    }
}
