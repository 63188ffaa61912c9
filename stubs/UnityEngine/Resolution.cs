// Stand-in for UnityEngine, written for this plug-in: Resolution.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public struct Resolution
    {
    }
}
