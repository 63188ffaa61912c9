// Stand-in for BepInEx, written for this plug-in: Logger.
using System;
using System.Collections.Generic;

namespace BepInEx.Logging
{
    /// <summary>
    /// Hands every event of the registered sources to every listener. Standard output is always one
    /// of the listeners; Chainloader.Initialize adds the disk log.
    /// </summary>
    public static class Logger
    {
        public static ICollection<ILogListener> Listeners { get; } = new List<ILogListener> { new StdOutListener() };
        public static ICollection<ManualLogSource> Sources { get; } = new SourceList();

        private static readonly object s_lock = new object();
        private static ManualLogSource s_own;

        public static ManualLogSource CreateLogSource(string sourceName)
        {
            var source = new ManualLogSource(sourceName);
            Sources.Add(source);
            return source;
        }

        /// <summary>Writes through the loader's own "BepInEx" source.</summary>
        internal static void Log(LogLevel level, object data)
        {
            if (s_own == null) s_own = CreateLogSource("BepInEx");
            s_own.Log(level, data);
        }

        private static void InternalLogEvent(object sender, LogEventArgs eventArgs)
        {
            // A listener may add or remove listeners while it runs, so a copy is walked.
            ILogListener[] listeners;
            lock (s_lock)
            {
                listeners = new ILogListener[Listeners.Count];
                Listeners.CopyTo(listeners, 0);
            }
            foreach (ILogListener listener in listeners)
            {
                try { listener.LogEvent(sender, eventArgs); }
                catch (Exception e) { Console.Error.WriteLine("log listener " + listener.GetType().Name + " threw: " + e.Message); }
            }
        }

        /// <summary>Sources added here forward their events to the listeners.</summary>
        private class SourceList : List<ManualLogSource>, ICollection<ManualLogSource>
        {
            void ICollection<ManualLogSource>.Add(ManualLogSource source)
            {
                source.LogEvent += InternalLogEvent;
                Add(source);
            }

            bool ICollection<ManualLogSource>.Remove(ManualLogSource source)
            {
                source.LogEvent -= InternalLogEvent;
                return Remove(source);
            }
        }

        private class StdOutListener : ILogListener
        {
            public void LogEvent(object sender, LogEventArgs eventArgs)
            {
                // Unity's Debug stand-in already writes its own lines to standard output.
                if (eventArgs.Source?.SourceName == "Unity Log") return;
                lock (s_lock) Console.Out.WriteLine(eventArgs.ToString());
            }

            public void Dispose() { }
        }
    }
}
