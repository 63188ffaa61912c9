// Stand-in for UnityEngine, written for this plug-in: VertexAttribute.
using System;
using UnityEngine.Rendering;
using System.Collections.Generic;

namespace UnityEngine.Rendering
{
    public enum VertexAttribute
    {
        Color,
        Normal,
        Position,
        Tangent,
        TexCoord0,
        TexCoord1,
        TexCoord2,
        TexCoord3,
    }
}
