// Stand-in for BepInEx, written for this plug-in: ConfigDescription.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BepInEx.Configuration
{
    public class ConfigDescription
    {
    }
}
