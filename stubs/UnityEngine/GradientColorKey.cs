// Stand-in for UnityEngine, written for this plug-in: GradientColorKey.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    [Serializable]
    public struct GradientColorKey
    {
        public float time;

        public GradientColorKey(Color col, float time)
        {
            this.time = time;
        }
    }
}
