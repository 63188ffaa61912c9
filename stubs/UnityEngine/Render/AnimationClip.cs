// Stand-in for UnityEngine, written for this plug-in: AnimationClip.
using System;
using UnityEngine.Rendering;
using System.Collections.Generic;

namespace UnityEngine
{
    public class AnimationClip : Motion
    {
    }
}
