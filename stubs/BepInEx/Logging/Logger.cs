// Stand-in for BepInEx, written for this plug-in: Logger.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BepInEx.Logging
{
    public class Logger
    {
    }
}
