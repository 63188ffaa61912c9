// Stand-in for UnityEngine, written for this plug-in: Cloth.
using System;
using UnityEngine.Rendering;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Cloth : Component
    {
    }
}
