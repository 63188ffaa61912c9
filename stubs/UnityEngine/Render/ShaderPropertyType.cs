// Stand-in for UnityEngine, written for this plug-in: ShaderPropertyType.
using System;
using UnityEngine.Rendering;
using System.Collections.Generic;

namespace UnityEngine.Rendering
{
    public enum ShaderPropertyType
    {
        Color,
        Float,
        Range,
        Texture,
        Vector,
    }
}
