// Stand-in for UnityEngine, written for this plug-in: JointProjectionMode.
using System;
using UnityEngine.Rendering;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum JointProjectionMode
    {
        PositionAndRotation = 1,
    }
}
