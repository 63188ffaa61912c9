// Stand-in for UnityEngine, written for this plug-in: PhysicsMaterial.
using System;
using UnityEngine.Rendering;
using System.Collections.Generic;

namespace UnityEngine
{
    public class PhysicsMaterial : Object
    {
    }
}
