// Stand-in for UnityEngine, written for this plug-in: Renderer.
using System;
using UnityEngine.Rendering;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Renderer : Component
    {
    }
}
