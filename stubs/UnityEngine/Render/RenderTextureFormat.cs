// Stand-in for UnityEngine, written for this plug-in: RenderTextureFormat.
using System;
using UnityEngine.Rendering;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum RenderTextureFormat
    {
        ARGB32 = 0,
        ARGBHalf = 2,
    }
}
