// Stand-in for UnityEngine, written for this plug-in: TextureFormat.
using System;
using UnityEngine.Rendering;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum TextureFormat
    {
        ARGB32,
        RGB24,
        RGBA32,
        RGBAHalf,
    }
}
