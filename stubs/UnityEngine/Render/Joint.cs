// Stand-in for UnityEngine, written for this plug-in: Joint.
using System;
using UnityEngine.Rendering;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Joint : Component
    {
    }
}
