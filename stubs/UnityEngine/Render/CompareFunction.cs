// Stand-in for UnityEngine, written for this plug-in: CompareFunction.
using System;
using UnityEngine.Rendering;
using System.Collections.Generic;

namespace UnityEngine.Rendering
{
    public enum CompareFunction
    {
        Always = 8,
    }
}
