// Stand-in for UnityEngine, written for this plug-in: LineAlignment.
using System;
using UnityEngine.Rendering;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum LineAlignment
    {
        View = 0,
    }
}
