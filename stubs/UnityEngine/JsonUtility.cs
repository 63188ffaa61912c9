// Stand-in for UnityEngine, written for this plug-in: JsonUtility.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;

namespace UnityEngine
{
    /// <summary>
    /// JSON of the fields the engine serializes: public or [SerializeField], not [NonSerialized] or static or
    /// readonly, of a serializable type (numbers, bool, string, enums as numbers, engine structs, [Serializable]
    /// classes and structs, arrays and List&lt;T&gt; of those; engine objects as {"instanceID":n}). Properties,
    /// dictionaries and other types are skipped. FromJson leaves fields missing from the text as they are.
    /// </summary>
    public static class JsonUtility
    {
        private static readonly Dictionary<Type, FieldInfo[]> s_Fields = new Dictionary<Type, FieldInfo[]>();

        public static string ToJson(object obj)
        {
            return ToJson(obj, false);
        }

        public static string ToJson(object obj, bool prettyPrint)
        {
            if (obj == null) return "";
            using (MemoryStream ms = new MemoryStream())
            {
                JsonWriterOptions o = new JsonWriterOptions();
                o.Indented = prettyPrint;
                o.IndentSize = 4;
                o.Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping;
                using (Utf8JsonWriter w = new Utf8JsonWriter(ms, o)) WriteObject(w, obj);
                return Encoding.UTF8.GetString(ms.ToArray());
            }
        }

        public static T FromJson<T>(string json)
        {
            return (T)FromJson(json, typeof(T));
        }

        public static object FromJson(string json, Type type)
        {
            if (string.IsNullOrEmpty(json)) return null;
            if (typeof(Object).IsAssignableFrom(type)) throw new ArgumentException("Cannot deserialize JSON to new instances of type '" + type.Name + ".'");
            object obj = New(type);
            FromJsonOverwrite(json, obj);
            return obj;
        }

        public static void FromJsonOverwrite(string json, object objectToOverwrite)
        {
            if (string.IsNullOrEmpty(json) || objectToOverwrite == null) return;
            JsonDocumentOptions o = new JsonDocumentOptions();
            o.AllowTrailingCommas = true;
            o.CommentHandling = JsonCommentHandling.Skip;
            using (JsonDocument doc = JsonDocument.Parse(json, o))
            {
                if (doc.RootElement.ValueKind != JsonValueKind.Object) throw new ArgumentException("JSON must represent an object type.");
                ReadInto(doc.RootElement, objectToOverwrite);
            }
        }

        private static object New(Type type)
        {
            if (type.IsValueType || type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null) return Activator.CreateInstance(type, true);
            return RuntimeHelpers.GetUninitializedObject(type);
        }

