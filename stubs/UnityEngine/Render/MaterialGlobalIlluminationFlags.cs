// Stand-in for UnityEngine, written for this plug-in: MaterialGlobalIlluminationFlags.
using System;
using UnityEngine.Rendering;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum MaterialGlobalIlluminationFlags
    {
        None,
        RealtimeEmissive,
    }
}
