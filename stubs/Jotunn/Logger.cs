// Stand-in for Jotunn, written for this plug-in: Logger.
using System.Collections.Generic;
using System.Diagnostics;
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
        public static void LogDebug(object data) { Log(Caller(Assembly.GetCallingAssembly()), LogLevel.Debug, data); }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void LogInfo(object data) { Log(Caller(Assembly.GetCallingAssembly()), LogLevel.Info, data); }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void LogWarning(object data) { Log(Caller(Assembly.GetCallingAssembly()), LogLevel.Warning, data); }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void LogError(object data) { Log(Caller(Assembly.GetCallingAssembly()), LogLevel.Error, data); }

        /// <summary>
        /// A method Harmony has patched runs as a copy that belongs to Harmony's assembly; its log
        /// lines go out under the mod that declares the original method.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static Assembly Caller(Assembly calling)
        {
            if (calling != typeof(HarmonyLib.Harmony).Assembly) return calling;
            MethodBase original = HarmonyLib.Harmony.GetOriginalMethodFromStackframe(new StackFrame(2));
            return original?.DeclaringType?.Assembly ?? calling;
        }

        private static void Log(Assembly caller, LogLevel level, object data)
        {
            ManualLogSource source;
            lock (s_sources)
            {
                string assemblyName = caller.GetName().Name;
                if (!s_sources.TryGetValue(caller, out source) || source.SourceName == assemblyName)
                {
                    // The mod's plug-in name once the loader knows it; the assembly name before that.
                    BepInEx.PluginInfo info = Chainloader.PluginInfos.Values.FirstOrDefault(p => p.Instance != null && p.Instance.GetType().Assembly == caller);
                    string name = info?.Metadata.Name ?? assemblyName;
                    if (source == null || source.SourceName != name)
                    {
                        source?.Dispose();
                        source = BepInEx.Logging.Logger.CreateLogSource(name);
                        s_sources[caller] = source;
                    }
                }
            }
            source.Log(level, data);
        }
    }
}
