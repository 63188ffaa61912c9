// Stand-in for UnityEngine, written for this plug-in: AnimationClip.
using System;
using UnityEngine.Rendering;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>A clip's length, looping and events; it holds no curves, so sampling moves nothing.</summary>
    public class AnimationClip : Motion
    {
        public float length;
        public bool isLooping;
        /// <summary>Average speed of the root motion; the clips here carry none unless given.</summary>
        public float apparentSpeed;
        public bool legacy;
        public bool hasGenericRootTransform;
        public bool hasMotionCurves;
        public bool hasRootCurves;
        public AnimationEvent[] events = new AnimationEvent[0];

        public void SampleAnimation(GameObject go, float time)
        {
        }
    }
}
