// Stand-in for UnityEngine, written for this plug-in: VertexAttributeFormat.
using System;
using UnityEngine.Rendering;
using System.Collections.Generic;

namespace UnityEngine.Rendering
{
    public enum VertexAttributeFormat
    {
        Float16,
        Float32,
        SInt16,
        SInt32,
        SNorm16,
        SNorm8,
        UInt16,
        UInt32,
        UNorm16,
        UNorm8,
    }
}
