// Stand-in for BepInEx, written for this plug-in: SettingChangedEventArgs.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BepInEx.Configuration
{
    public class SettingChangedEventArgs
    {
    }
}
