// Stand-in for UnityEngine, written for this plug-in: TrailRenderer.
using System;
using UnityEngine.Rendering;
using System.Collections.Generic;

namespace UnityEngine
{
    public class TrailRenderer : Renderer
    {
        public Color startColor = new Color(1f, 1f, 1f, 1f);
        public Color endColor = new Color(1f, 1f, 1f, 1f);
    }
}
