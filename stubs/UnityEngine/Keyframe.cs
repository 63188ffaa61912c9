// Stand-in for UnityEngine, written for this plug-in: Keyframe.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    [Serializable]
    public struct Keyframe
    {
        public Keyframe(float time, float value)
        {
        }

        public Keyframe(float time, float value, float inTangent, float outTangent)
        {
        }
    }
}
