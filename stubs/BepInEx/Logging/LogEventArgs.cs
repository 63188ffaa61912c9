// Stand-in for BepInEx, written for this plug-in: LogEventArgs.
using System;

namespace BepInEx.Logging
{
    public class LogEventArgs : EventArgs
    {
        public object Data { get; protected set; }
        public LogLevel Level { get; protected set; }
        public ManualLogSource Source { get; protected set; }

        public LogEventArgs(object data, LogLevel level, ManualLogSource source)
        {
            Data = data;
            Level = level;
            Source = source;
        }

        /// <summary>The line as the console and the disk log show it: "[Level  :    Source] data".</summary>
        public override string ToString()
        {
            return $"[{Level,-7}:{Source?.SourceName,10}] {Data}";
        }
    }
}
