// Stand-in for BepInEx, written for this plug-in: ConfigFile.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
    }
}
