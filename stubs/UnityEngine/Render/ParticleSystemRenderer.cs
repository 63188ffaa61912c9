// Stand-in for UnityEngine, written for this plug-in: ParticleSystemRenderer.
using System;
using UnityEngine.Rendering;
using System.Collections.Generic;

namespace UnityEngine
{
    public class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode;
        public float lengthScale = 2f;
        public float velocityScale;
    }
}
