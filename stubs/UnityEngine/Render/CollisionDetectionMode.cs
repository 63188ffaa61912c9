// Stand-in for UnityEngine, written for this plug-in: CollisionDetectionMode.
using System;
using UnityEngine.Rendering;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum CollisionDetectionMode
    {
        ContinuousSpeculative = 3,
    }
}
