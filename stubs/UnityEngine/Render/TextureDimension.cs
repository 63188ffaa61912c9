// Stand-in for UnityEngine, written for this plug-in: TextureDimension.
using System;
using UnityEngine.Rendering;
using System.Collections.Generic;

namespace UnityEngine.Rendering
{
    public enum TextureDimension
    {
        Cube = 4,
    }
}
