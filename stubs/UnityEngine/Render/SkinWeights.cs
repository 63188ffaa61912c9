// Stand-in for UnityEngine, written for this plug-in: SkinWeights.
using System;
using UnityEngine.Rendering;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum SkinWeights
    {
        FourBones = 4,
    }
}
