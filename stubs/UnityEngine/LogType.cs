// Stand-in for UnityEngine, written for this plug-in: LogType.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum LogType
    {
        Error = 0,
        Assert = 1,
        Warning = 2,
        Log = 3,
        Exception = 4,
    }
}
