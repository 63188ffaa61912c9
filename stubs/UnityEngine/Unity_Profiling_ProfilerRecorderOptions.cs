// Stand-in for UnityEngine, written for this plug-in: ProfilerRecorderOptions.
using System;
using System.Collections;
using System.Collections.Generic;

namespace Unity.Profiling
{
    [Flags]
    public enum ProfilerRecorderOptions
    {
        None = 0,
        StartImmediately = 1,
        KeepAliveDuringDomainReload = 2,
        CollectOnlyOnCurrentThread = 4,
        WrapAroundWhenCapacityExceeded = 8,
        SumAllSamplesInFrame = 16,
        Default = WrapAroundWhenCapacityExceeded | SumAllSamplesInFrame | StartImmediately,
    }
}
