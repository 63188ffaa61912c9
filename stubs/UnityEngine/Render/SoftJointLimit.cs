// Stand-in for UnityEngine, written for this plug-in: SoftJointLimit.
using System;
using UnityEngine.Rendering;
using System.Collections.Generic;

namespace UnityEngine
{
    public struct SoftJointLimit
    {
        public float limit { get; set; }
    }
}
