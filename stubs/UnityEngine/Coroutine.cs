// Stand-in for UnityEngine, written for this plug-in: Coroutine.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>A running coroutine: a stack of iterators (nested ones on top) and what it waits for.</summary>
    public sealed class Coroutine : YieldInstruction
    {
        internal enum Wait
        {
            NextFrame,
            Seconds,
            EndOfFrame,
            FixedUpdate,
            Coroutine,
            Async,
        }

        internal MonoBehaviour m_Owner;
        internal IEnumerator m_Routine;
        internal string m_MethodName;
        internal readonly Stack<IEnumerator> m_Stack = new Stack<IEnumerator>();
        internal Wait m_Wait;
        internal float m_Until;
        internal Coroutine m_WaitCoroutine;
        internal AsyncOperation m_WaitAsync;
        internal int m_LastStepFrame;
        internal bool m_Done;

        internal Coroutine()
        {
        }
    }
}
