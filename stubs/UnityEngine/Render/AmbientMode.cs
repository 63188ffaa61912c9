// Stand-in for UnityEngine, written for this plug-in: AmbientMode.
using System;
using UnityEngine.Rendering;
using System.Collections.Generic;

namespace UnityEngine.Rendering
{
    public enum AmbientMode
    {
        Flat = 3,
    }
}
