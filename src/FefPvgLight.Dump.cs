/*
 * Turns any value into JSON-style text by recursion. Simple values, text, enums, colours and
 * vectors are written in place. Collections become arrays, and other objects become maps of their
 * readable public instance fields and properties. Each nesting level lowers depth by one, and at
 * zero an object is written as its quoted type name, or its name for a Unity object; this bounds
 * the output and stops reference cycles.
 */
using System;
using System.Collections;
using System.Globalization;
using System.Reflection;
using System.Text;
using UnityEngine;

namespace FairyRace
{
    public static partial class FefPvgLight
    {
        /// <summary>
        /// Any value as JSON: numbers, flags, text, colours and vectors as themselves, lists as
        /// arrays, anything else as an object of its public fields and properties, `depth` levels
        /// down (deeper objects are given by type name only).
        /// </summary>
        static string Dump(object o, int depth)
        {
            if (o == null) return "null";
            switch (o)
            {
                case bool b: return b ? "true" : "false";
                case float f: return N(f);
                case double d: return N((float)d);
                // Integer types print in invariant culture, independent of the machine's locale.
                case int or long or short or byte or uint or ulong: return Convert.ToString(o, CultureInfo.InvariantCulture);
                case string s: return Q(s);
                case Enum e: return Q(e.ToString());
                case Color c: return C(c);
                case Vector2 v2: return "[" + N(v2.x) + "," + N(v2.y) + "]";
                case Vector3 v3: return "[" + N(v3.x) + "," + N(v3.y) + "," + N(v3.z) + "]";
                case Vector4 v4: return "[" + N(v4.x) + "," + N(v4.y) + "," + N(v4.z) + "," + N(v4.w) + "]";
                // At zero depth a Unity object gives its own name rather than its type name, while
                // the simple cases above still print in full.
                case UnityEngine.Object uo when depth <= 0: return Q(uo.name);
            }
            if (depth <= 0) return Q(o.GetType().Name);
            var sb = new StringBuilder();
            // Checked before the member walk, so a collection is written as its items and not as
            // its own properties.
            if (o is IEnumerable list)
            {
                sb.Append("[");
                bool first = true;
                foreach (object x in list)
                {
                    if (!first) sb.Append(",");
                    first = false;
                    sb.Append(Dump(x, depth - 1));
                }
                return sb.Append("]").ToString();
            }
            sb.Append("{");
            // Shared by the field and property loops to place commas only between entries.
            bool any = false;
            Type t = o.GetType();
            foreach (FieldInfo fi in t.GetFields(BindingFlags.Public | BindingFlags.Instance))
            {
                object v;
                // A field or getter that throws is skipped entirely, leaving no key and no stray
                // comma.
                try { v = fi.GetValue(o); } catch { continue; }
                if (any) sb.Append(",");
                any = true;
                sb.Append(Q(fi.Name)).Append(":").Append(Dump(v, depth - 1));
            }
            foreach (PropertyInfo pi in t.GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                // Indexers and write-only properties are skipped, since neither has a single value
                // to read.
                if (!pi.CanRead || pi.GetIndexParameters().Length > 0) continue;
                object v;
                try { v = pi.GetValue(o, null); } catch { continue; }
                if (any) sb.Append(",");
                any = true;
                sb.Append(Q(pi.Name)).Append(":").Append(Dump(v, depth - 1));
            }
            return sb.Append("}").ToString();
        }
    }
}
