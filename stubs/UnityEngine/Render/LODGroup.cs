// Stand-in for UnityEngine, written for this plug-in: LODGroup.
using System;
using UnityEngine.Rendering;
using System.Collections.Generic;

namespace UnityEngine
{
    public class LODGroup : Component
    {
    }
}
