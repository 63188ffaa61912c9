// Stand-in for UnityEngine, written for this plug-in: AnimatorClipInfo.
using System;
using UnityEngine.Rendering;
using System.Collections.Generic;

namespace UnityEngine
{
    public struct AnimatorClipInfo
    {
        public AnimationClip clip { get; internal set; }
        public float weight { get; internal set; }
    }
}
