// Stand-in for UnityEngine, written for this plug-in: TextClipping.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace UnityEngine
{
    public enum TextClipping
    {
        Clip,
        Overflow,
    }
}
