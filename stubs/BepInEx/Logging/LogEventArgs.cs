// Stand-in for BepInEx, written for this plug-in: LogEventArgs.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BepInEx.Logging
{
    public class LogEventArgs
    {
    }
}
