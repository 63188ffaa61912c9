// Stand-in for UnityEngine, written for this plug-in: AnimatorTransitionInfo.
using System;
using UnityEngine.Rendering;
using System.Collections.Generic;

namespace UnityEngine
{
    public struct AnimatorTransitionInfo
    {
        /// <summary>How far the cross-fade has gone, 0 to 1.</summary>
        public float normalizedTime { get; internal set; }
    }
}
