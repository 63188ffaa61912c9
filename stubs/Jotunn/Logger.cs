// Stand-in for Jotunn, written for this plug-in: Logger.
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx.Bootstrap;
using BepInEx.Logging;

namespace Jotunn
{
    /// <summary>
    /// Static log calls for mods; each line goes out under the name of the calling mod's plug-in
    /// (its BepInPlugin name), through BepInEx's log listeners.
    /// </summary>
    public static class Logger
    {
        private static readonly Dictionary<Assembly, ManualLogSource> s_sources = new Dictionary<Assembly, ManualLogSource>();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void LogDebug(object data) { Log(Assembly.GetCallingAssembly(), LogLevel.Debug, data); }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void LogInfo(object data) { Log(Assembly.GetCallingAssembly(), LogLevel.Info, data); }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void LogMessage(object data) { Log(Assembly.GetCallingAssembly(), LogLevel.Message, data); }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void LogWarning(object data) { Log(Assembly.GetCallingAssembly(), LogLevel.Warning, data); }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void LogError(object data) { Log(Assembly.GetCallingAssembly(), LogLevel.Error, data); }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void LogFatal(object data) { Log(Assembly.GetCallingAssembly(), LogLevel.Fatal, data); }

        private static void Log(Assembly caller, LogLevel level, object data)
        {
            ManualLogSource source;
            lock (s_sources)
            {
                if (!s_sources.TryGetValue(caller, out source))
                {
                    // The mod's plug-in name once the loader knows it; the assembly name before that.
                    BepInEx.PluginInfo info = Chainloader.PluginInfos.Values.FirstOrDefault(p => p.Instance != null && p.Instance.GetType().Assembly == caller);
                    source = BepInEx.Logging.Logger.CreateLogSource(info?.Metadata.Name ?? caller.GetName().Name);
                    if (info != null) s_sources[caller] = source;
                }
            }
            source.Log(level, data);
        }
    }
}
