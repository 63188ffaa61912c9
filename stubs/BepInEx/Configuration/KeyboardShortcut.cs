// Stand-in for BepInEx, written for this plug-in: KeyboardShortcut.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BepInEx.Configuration
{
    public struct KeyboardShortcut
    {
    }
}
