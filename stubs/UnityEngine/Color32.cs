// Stand-in for UnityEngine, written for this plug-in: Color32.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public struct Color32
    {
    }
}
