// Stand-in for UnityEngine, written for this plug-in: Collider.
using System;
using UnityEngine.Rendering;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Collider : Component
    {
    }
}
