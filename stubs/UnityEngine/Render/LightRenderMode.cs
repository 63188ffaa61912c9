// Stand-in for UnityEngine, written for this plug-in: LightRenderMode.
using System;
using UnityEngine.Rendering;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum LightRenderMode
    {
    }
}
