// Stand-in for UnityEngine, written for this plug-in: LightProbes.
using System;
using UnityEngine.Rendering;
using System.Collections.Generic;

namespace UnityEngine
{
    public class LightProbes : Object
    {
        public int count;
    }
}
