// Stand-in for BepInEx, written for this plug-in: ConfigEntry.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BepInEx.Configuration
{
    public class ConfigEntry<T> : ConfigEntryBase
    {
    }
}
