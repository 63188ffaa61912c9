// Stand-in for UnityEngine, written for this plug-in: ReflectionProbeMode.
using System;
using UnityEngine.Rendering;
using System.Collections.Generic;

namespace UnityEngine.Rendering
{
    public enum ReflectionProbeMode
    {
        Custom = 2,
    }
}