        private static FieldInfo[] Fields(Type type)
        {
            FieldInfo[] fields;
            if (s_Fields.TryGetValue(type, out fields)) return fields;
            List<Type> chain = new List<Type>();
            for (Type t = type; t != null && t != typeof(object) && t != typeof(ValueType) && t != typeof(Object) && t != typeof(Component)
                && t != typeof(Behaviour) && t != typeof(MonoBehaviour) && t != typeof(ScriptableObject); t = t.BaseType) chain.Insert(0, t);
            List<FieldInfo> list = new List<FieldInfo>();
            foreach (Type t in chain)
            {
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsInitOnly || f.IsLiteral || f.IsDefined(typeof(NonSerializedAttribute), false)) continue;
                    if (!f.IsPublic && !f.IsDefined(typeof(SerializeField), false)) continue;
                    if (!Serializable(f.FieldType, true)) continue;
                    list.Add(f);
                }
            }
            fields = list.ToArray();
            s_Fields[type] = fields;
            return fields;
        }

        private static bool Serializable(Type t, bool allowCollection)
        {
            if (t.IsPrimitive || t.IsEnum || t == typeof(string) || typeof(Object).IsAssignableFrom(t)) return true;
            if (t.IsArray) return allowCollection && t.GetArrayRank() == 1 && Serializable(t.GetElementType(), false);
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) return allowCollection && Serializable(t.GetGenericArguments()[0], false);
            if (t.Assembly == typeof(object).Assembly || typeof(Delegate).IsAssignableFrom(t) || t.IsAbstract || t.IsInterface || t.IsGenericTypeDefinition) return false;
            if (t.IsValueType && t.Assembly == typeof(Object).Assembly) return true;
            return t.IsSerializable;
        }

        // ---- writing ----

        private static void WriteObject(Utf8JsonWriter w, object obj)
        {
            w.WriteStartObject();
            foreach (FieldInfo f in Fields(obj.GetType()))
            {
                w.WritePropertyName(f.Name);
                WriteValue(w, f.GetValue(obj), f.FieldType);
            }
            w.WriteEndObject();
        }

        private static void WriteValue(Utf8JsonWriter w, object v, Type t)
        {
            if (t == typeof(string))
            {
                w.WriteStringValue((string)v ?? "");
                return;
            }
            if (t == typeof(bool))
            {
                w.WriteBooleanValue((bool)v);
                return;
            }
            if (t == typeof(float) || t == typeof(double))
            {
                double d = Convert.ToDouble(v, CultureInfo.InvariantCulture);
                string s = t == typeof(float) ? ((float)v).ToString("R", CultureInfo.InvariantCulture) : d.ToString("R", CultureInfo.InvariantCulture);
                if (double.IsNaN(d) || double.IsInfinity(d)) s = "0.0";
                else if (s.IndexOfAny(new[] { '.', 'E', 'e' }) < 0) s += ".0";
                w.WriteRawValue(s, true);
                return;
            }
            if (t.IsEnum)
            {
                w.WriteNumberValue(Convert.ToInt64(v, CultureInfo.InvariantCulture));
                return;
            }
            if (t == typeof(char))
            {
                w.WriteNumberValue((int)(char)v);
                return;
            }
            if (t.IsPrimitive)
            {
                if (t == typeof(ulong)) w.WriteNumberValue((ulong)v);
                else w.WriteNumberValue(Convert.ToInt64(v, CultureInfo.InvariantCulture));
                return;
            }
            if (typeof(Object).IsAssignableFrom(t))
            {
                Object o = v as Object;
                w.WriteStartObject();
                w.WriteNumber("instanceID", o != null ? o.GetInstanceID() : 0);
                w.WriteEndObject();
                return;
            }
            if (t.IsArray || (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)))
            {
                Type et = t.IsArray ? t.GetElementType() : t.GetGenericArguments()[0];
                w.WriteStartArray();
                if (v != null)
                {
                    foreach (object item in (IEnumerable)v) WriteValue(w, item, et);
                }
                w.WriteEndArray();
                return;
            }
            // This stub follows nested class and struct fields to any depth, and a null field is
            // written as a fresh default instance; Unity's serializer stops at a fixed nesting
            // depth of 10 and warns.
            WriteObject(w, v ?? New(t));
        }

        // ---- reading ----

        private static void ReadInto(JsonElement e, object obj)
        {
            foreach (FieldInfo f in Fields(obj.GetType()))
            {
                JsonElement value;
                if (!e.TryGetProperty(f.Name, out value)) continue;
                object current = f.GetValue(obj);
                object read;
                if (TryRead(value, f.FieldType, current, out read)) f.SetValue(obj, read);
            }
        }

        private static bool TryRead(JsonElement e, Type t, object current, out object result)
        {
            result = null;
            try
            {
                if (t == typeof(string))
                {
                    if (e.ValueKind != JsonValueKind.String) return false;
                    result = e.GetString();
                    return true;
                }
                if (t == typeof(bool))
                {
                    if (e.ValueKind == JsonValueKind.True || e.ValueKind == JsonValueKind.False) result = e.GetBoolean();
                    else if (e.ValueKind == JsonValueKind.Number) result = e.GetDouble() != 0;
                    else return false;
                    return true;
                }
                if (t.IsEnum)
                {
                    if (e.ValueKind == JsonValueKind.Number) result = Enum.ToObject(t, e.GetInt64());
                    else if (e.ValueKind == JsonValueKind.String) result = Enum.Parse(t, e.GetString(), true);
                    else return false;
                    return true;
                }
                if (t.IsPrimitive)
                {
                    if (e.ValueKind != JsonValueKind.Number) return false;
                    if (t == typeof(float)) result = (float)e.GetDouble();
                    else if (t == typeof(double)) result = e.GetDouble();
                    else if (t == typeof(ulong)) result = e.GetUInt64();
                    else result = Convert.ChangeType(e.GetDecimal(), t, CultureInfo.InvariantCulture);
                    return true;
                }
                if (typeof(Object).IsAssignableFrom(t)) return false;
                if (t.IsArray || (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)))
                {
                    if (e.ValueKind != JsonValueKind.Array) return false;
                    Type et = t.IsArray ? t.GetElementType() : t.GetGenericArguments()[0];
                    IList items = (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(et));
                    foreach (JsonElement item in e.EnumerateArray())
                    {
                        object r;
                        items.Add(TryRead(item, et, null, out r) ? r : (et.IsValueType ? Activator.CreateInstance(et) : null));
                    }
                    if (t.IsArray)
                    {
                        Array arr = Array.CreateInstance(et, items.Count);
                        items.CopyTo(arr, 0);
                        result = arr;
                    }
                    else result = items;
                    return true;
                }
                if (e.ValueKind != JsonValueKind.Object) return false;
                object target = current ?? New(t);
                ReadInto(e, target);
                result = target;
                return true;
            }
            catch (Exception ex) when (ex is FormatException || ex is InvalidOperationException || ex is OverflowException || ex is ArgumentException)
            {
                return false;
            }
        }
    }
}
