// Stand-in for UnityEngine, written for this plug-in: GradientAlphaKey.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    [Serializable]
    public struct GradientAlphaKey
    {
        public float time;

        public GradientAlphaKey(float alpha, float time)
        {
            this.time = time;
        }
    }
}
