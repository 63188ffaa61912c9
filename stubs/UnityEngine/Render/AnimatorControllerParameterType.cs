// Stand-in for UnityEngine, written for this plug-in: AnimatorControllerParameterType.
using System;
using UnityEngine.Rendering;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum AnimatorControllerParameterType
    {
        Bool,
        Float,
        Int,
        Trigger,
    }
}
