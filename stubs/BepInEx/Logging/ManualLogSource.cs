// Stand-in for BepInEx, written for this plug-in: ManualLogSource.
using System;

namespace BepInEx.Logging
{
    /// <summary>A named log source; each line it writes goes to every listener of Logger.</summary>
    public class ManualLogSource : IDisposable
    {
        public string SourceName { get; }
        public event EventHandler<LogEventArgs> LogEvent;

        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public void Log(LogLevel level, object data)
        {
            LogEvent?.Invoke(this, new LogEventArgs(data, level, this));
        }

        public void Dispose()
        {
            Logger.Sources.Remove(this);
        }
    }
}
