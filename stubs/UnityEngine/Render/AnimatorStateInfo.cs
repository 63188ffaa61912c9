// Stand-in for UnityEngine, written for this plug-in: AnimatorStateInfo.
using System;
using UnityEngine.Rendering;
using System.Collections.Generic;

namespace UnityEngine
{
    public struct AnimatorStateInfo
    {
    }
}
