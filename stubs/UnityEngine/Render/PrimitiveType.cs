// Stand-in for UnityEngine, written for this plug-in: PrimitiveType.
using System;
using UnityEngine.Rendering;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum PrimitiveType
    {
        Capsule,
        Cube,
        Cylinder,
        Quad,
        Sphere,
    }
}
