// Stand-in for UnityEngine, written for this plug-in: ParticleSystemShapeType.
using System;
using UnityEngine.Rendering;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum ParticleSystemShapeType
    {
        Box,
        Circle,
        Cone,
        Hemisphere,
        Sphere,
    }
}
