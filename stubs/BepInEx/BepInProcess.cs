// Stand-in for BepInEx, written for this plug-in: BepInProcess.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BepInEx
{
    public class BepInProcess : Attribute
    {
    }
}
