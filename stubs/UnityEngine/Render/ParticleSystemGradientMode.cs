// Stand-in for UnityEngine, written for this plug-in: ParticleSystemGradientMode.
using System;
using UnityEngine.Rendering;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum ParticleSystemGradientMode
    {
        Gradient = 1,
        TwoColors = 2,
    }
}
