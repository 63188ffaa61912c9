// Stand-in for UnityEngine, written for this plug-in: ProfilerCategory.
using System;
using System.Collections;
using System.Collections.Generic;

namespace Unity.Profiling
{
    public struct ProfilerCategory
    {
    }
}
