// Stand-in for UnityEngine, written for this plug-in: Profiler.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine.Profiling
{
    public class Profiler
    {
    }
}
