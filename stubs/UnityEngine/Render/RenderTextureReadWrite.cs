// Stand-in for UnityEngine, written for this plug-in: RenderTextureReadWrite.
using System;
using UnityEngine.Rendering;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum RenderTextureReadWrite
    {
        Linear,
        sRGB,
    }
}
