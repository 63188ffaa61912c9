// Stand-in for BepInEx, written for this plug-in: AcceptableValueBase.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BepInEx.Configuration
{
    public class AcceptableValueBase
    {
    }
}
