// Stand-in for UnityEngine, written for this plug-in: TextAnchor.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace UnityEngine
{
    public enum TextAnchor
    {
        UpperLeft = 0,
        UpperCenter = 1,
        UpperRight = 2,
        MiddleLeft = 3,
        MiddleCenter = 4,
        MiddleRight = 5,
        LowerCenter = 7,
        LowerRight = 8,
    }
}
