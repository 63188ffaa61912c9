// Stand-in for BepInEx, written for this plug-in: ILogListener.
using System;

namespace BepInEx.Logging
{
    /// <summary>Receives every event that a log source writes (see Logger.Listeners).</summary>
    public interface ILogListener : IDisposable
    {
        void LogEvent(object sender, LogEventArgs eventArgs);
    }
}
