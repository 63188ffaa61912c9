// Stand-in for UnityEngine, written for this plug-in: MaterialGlobalIlluminationFlags.
using System;
using UnityEngine.Rendering;
using System.Collections.Generic;

namespace UnityEngine
{
    [Flags]
    public enum MaterialGlobalIlluminationFlags
    {
        None = 0,
        RealtimeEmissive = 1,
    }
}
