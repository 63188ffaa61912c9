// Stand-in for UnityEngine, written for this plug-in: TextAnchor.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace UnityEngine
{
    public enum TextAnchor
    {
        LowerCenter,
        LowerRight,
        MiddleCenter,
        MiddleLeft,
        MiddleRight,
        UpperCenter,
        UpperLeft,
        UpperRight,
    }
}
