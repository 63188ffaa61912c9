// Stand-in for UnityEngine, written for this plug-in: LightShadows.
using System;
using UnityEngine.Rendering;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum LightShadows
    {
        None = 0,
        Soft = 2,
    }
}
