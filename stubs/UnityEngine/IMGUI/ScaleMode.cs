// Stand-in for UnityEngine, written for this plug-in: ScaleMode.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace UnityEngine
{
    public enum ScaleMode
    {
        StretchToFill = 0,
        ScaleToFit = 2,
    }
}
