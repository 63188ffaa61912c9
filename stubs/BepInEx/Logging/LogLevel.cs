// Stand-in for BepInEx, written for this plug-in: LogLevel.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BepInEx.Logging
{
    public enum LogLevel
    {
        Error,
        Fatal,
        Info,
        Warning,
    }
}
