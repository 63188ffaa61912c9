// Stand-in for BepInEx, written for this plug-in: Chainloader.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Logging;
using UnityEngine;
using Object = UnityEngine.Object;

namespace BepInEx.Bootstrap
{
    /// <summary>
    /// The loader's part, shared by the start program and the tests: Initialize points Paths at a
    /// game root and opens the disk log; LoadPlugin adds a plug-in class to the manager object as
    /// a component, so its Awake runs, and records it in PluginInfos.
    /// </summary>
    public static class Chainloader
    {
        /// <summary>Loaded plug-ins by GUID.</summary>
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        /// <summary>The GameObject that holds the plug-in components (made by Initialize).</summary>
        public static GameObject ManagerObject { get; private set; }

        private static DiskLogListener s_diskLog;
        private static ManualLogSource s_unityLog;

        /// <summary>
        /// Points Paths at gameRoot (BepInEx/, BepInEx/config/, BepInEx/plugins/ under it), creates
        /// those folders and writes the log to BepInEx/LogOutput.log as well as standard output.
        /// Unity's own log (Application.logMessageReceived) is forwarded to a "Unity Log" source.
        /// </summary>
        public static void Initialize(string gameRoot)
        {
            Paths.SetRoot(gameRoot);
            Directory.CreateDirectory(Paths.ConfigPath);
            Directory.CreateDirectory(Paths.PluginPath);
            string logPath = Path.Combine(Paths.BepInExRootPath, "LogOutput.log");
            if (s_diskLog == null || s_diskLog.FilePath != Path.GetFullPath(logPath))
            {
                if (s_diskLog != null)
                {
                    BepInEx.Logging.Logger.Listeners.Remove(s_diskLog);
                    s_diskLog.Dispose();
                }
                s_diskLog = new DiskLogListener(logPath);
                BepInEx.Logging.Logger.Listeners.Add(s_diskLog);
            }
            if (s_unityLog == null)
            {
                s_unityLog = BepInEx.Logging.Logger.CreateLogSource("Unity Log");
                Application.logMessageReceived += OnUnityLog;
            }
            if (ManagerObject == null)
            {
                ManagerObject = new GameObject("BepInEx_Manager");
                Object.DontDestroyOnLoad(ManagerObject);
            }
            BepInEx.Logging.Logger.Log(LogLevel.Message, "Chainloader ready, game root " + Paths.GameRootPath);
        }

        /// <summary>
        /// Loads one plug-in class as the loader does: reads its [BepInPlugin], refuses it when a
        /// plug-in it depends on ([BepInDependency]) is not loaded, records its PluginInfo and adds
        /// it to ManagerObject, so that its Config, Logger and Info are made and its Awake runs.
        /// Returns the plug-in, or null when it was not loaded.
        /// </summary>
        public static BaseUnityPlugin LoadPlugin(Type pluginType)
        {
            BepInPlugin metadata = GetMetadata(pluginType)
                ?? throw new ArgumentException(pluginType.FullName + " has no [BepInPlugin] attribute", nameof(pluginType));
            if (ManagerObject == null) throw new InvalidOperationException("Chainloader.Initialize has not been called");
            string[] missing = pluginType.GetCustomAttributes(typeof(BepInDependency), true).Cast<BepInDependency>()
                .Select(d => d.DependencyGUID).Where(guid => !PluginInfos.ContainsKey(guid)).ToArray();
            if (missing.Length > 0)
            {
                BepInEx.Logging.Logger.Log(LogLevel.Error, $"Could not load [{metadata.Name} {metadata.Version}] because it has missing dependencies: {string.Join(", ", missing)}");
                return null;
            }
            var info = new PluginInfo { Metadata = metadata };
            PluginInfos[metadata.GUID] = info;
            BepInEx.Logging.Logger.Log(LogLevel.Info, $"Loading [{metadata.Name} {metadata.Version}]");
            try
            {
                ManagerObject.AddComponent(pluginType);
            }
            catch (Exception e)
            {
                PluginInfos.Remove(metadata.GUID);
                BepInEx.Logging.Logger.Log(LogLevel.Error, $"Error loading [{metadata.Name} {metadata.Version}]: {e}");
                return null;
            }
            return info.Instance;
        }

        /// <summary>Writes one line of Unity's log through the "Unity Log" source; an exception carries its stack trace.</summary>
        private static void OnUnityLog(string condition, string stackTrace, LogType type)
        {
            LogLevel level = type == LogType.Error || type == LogType.Assert || type == LogType.Exception ? LogLevel.Error : type == LogType.Warning ? LogLevel.Warning : LogLevel.Info;
            s_unityLog.Log(level, type == LogType.Exception ? condition + "\nStack trace:\n" + stackTrace : condition);
        }

        internal static BepInPlugin GetMetadata(Type pluginType)
        {
            return (BepInPlugin)Attribute.GetCustomAttribute(pluginType, typeof(BepInPlugin));
        }
    }
}
