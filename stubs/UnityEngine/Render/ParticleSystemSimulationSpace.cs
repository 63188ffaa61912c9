// Stand-in for UnityEngine, written for this plug-in: ParticleSystemSimulationSpace.
using System;
using UnityEngine.Rendering;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum ParticleSystemSimulationSpace
    {
        Local = 0,
        World = 1,
    }
}
