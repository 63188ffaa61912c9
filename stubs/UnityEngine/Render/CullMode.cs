// Stand-in for UnityEngine, written for this plug-in: CullMode.
using System;
using UnityEngine.Rendering;
using System.Collections.Generic;

namespace UnityEngine.Rendering
{
    public enum CullMode
    {
        Off = 0,
    }
}
