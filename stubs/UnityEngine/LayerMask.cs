// Stand-in for UnityEngine, written for this plug-in: LayerMask.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public struct LayerMask
    {
    }
}
