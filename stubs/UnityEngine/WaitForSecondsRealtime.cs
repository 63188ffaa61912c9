// Stand-in for UnityEngine, written for this plug-in: WaitForSecondsRealtime.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>Waits on Time.realtimeSinceStartup (unscaled), counted from its first check.</summary>
    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        private float m_WaitUntilTime = -1f;

        public WaitForSecondsRealtime(float time)
        {
            waitTime = time;
        }

        public float waitTime { get; set; }

        public override bool keepWaiting
        {
            get
            {
                if (m_WaitUntilTime < 0f) m_WaitUntilTime = Time.realtimeSinceStartup + waitTime;
                // Time.realtimeSinceStartup here is not a wall clock: it grows only by the frame
                // steps given to EngineLoop.RunFrame, or by 1/captureFramerate per frame when that
                // is set. The wait therefore ends after enough simulated frames, unlike Unity,
                // where it follows real elapsed time.
                bool wait = Time.realtimeSinceStartup < m_WaitUntilTime;
                if (!wait) Reset();
                return wait;
            }
        }

        public override void Reset()
        {
            m_WaitUntilTime = -1f;
        }
    }
}
