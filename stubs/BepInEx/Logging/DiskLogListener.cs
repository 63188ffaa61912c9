// Stand-in for BepInEx, written for this plug-in: DiskLogListener.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BepInEx.Logging
{
    public class DiskLogListener
    {
    }
}
