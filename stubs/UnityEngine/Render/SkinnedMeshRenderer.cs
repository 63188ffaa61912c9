// Stand-in for UnityEngine, written for this plug-in: SkinnedMeshRenderer.
using System;
using UnityEngine.Rendering;
using System.Collections.Generic;

namespace UnityEngine
{
    public class SkinnedMeshRenderer : Renderer
    {
    }
}
