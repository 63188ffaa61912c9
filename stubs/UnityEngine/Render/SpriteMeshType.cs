// Stand-in for UnityEngine, written for this plug-in: SpriteMeshType.
using System;
using UnityEngine.Rendering;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum SpriteMeshType
    {
        FullRect = 0,
    }
}
