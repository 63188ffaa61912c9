// Stand-in for UnityEngine, written for this plug-in: GraphicsBuffer.
using System;
using UnityEngine.Rendering;
using System.Collections.Generic;

namespace UnityEngine
{
    public class GraphicsBuffer : Object
    {
    }
}
