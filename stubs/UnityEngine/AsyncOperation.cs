// Stand-in for UnityEngine, written for this plug-in: AsyncOperation.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>Work that finishes later; a coroutine that yields it waits until isDone. The engine loop polls it each frame.</summary>
    public class AsyncOperation : YieldInstruction
    {
        private bool m_Done;
        private Action<AsyncOperation> m_Completed;

        internal AsyncOperation()
        {
            EngineLoop.AddPending(this);
        }

        public bool isDone
        {
            get
            {
                if (!m_Done) Poll();
                return m_Done;
            }
        }

        /// <summary>Checks whether the work behind the operation has finished; calls Complete when it has.</summary>
        internal virtual void Poll()
        {
        }

        /// <summary>Marks the operation done and raises completed once (on the frame loop's thread).</summary>
        internal void Complete()
        {
            if (m_Done) return;
            m_Done = true;
            Action<AsyncOperation> c = m_Completed;
            m_Completed = null;
            if (c != null) c(this);
        }
    }
}
