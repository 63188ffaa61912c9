// Stand-in for UnityEngine, written for this plug-in: LightmapSettings.
using System;
using UnityEngine.Rendering;
using System.Collections.Generic;

namespace UnityEngine
{
    public class LightmapSettings : Object
    {
        public static LightProbes lightProbes;
    }
}
