// Stand-in for BepInEx, written for this plug-in: BepInDependency.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BepInEx
{
    public class BepInDependency : Attribute
    {
    }
}
