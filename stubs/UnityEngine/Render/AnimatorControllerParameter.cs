// Stand-in for UnityEngine, written for this plug-in: AnimatorControllerParameter.
using System;
using UnityEngine.Rendering;
using System.Collections.Generic;

namespace UnityEngine
{
    public struct AnimatorControllerParameter
    {
    }
}
