// Stand-in for BepInEx, written for this plug-in: ConfigDefinition.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BepInEx.Configuration
{
    public class ConfigDefinition
    {
    }
}
