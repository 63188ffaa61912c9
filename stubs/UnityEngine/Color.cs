// Stand-in for UnityEngine, written for this plug-in: Color.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public struct Color
    {
    }
}
