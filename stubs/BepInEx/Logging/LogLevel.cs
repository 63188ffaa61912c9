// Stand-in for BepInEx, written for this plug-in: LogLevel.
using System;

namespace BepInEx.Logging
{
    /// <summary>Levels are flags: a listener or filter tests them with a mask.</summary>
    [Flags]
    public enum LogLevel
    {
        None = 0,
        Fatal = 1,
        Error = 2,
        Warning = 4,
        Message = 8,
        Info = 16,
        Debug = 32,
        All = Fatal | Error | Warning | Message | Info | Debug,
    }
}
