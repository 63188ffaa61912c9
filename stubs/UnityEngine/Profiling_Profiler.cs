// Stand-in for UnityEngine, written for this plug-in: Profiler.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;

namespace UnityEngine.Profiling
{
    /// <summary>Memory figures of this process: managed heap for the script memory, working set and reserved memory for the totals.</summary>
    public class Profiler
    {
        public static long GetMonoUsedSizeLong()
        {
            return GC.GetTotalMemory(false);
        }

        public static long GetTotalAllocatedMemoryLong()
        {
            return Environment.WorkingSet;
        }

        public static long GetTotalReservedMemoryLong()
        {
            using (Process p = Process.GetCurrentProcess()) return p.VirtualMemorySize64;
        }
    }
}
