// Stand-in for BepInEx, written for this plug-in: ConfigEntryBase.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BepInEx.Configuration
{
    public class ConfigEntryBase
    {
    }
}
