// Stand-in for BepInEx, written for this plug-in: BepInPlugin.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BepInEx
{
    public class BepInPlugin : Attribute
    {
    }
}
