// Stand-in for BepInEx, written for this plug-in: Chainloader.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BepInEx.Bootstrap
{
    public class Chainloader
    {
    }
}
