// Stand-in for BepInEx, written for this plug-in: Paths.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BepInEx
{
    public class Paths
    {
    }
}
