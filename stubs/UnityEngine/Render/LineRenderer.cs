// Stand-in for UnityEngine, written for this plug-in: LineRenderer.
using System;
using UnityEngine.Rendering;
using System.Collections.Generic;

namespace UnityEngine
{
    public class LineRenderer : Renderer
    {
    }
}
