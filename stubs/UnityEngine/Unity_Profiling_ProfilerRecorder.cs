// Stand-in for UnityEngine, written for this plug-in: ProfilerRecorder.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;

namespace Unity.Profiling
{
    /// <summary>
    /// Reads a counter by name. Memory counters read the process (managed heap, working set, reserved);
    /// render counters read 0, since this engine draws nothing.
    /// </summary>
    public struct ProfilerRecorder : IDisposable
    {
        private string m_Stat;
        private bool m_Valid;

        public static ProfilerRecorder StartNew(ProfilerCategory category, string statName, int capacity = 1, ProfilerRecorderOptions options = ProfilerRecorderOptions.Default)
        {
            ProfilerRecorder r = new ProfilerRecorder();
            r.m_Stat = statName ?? "";
            r.m_Valid = true;
            return r;
        }

        public bool Valid { get { return m_Valid; } }

        public long LastValue
        {
            get
            {
                if (!m_Valid) return 0;
                switch (m_Stat)
                {
                    case "GC Used Memory":
                    case "GC Reserved Memory":
                        return GC.GetTotalMemory(false);
                    case "Total Used Memory":
                    case "System Used Memory":
                        return Environment.WorkingSet;
                    case "Total Reserved Memory":
                        using (Process p = Process.GetCurrentProcess()) return p.VirtualMemorySize64;
                    default:
                        return 0;
                }
            }
        }

        public void Dispose()
        {
            m_Valid = false;
        }
    }
}
