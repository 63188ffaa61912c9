// Stand-in for UnityEngine, written for this plug-in: GraphicsFormat.
using System;
using UnityEngine.Rendering;
using System.Collections.Generic;

namespace UnityEngine.Experimental.Rendering
{
    public enum GraphicsFormat
    {
        None = 0,
        R8G8B8_SRGB = 3,
        R8G8B8A8_SRGB = 4,
        R8G8B8_UNorm = 7,
        R8G8B8A8_UNorm = 8,
        R16G16B16A16_SFloat = 48,
    }
}
