// Stand-in for UnityEngine, written for this plug-in: VertexAttributeDescriptor.
using System;
using UnityEngine.Rendering;
using System.Collections.Generic;

namespace UnityEngine.Rendering
{
    public struct VertexAttributeDescriptor
    {
    }
}
