// Stand-in for BepInEx, written for this plug-in: AcceptableValueRange.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BepInEx.Configuration
{
    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
    }
}
