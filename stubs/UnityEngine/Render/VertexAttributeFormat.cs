// Stand-in for UnityEngine, written for this plug-in: VertexAttributeFormat.
using System;
using UnityEngine.Rendering;
using System.Collections.Generic;

namespace UnityEngine.Rendering
{
    public enum VertexAttributeFormat
    {
        Float32 = 0,
        Float16 = 1,
        UNorm8 = 2,
        SNorm8 = 3,
        UNorm16 = 4,
        SNorm16 = 5,
        /// <summary>
        /// Unity also defines UInt8 = 6 and SInt8 = 7; this stub lacks them.
        /// </summary>
        UInt16 = 8,
        SInt16 = 9,
        UInt32 = 10,
        SInt32 = 11,
    }
}
