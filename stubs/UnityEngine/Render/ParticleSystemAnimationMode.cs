// Stand-in for UnityEngine, written for this plug-in: ParticleSystemAnimationMode.
using System;
using UnityEngine.Rendering;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum ParticleSystemAnimationMode
    {
        Grid = 0,
    }
}
