// Stand-in for BepInEx, written for this plug-in: BepInIncompatibility.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BepInEx
{
    public class BepInIncompatibility : Attribute
    {
    }
}
