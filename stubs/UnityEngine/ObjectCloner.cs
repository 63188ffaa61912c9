// Stand-in for UnityEngine, written for this plug-in: what Object.Instantiate does.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    /// <summary>
    /// Clones an object the way the engine's serializer does. A GameObject is cloned with its whole hierarchy and
    /// components. Script fields are copied when the engine would serialize them (public or [SerializeField], not
    /// [NonSerialized], of a serializable type: primitives, strings, enums, engine objects, engine structs,
    /// [Serializable] classes and structs, arrays and List&lt;T&gt; of those); the other fields keep what the
    /// constructor gave them. Classes of the engine itself copy all their fields but [NonSerialized] ones. References to objects inside the
    /// cloned hierarchy point at the clones; [Serializable] class values, arrays and lists are copied, not shared.
    /// </summary>
    internal static class ObjectCloner
    {
        private static readonly Dictionary<Type, FieldInfo[]> s_Fields = new Dictionary<Type, FieldInfo[]>();
        private static readonly Dictionary<Type, bool> s_Plain = new Dictionary<Type, bool>();
        private static readonly Assembly s_Engine = typeof(Object).Assembly;

        internal static Object Clone(Object original, Transform parent, bool worldPositionStays, Vector3? position, Quaternion? rotation)
        {
            if ((object)original == null || original.m_Destroyed) throw new ArgumentException("The Object you want to instantiate is null.");
            Dictionary<object, object> map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            GameObject srcGo = original as GameObject;
            if (srcGo == null && original is Component) srcGo = ((Component)original).m_GameObject;
            if (srcGo == null) return CloneAsset(original, map);

            List<KeyValuePair<Component, Component>> pairs = new List<KeyValuePair<Component, Component>>();
            List<GameObject> created = new List<GameObject>();
            GameObject root = CloneHierarchy(srcGo, map, pairs, created);
            root.m_Name = srcGo.m_Name + "(Clone)";
            foreach (KeyValuePair<Component, Component> p in pairs) CopyFields(p.Key, p.Value, map);

            Transform st = srcGo.m_Transform, t = root.m_Transform;
            if (position.HasValue)
            {
                if (parent != null) Attach(t, parent);
                t.rotation = rotation.Value;
                t.position = position.Value;
            }
            else if (parent != null)
            {
                if (worldPositionStays)
                {
                    Attach(t, parent);
                    t.rotation = st.rotation;
                    t.position = st.position;
                    Vector3 ws = st.lossyScale, ps = parent.lossyScale;
                    t.m_LocalScale = new Vector3(ps.x != 0f ? ws.x / ps.x : 0f, ps.y != 0f ? ws.y / ps.y : 0f, ps.z != 0f ? ws.z / ps.z : 0f);
                }
                else
                {
                    Attach(t, parent);
                    t.ParentChanged();
                }
            }
            else
            {
                t.m_LocalPosition = st.position;
                t.m_LocalRotation = st.rotation;
                t.m_LocalScale = st.lossyScale;
                t.LocalPositionChanged();
            }

            foreach (GameObject go in created)
            {
                if (!go.activeInHierarchy) continue;
                foreach (Component c in go.m_Components.ToArray())
                {
                    MonoBehaviour mb = c as MonoBehaviour;
                    if (mb != null && !mb.m_Destroyed && go.activeInHierarchy) EngineLoop.Wake(mb);
                }
            }
            object result;
            return map.TryGetValue(original, out result) ? (Object)result : root;
        }

        private static void Attach(Transform t, Transform parent)
        {
            t.m_Parent = parent;
            parent.m_Children.Add(t);
        }

        private static GameObject CloneHierarchy(GameObject src, Dictionary<object, object> map, List<KeyValuePair<Component, Component>> pairs, List<GameObject> created)
        {
            GameObject dst = new GameObject(true);
            dst.m_Name = src.m_Name;
            dst.m_ActiveSelf = src.m_ActiveSelf;
            dst.m_Layer = src.m_Layer;
            dst.m_Tag = src.m_Tag;
            dst.hideFlags = src.hideFlags;
            map[src] = dst;
            created.Add(dst);

            Transform st = src.m_Transform;
            Transform dt = st.GetType() == typeof(Transform) ? new Transform() : (Transform)Activator.CreateInstance(st.GetType(), true);
            dt.m_LocalPosition = st.m_LocalPosition;
            dt.m_LocalRotation = st.m_LocalRotation;
            dt.m_LocalScale = st.m_LocalScale;
            dst.SetTransform(dt);
            map[st] = dt;
            pairs.Add(new KeyValuePair<Component, Component>(st, dt));
            EngineLoop.RegisterGameObject(dst);

            foreach (Component c in src.m_Components)
            {
                if (c == st || c.m_Destroyed) continue;
                Component d = (Component)Activator.CreateInstance(c.GetType(), true);
                dst.AddClonedComponent(d);
                Behaviour b = c as Behaviour;
                if (b != null) ((Behaviour)d).m_Enabled = b.m_Enabled;
                d.hideFlags = c.hideFlags;
                map[c] = d;
                pairs.Add(new KeyValuePair<Component, Component>(c, d));
                MonoBehaviour mb = d as MonoBehaviour;
                if (mb != null)
                {
                    mb.useGUILayout = ((MonoBehaviour)c).useGUILayout;
                    EngineLoop.RegisterBehaviour(mb);
                }
            }

            foreach (Transform child in st.m_Children)
            {
                GameObject cc = CloneHierarchy(child.m_GameObject, map, pairs, created);
                Attach(cc.m_Transform, dt);
            }
            return dst;
        }

        private static Object CloneAsset(Object original, Dictionary<object, object> map)
        {
            Type type = original.GetType();
            Object copy = type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null
                ? (Object)Activator.CreateInstance(type, true)
                : (Object)RuntimeHelpers.GetUninitializedObject(type);
            map[original] = copy;
            CopyFields(original, copy, map);
            copy.InitClone();
            copy.m_Name = original.m_Name + "(Clone)";
            copy.hideFlags = original.hideFlags;
            if (copy is ScriptableObject)
            {
                EngineLoop.SendTo(copy, EngineLoop.Msg.Awake);
                EngineLoop.SendTo(copy, EngineLoop.Msg.OnEnable);
            }
            return copy;
        }

        /// <summary>Fields the clone receives, from the most derived type down to (not including) the engine's base classes.</summary>
        private static FieldInfo[] FieldsOf(Type type)
        {
            FieldInfo[] fields;
            if (s_Fields.TryGetValue(type, out fields)) return fields;
            List<FieldInfo> list = new List<FieldInfo>();
            for (Type t = type; t != null && !IsBase(t); t = t.BaseType)
            {
                bool engine = t.Assembly == s_Engine;
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsLiteral || f.IsDefined(typeof(NonSerializedAttribute), false)) continue;
                    if (engine || IsSerialized(f)) list.Add(f);
                }
            }
            fields = list.ToArray();
            s_Fields[type] = fields;
            return fields;
        }

        private static bool IsBase(Type t)
        {
            return t == typeof(object) || t == typeof(ValueType) || t == typeof(Object) || t == typeof(Component) || t == typeof(Behaviour)
                || t == typeof(MonoBehaviour) || t == typeof(Transform) || t == typeof(ScriptableObject) || t == typeof(GameObject);
        }

        private static bool IsSerialized(FieldInfo f)
        {
            if (f.IsInitOnly || f.IsDefined(typeof(NonSerializedAttribute), false)) return false;
            if (!f.IsPublic && !f.IsDefined(typeof(SerializeField), false)) return false;
            return IsSerializable(f.FieldType, true);
        }

        private static bool IsSerializable(Type t, bool allowCollection)
        {
            if (t.IsPrimitive || t.IsEnum || t == typeof(string)) return true;
            if (typeof(Object).IsAssignableFrom(t)) return true;
            if (t.IsArray) return allowCollection && t.GetArrayRank() == 1 && IsSerializable(t.GetElementType(), false);
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) return allowCollection && IsSerializable(t.GetGenericArguments()[0], false);
            if (t.Assembly == typeof(object).Assembly || typeof(Delegate).IsAssignableFrom(t) || t.IsAbstract || t.IsInterface || t.IsGenericTypeDefinition) return false;
            if (t.IsValueType && t.Assembly == s_Engine) return true;
            return t.IsSerializable;
        }

        /// <summary>A value copied as is: primitives, strings, enums and structs holding nothing but such.</summary>
        private static bool IsPlain(Type t)
        {
            if (t.IsPrimitive || t.IsEnum || t == typeof(string)) return true;
            if (!t.IsValueType) return false;
            bool plain;
            if (s_Plain.TryGetValue(t, out plain)) return plain;
            s_Plain[t] = true;
            plain = true;
            foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            {
                if (!IsPlain(f.FieldType))
                {
                    plain = false;
                    break;
                }
            }
            s_Plain[t] = plain;
            return plain;
        }

        private static void CopyFields(object src, object dst, Dictionary<object, object> map)
        {
            foreach (FieldInfo f in FieldsOf(src.GetType()))
            {
                f.SetValue(dst, CloneValue(f.GetValue(src), map));
            }
        }

        private static object CloneValue(object v, Dictionary<object, object> map)
        {
            // Null stays null here. Unity's serializer gives a field of a [Serializable] class
            // type, without [SerializeReference], a fresh default instance in the clone.
            if (v == null) return null;
            Object uo = v as Object;
            object mapped;
            if (uo != null) return map.TryGetValue(uo, out mapped) ? mapped : uo;
            Type t = v.GetType();
            if (IsPlain(t)) return v;
            if (t.IsValueType)
            {
                CopyFields(v, v, map);
                return v;
            }
            // A [Serializable] class value reached from two fields maps to one shared copy here.
            // Without [SerializeReference], Unity's serializer writes each field separately, so
            // its clone holds two distinct copies.
            if (map.TryGetValue(v, out mapped)) return mapped;
            Array arr = v as Array;
            if (arr != null)
            {
                if (arr.Rank != 1 || IsPlain(t.GetElementType())) return arr.Clone();
                Array copy = Array.CreateInstance(t.GetElementType(), arr.Length);
                map[v] = copy;
                for (int i = 0; i < arr.Length; i++) copy.SetValue(CloneValue(arr.GetValue(i), map), i);
                return copy;
            }
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                IList src = (IList)v;
                IList copy = (IList)Activator.CreateInstance(t, src.Count);
                map[v] = copy;
                foreach (object item in src) copy.Add(CloneValue(item, map));
                return copy;
            }
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(Dictionary<,>))
            {
                IDictionary src = (IDictionary)v;
                IDictionary copy = (IDictionary)Activator.CreateInstance(t);
                map[v] = copy;
                foreach (DictionaryEntry e in src) copy[e.Key] = CloneValue(e.Value, map);
                return copy;
            }
            if (t.Assembly == typeof(object).Assembly || typeof(Delegate).IsAssignableFrom(t) || !t.IsSerializable) return v;
            // The copy takes the value's runtime type, so a derived class keeps its extra fields.
            // Without [SerializeReference], Unity serializes such a field by its declared type and
            // drops the derived data.
            object obj = t.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null
                ? Activator.CreateInstance(t, true)
                : RuntimeHelpers.GetUninitializedObject(t);
            map[v] = obj;
            CopyFields(v, obj, map);
            return obj;
        }
    }
}
