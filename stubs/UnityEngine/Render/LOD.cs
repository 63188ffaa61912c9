// Stand-in for UnityEngine, written for this plug-in: LOD.
using System;
using UnityEngine.Rendering;
using System.Collections.Generic;

namespace UnityEngine
{
    public struct LOD
    {
        public float screenRelativeTransitionHeight { get; set; }
        public float fadeTransitionWidth { get; set; }
        public Renderer[] renderers { get; set; }
    }
}
