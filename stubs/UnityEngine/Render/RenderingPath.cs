// Stand-in for UnityEngine, written for this plug-in: RenderingPath.
using System;
using UnityEngine.Rendering;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum RenderingPath
    {
        UsePlayerSettings = -1,
        Forward = 1,
    }
}
