// Stand-in for UnityEngine, written for this plug-in: SkinQuality.
using System;
using UnityEngine.Rendering;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum SkinQuality
    {
    }
}
