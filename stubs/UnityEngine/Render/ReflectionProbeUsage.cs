// Stand-in for UnityEngine, written for this plug-in: ReflectionProbeUsage.
using System;
using UnityEngine.Rendering;
using System.Collections.Generic;

namespace UnityEngine.Rendering
{
    public enum ReflectionProbeUsage
    {
        Off = 0,
        BlendProbes = 1,
    }
}
