// Stand-in for UnityEngine, written for this plug-in: ParticleSystemRenderMode.
using System;
using UnityEngine.Rendering;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum ParticleSystemRenderMode
    {
        Billboard = 0,
        Stretch = 1,
    }
}
