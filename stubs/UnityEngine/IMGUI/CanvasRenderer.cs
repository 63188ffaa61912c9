// Stand-in for UnityEngine, written for this plug-in: CanvasRenderer.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace UnityEngine
{
    public class CanvasRenderer : Component
    {
    }
}
