// Stand-in for UnityEngine, written for this plug-in: ParticleSystemAnimationType.
using System;
using UnityEngine.Rendering;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum ParticleSystemAnimationType
    {
    }
}
