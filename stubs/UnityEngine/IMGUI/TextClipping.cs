// Stand-in for UnityEngine, written for this plug-in: TextClipping.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace UnityEngine
{
    public enum TextClipping
    {
        Overflow = 0,
        Clip = 1,
    }
}
