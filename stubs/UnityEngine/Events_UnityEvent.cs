// Stand-in for UnityEngine, written for this plug-in: UnityEvent.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine.Events
{
    /// <summary>
    /// Persistent listeners (the ones an inspector would wire up: a target object and a method name, copied with
    /// the object on Instantiate) and runtime listeners; Invoke calls the persistent ones, then the runtime ones.
    /// AddPersistentListener stands in for the editor wiring, for the game's stand-in objects.
    /// </summary>
    [Serializable]
    public class UnityEvent
    {
        [Serializable]
        private class PersistentCall
        {
            public Object target;
            public string methodName;
        }

        [SerializeField] private List<PersistentCall> m_PersistentCalls = new List<PersistentCall>();
        [NonSerialized] private UnityAction m_Calls;

        public void AddListener(UnityAction call)
        {
            m_Calls += call;
        }

        public int GetPersistentEventCount()
        {
            return m_PersistentCalls.Count;
        }

        public string GetPersistentMethodName(int index)
        {
            return m_PersistentCalls[index].methodName;
        }

        public void Invoke()
        {
            foreach (PersistentCall pc in m_PersistentCalls.ToArray())
            {
                if (pc.target == null) continue;
                MethodInfo mi = pc.target.GetType().GetMethod(pc.methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
                if (mi != null) mi.Invoke(pc.target, null);
            }
            UnityAction calls = m_Calls;
            if (calls != null) calls();
        }
    }
}
