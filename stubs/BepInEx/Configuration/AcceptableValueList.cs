// Stand-in for BepInEx, written for this plug-in: AcceptableValueList.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BepInEx.Configuration
{
    public class AcceptableValueList<T> : AcceptableValueBase where T : IEquatable<T>
    {
    }
}
