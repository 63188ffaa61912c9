// Stand-in for UnityEngine, written for this plug-in: CombineInstance.
using System;
using UnityEngine.Rendering;
using System.Collections.Generic;

namespace UnityEngine
{
    public struct CombineInstance
    {
    }
}
