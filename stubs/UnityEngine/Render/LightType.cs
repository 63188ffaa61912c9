// Stand-in for UnityEngine, written for this plug-in: LightType.
using System;
using UnityEngine.Rendering;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum LightType
    {
        Directional = 1,
        Point = 2,
    }
}
