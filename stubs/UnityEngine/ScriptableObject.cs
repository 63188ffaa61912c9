// Stand-in for UnityEngine, written for this plug-in: ScriptableObject.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class ScriptableObject : Object
    {
        public ScriptableObject()
        {
        }

        public static T CreateInstance<T>() where T : ScriptableObject
        {
            return (T)CreateInstance(typeof(T));
        }

        /// <summary>Creates the object and calls its Awake and OnEnable, as the engine does.</summary>
        public static ScriptableObject CreateInstance(Type type)
        {
            ScriptableObject so = (ScriptableObject)Activator.CreateInstance(type, true);
            EngineLoop.SendTo(so, EngineLoop.Msg.Awake);
            EngineLoop.SendTo(so, EngineLoop.Msg.OnEnable);
            return so;
        }
    }
}
