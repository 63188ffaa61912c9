// Stand-in for BepInEx, written for this plug-in: PluginInfo.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BepInEx
{
    public class PluginInfo
    {
    }
}
