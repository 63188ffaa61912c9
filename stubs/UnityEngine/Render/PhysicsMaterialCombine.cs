// Stand-in for UnityEngine, written for this plug-in: PhysicsMaterialCombine.
using System;
using UnityEngine.Rendering;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum PhysicsMaterialCombine
    {
        Minimum = 2,
    }
}
