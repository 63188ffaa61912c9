// Stand-in for UnityEngine, written for this plug-in: LineTextureMode.
using System;
using UnityEngine.Rendering;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum LineTextureMode
    {
        Stretch = 0,
    }
}
