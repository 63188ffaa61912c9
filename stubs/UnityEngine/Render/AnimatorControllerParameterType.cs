// Stand-in for UnityEngine, written for this plug-in: AnimatorControllerParameterType.
using System;
using UnityEngine.Rendering;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum AnimatorControllerParameterType
    {
        Float = 1,
        Int = 3,
        Bool = 4,
        Trigger = 9,
    }
}
