// Stand-in for UnityEngine, written for this plug-in: GraphicsDeviceType.
using System;
using UnityEngine.Rendering;
using System.Collections.Generic;

namespace UnityEngine.Rendering
{
    public enum GraphicsDeviceType
    {
        Null = 4,
    }
}
