// Stand-in for UnityEngine, written for this plug-in: ProfilerRecorderOptions.
using System;
using System.Collections;
using System.Collections.Generic;

namespace Unity.Profiling
{
    public enum ProfilerRecorderOptions
    {
        SumAllSamplesInFrame,
        WrapAroundWhenCapacityExceeded,
    }
}
