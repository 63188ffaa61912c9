// Stand-in for UnityEngine, written for this plug-in: MeshRenderer.
using System;
using UnityEngine.Rendering;
using System.Collections.Generic;

namespace UnityEngine
{
    public class MeshRenderer : Renderer
    {
    }
}
