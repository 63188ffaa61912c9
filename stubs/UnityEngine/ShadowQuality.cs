// Stand-in for UnityEngine, written for this plug-in: ShadowQuality.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum ShadowQuality
    {
        Disable = 0,
        HardOnly = 1,
        All = 2,
    }
}
