// Stand-in for UnityEngine, written for this plug-in: Resources.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    /// <summary>
    /// FindObjectsOfTypeAll lists every live object, active or not, scene objects and others. The game ships no
    /// Resources folder here, so Load finds nothing; a built-in resource is made once per type and path.
    /// </summary>
    public class Resources
    {
        private static readonly Dictionary<string, Object> s_Builtin = new Dictionary<string, Object>();

        public static T[] FindObjectsOfTypeAll<T>() where T : Object
        {
            return EngineLoop.FindAll<T>(true);
        }

        public static Object[] FindObjectsOfTypeAll(Type type)
        {
            return EngineLoop.FindAll(type, true);
        }

        public static T GetBuiltinResource<T>(string path) where T : Object
        {
            return (T)GetBuiltinResource(typeof(T), path);
        }

        public static Object GetBuiltinResource(Type type, string path)
        {
            string key = type.FullName + "|" + path;
            Object o;
            if (s_Builtin.TryGetValue(key, out o) && o != null) return o;
            if (type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null)
            {
                o = (Object)Activator.CreateInstance(type, true);
            }
            else
            {
                o = (Object)RuntimeHelpers.GetUninitializedObject(type);
                o.InitClone();
            }
            o.name = Path.GetFileNameWithoutExtension(path);
            s_Builtin[key] = o;
            return o;
        }

    }
}
